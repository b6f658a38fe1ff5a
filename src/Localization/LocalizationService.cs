using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Markup;

namespace WelneLia.Localization
{
    /// <summary>
    /// The interface texts: the bundled tables (Languages/CODE/strings.json beside the program)
    /// and the installed language packs. German is current until Apply is called.
    /// </summary>
    public static class LocalizationService
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<AppLanguage, Dictionary<string, string>> Tables =
            new Dictionary<AppLanguage, Dictionary<string, string>>();

        public static event EventHandler LanguageChanged;

        public static AppLanguage CurrentLanguage { get; private set; } = AppLanguage.German;

        /// <summary>
        /// The folder of the bundled tables, Languages under the program's folder.
        /// </summary>
        internal static string BundledFolder =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");

        /// <summary>
        /// The current table's text, else the English one, else the key itself.
        /// </summary>
        public static string GetString(string key)
        {
            if (GetTable(CurrentLanguage).TryGetValue(key, out var text))
                return text;

            if (GetTable(AppLanguage.English).TryGetValue(key, out text))
                return text;

            return key;
        }

        /// <summary>
        /// Loads the language's table afresh, makes it current, copies its texts into the
        /// application resources when an Application exists, and raises LanguageChanged.
        /// </summary>
        public static void Apply(AppLanguage language)
        {
            var table = LoadTable(language);
            lock (Sync)
            {
                Tables[language] = table;
            }

            CurrentLanguage = language;

            try
            {
                CopyToApplicationResources();
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException)
            {
                // No WPF here (Mono under tests): there are no application resources to fill.
            }

            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the window's Language to the current language's culture.
        /// </summary>
        public static void ApplyToWindow(Window window)
        {
            window.Language = XmlLanguage.GetLanguage(GetLanguageFolder());
        }

        /// <summary>
        /// The value stored in the "Language" setting: the language code.
        /// </summary>
        public static string ToSettingValue(AppLanguage language) => GetLanguageFolder(language);

        /// <summary>
        /// The reverse of ToSettingValue: false for a blank or unknown value.
        /// </summary>
        public static bool TryParseSettingValue(string value, out AppLanguage language)
        {
            foreach (AppLanguage candidate in Enum.GetValues(typeof(AppLanguage)))
            {
                if (string.Equals(value?.Trim(), GetLanguageFolder(candidate), StringComparison.OrdinalIgnoreCase))
                {
                    language = candidate;
                    return true;
                }
            }

            language = AppLanguage.German;
            return false;
        }

        public static string GetLanguageFolder() => GetLanguageFolder(CurrentLanguage);

        public static string GetLanguageFolder(AppLanguage language)
        {
            switch (language)
            {
                case AppLanguage.English:
                    return "en";
                case AppLanguage.French:
                    return "fr";
                case AppLanguage.Spanish:
                    return "es";
                case AppLanguage.Italian:
                    return "it";
                case AppLanguage.Polish:
                    return "pl";
                default:
                    return "de";
            }
        }

        internal static string GetBundledStringsPath(AppLanguage language) =>
            Path.Combine(BundledFolder, GetLanguageFolder(language), "strings.json");

        private static Dictionary<string, string> GetTable(AppLanguage language)
        {
            lock (Sync)
            {
                if (!Tables.TryGetValue(language, out var table))
                {
                    table = LoadTable(language);
                    Tables[language] = table;
                }

                return table;
            }
        }

        /// <summary>
        /// The bundled table with an installed pack's texts laid over it.
        /// </summary>
        private static Dictionary<string, string> LoadTable(AppLanguage language)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            ReadInto(table, GetBundledStringsPath(language));
            ReadInto(table, LanguagePackService.GetPackStringsPath(language));
            return table;
        }

        private static void ReadInto(Dictionary<string, string> table, string path)
        {
            if (!File.Exists(path))
                return;

            try
            {
                var entries = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                foreach (var entry in entries)
                    table[entry.Key] = entry.Value;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is InvalidOperationException)
            {
                // An unreadable or malformed file adds nothing; GetString falls back to English.
            }
        }

        /// <summary>
        /// Kept apart so that its WPF types are only resolved when it runs: English first, then the
        /// current table, so that keys a pack lacks still have a text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CopyToApplicationResources()
        {
            var app = Application.Current;
            if (app == null)
                return;

            foreach (var entry in GetTable(AppLanguage.English))
                app.Resources[entry.Key] = entry.Value;

            foreach (var entry in GetTable(CurrentLanguage))
                app.Resources[entry.Key] = entry.Value;
        }
    }
}
