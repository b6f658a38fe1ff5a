using System.Windows;
using WelneLia.Helpers;
using WelneLia.Hub.Helpers;
using WelneLia.Hub.Services;
using WelneLia.Localization;

namespace WelneLia.Hub
{
    public partial class App : Application
    {
        /// <summary>
        /// The hub database, opened at start and disposed on exit; the main window reads it.
        /// </summary>
        public static HubDatabaseService Database { get; private set; }

        /// <summary>
        /// Order matters: placement and the saved language need the database, the branding needs
        /// the language's texts, and the main window needs all of them.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (ScreenshotMode.TryParse(e.Args, out string outputDirectory))
            {
                ScreenshotMode.Activate(outputDirectory);
            }

            Database = HubDatabaseService.EnsureReady();
            WindowPlacementHelper.Configure(Database.GetSetting, Database.SetSetting);

            // Screenshot mode takes its language from the arguments; otherwise the saved choice
            // is used, and without one the current (German) language stays.
            AppLanguage language = LocalizationService.CurrentLanguage;
            if (ScreenshotMode.IsActive)
            {
                language = ScreenshotMode.Language;
            }
            else if (LocalizationService.TryParseSettingValue(Database.GetSetting(HubDatabaseService.LanguageKey), out AppLanguage saved))
            {
                language = saved;
            }

            LocalizationService.Apply(language);
            HubSqlAdminBranding.Apply();
            HelpService.Install();

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Database?.Dispose();
            Database = null;
            base.OnExit(e);
        }
    }
}
