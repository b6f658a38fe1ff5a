/*
 * Saves and restores a window's normal-state bounds and maximised flag through settings callbacks
 * supplied via Configure, under "WindowBounds:" plus the window id. Configure must run first;
 * until then TryRestore returns false and Save does nothing. AttachSaveOnClose runs Save from the
 * Closing event. The stored value has five invariant-culture fields, left|top|width|height|state,
 * for example 100|50|1024|768|2 for a maximised window.
 */
using System;
using System.Windows;
using System.Drawing;
using System.Windows.Forms;

namespace WelneLia.Helpers
{
    public static class WindowPlacementHelper
    {
        private const string KeyPrefix = "WindowBounds:";
        private const double FallbackMinWidth = 480d;
        private const double FallbackMinHeight = 360d;

        /// <summary>
        /// Uses <see cref="Window.MinWidth"/>/<see cref="Window.MinHeight"/> as the saved-size floor where set;
        /// otherwise <see cref="FallbackMinWidth"/>/<see cref="FallbackMinHeight"/>.
        /// </summary>
        private static double GetMinWidth(Window window)
        {
            if (window == null || window.MinWidth <= 0)
            {
                return FallbackMinWidth;
            }

            return window.MinWidth;
        }

        private static double GetMinHeight(Window window)
        {
            if (window == null || window.MinHeight <= 0)
            {
                return FallbackMinHeight;
            }

            return window.MinHeight;
        }

        /// <summary>
        /// The getter takes a key and a default, and the setter takes a key and a value. Both stay
        /// null until Configure runs.
        /// </summary>
        private static Func<string, string, string> _getSetting;
        private static Action<string, string> _setSetting;

        public static void Configure(Func<string, string, string> getSetting, Action<string, string> setSetting)
        {
            _getSetting = getSetting;
            _setSetting = setSetting;
        }

        public static void AttachSaveOnClose(Window window, string windowId)
        {
            // The handler captures window and id, so attaching twice saves twice on close.
            window.Closing += delegate { Save(window, windowId); };
        }

        public static bool TryRestore(Window window, string windowId)
        {
            if (_getSetting == null || window == null)
            {
                return false;
            }

            var raw = _getSetting(KeyPrefix + windowId, null);
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // A value that does not split into exactly five parts, or has any unparsable field, is
            // rejected and leaves the window untouched.
            var parts = raw.Split('|');
            if (parts.Length != 5)
            {
                return false;
            }

            double left;
            double top;
            double width;
            double height;
            int stateInt;
            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out left) ||
                !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out top) ||
                !double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out width) ||
                !double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height) ||
                !int.TryParse(parts[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out stateInt))
            {
                return false;
            }

            // Saved sizes below the window's minimum are raised to it before the visibility check.
            width = Math.Max(width, GetMinWidth(window));
            height = Math.Max(height, GetMinHeight(window));

            // Restoring is refused when the rectangle touches no screen's working area, for
            // example a position saved on a monitor that is now disconnected.
            if (!IsVisibleOnAnyScreen(left, top, width, height))
            {
                return false;
            }

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
            window.Width = width;
            window.Height = height;
            // The normal bounds are set first so un-maximising returns to them. Any state other
            // than Maximized restores as Normal.
            if (stateInt == (int)WindowState.Maximized)
            {
                window.WindowState = WindowState.Maximized;
            }

            return true;
        }

        private static void Save(Window window, string windowId)
        {
            if (_setSetting == null || window == null)
            {
                return;
            }

            // When the window is maximised or minimised, RestoreBounds supplies the normal-state
            // rectangle, so that rectangle is stored rather than the maximised size.
            var normal = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.Width, window.Height)
                : window.RestoreBounds;
            // Bounds below the minimum are not written, so the previously saved value stays.
            if (normal.Width < GetMinWidth(window) || normal.Height < GetMinHeight(window))
            {
                return;
            }

            var state = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            // The R format keeps each double exact through the round trip. A minimised window is
            // stored as Normal.
            var encoded = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:R}|{1:R}|{2:R}|{3:R}|{4}",
                normal.Left,
                normal.Top,
                normal.Width,
                normal.Height,
                (int)state);
            _setSetting(KeyPrefix + windowId, encoded);
        }

        private static bool IsVisibleOnAnyScreen(double left, double top, double width, double height)
        {
            // Sizes are rounded and kept at least 1 so the rectangle is never empty. Overlapping a
            // working area by a single pixel counts as visible.
            var rect = new Rectangle(
                (int)Math.Round(left),
                (int)Math.Round(top),
                (int)Math.Max(1, Math.Round(width)),
                (int)Math.Max(1, Math.Round(height)));
            foreach (var screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.IntersectsWith(rect))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
