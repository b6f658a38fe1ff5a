/*
 * Looks up help text through LocalizationService, letting the hub's own help title replace the
 * generic one when it exists.
 */
using WelneLia.Localization;

namespace WelneLia.Helpers
{
    internal static class HelpStrings
    {
        private const string HelpTitleKey = "Help.Title";
        private const string HubHelpTitleKey = "Hub.Help.Title";

        public static string Get(string key)
        {
            if (string.Equals(key, HelpTitleKey, System.StringComparison.Ordinal))
            {
                var hubTitle = LocalizationService.GetString(HubHelpTitleKey);
                // A result equal to the key is treated as not found, so the generic title is used
                // instead.
                if (!string.IsNullOrEmpty(hubTitle) && hubTitle != HubHelpTitleKey)
                    return hubTitle;
            }

            return LocalizationService.GetString(key);
        }

        public static string Format(string key, params object[] args)
        {
            var format = Get(key);
            // string.Format runs only when arguments are given, so braces in a plain string never
            // throw.
            return args != null && args.Length > 0 ? string.Format(format, args) : format;
        }
    }
}
