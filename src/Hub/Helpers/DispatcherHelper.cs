/*
 * Runs an action on the WPF UI thread, calling it directly when possible and otherwise marshalling
 * it there; a null action is ignored.
 */
using System;
using System.Windows;

namespace WelneLia.Hub.Helpers
{
    internal static class DispatcherHelper
    {
        public static void RunOnUi(Action action)
        {
            if (action == null)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            // With no running Application the action runs on the calling thread.
            if (dispatcher == null)
            {
                action();
                return;
            }

            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            // Invoke blocks the caller until the action has run on the UI thread, and an exception
            // from the action comes back to the caller.
            dispatcher.Invoke(action);
        }
    }
}
