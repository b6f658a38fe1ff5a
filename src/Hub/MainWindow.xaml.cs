/*
 * Main hub window that themes itself, restores its placement and binds to a new MainViewModel over
 * the application's database. When screenshot mode is active, it also runs the website screenshot
 * capture once the window has loaded.
 */
using System.Windows;
using WelneLia.Helpers;
using WelneLia.Hub.Helpers;
using WelneLia.Hub.ViewModels;

namespace WelneLia.Hub
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            WindowThemeHelper.Attach(this);
            WindowPlacementHelper.AttachSaveOnClose(this, "HubMainWindow");
            WindowPlacementHelper.TryRestore(this, "HubMainWindow");
            DataContext = new MainViewModel(App.Database);

            if (ScreenshotMode.IsActive)
            {
                Loaded += OnScreenshotLoaded;
            }
        }

        private async void OnScreenshotLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooked before anything else so the capture runs only once, even if Loaded fires
            // again.
            Loaded -= OnScreenshotLoaded;
            if (DataContext is MainViewModel vm)
            {
                await HubWebsiteScreenshotCapture.RunAsync(this, vm);
            }
        }
    }
}
