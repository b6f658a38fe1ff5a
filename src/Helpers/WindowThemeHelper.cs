/*
 * Colours native window title bars to match the app theme through DwmSetWindowAttribute. Attach
 * hooks a window once, marking it with a private attached property, and reapplies the colours on
 * SourceInitialized, Loaded and Activated. ApplyToAllWindows repaints every open window, for
 * example after a theme change. Apply requests dark mode, then sets caption, text and border
 * colours read from theme resources, with fixed fallbacks.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace WelneLia.Helpers
{
    public static class WindowThemeHelper
    {
        /// <summary>
        /// Both dark-mode ids are set, because older Windows builds use a different one. A failing
        /// call is ignored.
        /// </summary>
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;
        private const int DwmwaBorderColor = 34;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;
        private static readonly DependencyProperty AttachedProperty =
            DependencyProperty.RegisterAttached(
                "WindowThemeAttached",
                typeof(bool),
                typeof(WindowThemeHelper),
                new PropertyMetadata(false));

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", PreserveSig = true)]
        private static extern int DwmSetWindowAttributeInt(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", PreserveSig = true)]
        private static extern int DwmSetWindowAttributeColor(IntPtr hwnd, int attribute, ref uint value, int size);

        public static void Attach(Window window)
        {
            if (window == null)
            {
                return;
            }

            // GetValue returns the metadata default of false for an unmarked window, so handlers
            // are added only the first time.
            var attached = window.GetValue(AttachedProperty) as bool?;
            if (attached == true)
            {
                return;
            }

            window.SetValue(AttachedProperty, true);
            // SourceInitialized is the first point at which a handle exists. Apply called earlier
            // returns without effect.
            window.SourceInitialized += (_, __) => Apply(window);
            window.Loaded += (_, __) => Apply(window);
            window.Activated += (_, __) => Apply(window);
            // Applies at once if the window already has a handle.
            Apply(window);
        }

        public static void ApplyToAllWindows()
        {
            var app = Application.Current;
            if (app == null)
            {
                return;
            }

            foreach (Window window in app.Windows)
            {
                Apply(window);
            }
        }

        public static void Apply(Window window)
        {
            if (window == null)
            {
                return;
            }

            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            TrySetInt(handle, DwmwaUseImmersiveDarkMode, 1);
            TrySetInt(handle, DwmwaUseImmersiveDarkModeBefore20H1, 1);

            var captionColor = ThemeColors.GetColor("TitleBarBackgroundBrush", Color.FromRgb(24, 27, 36));
            var textColor = ThemeColors.GetColor("TitleBarForegroundBrush", Color.FromRgb(236, 239, 244));
            var borderColor = ThemeColors.GetColor("TitleBarBorderBrush", Color.FromRgb(52, 59, 77));

            TrySetColor(handle, DwmwaCaptionColor, ToColorRef(captionColor));
            TrySetColor(handle, DwmwaTextColor, ToColorRef(textColor));
            TrySetColor(handle, DwmwaBorderColor, ToColorRef(borderColor));
        }

        /// <summary>
        /// The HRESULT is discarded and exceptions are swallowed, so a missing dwmapi entry point
        /// or an unsupported attribute does not stop theming or a capture.
        /// </summary>
        private static void TrySetInt(IntPtr hwnd, int attribute, int value)
        {
            try
            {
                DwmSetWindowAttributeInt(hwnd, attribute, ref value, sizeof(int));
            }
            catch
            {
            }
        }

        private static void TrySetColor(IntPtr hwnd, int attribute, uint value)
        {
            try
            {
                DwmSetWindowAttributeColor(hwnd, attribute, ref value, sizeof(uint));
            }
            catch
            {
            }
        }

        private static uint ToColorRef(Color color)
        {
            // Packs the colour into a Win32 COLORREF, 0x00BBGGRR. For example, red 24, green 27,
            // blue 36 becomes 0x00241B18, and alpha is ignored.
            return (uint)(color.R | (color.G << 8) | (color.B << 16));
        }
    }
}
