/*
 * Builds CSS text that colours the scrollbars of embedded web content to match the app theme,
 * using the theme's scrollbar brushes with fixed hex fallbacks. It emits both the standard
 * scrollbar-color property and ::-webkit-scrollbar rules.
 */
using System;
using System.Text;
using System.Windows.Media;

namespace WelneLia.Helpers
{
    internal static class WebContentThemeStyles
    {
        public static string BuildScrollbarRules()
        {
            var track = ToCssColor(ThemeColors.GetColor("ScrollBarTrackBrush", ColorFromHex("#1C1A18")));
            var thumb = ToCssColor(ThemeColors.GetColor("ScrollBarThumbBrush", ColorFromHex("#6A6560")));
            var thumbHover = ToCssColor(ThemeColors.GetColor("ScrollBarThumbHoverBrush", ColorFromHex("#FFE066")));

            var sb = new StringBuilder();
            sb.AppendLine("html { color-scheme: dark; scrollbar-color: " + thumb + " " + track + "; }");
            // overflow-y: scroll with a stable gutter keeps the bar, and the space it takes,
            // present even on short pages.
            sb.AppendLine("body { overflow-y: scroll; scrollbar-gutter: stable; }");
            sb.AppendLine("::-webkit-scrollbar { width: 10px; height: 10px; -webkit-appearance: none; }");
            sb.AppendLine("::-webkit-scrollbar-track { background: " + track + "; }");
            sb.AppendLine("::-webkit-scrollbar-thumb { background: " + thumb + "; border-radius: 5px; }");
            sb.AppendLine("::-webkit-scrollbar-thumb:hover { background: " + thumbHover + "; }");
            sb.AppendLine("::-webkit-scrollbar-corner { background: " + track + "; }");
            return sb.ToString();
        }

        private static string ToCssColor(Color color)
        {
            // Alpha is dropped, so a translucent theme colour becomes opaque in CSS.
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        private static Color ColorFromHex(string hex)
        {
            // Expects exactly six hex digits after an optional '#'. Shorter input makes Substring
            // throw.
            hex = hex.TrimStart('#');
            return Color.FromRgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }
    }
}
