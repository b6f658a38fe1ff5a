/*
 * Reads a colour from application resources. It returns the fallback when there is no application,
 * no such key, or the resource is not a SolidColorBrush.
 */
using System.Windows;
using System.Windows.Media;

namespace WelneLia.Helpers
{
    public static class ThemeColors
    {
        public static Color GetColor(string resourceKey, Color fallback)
        {
            var brush = Application.Current?.TryFindResource(resourceKey) as SolidColorBrush;
            return brush != null ? brush.Color : fallback;
        }
    }
}
