using WelneLia.Localization;

namespace WelneLia.Helpers
{
    /// <summary>
    /// Short access to the interface texts of the current language.
    /// </summary>
    public static class Loc
    {
        public static string Get(string key) => LocalizationService.GetString(key);

        public static string Format(string key, params object[] args) => string.Format(Get(key), args);
    }
}
