using System;
using System.Collections.Generic;

namespace WelneLia.Localization
{
    public static class LanguagePackConfig
    {
        private static readonly Dictionary<string, string> DisplayNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["de"] = "Deutsch",
                ["en"] = "English",
                ["fr"] = "Français",
                ["es"] = "Español",
                ["it"] = "Italiano",
                ["pl"] = "Polski",
            };

        /// <summary>
        /// The language's own name for a language folder; any other folder name as given.
        /// </summary>
        public static string GetDisplayName(string folder) =>
            folder != null && DisplayNames.TryGetValue(folder, out var name) ? name : folder;
    }
}
