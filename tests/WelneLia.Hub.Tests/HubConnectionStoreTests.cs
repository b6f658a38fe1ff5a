/*
 * Checks how HubConnectionStore and HubDatabaseService keep the list of monitored PCs, the history
 * setting and one refresh's readings in a SQLite file that each test creates in its own temp
 * folder. Reopen disposes the service and opens a new one on the same file, so an assertion made
 * after it shows the value was read back from disk rather than held in memory. Save is checked as
 * a full sync: it gives missing Ids, updates rows by Id and deletes rows that are absent from the
 * list it gets. The snapshot test reads the tables back with ExecuteQuery to see the raw stored
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using WelneLia.Companion.Api.Models;
using WelneLia.Hub.Services;
using WelneLia.Hub.ViewModels;
using Xunit;

namespace WelneLia.Hub.Tests
{
    /// <summary>
    /// The PC list in hub_clients, the history flag and the snapshot a refresh stores.
    /// </summary>
    public sealed class HubConnectionStoreTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance; xUnit builds a new instance for every test, so each test gets
        /// its own folder and database.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hub-store-" + Guid.NewGuid().ToString("N"));
        private readonly string _path;
        /// <summary>
        /// Not readonly because Reopen replaces it.
        /// </summary>
        private HubDatabaseService _db;

        public HubConnectionStoreTests()
        {
            _path = Path.Combine(_folder, "hub-data.db");
            _db = new HubDatabaseService(_path);
            _db.Initialize();
        }

        public void Dispose()
        {
            _db.Dispose();
            // Removes the folder together with the database file; an IOException here is swallowed
            // so cleanup cannot fail the test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        private void Reopen()
        {
            // The old service is disposed before a second one opens the same file, so only one
            // instance uses it at a time.
            _db.Dispose();
            _db = new HubDatabaseService(_path);
            _db.Initialize();
        }

        [Fact]
        public void Save_StoresSyncsAndDeletes()
        {
            var a = new CompanionConnection { DisplayName = "A", Host = "10.0.0.1", Port = 8765, Token = "t" };
            var b = new CompanionConnection { DisplayName = "B", Host = "10.0.0.2", Port = 9000 };

            // a has no Id before this call; Save gives it one, which the next assertion checks.
            HubConnectionStore.Save(_db, new[] { a, b });
            Assert.False(string.IsNullOrEmpty(a.Id));
            Reopen();
            List<CompanionConnection> stored = HubConnectionStore.Load(_db);
            // Load keeps the order of the saved list and reads Port and Token back.
            Assert.Equal(new[] { "A", "B" }, stored.Select(c => c.DisplayName));
            Assert.Equal(9000, stored[1].Port);
            Assert.Equal("t", stored[0].Token);

            a.DisplayName = "A2";
            // Saving a list without b deletes b's row and updates a in place: the one row left has
            // a's Id and the new name.
            HubConnectionStore.Save(_db, new[] { a });
            CompanionConnection only = Assert.Single(_db.LoadClients());
            Assert.Equal(a.Id, only.Id);
            Assert.Equal("A2", only.DisplayName);

            // An empty list clears the table.
            HubConnectionStore.Save(_db, new CompanionConnection[0]);
            Assert.Empty(_db.LoadClients());
        }

        [Fact]
        public void Load_ImportsLegacyConnectionsJsonOnce()
        {
            // This is the real per-user ApplicationData folder, not the temp folder, so the
            // finally block deletes the file whatever the outcome.
            string legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelneLia", "Hub", "connections.json");
            Directory.CreateDirectory(Path.GetDirectoryName(legacy));
            try
            {
                File.WriteAllText(legacy, "[{\"DisplayName\":\"Old PC\",\"Host\":\"10.0.0.5\",\"Port\":9001,\"Token\":\"x\"}]");
                // The fresh database has no clients, so Load reads the JSON file, stores its entry
                // and returns it with an Id that matches the stored row.
                CompanionConnection imported = Assert.Single(HubConnectionStore.Load(_db));
                Assert.Equal("10.0.0.5", imported.Host);
                Assert.Equal(9001, imported.Port);
                Assert.Equal(imported.Id, Assert.Single(_db.LoadClients()).Id);

                // The database now holds clients, so a changed file is not read again.
                File.WriteAllText(legacy, "[{\"DisplayName\":\"Other\",\"Host\":\"10.0.0.6\"}]");
                Reopen();
                Assert.Equal("Old PC", Assert.Single(HubConnectionStore.Load(_db)).DisplayName);
            }
            finally
            {
                File.Delete(legacy);
            }
        }

        [Fact]
        public void HistoryFlag_RoundTrips()
        {
            // A fresh database reports history as enabled.
            Assert.True(_db.IsHistoryEnabled());
            _db.SetHistoryEnabled(false);
            // The false value survives a reopen, so it is persisted.
            Reopen();
            Assert.False(_db.IsHistoryEnabled());
            _db.SetHistoryEnabled(true);
            Assert.True(_db.IsHistoryEnabled());
        }

        [Fact]
        public void SaveSnapshot_StoresOneRefreshUnderOneTime()
        {
            var pc = new CompanionConnection { DisplayName = "A", Host = "10.0.0.1" };
            // Save gives pc an Id, which SaveSnapshot then stores as ClientId.
            HubConnectionStore.Save(_db, new[] { pc });
            var snapshot = new PcRefreshSnapshot
            {
                HostName = "DESKTOP-A",
                Quicklook = new QuicklookSnapshot { CpuLoad = 24.5, CpuTemp = 52, ActiveAlerts = 1 },
                Sensors = new List<SensorSnapshot>
                {
                    new SensorSnapshot { Id = "cpu", Name = "CPU Package", Type = "Temperature", Value = 52, Unit = "°C", Severity = "Normal" },
                    new SensorSnapshot { Id = "gpu", Name = "GPU Hot Spot", Type = "Temperature", Value = null, Severity = "Warning" },
                },
                Alerts = new List<AlertSnapshot> { new AlertSnapshot { SensorId = "gpu", Name = "GPU Hot Spot", Severity = "Warning", Value = 58 } },
            };

            // As MainViewModel.RefreshPcAsync calls it.
            _db.SaveSnapshot(pc.Id, snapshot.HostName, snapshot.Quicklook, snapshot.Sensors, snapshot.Alerts);

            DataTable quicklook = _db.ExecuteQuery("SELECT ClientId, HostName, CpuLoad, GpuLoad, ActiveAlerts, RecordedUtc FROM hub_quicklook");
            DataRow row = Assert.Single(quicklook.Rows.Cast<DataRow>());
            Assert.Equal(pc.Id, row["ClientId"]);
            Assert.Equal("DESKTOP-A", row["HostName"]);
            Assert.Equal(24.5, Convert.ToDouble(row["CpuLoad"]));
            // GpuLoad was never set on the QuicklookSnapshot, so it is stored as NULL.
            Assert.Equal(DBNull.Value, row["GpuLoad"]);
            // SQLite returns integers as Int64, hence the conversion and the 1L.
            Assert.Equal(1L, Convert.ToInt64(row["ActiveAlerts"]));

            DataTable sensors = _db.ExecuteQuery("SELECT SensorId, Value, RecordedUtc FROM hub_sensors ORDER BY SensorId");
            Assert.Equal(new object[] { "cpu", "gpu" }, sensors.Rows.Cast<DataRow>().Select(r => r["SensorId"]));
            // Rows are ordered by SensorId, so index 1 is gpu, whose null Value stays NULL.
            Assert.Equal(DBNull.Value, sensors.Rows[1]["Value"]);
            DataTable alerts = _db.ExecuteQuery("SELECT Name, Value, RecordedUtc FROM hub_alerts");
            Assert.Equal(58d, Convert.ToDouble(Assert.Single(alerts.Rows.Cast<DataRow>())["Value"]));

            // RecordedUtc is stored as a string; every sensor and alert row carries exactly the
            // quicklook row's string, so one refresh is saved under one timestamp.
            string time = (string)row["RecordedUtc"];
            Assert.All(sensors.Rows.Cast<DataRow>().Concat(alerts.Rows.Cast<DataRow>()), r => Assert.Equal(time, r["RecordedUtc"]));
        }
    }
}
