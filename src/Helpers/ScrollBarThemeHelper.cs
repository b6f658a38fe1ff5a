/*
 * Walks a window's whole visual tree depth-first, making each ScrollBar apply its template and
 * redraw. It then runs a layout pass so the themed scrollbars are in place before returning, as
 * CaptureWindowBitmap needs before printing.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WelneLia.Helpers
{
    public static class ScrollBarThemeHelper
    {
        public static void PrepareWindow(Window window)
        {
            if (window == null)
            {
                return;
            }

            PrepareElement(window);
            window.UpdateLayout();
        }

        private static void PrepareElement(DependencyObject root)
        {
            var scrollBar = root as ScrollBar;
            if (scrollBar != null)
            {
                scrollBar.ApplyTemplate();
                scrollBar.InvalidateArrange();
                scrollBar.InvalidateVisual();
            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                PrepareElement(VisualTreeHelper.GetChild(root, i));
            }
        }
    }
}
