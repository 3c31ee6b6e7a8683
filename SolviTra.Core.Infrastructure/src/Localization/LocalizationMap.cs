/*
 * Stores translations per language as dictionaries keyed by normalized keys, with English and
 * Korean tables present from the start. Get falls back to the key itself, Add creates a language
 * table on demand, and Remove ignores unknown languages.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.Infrastructure.Localization
{
    public class LocalizationMap
    {
        /// <summary>
        /// Marked so Json.NET reads and writes this private map, which is the class's whole
        /// serialized form.
        /// </summary>
        [JsonProperty]
        private Dictionary<Language, Dictionary<string, string>> Map { get; set; } = new Dictionary<Language, Dictionary<string, string>>()
        {
            [Language.English] = new Dictionary<string, string>(),
            [Language.Korean] = new Dictionary<string, string>()
        };

        public enum Language
        {
            English,
            Korean,
        }

        /// <summary>
        /// 번역 맵을 읽기 전용 형태로 반환.
        /// </summary>
        public IReadOnlyDictionary<Language, Dictionary<string, string>> ReadOnlyMap => Map;

        public string Get(Language language, string key)
        {
            if (Map == null)
            {
                LogHelper.Error($"{language}를 위한 다국어 맵 없음");
                return key;
            }

            if (!Map.TryGetValue(language, out var transEntities))
            {
                LogHelper.Error($"{language}를 위한 다국어 맵 없음");
                return key;
            }

            // Keys go through the same normalization as Add, so "save file" finds an entry added
            // as "Save File", both stored as SAVE_FILE.
            var filteredKey = LocalizationHelper.GetFilteredKey(key);
            // On a miss the caller's original key is returned, not the normalized one.
            return transEntities.TryGetValue(filteredKey, out var result) ? result : key;
        }

        public void Add(Language language, string key, string value)
        {
            if (!Map.TryGetValue(language, out var transEntities))
            {
                transEntities = new Dictionary<string, string>();
                Map[language] = transEntities;
            }

            var filteredKey = LocalizationHelper.GetFilteredKey(key);
            // An existing entry with the same normalized key is overwritten.
            transEntities[filteredKey] = value;
        }

        public void Remove(Language language, string key)
        {
            if (!Map.TryGetValue(language, out var transEntities))
                return;

            var filteredKey = LocalizationHelper.GetFilteredKey(key);
            transEntities.Remove(filteredKey);
        }
    }
}
