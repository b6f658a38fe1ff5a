/*
 * Hosts the SQL admin view model, rebinds the results grid whenever Results changes, and then
 * tells the view model that the query workflow is complete. Ctrl+Enter and F5 in the editor run
 * the execute command, wheel scrolling over sidebar lists is passed to their enclosing
 * ScrollViewer, and the automation task selection goes to the scheduler. Closing the window
 * unsubscribes from the view model and disposes it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelneLia.Controls;
using WelneLia.Helpers;
using WelneLia.ViewModels;

namespace WelneLia
{
    public partial class SqlAdminWindow : Window
    {
        private SqlAdminViewModel _viewModel;

        public SqlAdminWindow(SqlAdminViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            Closed += (s, e) =>
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.Dispose();
            };
            WindowPlacementHelper.AttachSaveOnClose(this, "SqlAdminWindow");
            WindowPlacementHelper.TryRestore(this, "SqlAdminWindow");
            WindowInitializationHelper.AttachOnLoaded(this, viewModel);
            WindowThemeHelper.Attach(this);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SqlAdminViewModel.Results))
                return;

            // Binding is queued at Background priority, so it runs on the UI thread after pending
            // higher-priority work. Results is read when the queued work runs, not when the event
            // fired.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                (System.Action)(() => BindResultsGrid(_viewModel?.Results)));
        }

        private void BindResultsGrid(DataTable table)
        {
            ResultsGrid.BindResultsTable(table);
            // Called only after the grid holds the table, so the workflow finishes once the
            // results are bound.
            _viewModel?.CompleteQueryWorkflow();
        }

        private void OnSqlEditorPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = DataContext as SqlAdminViewModel;
            if (vm == null) return;

            // Both shortcuts are marked handled even when the command cannot execute, so the
            // editor never receives them; for example, Ctrl+Enter inserts no newline.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (vm.ExecuteCommand.CanExecute(null))
                    vm.ExecuteCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                if (vm.ExecuteCommand.CanExecute(null))
                    vm.ExecuteCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnSidebarListPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is DependencyObject source))
                return;

            ScrollViewer scrollViewer = FindAncestor<ScrollViewer>(source);
            if (scrollViewer == null)
                return;

            // Delta is positive when the wheel turns away from the user, so a Delta of 120 lowers
            // the offset by 120. Marking the event handled stops the list from consuming it.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void OnAutomationTaskSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel?.Scheduler == null)
                return;

            List<ScheduledTaskItemViewModel> selected = AutomationTaskList.SelectedItems
                .Cast<ScheduledTaskItemViewModel>()
                .ToList();

            _viewModel.Scheduler.UpdateSelectedTasks(selected);
        }

        /// <summary>
        /// Starts with the element itself, so a ScrollViewer sender matches directly; returns null
        /// once the root is passed.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
