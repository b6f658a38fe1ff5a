/*
 * Six UI languages; German comes first, so default(AppLanguage) is German.
 */
namespace WelneLia.Localization
{
    public enum AppLanguage
    {
        German,
        English,
        French,
        Spanish,
        Italian,
        Polish
    }
}
