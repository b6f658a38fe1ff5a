/*
 * Settings window bound to the shared MainViewModel passed in. It themes itself, restores its
 * placement and saves it on close, applies localized text, and refreshes the view model's language
 * packs each time it loads. Its close and SQL admin buttons hand off to Close and to the view
 * model.
 */
using System;
using System.Windows;
using WelneLia.Helpers;
using WelneLia.Hub.ViewModels;
using WelneLia.Localization;

namespace WelneLia.Hub
{
    internal partial class HubSettingsWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public HubSettingsWindow(MainViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = viewModel;
            WindowThemeHelper.Attach(this);
            WindowPlacementHelper.AttachSaveOnClose(this, "HubSettingsWindow");
            WindowPlacementHelper.TryRestore(this, "HubSettingsWindow");
            LocalizationService.ApplyToWindow(this);
            // LanguageChanged is a static event, so the handler is removed again in OnClosed;
            // otherwise the service would keep the closed window alive and keep resetting its
            // title.
            LocalizationService.LanguageChanged += OnLanguageChanged;
            Closed += OnClosed;

            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel.LanguagePacks.Refresh();
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            Title = Loc.Get("Hub.Settings.Window.Title");
        }

        private void OnClosed(object sender, EventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnOpenSqlAdminClick(object sender, RoutedEventArgs e)
        {
            _viewModel.OpenSqlAdmin();
        }
    }
}
