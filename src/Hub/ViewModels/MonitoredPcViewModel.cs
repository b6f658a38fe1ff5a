/*
 * Drives one remote PC's view in the hub and formats network scan results. RefreshAsync runs one
 * refresh at a time behind a semaphore. It first checks health, then fetches the quicklook
 * figures, sensors, alerts and host name through CompanionClient and packs them into a
 * PcRefreshSnapshot. Every change to bound state is handed to DispatcherHelper.RunOnUi:
 * ApplySnapshot fills the collections and derives the status from alert severities, while
 * ApplyOffline empties them and shows an error. ScanResultViewModel turns an ApiProbeResult into a
 * title and a detail line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using WelneLia.Companion.Api;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using WelneLia.Hub.Helpers;

namespace WelneLia.Hub.ViewModels
{
    internal sealed class MonitoredPcViewModel : ObservableObject
    {
        private readonly CompanionClient _client;
        /// <summary>
        /// One permit, so overlapping RefreshAsync calls queue up instead of clearing and filling
        /// the same collections at the same time.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        private string _statusText;
        private Brush _statusBrush;
        private string _errorMessage = string.Empty;
        private bool _isRefreshing;
        private DateTime? _lastUpdatedLocal;
        /// <summary>
        /// Starts as an empty snapshot so the load and temperature text properties always have an
        /// object to read. It is replaced as a whole, never mutated in place, and
        /// NotifyQuicklookChanged must follow each replacement.
        /// </summary>
        private QuicklookSnapshot _quicklook = new QuicklookSnapshot();
        private string _remoteHostName = string.Empty;

        public MonitoredPcViewModel(CompanionConnection connection, CompanionClient client)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            Sensors = new ObservableCollection<SensorSnapshot>();
            SensorGroups = new ObservableCollection<HubSensorGroupViewModel>();
            Alerts = new ObservableCollection<AlertSnapshot>();
            _statusBrush = Brushes.Gray;
            _statusText = Loc.Get("Hub.Pc.Status.NotYet");
        }

        public CompanionConnection Connection { get; }

        /// <summary>
        /// Falls back to the host when the configured display name is null or whitespace.
        /// </summary>
        public string DisplayName =>
            !string.IsNullOrWhiteSpace(Connection.DisplayName) ? Connection.DisplayName : Connection.Host;

        public string EndpointLabel => Connection.Host + ":" + Connection.Port;

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public Brush StatusBrush
        {
            get => _statusBrush;
            private set => SetProperty(ref _statusBrush, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                // HasError is computed from ErrorMessage, so it gets its own change notification,
                // raised only when SetProperty reports a change.
                if (SetProperty(ref _errorMessage, value))
                {
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

        public bool IsRefreshing
        {
            get => _isRefreshing;
            private set => SetProperty(ref _isRefreshing, value);
        }

        public DateTime? LastUpdatedLocal
        {
            get => _lastUpdatedLocal;
            private set
            {
                // LastUpdatedText is derived from this value and has no backing field, so it is
                // notified here.
                if (SetProperty(ref _lastUpdatedLocal, value))
                {
                    OnPropertyChanged(nameof(LastUpdatedText));
                }
            }
        }

        /// <summary>
        /// "G" gives the current culture's short date plus long time. The dash is shown until the
        /// first successful snapshot has been applied.
        /// </summary>
        public string LastUpdatedText =>
            LastUpdatedLocal.HasValue
                ? LastUpdatedLocal.Value.ToString("G", CultureInfo.CurrentCulture)
                : "—";

        public string RemoteHostName
        {
            get => _remoteHostName;
            private set => SetProperty(ref _remoteHostName, value);
        }

        public ObservableCollection<SensorSnapshot> Sensors { get; }
        public ObservableCollection<HubSensorGroupViewModel> SensorGroups { get; }
        public ObservableCollection<AlertSnapshot> Alerts { get; }

        /// <summary>
        /// These six texts are computed on each read and raise no notifications of their own;
        /// NotifyQuicklookChanged announces them after _quicklook is replaced.
        /// </summary>
        public string CpuLoadText => FormatPercent(_quicklook.CpuLoad);
        public string GpuLoadText => FormatPercent(_quicklook.GpuLoad);
        public string MemoryLoadText => FormatPercent(_quicklook.MemoryLoad);
        public string CpuTempText => FormatTemp(_quicklook.CpuTemp);
        public string GpuTempText => FormatTemp(_quicklook.GpuTemp);
        public string ActiveAlertsText => _quicklook.ActiveAlerts.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Returns the applied snapshot on success and null on a failed health check, cancellation
        /// or any other exception. In every one of those cases IsRefreshing is cleared and the lock
        /// is released.
        /// </summary>
        public async Task<PcRefreshSnapshot> RefreshAsync(CancellationToken cancellationToken)
        {
            // The wait sits outside the try, so a wait cancelled before entry throws straight to
            // the caller and finally never releases a permit that was not taken.
            await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Resets the visible state before any network call, which also clears the error
                // left by a previous failed refresh.
                DispatcherHelper.RunOnUi(() =>
                {
                    IsRefreshing = true;
                    ErrorMessage = string.Empty;
                    StatusText = Loc.Get("Hub.Pc.Status.Refreshing");
                    StatusBrush = GetBrush("TextMutedBrush");
                });

                var health = await _client.CheckHealthDetailedAsync(Connection, cancellationToken).ConfigureAwait(false);
                if (health != HealthCheckResult.Success)
                {
                    // TokenRequired and Unreachable each get their own message; any other
                    // non-success result gets the generic health error.
                    var message = health == HealthCheckResult.TokenRequired
                        ? Loc.Get("Hub.Scan.TokenRequired")
                        : health == HealthCheckResult.Unreachable
                            ? Loc.Get("Hub.Pc.Error.Unreachable")
                            : Loc.Get("Hub.Pc.Error.Health");
                    DispatcherHelper.RunOnUi(() => ApplyOffline(message));
                    return null;
                }

                // Unlike the calls below, a failure here is not caught locally, so it reaches the
                // outer catch and takes the whole PC offline. A null result becomes an empty
                // snapshot.
                var quicklook = await _client.GetQuicklookAsync(Connection, cancellationToken).ConfigureAwait(false)
                                ?? new QuicklookSnapshot();

                List<SensorSnapshot> sensors;
                // Sensors, alerts and host name are fetched independently; a failure in one yields
                // an empty result instead of taking the whole PC offline. These bare catches also
                // swallow cancellation raised inside them, so it is checked again before the
                // snapshot is applied.
                try
                {
                    var rawSensors = await _client.GetSensorsAsync(Connection, cancellationToken).ConfigureAwait(false);
                    // Orders by Type, then Name, with the default string comparer.
                    sensors = (rawSensors ?? Array.Empty<SensorSnapshot>())
                        .OrderBy(s => s.Type)
                        .ThenBy(s => s.Name)
                        .ToList();
                }
                catch
                {
                    sensors = new List<SensorSnapshot>();
                }

                List<AlertSnapshot> alerts;
                try
                {
                    var rawAlerts = await _client.GetAlertsAsync(Connection, cancellationToken).ConfigureAwait(false);
                    // Severity rank puts Critical (2) first, then Warning (1), then everything
                    // else (0); ties are broken by name.
                    alerts = (rawAlerts ?? Array.Empty<AlertSnapshot>())
                        .OrderByDescending(a => SeverityRank(a.Severity))
                        .ThenBy(a => a.Name)
                        .ToList();
                }
                catch
                {
                    alerts = new List<AlertSnapshot>();
                }

                var hostName = string.Empty;
                try
                {
                    var snapshot = await _client.GetSnapshotAsync(Connection, cancellationToken).ConfigureAwait(false);
                    hostName = snapshot?.HostName ?? string.Empty;
                }
                catch
                {
                    // HostName is optional.
                }

                // Throwing here lands in the OperationCanceledException handler, so a cancelled
                // refresh never overwrites the displayed data.
                cancellationToken.ThrowIfCancellationRequested();

                var refreshSnapshot = new PcRefreshSnapshot
                {
                    Quicklook = quicklook,
                    HostName = hostName,
                    Sensors = sensors,
                    Alerts = alerts
                };

                DispatcherHelper.RunOnUi(() => ApplySnapshot(refreshSnapshot));
                return refreshSnapshot;
            }
            catch (OperationCanceledException)
            {
                // Only the status text changes, so the sensors and alerts from the previous
                // refresh stay on screen.
                DispatcherHelper.RunOnUi(() => StatusText = Loc.Get("Hub.Pc.Status.Cancelled"));
                return null;
            }
            catch (Exception ex)
            {
                // Authorization failures are recognised only by message text. For example, a
                // message containing "401" or "Unauthorized" becomes the token-required text, and
                // any other message is shown as it is.
                var message = ex.Message ?? string.Empty;
                if (message.IndexOf("401", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    message = Loc.Get("Hub.Scan.TokenRequired");
                }

                DispatcherHelper.RunOnUi(() => ApplyOffline(message));
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early null returns after the health
                // check.
                DispatcherHelper.RunOnUi(() => IsRefreshing = false);
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds all state from the snapshot rather than merging with the old one. A null
        /// snapshot or null lists leave empty collections and an empty quicklook.
        /// </summary>
        private void ApplySnapshot(PcRefreshSnapshot snapshot)
        {
            _quicklook = snapshot?.Quicklook ?? new QuicklookSnapshot();
            RemoteHostName = snapshot?.HostName ?? string.Empty;

            Sensors.Clear();
            if (snapshot?.Sensors != null)
            {
                foreach (var sensor in snapshot.Sensors)
                {
                    Sensors.Add(sensor);
                }
            }

            // The flat Sensors list and the grouped tiles are built from the same sensor list, so
            // they stay consistent.
            RebuildSensorGroups(snapshot?.Sensors);

            Alerts.Clear();
            if (snapshot?.Alerts != null)
            {
                foreach (var alert in snapshot.Alerts)
                {
                    Alerts.Add(alert);
                }
            }

            // Stamped with the local clock at the time of applying, not with any time reported by
            // the remote PC.
            LastUpdatedLocal = DateTime.Now;
            // Must come after Alerts is refilled, because the status is counted from that
            // collection.
            ApplyOnlineState();
            NotifyQuicklookChanged();
        }

        internal void ApplyDemoSnapshot(PcRefreshSnapshot snapshot)
        {
            // ApplySnapshot never touches ErrorMessage, so the error is cleared here to drop any
            // earlier offline message.
            ErrorMessage = string.Empty;
            ApplySnapshot(snapshot);
        }

        private void ApplyOnlineState()
        {
            // Critical outranks Warning. For example, 1 critical and 3 warning alerts give the
            // critical status with the count 1, and the warnings are not mentioned.
            var critical = Alerts.Count(a => IsSeverity(a.Severity, "Critical"));
            var warning = Alerts.Count(a => IsSeverity(a.Severity, "Warning"));

            if (critical > 0)
            {
                StatusText = Loc.Format("Hub.Pc.Status.Critical", critical);
                StatusBrush = GetBrush("CriticalBrush");
            }
            else if (warning > 0)
            {
                StatusText = Loc.Format("Hub.Pc.Status.Warning", warning);
                StatusBrush = GetBrush("WarningBrush");
            }
            else
            {
                StatusText = Loc.Get("Hub.Pc.Status.Online");
                StatusBrush = GetBrush("NormalBrush");
            }
        }

        private void ApplyOffline(string message)
        {
            // LastUpdatedLocal is left unchanged, so the time of the last successful refresh stays
            // visible while offline.
            ErrorMessage = message ?? string.Empty;
            StatusText = Loc.Get("Hub.Pc.Status.Offline");
            StatusBrush = GetBrush("CriticalBrush");
            Sensors.Clear();
            SensorGroups.Clear();
            Alerts.Clear();
            RemoteHostName = string.Empty;
            _quicklook = new QuicklookSnapshot();
            NotifyQuicklookChanged();
        }

        private static Brush GetBrush(string key) =>
            System.Windows.Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

        private void NotifyQuicklookChanged()
        {
            OnPropertyChanged(nameof(CpuLoadText));
            OnPropertyChanged(nameof(GpuLoadText));
            OnPropertyChanged(nameof(MemoryLoadText));
            OnPropertyChanged(nameof(CpuTempText));
            OnPropertyChanged(nameof(GpuTempText));
            OnPropertyChanged(nameof(ActiveAlertsText));
        }

        private static string FormatPercent(double? value)
        {
            if (!value.HasValue)
            {
                return "—";
            }

            // "0.#" keeps at most one decimal and drops a trailing zero, so 42.37 gives "42.4 %"
            // and 50.0 gives "50 %".
            return value.Value.ToString("0.#", CultureInfo.CurrentCulture) + " %";
        }

        private static string FormatTemp(double? value)
        {
            if (!value.HasValue)
            {
                return "—";
            }

            return value.Value.ToString("0.#", CultureInfo.CurrentCulture) + " °C";
        }

        /// <summary>
        /// Used only as a sort key; any unknown or null severity ranks 0 and sorts last.
        /// </summary>
        private static int SeverityRank(string severity)
        {
            if (IsSeverity(severity, "Critical"))
            {
                return 2;
            }

            if (IsSeverity(severity, "Warning"))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Comparison ignores case, so "critical" and "CRITICAL" both match; a null severity
        /// matches nothing.
        /// </summary>
        private static bool IsSeverity(string severity, string expected) =>
            string.Equals(severity, expected, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Groups are ordered by the smallest GroupSortOrder among their members, then by key
        /// ignoring case. For example, a group whose members have orders 3 and 1 sorts as 1, ahead
        /// of a group at 2. Null sensors are skipped.
        /// </summary>
        private void RebuildSensorGroups(IEnumerable<SensorSnapshot> sensors)
        {
            SensorGroups.Clear();
            if (sensors == null)
            {
                return;
            }

            var grouped = sensors
                .Where(s => s != null)
                .GroupBy(ResolveGroupKey)
                .OrderBy(g => g.Min(s => s.GroupSortOrder))
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                var first = group.First();
                var viewModel = new HubSensorGroupViewModel(
                    ResolveGroupTitle(group),
                    group.Min(s => s.GroupSortOrder),
                    first.HardwareType);

                // Descending on a bool puts favourites first; the rest follow by tile title and
                // then by name, both ignoring case.
                foreach (var sensor in group
                             .OrderByDescending(s => s.IsFavorite)
                             .ThenBy(s => s.TileTitle, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                {
                    viewModel.Sensors.Add(new HubSensorTileViewModel(sensor));
                }

                SensorGroups.Add(viewModel);
            }
        }

        private static string ResolveGroupKey(SensorSnapshot sensor)
        {
            // Fallback chain is Group, HardwareName, HardwareType, Type, then the localized
            // "other" label. Trimming lets " CPU" and "CPU" land in the same group.
            if (!string.IsNullOrWhiteSpace(sensor.Group))
            {
                return sensor.Group.Trim();
            }

            if (!string.IsNullOrWhiteSpace(sensor.HardwareName))
            {
                return sensor.HardwareName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(sensor.HardwareType))
            {
                return sensor.HardwareType.Trim();
            }

            if (!string.IsNullOrWhiteSpace(sensor.Type))
            {
                return sensor.Type.Trim();
            }

            return Loc.Get("Hub.Sensors.GroupOther");
        }

        private static string ResolveGroupTitle(IGrouping<string, SensorSnapshot> group)
        {
            // The title comes from the first member's untrimmed Group or HardwareName. When those
            // are blank, as for a group keyed by HardwareType or Type, the key itself is used.
            var first = group.FirstOrDefault();
            if (first == null)
            {
                return group.Key;
            }

            if (!string.IsNullOrWhiteSpace(first.Group))
            {
                return first.Group;
            }

            if (!string.IsNullOrWhiteSpace(first.HardwareName))
            {
                return first.HardwareName;
            }

            return group.Key;
        }
    }

    /// <summary>
    /// Wraps one network probe result for the scan list. The title reads as "hostname (host)" when
    /// a host name was reported, otherwise just the host.
    /// </summary>
    internal sealed class ScanResultViewModel : ObservableObject
    {
        public ScanResultViewModel(ApiProbeResult result)
        {
            Result = result;
        }

        public ApiProbeResult Result { get; }

        public string Host => Result.Host;

        public string Title =>
            !string.IsNullOrWhiteSpace(Result.HostName)
                ? Result.HostName + " (" + Result.Host + ")"
                : Result.Host;

        /// <summary>
        /// Token-protected endpoints show the token-required text; other endpoints show the found
        /// detail formatted with the port.
        /// </summary>
        public string Detail =>
            Result.RequiresToken
                ? Loc.Get("Hub.Scan.TokenRequired")
                : Loc.Format("Hub.Scan.FoundDetail", Result.Port);
    }
}
