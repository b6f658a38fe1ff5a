/*
 * Parses the command line for screenshot mode and its language, and keeps the result in static
 * state that other helpers read. TryParse sets Language and returns the output folder but leaves
 * IsActive false. Activate must then be called to set IsActive and create the folder.
 */
using System;
using System.IO;
using System.Windows;
using WelneLia.Localization;

namespace WelneLia.Helpers
{
    public static class ScreenshotMode
    {
        public const string Argument = "--capture-screenshots";
        public const string LanguageArgument = "--screenshot-lang";

        public static bool IsActive { get; private set; }
        public static string OutputDirectory { get; private set; }
        public static AppLanguage Language { get; private set; }

        public static bool TryParse(string[] args, out string outputDirectory)
        {
            outputDirectory = null;
            // Language is reset to German on every call, so a missing or unknown language flag
            // yields German.
            Language = AppLanguage.German;
            if (args == null)
            {
                return false;
            }

            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], LanguageArgument, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // ++i consumes the value so it is not scanned again as a flag. A flag in the
                    // last position has no value and is ignored.
                    Language = ParseLanguage(args[++i]);
                    continue;
                }

                // The folder value is not skipped, so the scan continues over it. If the flag
                // repeats, the last valid folder wins, but a blank value after any occurrence
                // returns false at once.
                if (string.Equals(args[i], Argument, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    var candidate = args[i + 1];
                    if (string.IsNullOrWhiteSpace(candidate))
                    {
                        return false;
                    }

                    outputDirectory = candidate;
                }
            }

            return !string.IsNullOrWhiteSpace(outputDirectory);
        }

        public static void Activate(string outputDirectory)
        {
            IsActive = true;
            // Relative paths resolve against the current directory, and CreateDirectory does
            // nothing if the folder already exists.
            OutputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(OutputDirectory);
        }

        private static AppLanguage ParseLanguage(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return AppLanguage.German;
            }

            AppLanguage parsed;
            // Enum names are tried first, case-insensitively, then the short codes and names
            // below. For example, " en " is trimmed to "en" and maps to English, and anything
            // unmatched becomes German.
            if (Enum.TryParse(value.Trim(), true, out parsed))
            {
                return parsed;
            }

            switch (value.Trim().ToLowerInvariant())
            {
                case "de":
                case "german":
                case "deutsch":
                    return AppLanguage.German;
                case "en":
                case "english":
                    return AppLanguage.English;
                case "fr":
                case "french":
                    return AppLanguage.French;
                case "es":
                case "spanish":
                    return AppLanguage.Spanish;
                case "it":
                case "italian":
                case "italiano":
                    return AppLanguage.Italian;
                case "pl":
                case "polish":
                    return AppLanguage.Polish;
                default:
                    return AppLanguage.German;
            }
        }
    }
}
