/*
 * Finds the Hub's HTML manual for a language code, with a blank code treated as "en". A copy under
 * the user's roaming application data takes priority over the Help folder beside the executable.
 */
using System;
using System.IO;

namespace WelneLia.Hub.Helpers
{
    internal static class HubHelpPaths
    {
        public static string HelpRoot =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WelneLia",
                "Hub",
                "help");

        public static string GetManualPath(string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                languageCode = "en";
            }

            var hubHelp = Path.Combine(HelpRoot, languageCode, "manual.html");
            if (File.Exists(hubHelp))
            {
                return hubHelp;
            }

            // This fallback path is returned without checking that it exists; IsHelpInstalled
            // makes that check. For example, "fr" with no user copy yields
            // BaseDirectory\Help\fr\manual.html.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", languageCode, "manual.html");
        }

        public static bool IsHelpInstalled(string languageCode) =>
            File.Exists(GetManualPath(languageCode));

        public static bool IsUserInstalledHelp(string languageCode)
        {
            // Unlike GetManualPath, a blank code gives false here instead of falling back to "en".
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                return false;
            }

            return File.Exists(Path.Combine(HelpRoot, languageCode, "manual.html"));
        }

        /// <summary>
        /// Compares only the code, ignoring case, and touches no files; true for "de" and "en"
        /// alone.
        /// </summary>
        public static bool IsBundledHelp(string languageCode) =>
            string.Equals(languageCode, "de", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase);
    }
}
