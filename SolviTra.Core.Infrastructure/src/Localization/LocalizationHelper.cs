/*
 * Holds the active localization service, loading it on Initialize, and normalizes translation keys
 * to the form LocalizationMap stores them in.
 */
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.Infrastructure.Localization
{
    public static class LocalizationHelper
    {
        public static ILocalizationService CurrentLocalizationService { get; private set; }

        public static bool Initialize(ILocalizationService localizationService)
        {
            // Initialize always reports true; an exception from Load reaches the caller.
            CurrentLocalizationService = localizationService;
            CurrentLocalizationService.Load();

            return true;
        }

        // 키가 null로 들어오면 에러 발생
        public static string GetFilteredKey(string key) => key.ToUpper().Replace(" ", "_");
    }
}
