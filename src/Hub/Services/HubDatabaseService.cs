/*
 * Keeps the Hub's SQLite store: key/value settings, saved client connections, and time-stamped
 * quicklook, sensor and alert history, along with tools for an SQL console, index and view
 * editing, backup, vacuum and purge. Ordinary calls share one lazily opened connection held in
 * _connection. The admin paths each open a fresh connection with a busy timeout and dispose it
 * when done. Initialize must run before the other table methods because it creates the tables and
 * indexes, and EnsureReady does both steps. ExecuteAdminSql records its running connection under a
 * lock so that CancelAdminSql can interrupt it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;
using WelneLia.Companion.Api.Models;
using WelneLia.Helpers;
using WelneLia.Models;
using WelneLia.Services;

namespace WelneLia.Hub.Services
{
    /// <summary>Database utilities and aggregated history for the Hub.</summary>
    public sealed class HubDatabaseService : IDisposable, ISqlAdminDatabase
    {
        /// <summary>
        /// Settings key whose stored text "0" turns history off. Any other text, or no row at all,
        /// means history is on (see IsHistoryEnabled).
        /// </summary>
        public const string HistoryEnabledKey = "hub.history.enabled";
        public const string LanguageKey = "Language";
        /// <summary>
        /// Matches LIMIT as a whole word in any letter case, wherever it appears in the text.
        /// ExecuteQuery uses it to decide whether to append its own limit. A word such as LIMITS
        /// does not match.
        /// </summary>
        private static readonly Regex LimitRegex = new Regex("\\bLIMIT\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Same pattern as LimitRegex, but used only through AdminSqlHasLimit on the console path.
        /// </summary>
        private static readonly Regex AdminSqlLimitRegex = new Regex("\\bLIMIT\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Built once in the constructor. The shared connection and every admin connection use it,
        /// so all of them open the same file in WAL journal mode.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared connection, opened on first use by OpenConnection and released only by Dispose.
        /// Every non-admin method runs its commands on it.
        /// </summary>
        private SQLiteConnection _connection;

        /// <summary>
        /// A null or blank path falls back to DefaultDatabasePath, and any other path is trimmed.
        /// The parent folder is created here so that opening the file later does not fail on a
        /// missing folder. Nothing is opened yet; the first query opens the connection.
        /// </summary>
        public HubDatabaseService(string databasePath = null)
        {
            var path = string.IsNullOrWhiteSpace(databasePath) ? DefaultDatabasePath : databasePath.Trim();
            var directory = Path.GetDirectoryName(path);
            // A bare file name yields an empty directory, and the file then resolves against the
            // working directory, so there is no folder to create.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            DatabasePath = path;
            // Version=3 selects the SQLite 3 format. WAL journaling lets readers keep going while
            // one connection writes, which matters because admin connections run alongside the
            // shared one.
            _connectionString = "Data Source=" + path + ";Version=3;Journal Mode=WAL;";
        }

        /// <summary>
        /// Per-user application-data path, rebuilt on each access. Nothing is created until the
        /// constructor runs with this path.
        /// </summary>
        public static string DefaultDatabasePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WelneLia",
                "Hub",
                "hub-data.db");

        public string DatabasePath { get; }

        /// <summary>
        /// Builds a service on the default path and creates the schema. The caller owns the
        /// returned instance and must dispose it to close its connection.
        /// </summary>
        public static HubDatabaseService EnsureReady()
        {
            var service = new HubDatabaseService();
            service.Initialize();
            return service;
        }

        /// <summary>
        /// Creates five tables and three (ClientId, RecordedUtc) indexes in one batch. IF NOT
        /// EXISTS makes repeated calls harmless, but tables that already exist keep the columns
        /// they have.
        /// </summary>
        public void Initialize()
        {
            using (var cmd = OpenConnection().CreateCommand())
            {
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS hub_settings (
                        Key TEXT PRIMARY KEY,
                        Value TEXT
                      );
                      CREATE TABLE IF NOT EXISTS hub_clients (
                        Id TEXT PRIMARY KEY,
                        DisplayName TEXT NOT NULL,
                        Host TEXT NOT NULL,
                        Port INTEGER NOT NULL,
                        Token TEXT,
                        UpdatedUtc TEXT
                      );
                      CREATE TABLE IF NOT EXISTS hub_quicklook (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ClientId TEXT NOT NULL,
                        RecordedUtc TEXT NOT NULL,
                        HostName TEXT,
                        CpuLoad REAL,
                        GpuLoad REAL,
                        MemoryLoad REAL,
                        CpuTemp REAL,
                        GpuTemp REAL,
                        ActiveAlerts INTEGER
                      );
                      CREATE TABLE IF NOT EXISTS hub_sensors (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ClientId TEXT NOT NULL,
                        RecordedUtc TEXT NOT NULL,
                        SensorId TEXT,
                        Name TEXT,
                        SensorType TEXT,
                        Value REAL,
                        Unit TEXT,
                        Severity TEXT
                      );
                      CREATE TABLE IF NOT EXISTS hub_alerts (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ClientId TEXT NOT NULL,
                        RecordedUtc TEXT NOT NULL,
                        SensorId TEXT,
                        Name TEXT,
                        Severity TEXT,
                        Value REAL,
                        Message TEXT
                      );
                      CREATE INDEX IF NOT EXISTS ix_hub_sensors_client_time ON hub_sensors(ClientId, RecordedUtc);
                      CREATE INDEX IF NOT EXISTS ix_hub_alerts_client_time ON hub_alerts(ClientId, RecordedUtc);
                      CREATE INDEX IF NOT EXISTS ix_hub_quicklook_client_time ON hub_quicklook(ClientId, RecordedUtc);";
                // System.Data.SQLite runs every statement of the batch in order within this single
                // call.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns defaultValue when no row has the key or when its Value is NULL. A stored empty
        /// string comes back as empty, not as the default.
        /// </summary>
        public string GetSetting(string key, string defaultValue = null)
        {
            using (var cmd = OpenConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT Value FROM hub_settings WHERE Key = @key LIMIT 1";
                cmd.Parameters.AddWithValue("@key", key);
                var value = cmd.ExecuteScalar();
                // ExecuteScalar gives null when there is no row and DBNull when the column is
                // NULL. Both cases map to defaultValue.
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Upsert: ON CONFLICT on the primary key turns an insert of an existing key into an
        /// update, so each key keeps exactly one row. A null value is stored as an empty string, so
        /// GetSetting then returns "" rather than its default.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            using (var cmd = OpenConnection().CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO hub_settings(Key, Value) VALUES(@key, @value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@value", value ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        public bool IsHistoryEnabled()
        {
            // Only the exact text "0" disables history. A missing key reads as "1", and stored
            // values such as "false" or "" still count as enabled.
            return GetSetting(HistoryEnabledKey, "1") != "0";
        }

        public void SetHistoryEnabled(bool enabled)
        {
            SetSetting(HistoryEnabledKey, enabled ? "1" : "0");
        }

        /// <summary>
        /// Reads every saved client, sorted by display name. A NULL Token is returned as an empty
        /// string, so callers never see a null token from here.
        /// </summary>
        public List<CompanionConnection> LoadClients()
        {
            var list = new List<CompanionConnection>();
            using (var cmd = OpenConnection().CreateCommand())
            {
                // NOCASE makes the sort ignore ASCII letter case, so "alpha" and "Alpha" sort next
                // to each other.
                cmd.CommandText = "SELECT Id, DisplayName, Host, Port, Token FROM hub_clients ORDER BY DisplayName COLLATE NOCASE";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new CompanionConnection
                        {
                            Id = reader.GetString(0),
                            DisplayName = reader.GetString(1),
                            Host = reader.GetString(2),
                            Port = reader.GetInt32(3),
                            Token = reader.IsDBNull(4) ? string.Empty : reader.GetString(4)
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Upserts one client by Id and ignores a null argument. A blank Id is replaced with a new
        /// 32-digit hexadecimal GUID written back onto the object, so the caller learns the key
        /// under which the row was stored. UpdatedUtc is refreshed on every save.
        /// </summary>
        public void SaveClient(CompanionConnection connection)
        {
            if (connection == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(connection.Id))
            {
                connection.Id = Guid.NewGuid().ToString("N");
            }

            using (var cmd = OpenConnection().CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO hub_clients(Id, DisplayName, Host, Port, Token, UpdatedUtc)
VALUES(@id, @name, @host, @port, @token, @utc)
ON CONFLICT(Id) DO UPDATE SET
 DisplayName = excluded.DisplayName,
 Host = excluded.Host,
 Port = excluded.Port,
 Token = excluded.Token,
 UpdatedUtc = excluded.UpdatedUtc";
                cmd.Parameters.AddWithValue("@id", connection.Id);
                // Only a null DisplayName falls back to Host. An empty string is stored as it is.
                cmd.Parameters.AddWithValue("@name", connection.DisplayName ?? connection.Host);
                cmd.Parameters.AddWithValue("@host", connection.Host);
                // A port of zero or below is stored as 8765. For example, Port = 0 saves 8765,
                // while Port = 9000 is kept.
                cmd.Parameters.AddWithValue("@port", connection.Port > 0 ? connection.Port : 8765);
                cmd.Parameters.AddWithValue("@token", connection.Token ?? string.Empty);
                // The "o" round-trip format writes UTC with a trailing Z and fixed-width fields,
                // so text order matches time order.
                cmd.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes only the hub_clients row. History rows carrying the same ClientId are left in
        /// place. A blank id does nothing.
        /// </summary>
        public void DeleteClient(string clientId)
        {
            if (string.IsNullOrWhiteSpace(clientId))
            {
                return;
            }

            using (var cmd = OpenConnection().CreateCommand())
            {
                cmd.CommandText = "DELETE FROM hub_clients WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", clientId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one quicklook row plus one row per sensor and per alert inside a single
        /// transaction, so an exception partway through leaves none of them stored. A blank
        /// clientId writes nothing. Null sensors or alerts are skipped, and a null quicklook still
        /// stores a row with NULL metrics and zero alerts. The method does not consult
        /// IsHistoryEnabled itself.
        /// </summary>
        public void SaveSnapshot(string clientId, string hostName, QuicklookSnapshot quicklook, IEnumerable<SensorSnapshot> sensors, IEnumerable<AlertSnapshot> alerts)
        {
            if (string.IsNullOrWhiteSpace(clientId))
            {
                return;
            }

            // One stamp is shared by every row of this call. That lets the rows be grouped by
            // (ClientId, RecordedUtc) and removed together by PurgeOldData.
            var recordedUtc = DateTime.UtcNow.ToString("o");
            var connection = OpenConnection();
            using (var tx = connection.BeginTransaction())
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO hub_quicklook(ClientId, RecordedUtc, HostName, CpuLoad, GpuLoad, MemoryLoad, CpuTemp, GpuTemp, ActiveAlerts)
VALUES(@client, @utc, @host, @cpu, @gpu, @mem, @ct, @gt, @alerts)";
                    cmd.Parameters.AddWithValue("@client", clientId);
                    cmd.Parameters.AddWithValue("@utc", recordedUtc);
                    cmd.Parameters.AddWithValue("@host", hostName ?? string.Empty);
                    // Boxing the possibly missing value lets ?? swap a null for DBNull.Value,
                    // which stores SQL NULL. A null quicklook makes all five metrics NULL.
                    cmd.Parameters.AddWithValue("@cpu", (object)quicklook?.CpuLoad ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@gpu", (object)quicklook?.GpuLoad ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@mem", (object)quicklook?.MemoryLoad ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ct", (object)quicklook?.CpuTemp ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@gt", (object)quicklook?.GpuTemp ?? DBNull.Value);
                    // Falls back to 0, not NULL, when quicklook or its count is missing.
                    cmd.Parameters.AddWithValue("@alerts", quicklook?.ActiveAlerts ?? 0);
                    cmd.ExecuteNonQuery();
                }

                if (sensors != null)
                {
                    foreach (var sensor in sensors)
                    {
                        // A separate command per sensor, each attached to tx, so every insert
                        // belongs to the same transaction.
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"INSERT INTO hub_sensors(ClientId, RecordedUtc, SensorId, Name, SensorType, Value, Unit, Severity)
VALUES(@client, @utc, @sid, @name, @type, @value, @unit, @severity)";
                            cmd.Parameters.AddWithValue("@client", clientId);
                            cmd.Parameters.AddWithValue("@utc", recordedUtc);
                            cmd.Parameters.AddWithValue("@sid", sensor.Id ?? string.Empty);
                            cmd.Parameters.AddWithValue("@name", sensor.Name ?? string.Empty);
                            cmd.Parameters.AddWithValue("@type", sensor.Type ?? string.Empty);
                            // Same boxing as the quicklook metrics: a missing reading is stored as
                            // NULL rather than zero.
                            cmd.Parameters.AddWithValue("@value", (object)sensor.Value ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@unit", sensor.Unit ?? string.Empty);
                            cmd.Parameters.AddWithValue("@severity", sensor.Severity ?? string.Empty);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                if (alerts != null)
                {
                    foreach (var alert in alerts)
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"INSERT INTO hub_alerts(ClientId, RecordedUtc, SensorId, Name, Severity, Value, Message)
VALUES(@client, @utc, @sid, @name, @severity, @value, @message)";
                            cmd.Parameters.AddWithValue("@client", clientId);
                            cmd.Parameters.AddWithValue("@utc", recordedUtc);
                            cmd.Parameters.AddWithValue("@sid", alert.SensorId ?? string.Empty);
                            cmd.Parameters.AddWithValue("@name", alert.Name ?? string.Empty);
                            cmd.Parameters.AddWithValue("@severity", alert.Severity ?? string.Empty);
                            cmd.Parameters.AddWithValue("@value", alert.Value);
                            cmd.Parameters.AddWithValue("@message", alert.Message ?? string.Empty);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                // Commit makes all rows of the snapshot visible at once. If any insert throws,
                // this line is never reached, and disposing tx rolls everything back.
                tx.Commit();
            }
        }

        /// <summary>
        /// Runs on the shared connection and returns tables and views together in one sorted list,
        /// unlike GetSchemaCatalog, which keeps them apart.
        /// </summary>
        public List<string> ListUserTables()
        {
            var tables = new List<string>();
            using (var cmd = OpenConnection().CreateCommand())
            {
                // In LIKE, _ matches any single character, so the filter drops every name that
                // begins with "sqlite" followed by one more character, including sqlite_sequence.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' ORDER BY name";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Runs sql on the shared connection and fills a DataTable. Blank input throws
        /// InvalidOperationException. Unless the text already contains a whole-word LIMIT, trailing
        /// semicolons are removed and a limit is appended: "SELECT * FROM hub_alerts;" with maxRows
        /// 3000 becomes "SELECT * FROM hub_alerts LIMIT 3000".
        /// </summary>
        public DataTable ExecuteQuery(string sql, int maxRows = MaxAdminQueryRows)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                throw new InvalidOperationException("SQL required");
            }

            var trimmed = sql.Trim();
            if (!LimitRegex.IsMatch(trimmed))
            {
                trimmed = trimmed.TrimEnd(';') + " LIMIT " + maxRows;
            }

            var table = new DataTable();
            // The adapter receives an already open connection, and ADO.NET leaves such a
            // connection open after Fill, so the shared connection survives.
            using (var adapter = new SQLiteDataAdapter(trimmed, OpenConnection()))
            {
                adapter.Fill(table);
            }

            return table;
        }

        /// <summary>
        /// Returns the same open connection on every call. After Dispose has reset the field, the
        /// next call opens a new one.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            if (_connection != null)
            {
                return _connection;
            }

            _connection = new SQLiteConnection(_connectionString);
            _connection.Open();
            return _connection;
        }

        /// <summary>
        /// Closes and disposes only the shared connection, swallowing any exception so that Dispose
        /// itself never throws. Resetting the field makes a second Dispose return early. Admin
        /// connections are per-call and are not tracked here.
        /// </summary>
        public void Dispose()
        {
            if (_connection == null)
            {
                return;
            }

            try
            {
                _connection.Close();
            }
            catch
            {
            }

            try
            {
                _connection.Dispose();
            }
            catch
            {
            }

            _connection = null;
        }

        /// <summary>
        /// A "backups" folder beside the default database file. BackupDatabase takes its target
        /// folder from the caller, not from this property.
        /// </summary>
        public static string DefaultBackupFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WelneLia",
                "Hub",
                "backups");

        // ---------- SQL Admin ----------

        /// <summary>Returns all user tables and views in the database, sorted by name.</summary>
        public SqlSchemaCatalog GetSchemaCatalog()
        {
            // Both queries run on one admin connection that is disposed before returning. Tables
            // go to Tables, and views go to Views.
            var catalog = new SqlSchemaCatalog();
            using (var connection = OpenAdminConnection())
            {
                using (var cmd = new SQLiteCommand(
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;",
                    connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        catalog.Tables.Add(reader.GetString(0));
                    }
                }

                // Unlike the table query, this one has no sqlite_ name filter.
                using (var cmd = new SQLiteCommand(
                    "SELECT name FROM sqlite_master WHERE type = 'view' ORDER BY name;",
                    connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        catalog.Views.Add(reader.GetString(0));
                    }
                }
            }

            return catalog;
        }

        public SqlTableStructure GetTableStructure(string tableName)
        {
            var structure = new SqlTableStructure { TableName = tableName };
            if (string.IsNullOrWhiteSpace(tableName) || !SqlSchemaAdminPolicy.IsValidIdentifier(tableName))
            {
                return structure;
            }

            using (var connection = OpenAdminConnection())
            {
                if (!SchemaObjectExists(connection, "table", tableName))
                {
                    return structure;
                }

                using (var cmd = new SQLiteCommand("PRAGMA table_info(\"" + EscapeIdentifier(tableName) + "\");", connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // table_info rows hold cid, name, type, notnull, dflt_value and pk. pk is
                        // the column's position in the primary key, so any nonzero value means the
                        // column is part of it.
                        structure.Columns.Add(new SqlColumnInfo
                        {
                            Ordinal = reader.GetInt32(0),
                            Name = reader.GetString(1),
                            DataType = reader.GetString(2),
                            NotNull = reader.GetInt32(3) != 0,
                            DefaultValue = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                            PrimaryKey = reader.GetInt32(5) != 0
                        });
                    }
                }

                using (var cmd = new SQLiteCommand("PRAGMA index_list(\"" + EscapeIdentifier(tableName) + "\");", connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var indexName = reader.GetString(1);
                        var unique = reader.GetInt32(2) != 0;
                        // index_list gives seq, name, unique and origin. Origin is "c" for CREATE
                        // INDEX, "u" for a UNIQUE constraint and "pk" for a PRIMARY KEY. A missing
                        // origin is treated as "c".
                        var origin = reader.IsDBNull(3) ? "c" : reader.GetValue(3).ToString();
                        structure.Indexes.Add(new SqlIndexInfo
                        {
                            Name = indexName,
                            TableName = tableName,
                            IsUnique = unique,
                            IsPrimaryKey = string.Equals(origin, "pk", StringComparison.OrdinalIgnoreCase),
                            IsAuto = indexName.StartsWith("sqlite_autoindex_", StringComparison.OrdinalIgnoreCase),
                            Origin = origin,
                            Columns = ReadIndexColumns(connection, indexName),
                            Sql = ReadObjectSql(connection, "index", indexName)
                        });
                    }
                }
            }

            return structure;
        }

        /// <summary>
        /// Lists each view with its CREATE VIEW text, using an empty string when the text is NULL.
        /// </summary>
        public List<SqlViewInfo> GetViews()
        {
            var views = new List<SqlViewInfo>();
            using (var connection = OpenAdminConnection())
            using (var cmd = new SQLiteCommand(
                "SELECT name, sql FROM sqlite_master WHERE type = 'view' ORDER BY name;",
                connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    views.Add(new SqlViewInfo
                    {
                        Name = reader.GetString(0),
                        Sql = reader.IsDBNull(1) ? string.Empty : reader.GetString(1)
                    });
                }
            }

            return views;
        }

        /// <summary>
        /// Executes a user-supplied SQL statement after validation by <see cref="SqlAdminPolicy"/>,
        /// runs it on a dedicated, cancellable connection with a busy_timeout, and reports elapsed time.
        /// </summary>
        public SqlAdminResult ExecuteAdminSql(string sql)
        {
            var result = new SqlAdminResult();
            // Started before any check, so even a rejected statement reports a Duration.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            if (string.IsNullOrWhiteSpace(sql))
            {
                result.Success = false;
                result.ErrorMessage = Loc.Get("SqlAdmin.Status.EnterSql");
                result.Duration = stopwatch.Elapsed;
                return result;
            }

            // Trimmed once here, so the policy checks, the read test and the limit handling all
            // see the same text.
            sql = sql.Trim();

            // Text the policy rejects never reaches a connection. The reason is turned into the
            // error message shown to the user.
            if (!SqlAdminPolicy.TryValidate(sql, out var violationReason))
            {
                result.Success = false;
                result.ErrorMessage = SqlAdminPolicy.FormatViolationMessage(violationReason);
                result.Duration = stopwatch.Elapsed;
                return result;
            }

            // Chooses the reader path for read queries and ExecuteNonQuery for everything else.
            var returnsRows = SqlAdminPolicy.IsReadQuery(sql);
            SQLiteConnection connection = null;

            try
            {
                connection = OpenAdminConnection();
                // Registered under the lock so that CancelAdminSql can find this connection while
                // the statement runs.
                lock (_adminSqlSync)
                {
                    _activeAdminConnection = connection;
                }

                // PrepareAdminQuerySql may append LIMIT 3001, one more than the cap. For a
                // 5000-row SELECT, the reader stores 3000 rows, then meets the 3001st and marks
                // the result truncated.
                using (var cmd = new SQLiteCommand(PrepareAdminQuerySql(sql, out var appliesReaderCap), connection))
                {
                    if (returnsRows)
                    {
                        // SequentialAccess requires columns to be read left to right. GetValues in
                        // ReadQueryResults reads them in exactly that order.
                        using (var reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
                        {
                            // The reader enforces the cap unless the query carries its own LIMIT:
                            // such a query is read in full, so it is never marked truncated.
                            var maxRows = appliesReaderCap ? MaxAdminQueryRows : int.MaxValue;
                            result.ResultTable = ReadQueryResults(reader, maxRows, out var truncated);
                            result.Truncated = truncated;
                        }

                        result.IsQuery = true;
                        result.Success = true;
                        // The count shown is the number of rows kept in the table, which can be
                        // below the number of rows the query matched.
                        result.StatusMessage = Loc.Format("SqlAdmin.Result.RowsReturned", result.ResultTable.Rows.Count);
                    }
                    else
                    {
                        result.RowsAffected = cmd.ExecuteNonQuery();
                        result.IsQuery = false;
                        result.Success = true;
                        result.StatusMessage = Loc.Format("SqlAdmin.Result.RowsAffected", result.RowsAffected);
                    }
                }
            }
            catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Interrupt)
            {
                // Cancel on the connection makes SQLite fail with Interrupt, which is reported as
                // Cancelled. Every other failure falls to the general catch below.
                result.Success = false;
                result.Cancelled = true;
                result.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                lock (_adminSqlSync)
                {
                    // The slot is cleared only if it still holds this call's connection, so a
                    // registration made by another call is not wiped.
                    if (_activeAdminConnection == connection)
                    {
                        _activeAdminConnection = null;
                    }
                }

                // Disposed even on failure. It is still null if OpenAdminConnection threw before
                // returning.
                connection?.Dispose();
                stopwatch.Stop();
                result.Duration = stopwatch.Elapsed;
            }

            return result;
        }

        /// <summary>
        /// Does nothing when no admin statement is registered, and any exception from Cancel is
        /// swallowed. The lock is held only for the brief register and unregister steps, so it does
        /// not wait for the query to finish.
        /// </summary>
        public void CancelAdminSql()
        {
            lock (_adminSqlSync)
            {
                try
                {
                    _activeAdminConnection?.Cancel();
                }
                catch
                {
                }
            }
        }

        public SqlAdminResult ApplySchemaIndex(string createIndexSql)
        {
            return ApplySchemaDdlWithOptionalDrop(createIndexSql);
        }

        /// <summary>
        /// When no table name is given, it is looked up from sqlite_master; the lookup yields null
        /// if the index is missing or the read fails. The policy then decides with that value. IF
        /// EXISTS lets dropping an index that is already gone still succeed.
        /// </summary>
        public SqlAdminResult DropSchemaIndex(string indexName, string tableName = null)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                tableName = TryGetSchemaObjectTableName("index", indexName);
            }

            if (!SqlSchemaAdminPolicy.TryValidateDropIndex(indexName, tableName, out var violation))
            {
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(violation));
            }

            return ExecuteSchemaDdl("DROP INDEX IF EXISTS \"" + EscapeIdentifier(indexName) + "\";");
        }

        /// <summary>
        /// The name must pass the policy before it is quoted into DROP VIEW. IF EXISTS makes a
        /// missing view a success rather than an error.
        /// </summary>
        public SqlAdminResult DropSchemaView(string viewName)
        {
            if (!SqlSchemaAdminPolicy.TryValidateDropView(viewName, out var violation))
            {
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(violation));
            }

            return ExecuteSchemaDdl("DROP VIEW IF EXISTS \"" + EscapeIdentifier(viewName) + "\";");
        }

        // ---------- Admin tools ----------

        private const string ScheduledTasksSettingKey = "hub.scheduled.tasks.v1";
        /// <summary>
        /// Cap on rows the console returns. It is also the default maxRows for ExecuteQuery.
        /// </summary>
        private const int MaxAdminQueryRows = 3000;
        /// <summary>
        /// Guards only _activeAdminConnection, for both the register and clear steps and
        /// CancelAdminSql.
        /// </summary>
        private readonly object _adminSqlSync = new object();
        /// <summary>
        /// Connection of the ExecuteAdminSql call now running, or null. There is a single slot: a
        /// later call replaces the entry, and cancelling reaches only the registered connection.
        /// </summary>
        private SQLiteConnection _activeAdminConnection;

        /// <summary>
        /// Reads the serialized list stored under ScheduledTasksSettingKey. When the key is
        /// missing, Deserialize receives null. Any exception yields an empty list instead of
        /// propagating.
        /// </summary>
        public List<ScheduledTaskDefinition> LoadScheduledTasks()
        {
            try
            {
                return ScheduledTaskSerializer.Deserialize(GetSetting(ScheduledTasksSettingKey));
            }
            catch
            {
                return new List<ScheduledTaskDefinition>();
            }
        }

        /// <summary>
        /// Overwrites the whole stored list with the serialized form of tasks.
        /// </summary>
        public void SaveScheduledTasks(IEnumerable<ScheduledTaskDefinition> tasks)
        {
            SetSetting(ScheduledTasksSettingKey, ScheduledTaskSerializer.Serialize(tasks));
        }

        /// <summary>
        /// Copies the live database into a new file in targetDirectory, creating the folder if
        /// needed, and returns the full path. A blank folder throws ArgumentException. The name
        /// carries local time to the second, so two backups made within the same second target the
        /// same file.
        /// </summary>
        public string BackupDatabase(string targetDirectory)
        {
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                throw new ArgumentException("A backup folder is required.", nameof(targetDirectory));
            }

            Directory.CreateDirectory(targetDirectory);
            var fileName = "WelneLiaHub_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db";
            var destPath = Path.Combine(targetDirectory, fileName);

            using (var sourceConnection = OpenAdminConnection())
            using (var destConnection = new SQLiteConnection("Data Source=" + destPath + ";Version=3;"))
            {
                destConnection.Open();
                // Online backup API: "main" to "main", -1 copies all pages in a single step, with
                // no progress callback and no retry delay.
                sourceConnection.BackupDatabase(destConnection, "main", "main", -1, null, 0);
            }

            return destPath;
        }

        public void OptimizeDatabase()
        {
            using (var connection = OpenAdminConnection())
            using (var cmd = new SQLiteCommand("VACUUM; PRAGMA optimize;", connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes rows older than retention from the three history tables in one transaction and
        /// returns the total removed. Text comparison works because every stamp uses the same UTC
        /// "o" format: with 7 days, a row stamped 8 days ago sorts below the cutoff and is removed.
        /// Clients and settings are untouched.
        /// </summary>
        public int PurgeOldData(TimeSpan retention)
        {
            var cutoff = DateTime.UtcNow.Subtract(retention).ToString("o");
            var removed = 0;
            var tables = new[] { "hub_sensors", "hub_alerts", "hub_quicklook" };

            using (var connection = OpenAdminConnection())
            using (var tx = connection.BeginTransaction())
            {
                foreach (var table in tables)
                {
                    // The table name comes from the fixed three-name array, so concatenation only
                    // ever inserts those names.
                    using (var cmd = new SQLiteCommand("DELETE FROM \"" + table + "\" WHERE RecordedUtc < @cutoff;", connection))
                    {
                        cmd.Transaction = tx;
                        cmd.Parameters.AddWithValue("@cutoff", cutoff);
                        removed += cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }

            return removed;
        }

        /// <summary>
        /// Opens a new connection on each call, and the caller must dispose it. busy_timeout=3000
        /// makes SQLite retry for up to 3 seconds when the file is locked, instead of failing at
        /// once.
        /// </summary>
        private SQLiteConnection OpenAdminConnection()
        {
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            using (var cmd = new SQLiteCommand("PRAGMA busy_timeout=3000;", connection))
            {
                cmd.ExecuteNonQuery();
            }

            return connection;
        }

        /// <summary>
        /// Non-read statements and reads that already contain LIMIT pass through unchanged, with
        /// appliesReaderCap false. Other reads set the flag and, except for VALUES, get LIMIT
        /// MaxAdminQueryRows+1 after trailing whitespace and semicolons are removed: "SELECT * FROM
        /// hub_sensors;" becomes "SELECT * FROM hub_sensors LIMIT 3001".
        /// </summary>
        private static string PrepareAdminQuerySql(string sql, out bool appliesReaderCap)
        {
            appliesReaderCap = false;
            if (!SqlAdminPolicy.IsReadQuery(sql, out var isValues) || AdminSqlHasLimit(sql))
            {
                return sql;
            }

            appliesReaderCap = true;
            // SQLite refuses LIMIT after VALUES, so there the reader's cap alone holds the rows.
            if (isValues)
            {
                return sql;
            }

            // The extra row is what signals truncation: exactly 3000 rows come back untruncated,
            // while 3001 rows mark the result as truncated.
            return sql.TrimEnd().TrimEnd(';') + " LIMIT " + (MaxAdminQueryRows + 1);
        }

        private static bool AdminSqlHasLimit(string sql)
        {
            // Blank text counts as having no LIMIT, without running the regex.
            return !string.IsNullOrWhiteSpace(sql) && AdminSqlLimitRegex.IsMatch(sql);
        }

        /// <summary>
        /// Builds columns from the reader's field types, unwrapping Nullable types, then copies
        /// rows until maxRows is exceeded. The first row past the cap sets truncated and stops the
        /// read without being stored.
        /// </summary>
        private static DataTable ReadQueryResults(SQLiteDataReader reader, int maxRows, out bool truncated)
        {
            truncated = false;
            var table = new DataTable();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // A column with no reported type falls back to string.
                var type = reader.GetFieldType(i) ?? typeof(string);
                var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
                // A repeated name, such as Id from both sides of a JOIN, gets a suffix: Id_2.
                var name = reader.GetName(i);
                // Columns named Id, Id, Id become Id, Id_2, Id_3. For the third, Id is taken, then
                // Id_2 is taken, so n reaches 3.
                for (var n = 2; table.Columns.Contains(name); n++)
                {
                    name = reader.GetName(i) + "_" + n;
                }

                table.Columns.Add(name, underlyingType);
            }

            // BeginLoadData suspends notifications, index upkeep and constraints during the bulk
            // add. The finally block restores them even when reading throws.
            table.BeginLoadData();
            try
            {
                var rowCount = 0;
                while (reader.Read())
                {
                    rowCount++;
                    if (rowCount > maxRows)
                    {
                        truncated = true;
                        break;
                    }

                    var row = new object[reader.FieldCount];
                    // GetValues fills the array by position, which lines up with the columns added
                    // above.
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }
            }
            finally
            {
                table.EndLoadData();
            }

            return table;
        }

        /// <summary>
        /// The statement must pass the CREATE INDEX policy. If a valid index name can be read from
        /// it, a DROP INDEX IF EXISTS for that name is prepended, so applying an edited definition
        /// replaces the old index. Both statements share ExecuteSchemaDdl's transaction, so a
        /// failing create also undoes the drop.
        /// </summary>
        private SqlAdminResult ApplySchemaDdlWithOptionalDrop(string createIndexSql)
        {
            if (!SqlSchemaAdminPolicy.TryValidateCreateIndex(createIndexSql, out var violation))
            {
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(violation));
            }

            // Ensures exactly one closing semicolon: "CREATE INDEX ix ON t(a);; " becomes "CREATE
            // INDEX ix ON t(a);".
            var trimmed = createIndexSql.Trim().TrimEnd(';') + ";";
            var sql = trimmed;

            if (TryExtractCreateIndexName(createIndexSql, out var indexName))
            {
                // For index ix_a this yields "DROP INDEX IF EXISTS \"ix_a\";CREATE INDEX ix_a ON
                // t(a);", which SplitSchemaStatements later breaks into two statements.
                sql = "DROP INDEX IF EXISTS \"" + EscapeIdentifier(indexName) + "\";" + trimmed;
            }

            return ExecuteSchemaDdl(sql);
        }

        /// <summary>
        /// Runs each split statement on a fresh admin connection inside one transaction and commits
        /// only if all of them succeed. Any exception becomes an error result carrying its message.
        /// The connection is not registered for CancelAdminSql.
        /// </summary>
        private SqlAdminResult ExecuteSchemaDdl(string sql)
        {
            var result = new SqlAdminResult();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                using (var connection = OpenAdminConnection())
                using (var tx = connection.BeginTransaction())
                {
                    foreach (var statement in SplitSchemaStatements(sql))
                    {
                        using (var cmd = new SQLiteCommand(statement, connection, tx))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    tx.Commit();
                }

                result.Success = true;
                result.IsQuery = false;
                result.StatusMessage = Loc.Get("SqlAdmin.Schema.Status.Applied");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                stopwatch.Stop();
                result.Duration = stopwatch.Elapsed;
            }

            return result;
        }

        /// <summary>
        /// Builds a failure result for input rejected before any database work, so Duration keeps
        /// its default value.
        /// </summary>
        private static SqlAdminResult SchemaFailure(string message)
        {
            return new SqlAdminResult
            {
                Success = false,
                ErrorMessage = message
            };
        }

        /// <summary>
        /// tbl_name is the table an index belongs to. Returns null when no such object exists or
        /// when any exception occurs, for example if the file cannot be opened.
        /// </summary>
        private string TryGetSchemaObjectTableName(string objectType, string objectName)
        {
            try
            {
                using (var connection = OpenAdminConnection())
                using (var cmd = new SQLiteCommand(
                    "SELECT tbl_name FROM sqlite_master WHERE type = @type AND name = @name LIMIT 1;", connection))
                {
                    cmd.Parameters.AddWithValue("@type", objectType);
                    cmd.Parameters.AddWithValue("@name", objectName);
                    return cmd.ExecuteScalar() as string;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every ';' character is a split point, wherever it appears in the text. Blank pieces are
        /// dropped, and each remaining piece gets one ';' back.
        /// </summary>
        private static IEnumerable<string> SplitSchemaStatements(string sql)
        {
            foreach (var segment in sql.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = segment.Trim();
                if (trimmed.Length > 0)
                {
                    yield return trimmed + ";";
                }
            }
        }

        /// <summary>
        /// Reads the name that follows CREATE [UNIQUE] INDEX [IF NOT EXISTS]. Returns false for
        /// blank text, text that does not match, or a name the policy rejects, and no DROP is
        /// prepended in those cases.
        /// </summary>
        private static bool TryExtractCreateIndexName(string createIndexSql, out string indexName)
        {
            indexName = null;
            if (string.IsNullOrWhiteSpace(createIndexSql))
            {
                return false;
            }

            var match = Regex.Match(
                createIndexSql,
                @"CREATE\s+(?:UNIQUE\s+)?INDEX\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:""(?<name>[^""]+)""|\[(?<name>[^\]]+)\]|`(?<name>[^`]+)`|(?<name>\w+))",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return false;
            }

            // The name may be bare, "double-quoted", [bracketed] or `back-quoted`.
            indexName = match.Groups["name"].Value;
            return SqlSchemaAdminPolicy.IsValidIdentifier(indexName);
        }

        /// <summary>
        /// Returns the stored CREATE text for the object, or an empty string when there is no row
        /// or the text is NULL.
        /// </summary>
        private static string ReadObjectSql(SQLiteConnection connection, string objectType, string objectName)
        {
            using (var cmd = new SQLiteCommand(
                "SELECT sql FROM sqlite_master WHERE type = @type AND name = @name LIMIT 1;", connection))
            {
                cmd.Parameters.AddWithValue("@type", objectType);
                cmd.Parameters.AddWithValue("@name", objectName);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? string.Empty : (string)value;
            }
        }

        /// <summary>
        /// Lists key columns in index order, joined with ", ". For ix_hub_sensors_client_time the
        /// result is "ClientId, RecordedUtc".
        /// </summary>
        private static string ReadIndexColumns(SQLiteConnection connection, string indexName)
        {
            var columns = new List<string>();
            using (var cmd = new SQLiteCommand(
                "PRAGMA index_info(\"" + EscapeIdentifier(indexName) + "\");", connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The name is NULL for a column that is an expression; it is shown as "?".
                    columns.Add(reader.IsDBNull(2) ? "?" : reader.GetString(2));
                }
            }

            return string.Join(", ", columns);
        }

        /// <summary>
        /// ExecuteScalar returns null when there is no row. The = comparison is case-sensitive, so
        /// the name must match the case used when the object was created.
        /// </summary>
        private static bool SchemaObjectExists(SQLiteConnection connection, string objectType, string objectName)
        {
            using (var cmd = new SQLiteCommand(
                "SELECT 1 FROM sqlite_master WHERE type = @type AND name = @name LIMIT 1;", connection))
            {
                cmd.Parameters.AddWithValue("@type", objectType);
                cmd.Parameters.AddWithValue("@name", objectName);
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Doubles each double quote so the name fits inside "...": a"b becomes a""b. A null name
        /// becomes an empty string.
        /// </summary>
        private static string EscapeIdentifier(string identifier)
        {
            return (identifier ?? string.Empty).Replace("\"", "\"\"");
        }
    }
}
