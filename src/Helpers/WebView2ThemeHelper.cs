/*
 * Gives WebView2 controls the app's dark background color and asks the browser profile for a dark
 * color scheme.
 */
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MediaColor = System.Windows.Media.Color;

namespace WelneLia.Helpers
{
    public static class WebView2ThemeHelper
    {
        public static void ApplyBackground(WebView2 webView)
        {
            if (webView == null)
                return;

            var color = ThemeColors.GetColor("BackgroundBrush", MediaColor.FromRgb(15, 17, 23));
            // Alpha is forced to 255; the fallback 15, 17, 23 is the same #0F1117 the help
            // renderer uses.
            webView.DefaultBackgroundColor = Color.FromArgb(255, color.R, color.G, color.B);
        }

        public static void ApplyCoreTheme(CoreWebView2 core)
        {
            if (core == null)
                return;

            try
            {
                // Any exception here is swallowed, leaving the profile's color scheme as it was.
                core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;
            }
            catch { }
        }

        public static void ApplyCoreTheme(WebView2 webView)
        {
            if (webView == null)
                return;

            ApplyCoreTheme(webView.CoreWebView2);
        }
    }
}
