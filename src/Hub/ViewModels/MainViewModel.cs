/*
 * Drives the hub's main window. It loads saved companion connections from the hub database into
 * Computers, polls every PC on a 20-second DispatcherTimer and, while history is on, stores each
 * refresh as a snapshot. Network scans fill ScanResults. Scan hits, the add dialog and pairing
 * import all pass through AddConnection, which rejects host/port duplicates and persists the list.
 * Language choices go through ApplyLanguage. Awaits use ConfigureAwait(true), so their
 * continuations return to the UI context before bound properties and collections change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelneLia.Companion.Api;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using WelneLia.Hub.Services;
using WelneLia.Localization;
using WelneLia.Services;
using WelneLia.ViewModels;

namespace WelneLia.Hub.ViewModels
{
    internal sealed class MainViewModel : ObservableObject
    {
        private readonly HubDatabaseService _database;
        private readonly ScheduledTaskService _scheduler;
        /// <summary>
        /// One client instance is shared by every MonitoredPcViewModel created here: loaded, added
        /// and demo PCs alike.
        /// </summary>
        private readonly CompanionClient _client = new CompanionClient(null);
        /// <summary>
        /// Created only outside screenshot mode; in the demo it stays null and no polling happens.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _pollTimer;
        /// <summary>
        /// Belongs to the current scan. StartScan cancels the previous source before replacing it,
        /// and CancelScan cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _scanCancellation;
        /// <summary>
        /// False while the constructor runs RebuildLanguageOptions. A fallback language chosen then
        /// is applied but not written to the Language setting.
        /// </summary>
        private bool _settingsReady;
        private string _scanStatusText = string.Empty;
        /// <summary>
        /// This is only the starting value; the scan uses whatever the bound ScanPort holds when it
        /// starts.
        /// </summary>
        private int _scanPort = 8765;
        private string _scanToken = string.Empty;
        private bool _historyEnabled = true;
        private MonitoredPcViewModel _selectedPc;
        private ScanResultViewModel _selectedScanResult;
        private LanguageOption _selectedLanguageOption;
        private bool _isScanning;
        private string _statusBarText;

        public MainViewModel(HubDatabaseService database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            // The scheduler is started here and later passed to every SqlAdminViewModel, so the
            // SQL admin window works with this running instance rather than its own.
            _scheduler = new ScheduledTaskService(_database);
            _scheduler.Start();
            LanguagePacks = new LanguagePackManagerViewModel();

            Computers = new ObservableCollection<MonitoredPcViewModel>();
            ScanResults = new ObservableCollection<ScanResultViewModel>();
            LanguageOptions = new ObservableCollection<LanguageOption>();
            foreach (CompanionConnection connection in HubConnectionStore.Load(_database))
            {
                Computers.Add(new MonitoredPcViewModel(connection, _client));
            }

            // Assigned through the property. If the stored value is false, SetProperty sees a
            // change from the default true and SetHistoryEnabled writes false back; if it is true,
            // nothing is written.
            HistoryEnabled = _database.IsHistoryEnabled();
            ScanSubnetsText = string.Join(", ", NetworkScanService.GetLocalSubnets());
            DatabasePath = _database.DatabasePath;

            StatusBarText = Loc.Get("Hub.Status.Ready");

            // RebuildLanguageOptions may switch to a fallback language and sets the selection
            // itself. SyncSelectedLanguageOption then changes the selection only when a matching
            // option exists and is not already selected.
            RebuildLanguageOptions();
            SyncSelectedLanguageOption();
            _settingsReady = true;
            LanguagePackService.PacksChanged += OnLanguagePacksChanged;

            // The commands must exist before SelectedPc is first assigned, because the SelectedPc
            // and IsScanning setters call RaiseCanExecuteChanged on them and would throw on null.
            ScanNetworkCommand = new RelayCommand(_ => StartScan(), _ => !IsScanning);
            CancelScanCommand = new RelayCommand(_ => CancelScan(), _ => IsScanning);
            AddComputerCommand = new RelayCommand(_ => AddComputer(), _ => true);
            RemoveComputerCommand = new RelayCommand(_ => RemoveComputer(), _ => SelectedPc != null);
            RefreshSelectedCommand = new RelayCommand(_ => RefreshSelected(), _ => SelectedPc != null && !SelectedPc.IsRefreshing);
            RefreshAllCommand = new RelayCommand(_ => RefreshAll(), _ => Computers.Count > 0);
            AddScanResultCommand = new RelayCommand(_ => AddScanResult(), _ => SelectedScanResult != null);
            ImportPairingJsonCommand = new RelayCommand(_ => ImportPairingJson(), _ => true);
            OpenSqlAdminCommand = new RelayCommand(_ => OpenSqlAdmin(), _ => true);
            OpenSettingsCommand = new RelayCommand(_ => ShowSettingsWindow(), _ => true);

            if (Computers.Count > 0)
            {
                SelectedPc = Computers[0];
            }

            // Screenshot mode shows fixed demo data and starts neither the poll timer nor the
            // first refresh.
            if (ScreenshotMode.IsActive)
            {
                PrepareScreenshotDemo();
            }
            else
            {
                _pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                _pollTimer.Tick += async (_, __) => await RefreshAllAsync().ConfigureAwait(true);
                _pollTimer.Start();
                // The first refresh is fire-and-forget, so the constructor returns without waiting
                // for any PC to answer.
                _ = RefreshAllAsync();
            }

            // Subscribed last; each language change rebuilds the options, refreshes the pack list
            // and resets the status bar.
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        public ObservableCollection<MonitoredPcViewModel> Computers { get; }

        public ObservableCollection<ScanResultViewModel> ScanResults { get; }

        public ObservableCollection<LanguageOption> LanguageOptions { get; }

        public LanguagePackManagerViewModel LanguagePacks { get; }

        internal ScheduledTaskService SchedulerForScreenshots => _scheduler;

        public string DatabasePath { get; }

        public MonitoredPcViewModel SelectedPc
        {
            get => _selectedPc;
            set
            {
                // Runs only on an actual change. It re-evaluates the two commands that need a
                // selection and notifies HasSelectedPc, which has no backing field of its own.
                if (SetProperty(ref _selectedPc, value))
                {
                    RemoveComputerCommand.RaiseCanExecuteChanged();
                    RefreshSelectedCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(HasSelectedPc));
                }
            }
        }

        public ScanResultViewModel SelectedScanResult
        {
            get => _selectedScanResult;
            set
            {
                if (SetProperty(ref _selectedScanResult, value))
                {
                    AddScanResultCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public LanguageOption SelectedLanguageOption
        {
            get => _selectedLanguageOption;
            set
            {
                // Null is ignored, so a bound selector cannot clear the language choice.
                // ApplyLanguage runs only when the selected option really changed.
                if (value == null || !SetProperty(ref _selectedLanguageOption, value))
                {
                    return;
                }

                ApplyLanguage(value.Language);
            }
        }

        public bool HistoryEnabled
        {
            get => _historyEnabled;
            set
            {
                if (!SetProperty(ref _historyEnabled, value))
                {
                    return;
                }

                // Persisted at once. RefreshPcAsync reads this property on every refresh, so
                // turning it off stops snapshot writes from the next refresh on.
                _database.SetHistoryEnabled(value);
            }
        }

        public bool HasSelectedPc => SelectedPc != null;

        public int ScanPort
        {
            get => _scanPort;
            set => SetProperty(ref _scanPort, value);
        }

        public string ScanToken
        {
            get => _scanToken;
            set => SetProperty(ref _scanToken, value);
        }

        public string ScanSubnetsText { get; }

        public string ScanStatusText
        {
            get => _scanStatusText;
            private set => SetProperty(ref _scanStatusText, value);
        }

        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                if (SetProperty(ref _isScanning, value))
                {
                    ScanNetworkCommand.RaiseCanExecuteChanged();
                    CancelScanCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string StatusBarText
        {
            get => _statusBarText;
            private set => SetProperty(ref _statusBarText, value);
        }

        public RelayCommand ScanNetworkCommand { get; }

        public RelayCommand CancelScanCommand { get; }

        public RelayCommand AddComputerCommand { get; }

        public RelayCommand RemoveComputerCommand { get; }

        public RelayCommand RefreshSelectedCommand { get; }

        public RelayCommand RefreshAllCommand { get; }

        public RelayCommand AddScanResultCommand { get; }

        public RelayCommand ImportPairingJsonCommand { get; }

        public RelayCommand OpenSqlAdminCommand { get; }

        public RelayCommand OpenSettingsCommand { get; }

        private async void StartScan()
        {
            // Old hits and the selection are cleared first; the null selection also disables
            // AddScanResultCommand.
            ScanResults.Clear();
            SelectedScanResult = null;
            // Any earlier source is cancelled before it is replaced, so a scan still running
            // cannot keep going under the old token.
            _scanCancellation?.Cancel();
            _scanCancellation = new CancellationTokenSource();
            IsScanning = true;
            ScanStatusText = Loc.Get("Hub.Scan.Starting");
            StatusBarText = Loc.Get("Hub.Status.Scanning");

            // Progress<T> captures the UI context here, so the callbacks may set bound properties
            // directly. Progress posted after a cancel is dropped, so it cannot overwrite the
            // cancelled message.
            CancellationToken scanToken = _scanCancellation.Token;
            var progress = new Progress<NetworkScanProgress>(p =>
            {
                if (!scanToken.IsCancellationRequested)
                    ScanStatusText = Loc.Format("Hub.Scan.Progress", p.CurrentHost, p.Completed, p.Total);
            });

            try
            {
                // Hits are added only after the whole scan completes; until then, progress only
                // changes the status text.
                IReadOnlyList<ApiProbeResult> results = await NetworkScanService
                    .ScanAsync(ScanPort, ScanToken, progress, _scanCancellation.Token)
                    .ConfigureAwait(true);

                foreach (ApiProbeResult result in results)
                {
                    ScanResults.Add(new ScanResultViewModel(result));
                }

                // For example, three hits give the FoundCount text with 3 and zero hits give the
                // None text. The status bar mirrors the scan status.
                ScanStatusText = results.Count == 0
                    ? Loc.Get("Hub.Scan.None")
                    : Loc.Format("Hub.Scan.FoundCount", results.Count);
                StatusBarText = ScanStatusText;
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves ScanResults empty. The finally block resets IsScanning,
                // which re-enables Scan and disables Cancel.
                ScanStatusText = Loc.Get("Hub.Scan.Cancelled");
                StatusBarText = ScanStatusText;
            }
            finally
            {
                IsScanning = false;
            }
        }

        private void CancelScan()
        {
            _scanCancellation?.Cancel();
        }

        internal void OpenSqlAdmin()
        {
            // Each open builds a fresh SqlAdminViewModel over the same database and the running
            // scheduler. ShowDialog blocks until the window closes.
            var sqlVm = new SqlAdminViewModel(_database, _scheduler);
            var window = new SqlAdminWindow(sqlVm)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Public because the language pack prompt opens it too. The window gets this view model,
        /// so its bindings reach the same settings.
        /// </summary>
        public void ShowSettingsWindow()
        {
            var window = new HubSettingsWindow(this)
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            window.ShowDialog();
        }

        private void AddComputer()
        {
            var dialog = new AddPcWindow
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            // A cancelled dialog, or one that returns no connection, adds nothing.
            if (dialog.ShowDialog() != true || dialog.ResultConnection == null)
            {
                return;
            }

            AddConnection(dialog.ResultConnection);
        }

        private void AddScanResult()
        {
            if (SelectedScanResult == null)
            {
                return;
            }

            ApiProbeResult result = SelectedScanResult.Result;
            // A host that needs a token, found while no scan token was typed, opens the add dialog
            // pre-filled with its host, port, host name and an empty token, so the user can supply
            // one.
            if (result.RequiresToken && string.IsNullOrWhiteSpace(ScanToken))
            {
                var dialog = new AddPcWindow(result.Host, result.Port, string.Empty, result.HostName)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };

                if (dialog.ShowDialog() != true || dialog.ResultConnection == null)
                {
                    return;
                }

                AddConnection(dialog.ResultConnection);
                return;
            }

            // A probe with a blank HostName is listed under its Host.
            string displayName = string.IsNullOrWhiteSpace(result.HostName) ? result.Host : result.HostName;
            AddConnection(new CompanionConnection
            {
                DisplayName = displayName,
                Host = result.Host,
                Port = result.Port,
                Token = ScanToken ?? string.Empty,
            });
        }

        private void ImportPairingJson()
        {
            var dialog = new ImportPairingWindow
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };

            if (dialog.ShowDialog() != true || dialog.ResultConnection == null)
            {
                return;
            }

            AddConnection(dialog.ResultConnection);
        }

        private void AddConnection(CompanionConnection connection)
        {
            // Host matches ignore case and ports must be equal. For example, "PC-A" and "pc-a" on
            // the same port are duplicates, while the same host on two ports is not.
            bool exists = Computers.Any(c =>
                string.Equals(c.Connection.Host, connection.Host, StringComparison.OrdinalIgnoreCase)
                && c.Connection.Port == connection.Port);

            if (exists)
            {
                System.Windows.MessageBox.Show(
                    Loc.Get("Hub.Dialog.AlreadyListed"),
                    Loc.Get("Hub.Dialog.Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // The new PC is added, selected and saved, then refreshed in the background; that
            // refresh is stored as history like a polled one.
            var vm = new MonitoredPcViewModel(connection, _client);
            Computers.Add(vm);
            SelectedPc = vm;
            SaveConnections();
            _ = RefreshPcAsync(vm);
        }

        private void RemoveComputer()
        {
            if (SelectedPc == null)
            {
                return;
            }

            if (System.Windows.MessageBox.Show(
                    Loc.Format("Hub.Dialog.RemoveConfirm", SelectedPc.DisplayName),
                    Loc.Get("Hub.Dialog.Title"),
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question)
                != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            // Selection moves to the first remaining PC, or to null when the list is empty, which
            // disables Remove and RefreshSelected.
            Computers.Remove(SelectedPc);
            SelectedPc = Computers.FirstOrDefault();
            SaveConnections();
        }

        private async void RefreshSelected()
        {
            // The PC is taken once, so a selection changed or removed during the await does not
            // affect the messages.
            MonitoredPcViewModel pc = SelectedPc;
            if (pc == null)
            {
                return;
            }

            StatusBarText = Loc.Format("Hub.Status.RefreshingOne", pc.DisplayName);
            await RefreshPcAsync(pc).ConfigureAwait(true);
            StatusBarText = Loc.Format("Hub.Status.RefreshedOne", pc.DisplayName);
        }

        private async void RefreshAll()
        {
            await RefreshAllAsync().ConfigureAwait(true);
        }

        private async Task RefreshAllAsync()
        {
            if (Computers.Count == 0)
            {
                return;
            }

            StatusBarText = Loc.Get("Hub.Status.RefreshingAll");
            // The loop runs over a copy, so adding or removing PCs during the awaits cannot break
            // it; a PC removed mid-pass is still refreshed once. PCs are refreshed one after
            // another, not in parallel.
            foreach (MonitoredPcViewModel pc in Computers.ToList())
            {
                await RefreshPcAsync(pc).ConfigureAwait(true);
            }

            // "T" is the long time pattern of the current culture.
            StatusBarText = Loc.Format("Hub.Status.RefreshedAll", DateTime.Now.ToString("T"));
        }

        private async Task RefreshPcAsync(MonitoredPcViewModel pc)
        {
            // CancellationToken.None means no refresh started here can be cancelled.
            PcRefreshSnapshot snapshot = await pc.RefreshAsync(CancellationToken.None).ConfigureAwait(true);
            // Nothing is stored without a snapshot or while history is off. Snapshots are keyed by
            // the connection's Id.
            if (snapshot == null || !HistoryEnabled)
            {
                return;
            }

            _database.SaveSnapshot(pc.Connection.Id, snapshot.HostName, snapshot.Quicklook, snapshot.Sensors, snapshot.Alerts);
        }

        private void SaveConnections()
        {
            // Writes the whole current list, in display order, on every add or remove.
            HubConnectionStore.Save(_database, Computers.Select(c => c.Connection));
        }

        private void ApplyLanguage(AppLanguage language)
        {
            // Selecting the active language again skips the reapply, the setting write and the
            // pack prompt.
            if (LocalizationService.CurrentLanguage == language)
            {
                return;
            }

            LocalizationService.Apply(language);
            // Branding runs after Apply so that the hub texts are written once the new language is
            // in place.
            Helpers.HubSqlAdminBranding.Apply();

            if (_settingsReady)
            {
                try
                {
                    // A failed write is ignored; the language stays applied for this session.
                    _database.SetSetting("Language", LocalizationService.ToSettingValue(language));
                }
                catch
                {
                }
            }

            if (LanguagePackService.CurrentLanguageNeedsLanguagePack())
            {
                // Fire-and-forget; the prompt runs synchronously anyway.
                _ = PromptLanguagePackDownloadAsync();
            }
        }

        /// <summary>
        /// The Yes/No dialog is modal. Yes opens the download page and then the settings window,
        /// and the returned Task is always already complete.
        /// </summary>
        private Task PromptLanguagePackDownloadAsync()
        {
            if (!ThemedDialogHelper.ShowYesNo(
                    null,
                    Loc.Get("Main.LanguagePack.Missing.Title"),
                    Loc.Get("Main.LanguagePack.Missing.Message")))
            {
                return Task.CompletedTask;
            }

            LanguagePackService.OpenDownloadPage();
            ShowSettingsWindow();
            return Task.CompletedTask;
        }

        public void RebuildLanguageOptions()
        {
            // Read before Clear, because the rebuild compares the new options against it.
            AppLanguage current = LocalizationService.CurrentLanguage;
            LanguageOptions.Clear();
            // Options appear in this fixed order, each only when its UI language is available.
            AddLanguageOptionIfAvailable(AppLanguage.German, "Main.Button.Language.ToGerman");
            AddLanguageOptionIfAvailable(AppLanguage.English, "Main.Button.Language.ToEnglish");
            AddLanguageOptionIfAvailable(AppLanguage.French, "Main.Button.Language.ToFrench");
            AddLanguageOptionIfAvailable(AppLanguage.Spanish, "Main.Button.Language.ToSpanish");
            AddLanguageOptionIfAvailable(AppLanguage.Italian, "Main.Button.Language.ToItalian");
            AddLanguageOptionIfAvailable(AppLanguage.Polish, "Main.Button.Language.ToPolish");

            if (LanguageOptions.Count == 0)
            {
                // With no language available, English is still offered and applied.
                LanguageOptions.Add(new LanguageOption(AppLanguage.English, "Main.Button.Language.ToEnglish"));
                ApplyLanguage(AppLanguage.English);
                current = AppLanguage.English;
            }
            else if (!LanguageOptions.Any(o => o.Language == current))
            {
                // Example: if Polish is current but unavailable, German is chosen when offered;
                // with only English and French offered, English, the first entry, is chosen.
                AppLanguage fallback = LanguageOptions.Any(o => o.Language == AppLanguage.German)
                    ? AppLanguage.German
                    : LanguageOptions[0].Language;
                ApplyLanguage(fallback);
                current = fallback;
            }

            // Set through the field rather than the property, so the setter's ApplyLanguage does
            // not run again. The notification re-points the bound selector at the new option
            // instance.
            _selectedLanguageOption = LanguageOptions.FirstOrDefault(o => o.Language == current)
                ?? LanguageOptions.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedLanguageOption));
        }

        private void AddLanguageOptionIfAvailable(AppLanguage language, string labelKey)
        {
            if (LanguagePackService.IsUiLanguageAvailable(language))
            {
                LanguageOptions.Add(new LanguageOption(language, labelKey));
            }
        }

        private void RefreshLocalizedText()
        {
            RebuildLanguageOptions();
            LanguagePacks.Refresh();
            OnPropertyChanged(nameof(ScanSubnetsText));
            // Resets the status bar to Ready, replacing any scan or refresh message still shown.
            StatusBarText = Loc.Get("Hub.Status.Ready");
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            RefreshLocalizedText();
        }

        private void OnLanguagePacksChanged(object sender, EventArgs e)
        {
            // A change in the pack list only rebuilds the options. That can still switch language
            // when the current one is no longer available.
            RebuildLanguageOptions();
        }

        private void SyncSelectedLanguageOption()
        {
            AppLanguage current = LocalizationService.CurrentLanguage;
            LanguageOption match = LanguageOptions.FirstOrDefault(o => o.Language == current);
            // Nothing changes when the current language has no option or that option is already
            // selected.
            if (match == null || ReferenceEquals(_selectedLanguageOption, match))
            {
                return;
            }

            _selectedLanguageOption = match;
            OnPropertyChanged(nameof(SelectedLanguageOption));
        }

        /// <summary>
        /// The demo PCs are added to Computers but never saved, so the stored connections are left
        /// as they were.
        /// </summary>
        private void PrepareScreenshotDemo()
        {
            var gamingConnection = new CompanionConnection
            {
                DisplayName = "Gaming-PC",
                Host = "192.168.1.42",
                Port = 8765,
                Token = "demo-token",
            };
            var officeConnection = new CompanionConnection
            {
                DisplayName = "Office-PC",
                Host = "192.168.1.18",
                Port = 8765,
                Token = "demo-token",
            };

            var gamingPc = new MonitoredPcViewModel(gamingConnection, _client);
            gamingPc.ApplyDemoSnapshot(new PcRefreshSnapshot
            {
                HostName = "DESKTOP-GAMING",
                Quicklook = new QuicklookSnapshot
                {
                    CpuLoad = 24.5,
                    GpuLoad = 38,
                    MemoryLoad = 61,
                    CpuTemp = 52,
                    GpuTemp = 58,
                    ActiveAlerts = 1,
                },
                Sensors = new List<SensorSnapshot>
                {
                    new SensorSnapshot
                    {
                        Name = "CPU Package",
                        Value = 52,
                        Unit = "°C",
                        Type = "Temperature",
                        Severity = "Normal",
                        Group = "AMD Ryzen 7",
                        HardwareName = "AMD Ryzen 7",
                        HardwareType = "Cpu",
                        TileTitle = "CPU Package",
                        DisplayValue = "52 °C",
                        DisplayMin = "Min 40 °C",
                        DisplayMax = "Max 85 °C",
                        GroupSortOrder = 10,
                        HasReading = true,
                        History = new double[] { 48, 49, 50, 51, 52 },
                    },
                    new SensorSnapshot
                    {
                        Name = "GPU Hot Spot",
                        Value = 58,
                        Unit = "°C",
                        Type = "Temperature",
                        Severity = "Warning",
                        Group = "NVIDIA GeForce",
                        HardwareName = "NVIDIA GeForce",
                        HardwareType = "Gpu",
                        TileTitle = "GPU Hot Spot",
                        DisplayValue = "58 °C",
                        DisplayMin = "Min 42 °C",
                        DisplayMax = "Max 72 °C",
                        GroupSortOrder = 20,
                        HasReading = true,
                        History = new double[] { 52, 54, 55, 57, 58 },
                    },
                    new SensorSnapshot
                    {
                        Name = "CPU Total",
                        Value = 24,
                        Unit = "%",
                        Type = "Load",
                        Severity = "Normal",
                        Group = "AMD Ryzen 7",
                        HardwareName = "AMD Ryzen 7",
                        HardwareType = "Cpu",
                        TileTitle = "CPU Total",
                        DisplayValue = "24 %",
                        DisplayMin = "Min 5 %",
                        DisplayMax = "Max 88 %",
                        GroupSortOrder = 10,
                        ShowUsageBar = true,
                        UsageBarPercent = 24,
                        HasReading = true,
                        History = new double[] { 12, 15, 18, 22, 24 },
                    },
                },
                Alerts = new List<AlertSnapshot>
                {
                    new AlertSnapshot { Name = "GPU Hot Spot", Severity = "Warning", Value = 58, Message = "58 °C" },
                },
            });

            var officePc = new MonitoredPcViewModel(officeConnection, _client);
            // The office demo PC has only quick-look values, with no sensors or alerts.
            officePc.ApplyDemoSnapshot(new PcRefreshSnapshot
            {
                HostName = "DESKTOP-OFFICE",
                Quicklook = new QuicklookSnapshot
                {
                    CpuLoad = 8,
                    GpuLoad = 4,
                    MemoryLoad = 42,
                    CpuTemp = 41,
                    GpuTemp = 36,
                    ActiveAlerts = 0,
                },
            });

            Computers.Add(gamingPc);
            Computers.Add(officePc);
            SelectedPc = gamingPc;
            // RefreshAllCommand's predicate reads Computers.Count, which nothing above reports to
            // the command. So it and the selection-dependent commands and HasSelectedPc are raised
            // explicitly.
            RefreshAllCommand.RaiseCanExecuteChanged();
            RemoveComputerCommand.RaiseCanExecuteChanged();
            RefreshSelectedCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(HasSelectedPc));
        }
    }
}
