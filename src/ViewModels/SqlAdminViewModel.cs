/*
 * Backs a window for browsing and editing an SQL database. It lists tables and views, runs typed
 * SQL, shows the results and status, and loads the selected object's columns, indexes and views so
 * indexes and views can be edited. Slow database calls run on the thread pool and post their
 * results back to the dispatcher, where a generation counter per kind of work drops any answer
 * that is stale or was cancelled. IsBusy and IsStructureLoading gate the commands, and each change
 * re-queries CanExecute on the commands that depend on them. A run moves a loading overlay through
 * staged percentages; a failed or non-query run closes it at once, while a successful query keeps
 * it open until CompleteQueryWorkflow is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WelneLia.Helpers;
using WelneLia.Localization;
using WelneLia.Models;
using WelneLia.Services;

namespace WelneLia.ViewModels
{
    public class SqlAdminViewModel : ObservableObject, IAsyncWindowInitializer
    {
        private readonly ISqlAdminDatabase _database;
        /// <summary>
        /// Incremented by each Execute and by CancelExecute. A queued result whose captured number
        /// no longer matches is dropped, so a cancelled or superseded run cannot overwrite newer
        /// output.
        /// </summary>
        private int _executeGeneration;
        /// <summary>
        /// True from Execute until the run fails, is cancelled or completes. Progress posts and
        /// CompleteQueryWorkflow check it, so they do nothing once the workflow has ended.
        /// </summary>
        private bool _queryWorkflowActive;

        private string _sqlText = string.Empty;
        /// <summary>
        /// Holds tables first and then views, in catalog order, and backs FilteredTables.
        /// TableNames and ViewNames keep the two kinds apart for IsSelectedTable and
        /// IsSelectedView.
        /// </summary>
        public ObservableCollection<string> Tables { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> TableNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ViewNames { get; } = new ObservableCollection<string>();

        private string _selectedTable;
        private DataTable _results;

        public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

        private string _statusText;
        private int _selectedMainTabIndex;
        private int _selectedOutputTabIndex;
        private int _selectedStructureTabIndex;

        public ObservableCollection<SqlColumnInfo> StructureColumns { get; } = new ObservableCollection<SqlColumnInfo>();
        public ObservableCollection<SqlIndexInfo> StructureIndexes { get; } = new ObservableCollection<SqlIndexInfo>();
        public ObservableCollection<SqlViewInfo> StructureViews { get; } = new ObservableCollection<SqlViewInfo>();

        private SqlIndexInfo _selectedIndex;
        private SqlViewInfo _selectedViewRow;
        private string _indexEditSql = string.Empty;
        private string _schemaStatusText = string.Empty;
        private bool _isStructureLoading;
        private bool _isBusy;
        /// <summary>
        /// Plays the same role as _executeGeneration for structure loads: only the latest
        /// RequestStructureReload may apply its result or clear IsStructureLoading.
        /// </summary>
        private int _structureGeneration;
        private string _tableFilter = string.Empty;
        private string _resultStatusMessage;
        /// <summary>
        /// Set only when a run succeeds. ShowResultSuccessIcon also requires the message to equal
        /// the localized success text, so any later message hides the icon.
        /// </summary>
        private bool _showResultSuccessIcon;
        private string _executionTimeText;
        private string _rowCountText;

        public TaskSchedulerViewModel Scheduler { get; }

        public string DatabasePath { get; }
        public string DatabaseFolderPath { get; }
        public string DatabaseFileName { get; }

        public string SelectedTable
        {
            get => _selectedTable;
            set
            {
                // SetProperty returns false when the value is unchanged, so picking the same
                // object again keeps any edited SQL. A null or empty value clears the selection
                // without generating a query.
                if (!SetProperty(ref _selectedTable, value) || string.IsNullOrEmpty(value)) return;
                // Builds a capped preview query with quotes doubled, so a name my"t ends up as
                // "my""t" inside the statement.
                SqlText = "SELECT * FROM \"" + EscapeIdentifier(value) + "\" LIMIT 1000;";
                OnPropertyChanged(nameof(IsSelectedView));
                OnPropertyChanged(nameof(IsSelectedTable));
                OnPropertyChanged(nameof(SelectedObjectLabel));
                // RequestStructureReload returns early unless main tab 1 is showing, so this call
                // refreshes only a visible structure view.
                RequestStructureReload();
                // A new selection moves away from main tab 2 and back to tab 0.
                if (SelectedMainTabIndex == 2)
                    SelectedMainTabIndex = 0;
            }
        }

        /// <summary>
        /// Matching is case-insensitive, so "Users" matches a listed "users". A name found in
        /// neither list makes both this and IsSelectedTable false.
        /// </summary>
        public bool IsSelectedView =>
            !string.IsNullOrEmpty(SelectedTable) &&
            ViewNames.Any(v => string.Equals(v, SelectedTable, StringComparison.OrdinalIgnoreCase));

        public bool IsSelectedTable =>
            !string.IsNullOrEmpty(SelectedTable) &&
            TableNames.Any(t => string.Equals(t, SelectedTable, StringComparison.OrdinalIgnoreCase));

        public string SelectedObjectLabel =>
            !string.IsNullOrEmpty(SelectedTable)
                ? SelectedTable
                : Loc.Get("SqlAdmin.Schema.NoSelection");

        public int SelectedMainTabIndex
        {
            get => _selectedMainTabIndex;
            set
            {
                if (!SetProperty(ref _selectedMainTabIndex, value)) return;
                // Switching to tab 1 loads the structure of the current selection, which may have
                // changed while another tab was shown.
                if (value == 1)
                    RequestStructureReload();
            }
        }

        public int SelectedStructureTabIndex
        {
            get => _selectedStructureTabIndex;
            set => SetProperty(ref _selectedStructureTabIndex, value);
        }

        public SqlIndexInfo SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (!SetProperty(ref _selectedIndex, value)) return;
                // Copies the index's own SQL into the editor, or clears the editor when the
                // selection is cleared.
                IndexEditSql = value?.Sql ?? string.Empty;
                RaiseSchemaCommandStates();
            }
        }

        public SqlViewInfo SelectedViewRow
        {
            get => _selectedViewRow;
            set
            {
                if (SetProperty(ref _selectedViewRow, value))
                    RaiseSchemaCommandStates();
            }
        }

        public string IndexEditSql
        {
            get => _indexEditSql;
            set
            {
                if (SetProperty(ref _indexEditSql, value))
                    RaiseSchemaCommandStates();
            }
        }

        public string SchemaStatusText
        {
            get => _schemaStatusText;
            private set => SetProperty(ref _schemaStatusText, value);
        }

        public bool IsStructureLoading
        {
            get => _isStructureLoading;
            private set
            {
                // The structure commands are disabled while a load is in flight, so their
                // CanExecute must be re-queried each time this value flips.
                if (!SetProperty(ref _isStructureLoading, value)) return;
                ((RelayCommand)RefreshStructureCommand).RaiseCanExecuteChanged();
                ((RelayCommand)ApplyIndexCommand).RaiseCanExecuteChanged();
                ((RelayCommand)DropIndexCommand).RaiseCanExecuteChanged();
                ((RelayCommand)DropViewCommand).RaiseCanExecuteChanged();
                ((RelayCommand)NewIndexTemplateCommand).RaiseCanExecuteChanged();
            }
        }

        public int SelectedOutputTabIndex
        {
            get => _selectedOutputTabIndex;
            set => SetProperty(ref _selectedOutputTabIndex, value);
        }

        public string SqlText
        {
            get => _sqlText;
            set => SetProperty(ref _sqlText, value);
        }

        public DataTable Results
        {
            get => _results;
            private set
            {
                // Assigning the current table again returns here, before the dispose below could
                // destroy the table that is still displayed.
                if (ReferenceEquals(_results, value)) return;
                var previous = _results;
                if (SetProperty(ref _results, value))
                {
                    // The replaced table is disposed once it is no longer bound. ResultView is
                    // derived from Results, so its change is raised by hand.
                    previous?.Dispose();
                    OnPropertyChanged(nameof(ResultView));
                }
            }
        }

        public DataView ResultView => Results?.DefaultView;

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Every command whose CanExecute reads IsBusy is re-queried here, including the
                // schema commands.
                if (!SetProperty(ref _isBusy, value)) return;
                ((RelayCommand)ExecuteCommand).RaiseCanExecuteChanged();
                ((RelayCommand)RefreshTablesCommand).RaiseCanExecuteChanged();
                ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
                ((RelayCommand)ClearSqlCommand).RaiseCanExecuteChanged();
                ((RelayCommand)FormatSqlCommand).RaiseCanExecuteChanged();
                RaiseSchemaCommandStates();
            }
        }

        public ICommand ExecuteCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand RefreshTablesCommand { get; }
        public ICommand ClearSqlCommand { get; }
        public ICommand FormatSqlCommand { get; }

        public ICommand RefreshStructureCommand { get; }
        public ICommand ApplyIndexCommand { get; }
        public ICommand DropIndexCommand { get; }
        public ICommand DropViewCommand { get; }
        public ICommand NewIndexTemplateCommand { get; }

        public string TableFilter
        {
            get => _tableFilter;
            set
            {
                if (SetProperty(ref _tableFilter, value))
                {
                    OnPropertyChanged(nameof(FilteredTables));
                    OnPropertyChanged(nameof(FilteredTableNames));
                    OnPropertyChanged(nameof(FilteredViewNames));
                }
            }
        }

        public IEnumerable<string> FilteredTables =>
            string.IsNullOrWhiteSpace(TableFilter)
                ? Tables
                : Tables.Where(t => t.IndexOf(TableFilter, StringComparison.OrdinalIgnoreCase) >= 0);

        public IEnumerable<string> FilteredTableNames =>
            FilterCollection(TableNames);

        public IEnumerable<string> FilteredViewNames =>
            FilterCollection(ViewNames);

        private IEnumerable<string> FilterCollection(IEnumerable<string> source) =>
            string.IsNullOrWhiteSpace(TableFilter)
                ? source
                : source.Where(t => t.IndexOf(TableFilter, StringComparison.OrdinalIgnoreCase) >= 0);

        public string ResultStatusMessage
        {
            get => _resultStatusMessage;
            private set
            {
                if (SetProperty(ref _resultStatusMessage, value))
                    OnPropertyChanged(nameof(ShowResultSuccessIcon));
            }
        }

        public bool ShowResultSuccessIcon =>
            _showResultSuccessIcon && ResultStatusMessage == Loc.Get("SqlAdmin.Status.Success");

        public string ExecutionTimeText
        {
            get => _executionTimeText;
            private set => SetProperty(ref _executionTimeText, value);
        }

        public string RowCountText
        {
            get => _rowCountText;
            private set => SetProperty(ref _rowCountText, value);
        }

        public string ConnectionStatusText => Loc.Get("SqlAdmin.Sidebar.Connected");
        public string ServerDisplayText => Loc.Get("SqlAdmin.Sidebar.Server");
        public string DatabaseDisplayText => Loc.Format("SqlAdmin.Sidebar.DatabaseFile", DatabaseFileName);

        public SqlAdminViewModel(ISqlAdminDatabase database, ScheduledTaskService scheduler)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            Scheduler = new TaskSchedulerViewModel(
                scheduler ?? throw new ArgumentNullException(nameof(scheduler)));
            // The path is made absolute once. For a root path GetDirectoryName returns null, and
            // the full path is then used as the folder.
            var fullPath = Path.GetFullPath(database.DatabasePath);
            DatabasePath = fullPath;
            DatabaseFolderPath = Path.GetDirectoryName(fullPath) ?? fullPath;
            DatabaseFileName = Path.GetFileName(fullPath);

            ExecuteCommand = new RelayCommand(_ => Execute(), _ => !IsBusy);
            CancelCommand = new RelayCommand(_ => CancelExecute(), _ => IsBusy);
            RefreshTablesCommand = new RelayCommand(_ => RefreshTables(), _ => !IsBusy);
            ClearSqlCommand = new RelayCommand(_ => SqlText = string.Empty, _ => !IsBusy);
            FormatSqlCommand = new RelayCommand(_ => FormatSql(), _ => !IsBusy);
            // Refreshing the structure is blocked both while a query runs and while another
            // structure load is in flight.
            RefreshStructureCommand = new RelayCommand(_ => RequestStructureReload(), _ => !IsBusy && !IsStructureLoading);
            ApplyIndexCommand = new RelayCommand(_ => ApplyIndex(), _ => CanApplyIndex());
            // A parameter that is an SqlIndexInfo is used as given; any other parameter, including
            // null, falls back to SelectedIndex.
            DropIndexCommand = new RelayCommand(p => DropIndex(p as SqlIndexInfo ?? SelectedIndex), _ => CanDropIndex());
            DropViewCommand = new RelayCommand(p => DropView(p as SqlViewInfo ?? SelectedViewRow), _ => CanDropView());
            // Index templates are offered only for listed tables that are not protected, and never
            // for views.
            NewIndexTemplateCommand = new RelayCommand(_ => InsertNewIndexTemplate(), _ => IsSelectedTable && !IsBusy && !IsStructureLoading && !SqlSystemSchemaGuard.IsProtectedTable(SelectedTable));
            ResultStatusMessage = Loc.Get("SqlAdmin.Status.Initial");
            StatusText = ResultStatusMessage;
            // The overlay opened here stays up until InitializeAsync finishes, whatever the
            // outcome.
            LoadingOverlay.Begin("SqlAdmin.Loading.Title", "SqlAdmin.Loading.Step.Tables");
            // The static event keeps a reference to this instance until Dispose unsubscribes it.
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        public async Task InitializeAsync()
        {
            try
            {
                LoadingOverlay.Report(30, "SqlAdmin.Loading.Step.Tables");
                // Reads the catalog on the thread pool. ConfigureAwait(true) resumes on the
                // captured context, so the observable collections are filled there.
                var catalog = await Task.Run(() => _database.GetSchemaCatalog()).ConfigureAwait(true);
                ApplySchemaCatalog(catalog);

                if (Tables.Count == 0)
                    StatusText = Loc.Get("SqlAdmin.Status.NoTables");

                LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
            }
            finally
            {
                // Closes the overlay even when reading the catalog throws; the exception still
                // reaches the caller.
                LoadingOverlay.Complete();
            }
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // While a query runs its messages are left alone. Only the two idle messages are
            // rebuilt, so existing result messages keep the language they were created in.
            if (IsBusy) return;
            if (Tables.Count == 0)
            {
                _showResultSuccessIcon = false;
                ResultStatusMessage = Loc.Get("SqlAdmin.Status.NoTables");
                StatusText = ResultStatusMessage;
            }
            else if (Results == null)
            {
                _showResultSuccessIcon = false;
                ResultStatusMessage = Loc.Get("SqlAdmin.Status.Initial");
                StatusText = ResultStatusMessage;
            }

            // These properties read Loc on every access, so raising them makes bindings fetch text
            // in the new language.
            OnPropertyChanged(nameof(ShowResultSuccessIcon));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ServerDisplayText));
            OnPropertyChanged(nameof(DatabaseDisplayText));
            OnPropertyChanged(nameof(SelectedObjectLabel));
        }

        private void FormatSql()
        {
            // Text that is only whitespace is left as typed.
            if (string.IsNullOrWhiteSpace(SqlText))
                return;
            SqlText = SqlFormatter.Format(SqlText);
        }

        /// <summary>
        /// Unhooks the language event and disposes the scheduler. It also disposes the current
        /// result table through the Results setter.
        /// </summary>
        public void Dispose()
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            Scheduler?.Dispose();
            Results = null;
        }

        public void Execute()
        {
            // The input is trimmed before validation and execution, so leading and trailing
            // whitespace is not passed on.
            var sql = SqlText?.Trim();
            if (string.IsNullOrEmpty(sql))
            {
                ShowOutputMessage(Loc.Get("SqlAdmin.Status.EnterSql"));
                return;
            }

            string policyMessage;
            // A rejected statement never reaches the database, and the policy's message is shown
            // on the output tab.
            if (!SqlAdminPolicy.TryValidate(sql, out policyMessage))
            {
                ShowOutputMessage(SqlAdminPolicy.FormatViolationMessage(policyMessage));
                return;
            }

            IsBusy = true;
            _queryWorkflowActive = true;
            StatusText = Loc.Get("SqlAdmin.Status.Running");
            LoadingOverlay.Begin("SqlAdmin.Execute.Title", "SqlAdmin.Execute.Step.Prepare");
            LoadingOverlay.Report(12, "SqlAdmin.Execute.Step.Prepare");

            // The continuation below captures this number. Any later Execute or CancelExecute
            // changes the counter and orphans this run.
            var generation = ++_executeGeneration;

            Task.Run(() =>
            {
                // This runs on a pool thread, so progress is posted to the dispatcher rather than
                // set directly.
                ReportExecuteProgress(30, "SqlAdmin.Execute.Step.Run");
                return _database.ExecuteAdminSql(sql);
            }).ContinueWith(t =>
            {
                // Results are queued at Background priority, so the UI thread handles them after
                // pending input and rendering. When Application.Current is null, nothing is
                // applied.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A stale result is dropped without touching IsBusy or the overlay, because
                    // the newer run or the cancel now owns them.
                    if (generation != _executeGeneration)
                        return;

                    if (t.IsFaulted)
                    {
                        _queryWorkflowActive = false;
                        IsBusy = false;
                        LoadingOverlay.Complete();
                        // Exceptions thrown by ExecuteAdminSql end up here. The innermost
                        // exception's message is shown, or a dash when none is available.
                        ShowOutputMessage(Loc.Format("SqlAdmin.Status.Error", "SQL", t.Exception?.GetBaseException().Message ?? "—"));
                        return;
                    }

                    if (t.IsCanceled)
                    {
                        _queryWorkflowActive = false;
                        IsBusy = false;
                        LoadingOverlay.Complete();
                        return;
                    }

                    // Results that come back normally, whether they succeeded or failed, go to
                    // ApplyExecutionResult, which decides whether to close the workflow now.
                    LoadingOverlay.Report(68, "SqlAdmin.Execute.Step.Read");
                    ApplyExecutionResult(t.Result);
                }), DispatcherPriority.Background);
            });
        }

        internal void CompleteQueryWorkflow()
        {
            // Returns early once a cancel, a failure or an earlier call has ended the workflow, so
            // repeated calls do nothing.
            if (!_queryWorkflowActive)
                return;
            _queryWorkflowActive = false;
            IsBusy = false;
            LoadingOverlay.Report(100, "SqlAdmin.Execute.Step.Display");
            LoadingOverlay.Complete();
        }

        private void ReportExecuteProgress(int percent, string statusKey)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Progress posted after the workflow has ended is ignored instead of being
                // reported to the overlay.
                if (_queryWorkflowActive)
                    LoadingOverlay.Report(percent, statusKey);
            }), DispatcherPriority.Normal);
        }

        private void CancelExecute()
        {
            if (!IsBusy)
                return;

            // Bumping the generation makes the pending continuation discard whatever the cancelled
            // run returns.
            _executeGeneration++;
            _database.CancelAdminSql();
            _queryWorkflowActive = false;
            IsBusy = false;
            LoadingOverlay.Complete();
            ShowOutputMessage(Loc.Get("SqlAdmin.Status.QueryCancelled"));
        }

        private void ApplyExecutionResult(SqlAdminResult result)
        {
            // The duration text is built once and reused for the timing label, the status line and
            // any error message.
            var durationText = FormatDuration(result.Duration);
            ExecutionTimeText = Loc.Format("SqlAdmin.Status.ExecutionTime", durationText);

            if (!result.Success)
            {
                // A failed run clears the previous grid, which disposes its table.
                Results = null;
                _showResultSuccessIcon = false;
                if (result.Cancelled)
                    ShowOutputMessage(Loc.Get("SqlAdmin.Status.QueryCancelled"));
                else
                    ShowOutputMessage(Loc.Format("SqlAdmin.Status.Error", durationText, result.ErrorMessage));
                CompleteQueryWorkflow();
                return;
            }

            _showResultSuccessIcon = true;

            // A successful query leaves IsBusy set and the overlay at 84%. The workflow stays open
            // until CompleteQueryWorkflow is called.
            if (result.IsQuery)
            {
                LoadingOverlay.Report(84, "SqlAdmin.Execute.Step.Display");
                Results = result.ResultTable;
                var rows = result.ResultTable?.Rows.Count ?? 0;
                ResultStatusMessage = Loc.Get("SqlAdmin.Status.Success");
                RowCountText = Loc.Format("SqlAdmin.Status.RowsReturned", rows);
                // When the result is truncated, the limit text is appended, and both texts use the
                // same row count, such as 1000.
                if (result.Truncated)
                    RowCountText += Loc.Format("SqlAdmin.Status.ResultLimited", rows);
                // The grid is on output tab 0; ShowOutputMessage uses tab 1 for messages.
                SelectedOutputTabIndex = 0;
                StatusText = result.StatusMessage + " in " + durationText;
            }
            else
            {
                Results = null;
                ResultStatusMessage = Loc.Get("SqlAdmin.Status.Success");
                // Statements without a result set show the database's own status message in the
                // row-count slot.
                RowCountText = result.StatusMessage;
                StatusText = result.StatusMessage + " in " + durationText;
                CompleteQueryWorkflow();
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, unlike InitializeAsync, so the UI waits while
        /// the catalog is read.
        /// </summary>
        private void RefreshTables()
        {
            var catalog = _database.GetSchemaCatalog();
            ApplySchemaCatalog(catalog);
            if (Tables.Count == 0)
                StatusText = Loc.Get("SqlAdmin.Status.NoTables");
        }

        private void ApplySchemaCatalog(SqlSchemaCatalog catalog)
        {
            // All three lists are rebuilt from scratch. SelectedTable is not touched, so it can
            // name an object that is no longer listed.
            TableNames.Clear();
            ViewNames.Clear();
            Tables.Clear();
            // A null catalog leaves every list empty, and the filtered views are still refreshed
            // so bindings see the empty lists.
            if (catalog == null)
            {
                OnPropertyChanged(nameof(FilteredTables));
                OnPropertyChanged(nameof(FilteredTableNames));
                OnPropertyChanged(nameof(FilteredViewNames));
                return;
            }
            foreach (var t in catalog.Tables)
            {
                TableNames.Add(t);
                Tables.Add(t);
            }
            foreach (var v in catalog.Views)
            {
                ViewNames.Add(v);
                Tables.Add(v);
            }
            // The filtered sequences are computed properties rather than collections, so bindings
            // learn of new contents only through these notifications.
            OnPropertyChanged(nameof(FilteredTables));
            OnPropertyChanged(nameof(FilteredTableNames));
            OnPropertyChanged(nameof(FilteredViewNames));
        }

        private void RequestStructureReload()
        {
            // Loading is skipped unless main tab 1 is showing and something is selected; switching
            // to that tab triggers it again.
            if (SelectedMainTabIndex != 1 || string.IsNullOrEmpty(SelectedTable))
                return;

            var generation = ++_structureGeneration;
            IsStructureLoading = true;
            SchemaStatusText = Loc.Get("SqlAdmin.Schema.Loading");
            // The name and kind are captured now, so the background work and the result handler
            // use the values from this request rather than the selection at the time they run.
            var selectedObject = SelectedTable;
            var isView = IsSelectedView;

            Task.Run(() =>
            {
                // A view has no table structure, so only the view list is fetched and the
                // structure stays null.
                if (isView)
                {
                    List<SqlViewInfo> viewsOnly = _database.GetViews();
                    return (structure: (SqlTableStructure)null, views: viewsOnly);
                }

                SqlTableStructure structure = _database.GetTableStructure(selectedObject);
                List<SqlViewInfo> views = _database.GetViews();
                return (structure: structure, views: views);
            }).ContinueWith(t =>
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // An older load that has been superseded leaves IsStructureLoading to the
                    // newer one.
                    if (generation != _structureGeneration)
                        return;

                    IsStructureLoading = false;
                    if (t.IsFaulted)
                    {
                        // A structure error shows a dash in place of the duration and leaves the
                        // previous lists on screen.
                        SchemaStatusText = Loc.Format("SqlAdmin.Status.Error", "—", t.Exception?.GetBaseException().Message ?? "—");
                        return;
                    }

                    ApplyStructureResult(t.Result.structure, t.Result.views, isView, selectedObject);
                }), DispatcherPriority.Background);
            });
        }

        private void ApplyStructureResult(
            SqlTableStructure structure,
            List<SqlViewInfo> views,
            bool isView,
            string selectedObject)
        {
            // The selections are cleared through their setters, which re-query the schema commands
            // and empty the index editor.
            StructureColumns.Clear();
            StructureIndexes.Clear();
            StructureViews.Clear();
            SelectedIndex = null;
            SelectedViewRow = null;
            IndexEditSql = string.Empty;

            foreach (var v in views ?? Enumerable.Empty<SqlViewInfo>())
                StructureViews.Add(v);

            if (isView)
            {
                // Switches to structure tab 2 and preselects the view's row, matched
                // case-insensitively; if no row matches, the selection stays null.
                SelectedStructureTabIndex = 2;
                SelectedViewRow = StructureViews.FirstOrDefault(
                    v => string.Equals(v.Name, selectedObject, StringComparison.OrdinalIgnoreCase));
                SchemaStatusText = Loc.Get("SqlAdmin.Schema.ViewLoaded");
                return;
            }

            // When GetTableStructure returns null, the columns and indexes stay empty.
            if (structure == null)
            {
                SchemaStatusText = Loc.Get("SqlAdmin.Schema.NotFound");
                return;
            }

            foreach (var c in structure.Columns)
                StructureColumns.Add(c);

            foreach (var idx in structure.Indexes)
                StructureIndexes.Add(idx);

            // The status reports the counts: a table with 4 columns and 2 indexes passes 4 and 2.
            SchemaStatusText = Loc.Format(
                "SqlAdmin.Schema.TableLoaded",
                structure.Columns.Count,
                structure.Indexes.Count);
        }

        /// <summary>
        /// Applying needs a listed table rather than a view, no running query or load, SQL that is
        /// not blank, and a table that is not protected.
        /// </summary>
        private bool CanApplyIndex() =>
            IsSelectedTable && !IsBusy && !IsStructureLoading && !string.IsNullOrWhiteSpace(IndexEditSql)
            && !SqlSystemSchemaGuard.IsProtectedTable(SelectedTable);

        /// <summary>
        /// Automatic indexes and protected indexes cannot be dropped through the selection.
        /// </summary>
        private bool CanDropIndex() =>
            !IsBusy && !IsStructureLoading && SelectedIndex != null
            && !SelectedIndex.IsAuto
            && !SqlSystemSchemaGuard.IsProtectedIndex(SelectedIndex.Name, SelectedIndex.TableName);

        private bool CanDropView()
        {
            if (IsBusy || IsStructureLoading)
                return false;
            // Uses the selected view row if there is one, otherwise the selected object when it is
            // itself a view.
            var name = SelectedViewRow?.Name ?? (IsSelectedView ? SelectedTable : null);
            return !string.IsNullOrEmpty(name)
                && !SqlSystemSchemaGuard.IsProtectedView(name);
        }

        private void ApplyIndex()
        {
            // The trimmed SQL is both what the confirmation shows and what gets applied.
            var sql = IndexEditSql?.Trim();
            if (string.IsNullOrEmpty(sql))
                return;

            if (!ThemedDialogHelper.ShowYesNo(
                null,
                Loc.Get("SqlAdmin.Schema.ApplyConfirm.Title"),
                Loc.Format("SqlAdmin.Schema.ApplyConfirm.Index", sql)))
                return;

            // This runs on the UI thread after confirmation, and only a success triggers a
            // structure reload.
            var result = _database.ApplySchemaIndex(sql);
            ShowSchemaResult(result);
            if (result.Success)
                RequestStructureReload();
        }

        /// <summary>
        /// Automatic and protected indexes are refused here as well as in CanDropIndex, because the
        /// command may pass a row other than the selected one.
        /// </summary>
        private void DropIndex(SqlIndexInfo index)
        {
            if (index == null || index.IsAuto || SqlSystemSchemaGuard.IsProtectedIndex(index.Name, index.TableName))
                return;
            if (!ThemedDialogHelper.ShowYesNo(
                null,
                Loc.Get("SqlAdmin.Schema.DropConfirm.Title"),
                Loc.Format("SqlAdmin.Schema.DropConfirm.Index", index.Name)))
                return;

            // Drops the index by its name within its own table; the structure is reloaded only
            // after a success.
            var result = _database.DropSchemaIndex(index.Name, index.TableName);
            ShowSchemaResult(result);
            if (result.Success)
                RequestStructureReload();
        }

        private void DropView(SqlViewInfo view)
        {
            // Without a view argument, the selected object's name is used.
            var name = view?.Name ?? SelectedTable;
            if (string.IsNullOrEmpty(name) || SqlSystemSchemaGuard.IsProtectedView(name))
                return;
            if (!ThemedDialogHelper.ShowYesNo(
                null,
                Loc.Get("SqlAdmin.Schema.DropConfirm.Title"),
                Loc.Format("SqlAdmin.Schema.DropConfirm.View", name)))
                return;

            var result = _database.DropSchemaView(name);
            ShowSchemaResult(result);
            if (result.Success)
            {
                // The view is gone from the catalog, so the side lists are rebuilt before the
                // structure is reloaded.
                RefreshTables();
                RequestStructureReload();
            }
        }

        private void InsertNewIndexTemplate()
        {
            if (!IsSelectedTable || string.IsNullOrEmpty(SelectedTable))
                return;
            // Uses the first loaded column, or a placeholder when no columns are loaded. For
            // example, table orders with first column id gives CREATE INDEX "idx_orders_id" ON
            // "orders" ("id");
            var firstColumn = StructureColumns.FirstOrDefault()?.Name ?? "column_name";
            IndexEditSql =
                "CREATE INDEX \"idx_" + EscapeIdentifier(SelectedTable) + "_" + EscapeIdentifier(firstColumn) + "\" ON \"" + EscapeIdentifier(SelectedTable)
                + "\" (\"" + EscapeIdentifier(firstColumn) + "\");";
            // Shows structure tab 1 so the generated SQL is visible in the editor.
            SelectedStructureTabIndex = 1;
        }

        private void ShowSchemaResult(SqlAdminResult result)
        {
            if (result.Success)
            {
                // A success shows the database's message followed by the elapsed time in
                // parentheses.
                SchemaStatusText = result.StatusMessage + " (" + FormatDuration(result.Duration) + ")";
                return;
            }
            SchemaStatusText = Loc.Format("SqlAdmin.Status.Error", FormatDuration(result.Duration), result.ErrorMessage);
        }

        private void RaiseSchemaCommandStates()
        {
            ((RelayCommand)ApplyIndexCommand).RaiseCanExecuteChanged();
            ((RelayCommand)DropIndexCommand).RaiseCanExecuteChanged();
            ((RelayCommand)DropViewCommand).RaiseCanExecuteChanged();
            ((RelayCommand)NewIndexTemplateCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Doubles each double quote so the name can sit inside a quoted identifier; null becomes
        /// an empty name.
        /// </summary>
        private static string EscapeIdentifier(string identifier)
        {
            return (identifier ?? string.Empty).Replace("\"", "\"\"");
        }

        private void ShowOutputMessage(string message)
        {
            // Every message hides the success icon, switches to output tab 1 and blanks the timing
            // and row-count texts.
            _showResultSuccessIcon = false;
            ResultStatusMessage = message;
            StatusText = message;
            SelectedOutputTabIndex = 1;
            ExecutionTimeText = string.Empty;
            RowCountText = string.Empty;
            // Raised by hand because the ResultStatusMessage setter stays silent when the same
            // message is shown twice, even though the icon flag may have changed.
            OnPropertyChanged(nameof(ShowResultSuccessIcon));
        }

        private static string FormatDuration(TimeSpan duration)
        {
            // A duration of one second or more is shown in seconds with up to two decimals, so
            // 1.2345 s gives 1.23. Shorter ones are shown in whole milliseconds, so 0.4567 s gives
            // 457.
            if (duration.TotalSeconds >= 1)
                return Loc.Format("SqlAdmin.Duration.Seconds", duration.TotalSeconds.ToString("0.##"));
            return Loc.Format("SqlAdmin.Duration.Milliseconds", duration.TotalMilliseconds.ToString("0"));
        }
    }
}
