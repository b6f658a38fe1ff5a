/*
 * Hosts the help manual in an embedded WebView2, renders a topic's HTML from the manual file, and
 * scrolls to that topic once navigation completes. NavigateToTopic and theme changes both go
 * through LoadManualContent, then ShowHtmlAsync, which creates the browser core lazily through
 * EnsureWebViewAsync. The flags _webViewReady and _webViewInitializing are shared by loading,
 * printing, the screenshot wait and teardown. On close the window unsubscribes from theme
 * notifications and releases the browser, after which it reports not ready.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using WelneLia.Helpers;
using WelneLia.Localization;

namespace WelneLia
{
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// Set only after the core has been created and its settings applied, and cleared again
        /// when the browser is released.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// True while one EnsureWebViewAsync call is creating the core, so overlapping calls wait
        /// instead of starting a second initialization.
        /// </summary>
        private bool _webViewInitializing;

        public HelpWindow()
        {
            InitializeComponent();
            WindowPlacementHelper.AttachSaveOnClose(this, "HelpWindow");
            Loaded += OnLoaded;
            Closed += OnClosed;
            HelpBrowser.NavigationCompleted += OnNavigationCompleted;
            // This is a static event, so OnClosed has to remove the handler, or the notifier would
            // keep holding a reference to the closed window.
            ThemeChangeNotifier.Changed += OnThemeChanged;
        }

        /// <summary>
        /// Re-renders the current topic after theme changes.
        /// </summary>
        public void RefreshBrowserTheme()
        {
            HelpManualRenderer.ClearRenderCache();
            LoadManualContent();
        }

        public void RefreshLocalizedChrome()
        {
            ApplyLocalizedChrome();
        }

        /// <summary>
        /// Navigates to a specific help topic.
        /// </summary>
        public void NavigateToTopic(string topicId)
        {
            // Null, empty or whitespace ids fall back to overview. The id also forms the title
            // resource key, so overview gives Help.Topic.overview.
            _currentTopicId = string.IsNullOrWhiteSpace(topicId) ? "overview" : topicId;
            ApplyLocalizedChrome();
            TopicTitleText.Text = HelpStrings.Get("Help.Topic." + _currentTopicId);
            LoadManualContent();
        }

        /// <summary>
        /// Waits until the embedded viewer is ready and has had time to render (used for screenshot generation).
        /// </summary>
        public async Task WaitForScreenshotReadyAsync()
        {
            // Polls every 100 ms for at most 20000 ms, which is 200 checks. If the browser never
            // becomes ready, the method still returns after about 21.2 seconds and signals no
            // failure.
            const int maxWaitMs = 20000;
            for (int waited = 0; !_webViewReady && waited < maxWaitMs; waited += 100)
            {
                await Task.Delay(100).ConfigureAwait(true);
            }

            // Allow WebView2 layout and paint after NavigateToString completes.
            await Task.Delay(1200).ConfigureAwait(true);
        }

        /// <summary>
        /// The topic being shown, read both when rendering and by the scroll step after navigation.
        /// </summary>
        private string _currentTopicId = "overview";

        /// <summary>
        /// ConfigureAwait(true) keeps each continuation on the UI thread, where the WebView2
        /// control must be used. When the manual file is absent, a fallback page naming the
        /// expected path is shown instead.
        /// </summary>
        private async void LoadManualContent()
        {
            UpdateBrowserHostChrome();

            string path = HelpService.GetManualFilePath();

            if (!File.Exists(path))
            {
                await ShowHtmlAsync(BuildMissingManualHtml(path)).ConfigureAwait(true);
                return;
            }

            string htmlContent = HelpManualRenderer.Render(path, _currentTopicId);
            await ShowHtmlAsync(htmlContent).ConfigureAwait(true);
        }

        private async Task ShowHtmlAsync(string html)
        {
            // If the browser could not be created, the HTML is dropped without notice; the failure
            // has already been logged in EnsureWebViewAsync.
            if (!await EnsureWebViewAsync().ConfigureAwait(true))
            {
                return;
            }

            HelpBrowser.NavigateToString(html);
        }

        private async Task<bool> EnsureWebViewAsync()
        {
            if (_webViewReady)
            {
                return true;
            }

            // A second caller polls every 50 ms until the first one finishes, then returns
            // whatever the first achieved, so a failed initialization reports false to both
            // callers.
            if (_webViewInitializing)
            {
                while (_webViewInitializing && !_webViewReady)
                {
                    await Task.Delay(50).ConfigureAwait(true);
                }

                return _webViewReady;
            }

            _webViewInitializing = true;

            try
            {
                WebView2ThemeHelper.ApplyBackground(HelpBrowser);
                await HelpBrowser.EnsureCoreWebView2Async().ConfigureAwait(true);
                WebView2ThemeHelper.ApplyCoreTheme(HelpBrowser);

                if (HelpBrowser.CoreWebView2 != null)
                {
                    // The manual is shown as static HTML, so it must render with scripts, script
                    // dialogs, dev tools and web messaging all off. Its scroll script therefore
                    // never runs; OnNavigationCompleted scrolls with ExecuteScriptAsync instead.
                    HelpBrowser.CoreWebView2.Settings.IsScriptEnabled = false;
                    HelpBrowser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                    HelpBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    HelpBrowser.CoreWebView2.Settings.IsWebMessageEnabled = false;
                }

                _webViewReady = true;
                return true;
            }
            catch (Exception ex)
            {
                // A failure leaves both flags false, so a later call tries the initialization
                // again.
                ApplicationLogger.LogError(ex, "Failed to initialize help browser (WebView2).", "HelpWindow");
                return false;
            }
            finally
            {
                // Cleared on success and on failure alike; this is what ends the waiting loop of
                // any overlapping caller.
                _webViewInitializing = false;
            }
        }

        private void UpdateBrowserHostChrome()
        {
            if (HelpBrowserHost == null)
            {
                return;
            }

            // Use dynamic reference so the chrome picks up theme changes without
            // a hard-coded brush assignment that overrides the binding.
            HelpBrowserHost.SetResourceReference(
                Border.BackgroundProperty,
                "BackgroundBrush");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Placement is restored on load and saved on close under the same key, HelpWindow.
            WindowPlacementHelper.TryRestore(this, "HelpWindow");
            WindowThemeHelper.Attach(this);
            ApplyLocalizedChrome();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            ThemeChangeNotifier.Changed -= OnThemeChanged;
            ReleaseBrowserResources();
        }

        private void ReleaseBrowserResources()
        {
            try
            {
                // Each step has its own try block, so an error while replacing the page still lets
                // disposal run, and neither step stops the window from closing.
                if (_webViewReady && HelpBrowser.CoreWebView2 != null)
                {
                    HelpBrowser.NavigateToString("about:blank");
                }
            }
            catch
            {
            }

            try
            {
                if (_webViewReady)
                {
                    HelpBrowser.Dispose();
                }
            }
            catch
            {
            }

            _webViewReady = false;
        }

        /// <summary>
        /// ExecuteScriptAsync runs even with page scripts off, so it scrolls to the current topic.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Failed navigations are ignored, and so are navigations that finish after the browser
            // was released.
            if (!e.IsSuccess || !_webViewReady)
            {
                return;
            }

            // Serializing the id produces a quoted JavaScript string literal, so quotes or
            // backslashes in the id stay inside the string. For example, overview becomes
            // "overview".
            string topic = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(_currentTopicId);
            await HelpBrowser.ExecuteScriptAsync(
                "var e=document.getElementById(" + topic + ");if(e)e.scrollIntoView(true);").ConfigureAwait(true);
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            RefreshBrowserTheme();
        }

        /// <summary>
        /// Runs on load, on every topic change and through RefreshLocalizedChrome. The title key
        /// supplies both the window caption and the heading text.
        /// </summary>
        private void ApplyLocalizedChrome()
        {
            Title = HelpStrings.Get("Help.Title");
            HelpTitleText.Text = HelpStrings.Get("Help.Title");
            PrintButton.Content = HelpStrings.Get("Help.Print");
            CloseButton.Content = HelpStrings.Get("Help.Close");
            FooterText.Text = HelpStrings.Get("Help.Footer");
        }

        private async void OnPrintClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Print can be pressed before any content has loaded, so it creates the browser
                // itself; if that fails, nothing is shown.
                if (!await EnsureWebViewAsync().ConfigureAwait(true))
                {
                    return;
                }

                HelpBrowser.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            }
            catch (Exception ex)
            {
                // Errors from opening the print UI are shown to the user instead of escaping the
                // async void handler.
                MessageBox.Show(
                    HelpStrings.Format("Help.PrintFailed", ex.Message),
                    HelpStrings.Get("Help.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string BuildMissingManualHtml(string path)
        {
            string title = LocalizationService.GetString("Help.ManualNotFound.Title");
            string expected = LocalizationService.GetString("Help.ManualNotFound.Expected");

            // The path is XML-escaped, so characters such as & or < in it show as text.
            return "<html><body style='font-family:Segoe UI;padding:24px;color:#ffffff;background:#0f1117'>" +
                   "<h2>" + title + "</h2>" +
                   "<p>" + expected + "<br/><code>" + System.Security.SecurityElement.Escape(path) + "</code></p></body></html>";
        }

    }
}
