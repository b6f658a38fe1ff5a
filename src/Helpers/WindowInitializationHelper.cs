/*
 * Runs a window's asynchronous initialization once, on its first Loaded event, and logs any
 * failure instead of letting it escape the async event handler.
 */
using System;
using System.Windows;
using WelneLia.ViewModels;

namespace WelneLia.Helpers
{
    internal static class WindowInitializationHelper
    {
        public static void AttachOnLoaded(
            Window window,
            IAsyncWindowInitializer initializer)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            if (initializer == null)
                throw new ArgumentNullException(nameof(initializer));

            bool started = false;

            window.Loaded += async (_, __) =>
            {
                // Loaded can fire again when a window re-enters the visual tree, so this flag
                // limits initialization to a single run.
                if (started)
                    return;
                started = true;

                try
                {
                    await initializer.InitializeAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError(ex, "Window initialization failed.", window.GetType().Name);
                    // On failure the loading overlay is completed so it does not stay over the
                    // window.
                    initializer.LoadingOverlay.Complete();
                }
            };
        }
    }
}
