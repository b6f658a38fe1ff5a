/*
 * Hosts the SQL admin screen, building its content and binding it to the required view model.
 */
using WelneLia.ViewModels;

namespace WelneLia.Views
{
    public partial class SqlAdminWindow : AppWindow
    {
        public SqlAdminWindow(SqlAdminViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
        }
    }
}
