/*
 * Localized string lookup by key, with a selectable language, a map, and load and save that report
 * success.
 */
namespace SolviTra.Core.Infrastructure.Localization
{
    public interface ILocalizationService
    {
        LocalizationMap LocalizationMap { get; }
        LocalizationMap.Language Language { get; set; }

        string this[string key] { get; }

        bool Load();
        bool Save();
    }
}
