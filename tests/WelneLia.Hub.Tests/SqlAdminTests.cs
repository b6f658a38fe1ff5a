using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WelneLia.Helpers;
using WelneLia.Hub.Services;
using WelneLia.Services;
using WelneLia.ViewModels;
using Xunit;

namespace WelneLia.Hub.Tests
{
    /// <summary>
    /// Each test gets its own database, scheduler and view model over a GUID temp folder.
    /// </summary>
    public sealed class SqlAdminTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hub-sqladminvm-" + Guid.NewGuid().ToString("N"));
        private readonly HubDatabaseService _db;
        private readonly ScheduledTaskService _scheduler;
        private readonly SqlAdminViewModel _vm;

        public SqlAdminTests()
        {
            _db = new HubDatabaseService(Path.Combine(_folder, "hub-data.db"));
            _db.Initialize();
            _scheduler = new ScheduledTaskService(_db);
            _vm = new SqlAdminViewModel(_db, _scheduler);
        }

        public void Dispose()
        {
            // Disposed in reverse order of creation: the view model uses the scheduler and
            // database, and the scheduler uses the database.
            _vm.Dispose();
            _scheduler.Dispose();
            _db.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public async Task InitializeAsync_ListsTablesThenViews_AndClosesTheOverlay()
        {
            // Named to sort before every hub_ table, so a list merged by name would put it first.
            Assert.True(_db.ExecuteAdminSql("CREATE VIEW a_clients AS SELECT * FROM hub_clients").Success);
            // The overlay is active from construction until InitializeAsync ends.
            Assert.True(_vm.LoadingOverlay.IsActive);

            await _vm.InitializeAsync();

            Assert.Contains("hub_clients", _vm.TableNames);
            Assert.Contains("hub_settings", _vm.TableNames);
            Assert.Equal(new[] { "a_clients" }, _vm.ViewNames);
            // Tables lists all tables first and then the views, not one list merged by name.
            Assert.Equal(_vm.TableNames.Concat(_vm.ViewNames), _vm.Tables);
            // With no filter text the filtered lists hold everything.
            Assert.Equal(_vm.Tables, _vm.FilteredTableNames.Concat(_vm.FilteredViewNames));
            Assert.False(_vm.LoadingOverlay.IsActive);
        }

        /// <summary>
        /// Blank SQL asks for input. A batch with DROP is refused as a whole, and the message names
        /// the DROP statement.
        /// </summary>
        [Theory]
        [InlineData("   ", null)]
        [InlineData("SELECT 1; DROP TABLE hub_settings", "DROP TABLE hub_settings")]
        public async Task Execute_BlankOrRefusedSql_ShowsTheMessage_AndStaysIdle(string sql, string violation)
        {
            await _vm.InitializeAsync();
            _vm.SqlText = sql;

            _vm.ExecuteCommand.Execute(null);

            var expected = violation == null
                ? Loc.Get("SqlAdmin.Status.EnterSql")
                : SqlAdminPolicy.FormatViolationMessage(violation);
            Assert.Equal(expected, _vm.ResultStatusMessage);
            Assert.Equal(expected, _vm.StatusText);
            Assert.Equal(1, _vm.SelectedOutputTabIndex);
            Assert.False(_vm.IsBusy);
            Assert.False(_vm.LoadingOverlay.IsActive);
            Assert.True(_vm.ExecuteCommand.CanExecute(null));
            // The table still exists, so nothing of the refused batch ran.
            Assert.Contains("hub_settings", _db.GetSchemaCatalog().Tables);
        }

        [Fact]
        public void FormatSql_KeepsTheMeaning_OfCommentOrderByAndLeftJoin()
        {
            // The input mixes lower case, a block comment, a line comment, "left   join" and a
            // line break inside "order by".
            const string sql = "select c.DisplayName, /* totals */ count(s.Id) from hub_clients c left   join hub_sensors s on s.ClientId = c.Id\n"
                + "where c.Port = 8765 -- default port\nand c.Host <> '' group by c.DisplayName order\n by c.DisplayName;";
            _vm.SqlText = sql;

            _vm.FormatSqlCommand.Execute(null);

            var formatted = _vm.SqlText;
            var lines = formatted.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => l.Trim()).ToList();
            // Tokens are compared upper-cased, so the formatter may change case and whitespace but
            // may not add, drop or reorder tokens.
            Assert.Equal(
                SqlAdminPolicy.Tokenize(sql).Select(t => t.Text.ToUpperInvariant()),
                SqlAdminPolicy.Tokenize(formatted).Select(t => t.Text.ToUpperInvariant()));
            // The line comment must still end its line, or it would comment out the SQL after it.
            Assert.Contains(lines, l => l.EndsWith("-- default port", StringComparison.Ordinal));
            Assert.Contains(lines, l => l.StartsWith("AND ", StringComparison.Ordinal));
            Assert.Contains("LEFT JOIN hub_sensors s", lines);
            Assert.Contains(lines, l => l.StartsWith("ORDER BY ", StringComparison.Ordinal));
            // Running the formatted text proves it is still valid SQL.
            Assert.True(_db.ExecuteAdminSql(formatted).Success);
        }

