/*
 * Shows dialogs and owned windows, assigning an owner when one is given, and moves keyboard focus
 * back to the owner once the child closes by activating and focusing it.
 */
using System.Windows;
using System.Windows.Input;

namespace WelneLia.Helpers
{
    public static class WindowFocusHelper
    {
        public static void RestoreFocus(Window window)
        {
            if (window == null || !window.IsVisible)
                return;

            window.Activate();
            window.Focus();
            Keyboard.Focus(window);
        }

        public static void ShowOwnedDialog(Window owner, Window dialog)
        {
            if (owner != null)
                dialog.Owner = owner;
            dialog.ShowDialog();
            // ShowDialog blocks, so focus is restored right after the dialog closes; with a null
            // owner it falls back to the dialog's own Owner.
            RestoreFocus(owner ?? dialog.Owner);
        }

        public static void ShowOwnedWindow(Window owner, Window child)
        {
            if (owner != null)
                child.Owner = owner;
            RestoreFocusOnClose(child, owner ?? child.Owner);
            child.Show();
        }

        public static void RestoreFocusOnClose(Window child, Window owner)
        {
            child.Closed += (s, e) => RestoreFocus(owner);
        }
    }
}
