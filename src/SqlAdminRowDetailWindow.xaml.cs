/*
 * Shows the given row-detail view model in a themed, localized window whose position is saved on
 * close and restored under the key SqlAdminRowDetailWindow.
 */
using System.Windows;
using WelneLia.Helpers;
using WelneLia.ViewModels;

namespace WelneLia
{
    public partial class SqlAdminRowDetailWindow : Window
    {
        public SqlAdminRowDetailWindow(SqlAdminRowDetailViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            WindowThemeHelper.Apply(this);
            WindowThemeHelper.Attach(this);
            WindowPlacementHelper.AttachSaveOnClose(this, "SqlAdminRowDetailWindow");
            // Placement is restored in the constructor, before the window is shown.
            WindowPlacementHelper.TryRestore(this, "SqlAdminRowDetailWindow");
            Localization.LocalizationService.ApplyToWindow(this);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
