/*
 * Exercises the admin side of HubDatabaseService: free SQL with row counts and a 3000-row result
 * cap, refusal of statements that drop or alter the protected hub_settings table, the schema
 * catalog and per-table structure, index and view changes, file backups and purging by age. Each
 * test builds a fresh initialized database in its own temp folder and disposes it afterwards. The
 * SaveSnapshot helper writes one refresh for pc1: one quicklook row, two sensor rows and one alert
 * row, four rows in all.
 */
using System;
using System.IO;
using System.Linq;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using WelneLia.Hub.Services;
using Xunit;

namespace WelneLia.Hub.Tests
{
    public sealed class HubDatabaseSqlAdminTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hub-sqladmin-" + Guid.NewGuid().ToString("N"));
        private readonly HubDatabaseService _db;

        public HubDatabaseSqlAdminTests()
        {
            _db = new HubDatabaseService(Path.Combine(_folder, "hub-data.db"));
            _db.Initialize();
        }

        public void Dispose()
        {
            _db.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        private void SaveSnapshot() =>
            _db.SaveSnapshot("pc1", "PC1", new QuicklookSnapshot { CpuLoad = 12 },
                new[] { new SensorSnapshot { Id = "cpu", Name = "CPU" }, new SensorSnapshot { Id = "gpu", Name = "GPU" } },
                new[] { new AlertSnapshot { SensorId = "cpu", Name = "CPU", Message = "hot" } });

        [Fact]
        public void Changes_ReportRowsAffected_AndQueriesAreCappedAt3000Rows()
        {
            // The recursive CTE yields x = 1..3005, one inserted alert row per value, so
            // RowsAffected is 3005, and IsQuery is false for this INSERT even though the statement
            // starts with WITH.
            var insert = _db.ExecuteAdminSql(
                "WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < 3005) " +
                "INSERT INTO hub_alerts(ClientId, RecordedUtc) SELECT 'pc1', '2024-01-01' FROM n;");
            Assert.True(insert.Success, insert.ErrorMessage);
            Assert.False(insert.IsQuery);
            Assert.Equal(3005, insert.RowsAffected);
            // Ids in the fresh table start at 1, so Id <= 7 matches seven of the new rows.
            Assert.Equal(7, _db.ExecuteAdminSql("UPDATE hub_alerts SET Severity = 'high' WHERE Id <= 7").RowsAffected);

            // 3005 rows exist, so an unlimited SELECT returns only 3000 of them and sets
            // Truncated.
            var capped = _db.ExecuteAdminSql("SELECT * FROM hub_alerts;");
            Assert.True(capped.Success && capped.IsQuery, capped.ErrorMessage);
            Assert.True(capped.Truncated);
            Assert.Equal(3000, capped.ResultTable.Rows.Count);

            // A query whose own LIMIT stays under the cap is not marked truncated.
            var own = _db.ExecuteAdminSql("SELECT Id FROM hub_alerts LIMIT 5");
            Assert.False(own.Truncated);
            Assert.Equal(5, own.ResultTable.Rows.Count);

            // A bare VALUES statement counts as a query and returns its rows.
            var values = _db.ExecuteAdminSql("VALUES (1, 'a'), (2, 'b')");
            Assert.True(values.Success && values.IsQuery, values.ErrorMessage);
            Assert.Equal(2, values.ResultTable.Rows.Count);
            // 3001 VALUES rows behind a WITH clause still count as a query and hit the same
            // 3000-row cap.
            var manyValues = _db.ExecuteAdminSql("WITH t AS (SELECT 1) VALUES " + string.Join(", ", Enumerable.Repeat("(1)", 3001)));
            Assert.True(manyValues.Truncated, manyValues.ErrorMessage);
            Assert.Equal(3000, manyValues.ResultTable.Rows.Count);
        }

        [Fact]
        public void Join_WithRepeatedColumnNames_ReturnsEveryColumn()
        {
            SaveSnapshot();

            // Both tables have Id and ClientId columns; joining one quicklook row with two sensor
            // rows gives two result rows.
            var result = _db.ExecuteAdminSql("SELECT * FROM hub_quicklook q JOIN hub_sensors s ON s.ClientId = q.ClientId");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(2, result.ResultTable.Rows.Count);
            var names = result.ResultTable.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToList();
            // hub_sensors has 9 columns (see the structure test), so hub_quicklook brings 10 and
            // all 19 are kept; the second occurrence of a repeated name gets a _2 suffix instead
            // of replacing the first.
            Assert.Equal(19, names.Count);
            Assert.Contains("Id_2", names);
            Assert.Contains("ClientId_2", names);
            // SensorId occurs once, so it keeps its plain name.
            Assert.Equal("cpu", result.ResultTable.Rows[0]["SensorId"]);
        }

        /// <summary>
        /// The second case hides the drop behind a line comment and a semicolon inside a string
        /// literal, and writes the table name with a schema prefix, brackets, IF EXISTS and
        /// different case; the policy must still find hub_settings.
        /// </summary>
        [Theory]
        [InlineData("DROP TABLE hub_settings")]
        [InlineData("-- tidy up\nSELECT 'a;b'; drop table if exists main.[HUB_SETTINGS];")]
        [InlineData("ALTER TABLE hub_settings RENAME TO old_settings")]
        public void ProtectedTable_DropOrAlter_IsRefusedWithPolicyMessage(string sql)
        {
            // The static policy refuses on its own, and its reason names the table.
            Assert.False(SqlAdminPolicy.TryValidate(sql, out var reason));
            Assert.Contains("hub_settings", reason, StringComparison.OrdinalIgnoreCase);

            var result = _db.ExecuteAdminSql(sql);

            Assert.False(result.Success);
            // ExecuteAdminSql returns the policy's formatted message instead of running the SQL,
            // and the table is still listed afterwards.
            Assert.Equal(SqlAdminPolicy.FormatViolationMessage(reason), result.ErrorMessage);
            Assert.Contains("hub_settings", _db.GetSchemaCatalog().Tables);
        }

        [Fact]
        public void Catalog_Structure_AndViews_AreListedAndViewsDrop()
        {
            // CREATE VIEW is allowed through the admin SQL.
            Assert.True(_db.ExecuteAdminSql("CREATE VIEW v_last AS SELECT ClientId, MAX(RecordedUtc) AS LastUtc FROM hub_quicklook GROUP BY ClientId").Success);

            var catalog = _db.GetSchemaCatalog();
            // Tables come back in name order, and views are listed apart from tables.
            Assert.Equal(new[] { "hub_alerts", "hub_clients", "hub_quicklook", "hub_sensors", "hub_settings" }, catalog.Tables);
            Assert.Equal(new[] { "v_last" }, catalog.Views);

            // hub_sensors has nine columns, an INTEGER primary key first, a NOT NULL ClientId and
            // one index over ClientId and RecordedUtc; the index columns are joined with a comma
            // and space, and its Sql is its CREATE INDEX text.
            var structure = _db.GetTableStructure("hub_sensors");
            Assert.Equal(9, structure.Columns.Count);
            Assert.True(structure.Columns[0].PrimaryKey);
            Assert.Equal("INTEGER", structure.Columns[0].DataType);
            Assert.True(structure.Columns.Single(c => c.Name == "ClientId").NotNull);
            var index = Assert.Single(structure.Indexes);
            Assert.Equal("ClientId, RecordedUtc", index.Columns);
            Assert.StartsWith("CREATE INDEX", index.Sql);
            // A view yields no column list here.
            Assert.Empty(_db.GetTableStructure("v_last").Columns);

            var view = Assert.Single(_db.GetViews());
            Assert.Equal("v_last", view.Name);
            Assert.StartsWith("CREATE VIEW", view.Sql);
            // DropSchemaView removes the view that CREATE VIEW added.
            Assert.True(_db.DropSchemaView("v_last").Success);
            Assert.Empty(_db.GetViews());
        }

        /// <summary>
        /// Four spellings of one index name: bare, double quotes with a trailing semicolon,
        /// brackets with IF NOT EXISTS, and lower-case backticks with two semicolons. hub_sensors
        /// starts with a single index and after each call still has one, on SensorId, so the index
        /// of that name is replaced even where IF NOT EXISTS alone would leave it.
        /// </summary>
        [Theory]
        [InlineData("CREATE INDEX ix_hub_sensors_client_time ON hub_sensors (SensorId)")]
        [InlineData("CREATE INDEX \"ix_hub_sensors_client_time\" ON hub_sensors (SensorId);")]
        [InlineData("CREATE INDEX IF NOT EXISTS [ix_hub_sensors_client_time] ON hub_sensors (SensorId)")]
        [InlineData("create index `ix_hub_sensors_client_time` on hub_sensors(SensorId);;")]
        public void ApplyIndex_ReplacesIndexOfSameName(string sql)
        {
            var result = _db.ApplySchemaIndex(sql);

            Assert.True(result.Success, result.ErrorMessage);
            var index = Assert.Single(_db.GetTableStructure("hub_sensors").Indexes);
            Assert.Equal("ix_hub_sensors_client_time", index.Name);
            Assert.Equal("SensorId", index.Columns);
        }

        [Fact]
        public void DropIndex_RemovesIt_ButProtectedIndexesAreRefused()
        {
            // After this drop hub_alerts has no index left.
            Assert.True(_db.DropSchemaIndex("ix_hub_alerts_client_time").Success);
            Assert.Empty(_db.GetTableStructure("hub_alerts").Indexes);

            // The automatic index SQLite creates for a UNIQUE or PRIMARY KEY constraint on
            // hub_settings is refused as a protected index.
            var drop = _db.DropSchemaIndex("sqlite_autoindex_hub_settings_1");
            Assert.False(drop.Success);
            Assert.Equal(SqlSchemaAdminPolicy.FormatViolation(SqlSchemaViolation.ProtectedIndex), drop.ErrorMessage);
            // Any new index on hub_settings is refused as touching a protected table.
            var create = _db.ApplySchemaIndex("CREATE INDEX ix_settings_value ON hub_settings (Value)");
            Assert.False(create.Success);
            Assert.Equal(SqlSchemaAdminPolicy.FormatViolation(SqlSchemaViolation.ProtectedTable), create.ErrorMessage);
            // A batch that adds an index and then drops a table is refused, and hub_alerts still
            // exists afterwards.
            Assert.False(_db.ApplySchemaIndex("CREATE INDEX ix_a ON hub_alerts (Name); DROP TABLE hub_alerts").Success);
            Assert.Equal(new[] { "sqlite_autoindex_hub_settings_1" }, _db.GetTableStructure("hub_settings").Indexes.Select(i => i.Name));
            Assert.Contains("hub_alerts", _db.GetSchemaCatalog().Tables);
        }

        [Fact]
        public void Backup_WritesACopyThatOpens()
        {
            _db.SetSetting("probe", "kept");

            // BackupDatabase takes a folder and returns the path of the file it wrote.
            var path = _db.BackupDatabase(Path.Combine(_folder, "backups"));

            // The copy is opened without Initialize and still reads the setting written before the
            // backup.
            using (var copy = new HubDatabaseService(path))
            {
                Assert.Equal("kept", copy.GetSetting("probe"));
            }
        }

        [Fact]
        public void PurgeOldData_RemovesOnlyRowsOlderThanRetention()
        {
            SaveSnapshot();
            // The three UPDATEs age the first snapshot's rows, 1 quicklook + 2 sensors + 1 alert =
            // 4, with RowsAffected summed across statements. Quicklook and sensor rows go back to
            // 2000; the alert goes back 8 days, just past the 7-day retention.
            Assert.Equal(4, _db.ExecuteAdminSql(
                "UPDATE hub_quicklook SET RecordedUtc = '2000-01-01T00:00:00.0000000Z';" +
                "UPDATE hub_sensors SET RecordedUtc = '2000-01-01T00:00:00.0000000Z';" +
                "UPDATE hub_alerts SET RecordedUtc = strftime('%Y-%m-%dT%H:%M:%SZ', 'now', '-8 days');").RowsAffected);
            // A second snapshot adds four current rows that the purge must keep.
            SaveSnapshot();

            // Only the four aged rows are deleted; the returned count sums all three tables.
            Assert.Equal(4, _db.PurgeOldData(TimeSpan.FromDays(7)));

            var left = _db.ExecuteAdminSql(
                "SELECT (SELECT COUNT(*) FROM hub_quicklook) AS q, (SELECT COUNT(*) FROM hub_sensors) AS s, (SELECT COUNT(*) FROM hub_alerts) AS a");
            // One refresh is left: one quicklook row, two sensor rows and one alert row, as Int64
            // counts.
            Assert.Equal(new object[] { 1L, 2L, 1L }, left.ResultTable.Rows[0].ItemArray);
        }
    }
}
