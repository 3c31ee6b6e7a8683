/*
 * Holds one translation map and looks up strings by key in the current Language, which starts as
 * English. The map is read from and written to a single JSON file under the configured
 * localization folder; Load swaps in the whole map only when that file exists and parses.
 */
using SolviTra.Core.Infrastructure.Helpers;
using SolviTra.Core.Infrastructure.Serialization;

namespace SolviTra.Core.Infrastructure.Localization
{
    /// <summary>
    /// Keeps the translation map in one JSON file under PathConfig.LocalizationPath.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        public const string FileName = "Localization.json";

        public LocalizationService(PathConfig pathConfig)
        {
            PathConfig = pathConfig;
        }

        private PathConfig PathConfig { get; }

        private string FilePath => Path.Combine(PathConfig.LocalizationPath, FileName);

        /// <summary>
        /// Lookups made before a successful Load go to this freshly constructed map.
        /// </summary>
        public LocalizationMap LocalizationMap { get; private set; } = new LocalizationMap();

        public LocalizationMap.Language Language { get; set; } = LocalizationMap.Language.English;

        public string this[string key] => LocalizationMap.Get(Language, key);

        /// <summary>
        /// A missing or unreadable file keeps the current map and returns false.
        /// </summary>
        public bool Load()
        {
            if (!File.Exists(FilePath))
                return false;

            var map = JsonConvertHelper.Load<LocalizationMap>(FilePath);
            // JsonConvertHelper.Load logs and returns null when the file cannot be read or parsed,
            // so a bad file leaves the current map in place.
            if (map is null)
                return false;

            LocalizationMap = map;
            return true;
        }

        public bool Save() => FileHelper.SafeJsonSave(LocalizationMap, FilePath);
    }
}
