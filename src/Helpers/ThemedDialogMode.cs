/*
 * Three dialog modes: a yes/no choice, an OK-only prompt, or information.
 */
namespace WelneLia.Helpers
{
    public enum ThemedDialogMode
    {
        YesNo,
        Ok,
        Information
    }
}
