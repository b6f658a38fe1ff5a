/*
 * Provides a CloseOnEscape attached property that makes a Window close when Escape is pressed. The
 * change callback wires PreviewKeyDown and Closed handlers onto the window, and the Closed handler
 * removes both again.
 */
using System.Windows;
using System.Windows.Input;

namespace WelneLia.Helpers
{
    internal static class WindowEscapeHelper
    {
        public static readonly DependencyProperty CloseOnEscapeProperty =
            DependencyProperty.RegisterAttached(
                "CloseOnEscape",
                typeof(bool),
                typeof(WindowEscapeHelper),
                new PropertyMetadata(false, OnCloseOnEscapeChanged));

        public static void SetCloseOnEscape(DependencyObject element, bool value)
        {
            element.SetValue(CloseOnEscapeProperty, value);
        }

        public static bool GetCloseOnEscape(DependencyObject element)
        {
            return (bool)element.GetValue(CloseOnEscapeProperty);
        }

        public static void AttachCloseOnEscape(Window window)
        {
            if (window != null)
                SetCloseOnEscape(window, true);
        }

        private static void OnCloseOnEscapeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Window window))
                return;

            // Both handlers are removed before any are added, so setting true twice does not
            // subscribe twice, and setting false detaches them.
            window.PreviewKeyDown -= OnPreviewKeyDown;
            window.Closed -= OnClosed;

            if (e.NewValue is bool enabled && enabled)
            {
                window.PreviewKeyDown += OnPreviewKeyDown;
                window.Closed += OnClosed;
            }
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // An Escape key already marked handled by an earlier handler is ignored.
            if (e.Key != Key.Escape || e.Handled)
                return;

            if (sender is Window window)
            {
                // Marking the key handled stops it from tunneling further to controls inside the
                // window and from raising the bubbling KeyDown.
                e.Handled = true;
                window.Close();
            }
        }

        /// <summary>
        /// Detaching on close releases the window's subscriptions to these static handlers; the
        /// property value itself stays true.
        /// </summary>
        private static void OnClosed(object sender, System.EventArgs e)
        {
            if (sender is Window window)
            {
                window.PreviewKeyDown -= OnPreviewKeyDown;
                window.Closed -= OnClosed;
            }
        }
    }
}