        [Fact]
        public void RowDetail_ExpandsNestedJsonAndBlob()
        {
            var table = new DataTable("hub_clients");
            table.Columns.Add("Json", typeof(string));
            table.Columns.Add("Data", typeof(byte[]));
            table.Rows.Add("{\"host\":\"pc1\",\"api\":{\"port\":8765},\"tags\":[\"a\",{\"b\":true}]}", new byte[] { 1, 255 });

            // The index passed is 0-based, and RowNumber is one higher.
            var detail = SqlAdminRowDetailFormatter.Build(table.DefaultView[0], 0);

            Assert.Equal(1, detail.RowNumber);
            var json = detail.Fields[0];
            Assert.True(json.IsStructured);
            Assert.Equal(new[] { "host", "api", "tags" }, json.Children.Select(c => c.Name));
            var api = json.Children[1];
            Assert.True(api.IsStructured);
            // Previews count members: "api" has 1 and "tags" has 2. Children keep the JSON key
            // order.
            Assert.Equal(Loc.Format("SqlAdmin.Detail.ObjectPreview", 1), api.Preview);
            Assert.Equal("port", api.Children.Single().Name);
            Assert.Equal("8765", api.Children.Single().Preview);
            var tags = json.Children[2];
            Assert.Equal(Loc.Format("SqlAdmin.Detail.ArrayPreview", 2), tags.Preview);
            Assert.Equal("a", tags.Children[0].Preview);
            Assert.Equal("b", tags.Children[1].Children.Single().Name);

            var blob = detail.Fields[1];
            Assert.True(blob.IsStructured);
            Assert.Equal(Loc.Format("SqlAdmin.Detail.ByteArrayPreview", 2), blob.Preview);
            // Each byte shows as decimal plus two-digit upper-case hex. FullText prefixes each
            // with its index and joins them with Environment.NewLine.
            Assert.Equal(new[] { "1 (0x01)", "255 (0xFF)" }, blob.Children.Select(c => c.Preview));
            Assert.Equal("[0] 1 (0x01)" + Environment.NewLine + "[1] 255 (0xFF)", blob.FullText);
        }

        [Fact]
        public void ColumnLayout_SavedUnderAKey_ComesBackForIt()
        {
            // The GUID key keeps saved layouts from other runs out of the way. "other" shares the
            // prefix, showing that keys are matched exactly.
            var key = "SqlAdmin.Results:" + Guid.NewGuid().ToString("N");
            var other = key + "|other";
            DataGridColumnLayoutStore.SaveGrid(other, new[] { new DataGridColumnLayoutStore.ColumnLayoutDto { Key = "X", DisplayIndex = 0, Width = 50 } });
            DataGridColumnLayoutStore.SaveGrid(key, new[] { "A", "B", "C", "D" }.Select((k, i) => new DataGridColumnLayoutStore.ColumnLayoutDto
            {
                Key = k,
                DisplayIndex = 3 - i,
                Width = 40 + i,
                Visible = k == "B" ? false : (bool?)null
            }));

            var layout = DataGridColumnLayoutStore.LoadGrid(key);

            // Columns come back in DisplayIndex order: A to D saved with indices 3 to 0 load as D,
            // C, B, A. Each keeps its own width (D had 43), a false Visible and a null Visible.
            Assert.Equal(new[] { "D", "C", "B", "A" }, layout.Columns.Select(c => c.Key));
            Assert.Equal(new[] { 0, 1, 2, 3 }, layout.Columns.Select(c => c.DisplayIndex));
            Assert.Equal(new[] { 43d, 42d, 41d, 40d }, layout.Columns.Select(c => c.Width));
            Assert.Equal(new bool?[] { null, null, false, null }, layout.Columns.Select(c => c.Visible));
            Assert.Equal("X", DataGridColumnLayoutStore.LoadGrid(other).Columns.Single().Key);
            // A key never saved gives null, not an empty layout.
            Assert.Null(DataGridColumnLayoutStore.LoadGrid(key + "|unknown"));
        }
    }
}
