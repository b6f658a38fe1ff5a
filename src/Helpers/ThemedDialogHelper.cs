/*
 * Shows the app's themed confirmation and input dialogs modally and returns the user's choice.
 * Each call creates a new dialog, chooses an owner through ResolveOwner, and passes both to
 * WindowFocusHelper.ShowOwnedDialog, which blocks until the dialog closes and then refocuses the
 * owner.
 */
using System.Linq;
using System.Windows;
using WelneLia.Views;

namespace WelneLia.Helpers
{
    public static class ThemedDialogHelper
    {
        public static bool ShowYesNo(Window owner, string title, string message)
        {
            return Show(owner, title, message, ThemedDialogMode.YesNo);
        }

        public static bool TryPrompt(Window owner, string title, string prompt, string defaultValue, out string value)
        {
            value = null;
            var wnd = new InputDialog(title, prompt, defaultValue);
            WindowFocusHelper.ShowOwnedDialog(ResolveOwner(owner), wnd);
            // DialogResult is a nullable bool, and only an explicit true counts; closing the
            // dialog any other way returns false with value left null.
            if (wnd.DialogResult != true)
                return false;
            value = wnd.Value;
            return true;
        }

        public static void ShowOk(Window owner, string title, string message, ThemedDialogMode mode = ThemedDialogMode.Ok)
        {
            Show(owner, title, message, mode);
        }

        public static bool Show(Window owner, string title, string message, ThemedDialogMode mode)
        {
            var wnd = new ConfirmationDialog(title, message, mode);
            WindowFocusHelper.ShowOwnedDialog(ResolveOwner(owner), wnd);
            return wnd.Confirmed;
        }

        /// <summary>
        /// A null or hidden owner falls back to the active visible window, then to the main window.
        /// The result is null when there is no current Application.
        /// </summary>
        internal static Window ResolveOwner(Window owner)
        {
            if (owner != null && owner.IsVisible)
                return owner;

            var active = Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsActive && w.IsVisible);
            if (active != null)
                return active;

            return Application.Current?.MainWindow;
        }
    }
}
