/*
 * Runs only in screenshot mode and captures three PNGs into the screenshot output directory, one
 * each of the Hub's main window, settings window and SQL admin window. After the captures it shuts
 * the application down with exit code 0. The main window is first set to 1280×820 in the normal
 * state. Each capture follows a fixed delay that gives the window time to draw. The two extra
 * windows are owned by the main window and are each closed after their capture.
 * ConfigureAwait(true) keeps every continuation on the UI thread, which the window calls require.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using WelneLia.Helpers;
using WelneLia.Hub.ViewModels;
using WelneLia.ViewModels;

namespace WelneLia.Hub.Helpers
{
    /// <summary>
    /// Nach dem Start des Hubs: erstellt Screenshots von Hauptfenster, Einstellungen und SQL-Admin und beendet den Hub.
    /// </summary>
    internal static class HubWebsiteScreenshotCapture
    {
        public static async Task RunAsync(MainWindow mainWindow, MainViewModel viewModel)
        {
            // Without screenshot mode or either argument, nothing happens and the application
            // keeps running.
            if (!ScreenshotMode.IsActive || mainWindow == null || viewModel == null)
            {
                return;
            }

            // The delays are fixed times and are not tied to any render event.
            await Task.Delay(450).ConfigureAwait(true);

            mainWindow.Width = 1280;
            mainWindow.Height = 820;
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.Show();
            mainWindow.Activate();

            await Task.Delay(350).ConfigureAwait(true);
            WindowScreenshotHelper.CaptureWindow(
                mainWindow,
                Path.Combine(ScreenshotMode.OutputDirectory, "screenshot-hub-main.png"));

            // The settings window is opened over the main window, as its button does, and closed
            // again after the capture.
            var settingsWindow = new HubSettingsWindow(viewModel) { Owner = mainWindow };
            settingsWindow.Show();
            settingsWindow.Activate();
            await Task.Delay(250).ConfigureAwait(true);
            WindowScreenshotHelper.CaptureWindow(
                settingsWindow,
                Path.Combine(ScreenshotMode.OutputDirectory, "screenshot-hub-settings.png"));
            settingsWindow.Close();

            // This SQL admin view model is built here from App.Database and the main view model's
            // scheduler, only for this capture.
            var sqlAdmin = new SqlAdminViewModel(App.Database, viewModel.SchedulerForScreenshots);
            var sqlWindow = new SqlAdminWindow(sqlAdmin)
            {
                Owner = mainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Width = 1280,
                Height = 820
            };
            WindowThemeHelper.Attach(sqlWindow);
            sqlWindow.Show();
            sqlWindow.Activate();

            await Task.Delay(500).ConfigureAwait(true);
            WindowScreenshotHelper.CaptureWindow(
                sqlWindow,
                Path.Combine(ScreenshotMode.OutputDirectory, "screenshot-hub-sql-admin.png"));

            sqlWindow.Close();
            // Exit code 0 ends the process here, so a capture run never leaves the Hub open.
            Application.Current.Shutdown(0);
        }
    }
}
