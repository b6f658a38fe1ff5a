using System;
using System.IO;
using System.Linq;
using WelneLia.Helpers;
using WelneLia.Hub.Helpers;

namespace WelneLia.Localization
{
    /// <summary>
    /// Language packs: AppData\WelneLia\Hub\languages\CODE\strings.json, with the manual at
    /// HubHelpPaths.HelpRoot\CODE\manual.html.
    /// </summary>
    public static class LanguagePackService
    {
        private static readonly object Sync = new object();
        private static string _lastScan;

        /// <summary>
        /// Raised by Rescan when the installed packs differ from the previous scan.
        /// </summary>
        public static event EventHandler PacksChanged;

        public static string PacksFolder => Path.Combine(AppPaths.DataFolder, "languages");

        internal static string GetPackStringsPath(AppLanguage language) =>
            Path.Combine(PacksFolder, LocalizationService.GetLanguageFolder(language), "strings.json");

        internal static bool IsBundled(AppLanguage language) =>
            File.Exists(LocalizationService.GetBundledStringsPath(language));

        internal static bool IsPackInstalled(AppLanguage language) => File.Exists(GetPackStringsPath(language));

        /// <summary>
        /// True when the language has bundled or installed strings.
        /// </summary>
        public static bool IsUiLanguageAvailable(AppLanguage language) =>
            IsBundled(language) || IsPackInstalled(language);

        /// <summary>
        /// True when the current language lacks its strings or its manual.
        /// </summary>
        public static bool CurrentLanguageNeedsLanguagePack()
        {
            var language = LocalizationService.CurrentLanguage;
            return !IsUiLanguageAvailable(language)
                || !HubHelpPaths.IsHelpInstalled(LocalizationService.GetLanguageFolder(language));
        }

        /// <summary>
        /// No download address for packs is known, so this opens the packs folder, creating it
        /// when missing, for packs to be copied into.
        /// </summary>
        public static void OpenDownloadPage()
        {
            Directory.CreateDirectory(PacksFolder);
            ProcessHelper.StartBrowser(PacksFolder);
        }

        /// <summary>
        /// Looks at the installed strings and manuals again; the first scan only records them.
        /// </summary>
        public static void Rescan()
        {
            var scan = string.Join(
                ";",
                Enum.GetValues(typeof(AppLanguage)).Cast<AppLanguage>().Select(language =>
                    IsPackInstalled(language) + "/" +
                    HubHelpPaths.IsUserInstalledHelp(LocalizationService.GetLanguageFolder(language))));

            bool changed;
            lock (Sync)
            {
                changed = _lastScan != null && _lastScan != scan;
                _lastScan = scan;
            }

            if (changed)
                PacksChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
