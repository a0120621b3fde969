/*
 * At construction, loads every embedded resource whose name contains the Localization marker into
 * a table of texts by id and language. Lookups by integer id then use a language fallback chain. A
 * later resource replaces an earlier entry with the same id as a whole rather than merging its
 * languages.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Reads embedded localization resources in the GenericTexts format
    /// ({GenericTexts:{id:{Data:{Language:text}}}}).
    /// </summary>
    public sealed class LocalizationService : ILocalizationService
    {
        private const string ResourceMarker = "Localization.";
        private const string FallbackLanguage = "Chinese";

        private readonly Dictionary<int, Dictionary<string, string>> _genericTexts =
            new Dictionary<int, Dictionary<string, string>>();

        /// <summary>
        /// Language can be changed at any time, because GetById reads it on each call. A null value
        /// simply skips to the fallbacks.
        /// </summary>
        public string Language { get; set; } = FallbackLanguage;

        public LocalizationService()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.Contains(ResourceMarker, System.StringComparison.Ordinal)) continue;
                using System.IO.Stream stream = assembly.GetManifestResourceStream(name);
                if (stream is not null) Load(stream);
            }
        }

        public int EntryCount => _genericTexts.Count;

        public string GetById(int id)
        {
            if (!_genericTexts.TryGetValue(id, out Dictionary<string, string> texts))
                return string.Empty;
            // Lookup order is the current language, then Chinese, then English, then the entry's
            // Comment. Because Pick ignores empty strings, an empty translation falls through to
            // the next choice. An unknown id or an entry with only empty texts gives an empty
            // string.
            return Pick(texts, Language)
                ?? Pick(texts, FallbackLanguage)
                ?? Pick(texts, "English")
                ?? Pick(texts, "Comment")
                ?? string.Empty;
        }

        private static string Pick(Dictionary<string, string> texts, string key)
        {
            return key is not null && texts.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value)
                ? value
                : null;
        }

        private void Load(Stream stream)
        {
            using JsonDocument document = JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("GenericTexts", out JsonElement genericTexts)
                || genericTexts.ValueKind != JsonValueKind.Object)
                return;

            foreach (JsonProperty entry in genericTexts.EnumerateObject())
            {
                // Ids that are not integers and entries that are not objects are skipped. An entry
                // without Data is still stored and may hold only its Comment.
                if (!int.TryParse(entry.Name, out int id) || entry.Value.ValueKind != JsonValueKind.Object)
                    continue;

                var texts = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                if (entry.Value.TryGetProperty("Data", out JsonElement data) && data.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty language in data.EnumerateObject())
                    {
                        if (language.Value.ValueKind == JsonValueKind.String)
                            texts[language.Name] = language.Value.GetString();
                    }
                }
                if (entry.Value.TryGetProperty("Comment", out JsonElement comment)
                    && comment.ValueKind == JsonValueKind.String)
                {
                    // Comment shares the case-insensitive key space with the languages, so a Data
                    // language named Comment is overwritten by this value.
                    texts["Comment"] = comment.GetString();
                }
                _genericTexts[id] = texts;
            }
        }
    }
}
