/*
 * Opens the help manual on F1 from any window and keeps at most one help window, reused across
 * requests. Install hooks F1 for every Window and subscribes to language and theme changes. The F1
 * handler asks HelpContext for a topic and calls ShowHelp, which picks an owner, creates the
 * window if needed and navigates it. Language and theme changes clear the renderer cache before
 * the open window is refreshed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using WelneLia.Hub.Helpers;
using WelneLia.Localization;

namespace WelneLia.Helpers
{
    public static class HelpService
    {
        /// <summary>
        /// Set to null when the window closes, so the next ShowHelp creates a new one.
        /// </summary>
        private static HelpWindow _helpWindow;
        private static bool _installed;
        /// <summary>
        /// Last topic requested, used to reload the same topic after a language change.
        /// </summary>
        private static string _lastTopicId = "overview";

        public static void Install()
        {
            // Repeated calls return early so handlers are not registered twice; the registrations
            // are never removed.
            if (_installed)
                return;

            _installed = true;
            // A class handler on Window sees PreviewKeyDown for every window in the application
            // before the focused control does, since the event tunnels down from the window.
            EventManager.RegisterClassHandler(
                typeof(Window),
                UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(OnWindowPreviewKeyDown),
                handledEventsToo: true);

            LocalizationService.LanguageChanged += OnLanguageChanged;
            ThemeChangeNotifier.Changed += OnThemeChanged;
        }

        private static void OnThemeChanged(object sender, EventArgs e)
        {
            HelpManualRenderer.ClearRenderCache();
            if (_helpWindow != null)
                _helpWindow.RefreshBrowserTheme();
        }

        private static void OnLanguageChanged(object sender, EventArgs e)
        {
            HelpManualRenderer.ClearRenderCache();
            if (_helpWindow == null)
                return;

            _helpWindow.RefreshLocalizedChrome();
            _helpWindow.NavigateToTopic(_lastTopicId);
        }

        public static void ShowHelp(string topicId, Window owner = null)
        {
            if (string.IsNullOrWhiteSpace(topicId))
                topicId = "overview";

            _lastTopicId = topicId;
            owner = owner ?? ResolveActiveWindow();

            if (_helpWindow == null)
            {
                _helpWindow = new HelpWindow();
                _helpWindow.Closed += delegate { _helpWindow = null; };
            }

            // A window cannot own itself, so the help window is never made its own owner; with no
            // usable owner it is centred on screen.
            if (owner != null && !ReferenceEquals(owner, _helpWindow))
            {
                _helpWindow.Owner = owner;
                _helpWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                _helpWindow.Owner = null;
                _helpWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Navigates before showing so a new window opens on the requested topic; an already
            // open window is brought to the front instead.
            _helpWindow.NavigateToTopic(topicId);

            if (!_helpWindow.IsVisible)
                _helpWindow.Show();
            else
            {
                _helpWindow.Activate();
                _helpWindow.Focus();
            }
        }

        public static string GetManualFilePath()
        {
            return HubHelpPaths.GetManualPath(LocalizationService.GetLanguageFolder());
        }

        public static Uri BuildTopicUri(string topicId)
        {
            // GetFullPath makes a relative manual path absolute so an absolute Uri can be built; a
            // topic such as tools becomes the fragment #tools.
            var fileUri = new Uri(Path.GetFullPath(GetManualFilePath()), UriKind.Absolute);
            if (string.IsNullOrWhiteSpace(topicId))
                return fileUri;

            var builder = new UriBuilder(fileUri)
            {
                Fragment = topicId
            };
            return builder.Uri;
        }

        private static void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F1 || e.Handled)
                return;

            if (sender is HelpWindow)
                return;

            // Marking the key handled stops controls inside the window from also acting on F1.
            e.Handled = true;

            var focused = Keyboard.FocusedElement as DependencyObject;
            var ownerWindow = sender as Window;
            var topic = HelpContext.ResolveTopic(focused);
            ShowHelp(topic, ownerWindow);
        }

        private static Window ResolveActiveWindow()
        {
            if (Application.Current == null)
                return null;

            // Picks the first active window that is not the help window, else the application's
            // main window, which may be null.
            foreach (Window window in Application.Current.Windows)
            {
                if (window == null)
                    continue;

                if (window.IsActive && !(window is HelpWindow))
                    return window;
            }

            return Application.Current.MainWindow;
        }
    }
}
