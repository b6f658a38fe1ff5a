/*
 * Checks structure-tab schema changes before they run and returns a SqlSchemaViolation that says
 * why one was refused. A CREATE INDEX text is split into tokens by SqlAdminPolicy and walked
 * keyword by keyword. A drop is checked by name only. SqlSystemSchemaGuard decides whether a
 * table, index or view is protected. Each Try method returns true only when the result is None.
 * FormatViolation turns the reason into a localized message.
 */
using System.Linq;

namespace WelneLia.Helpers
{
    /// <summary>Why a schema change from the structure tab was refused.</summary>
    internal enum SqlSchemaViolation
    {
        /// <summary>
        /// None is the only value the Try methods treat as success.
        /// </summary>
        None,
        InvalidName,
        NotCreateIndex,
        ProtectedTable,
        ProtectedIndex,
        ProtectedView
    }

    /// <summary>Checks the index and view changes of the SQL admin structure tab against <see cref="SqlSystemSchemaGuard"/>.</summary>
    internal static class SqlSchemaAdminPolicy
    {
        /// <summary>
        /// A name is valid when it is not blank and has no control characters; it is always quoted
        /// when used in SQL.
        /// </summary>
        public static bool IsValidIdentifier(string name)
        {
            // IsNullOrWhiteSpace runs first, so Any is never called on null. A name containing a
            // tab or newline is refused.
            return !string.IsNullOrWhiteSpace(name) && !name.Any(char.IsControl);
        }

        /// <summary>
        /// Accepts exactly one CREATE [UNIQUE] INDEX [IF NOT EXISTS] name ON table (…) statement
        /// (trailing semicolons allowed) on a table that is not protected.
        /// </summary>
        public static bool TryValidateCreateIndex(string sql, out SqlSchemaViolation violation)
        {
            var tokens = SqlAdminPolicy.Tokenize(sql);
            // Only trailing semicolons are stripped, so "CREATE INDEX ix ON t(a);;" passes. A
            // semicolon anywhere else is caught by the final check.
            while (SqlAdminPolicy.IsWord(tokens, tokens.Count - 1, ";"))
            {
                tokens.RemoveAt(tokens.Count - 1);
            }

            // Each expected keyword advances i even when it does not match. valid collects every
            // mismatch, so any one of them yields NotCreateIndex.
            var i = 0;
            var valid = SqlAdminPolicy.IsWord(tokens, i++, "CREATE");
            if (SqlAdminPolicy.IsWord(tokens, i, "UNIQUE")) i++;
            valid &= SqlAdminPolicy.IsWord(tokens, i++, "INDEX");
            // After IF, three tokens are skipped whether or not NOT EXISTS followed. A wrong
            // phrase has already cleared valid.
            if (SqlAdminPolicy.IsWord(tokens, i, "IF"))
            {
                valid &= SqlAdminPolicy.IsWord(tokens, i + 1, "NOT") && SqlAdminPolicy.IsWord(tokens, i + 2, "EXISTS");
                i += 3;
            }

            // ReadName moves i past the name. A null name is reported below as NotCreateIndex.
            var indexName = SqlAdminPolicy.ReadName(tokens, ref i);
            valid &= SqlAdminPolicy.IsWord(tokens, i++, "ON");
            var tableName = SqlAdminPolicy.ReadName(tokens, ref i);
            // Only the opening parenthesis after the table name is required; the column list is
            // not parsed. Any unquoted semicolon left means more than one statement.
            valid &= SqlAdminPolicy.IsWord(tokens, i, "(") && !tokens.Any(t => !t.Quoted && t.Text == ";");

            // The first failing check wins: shape, then names, then protected table, then
            // protected index. For example, "CREATE INDEX ix ON t" lacks "(" and is
            // NotCreateIndex.
            violation = !valid || indexName == null || tableName == null ? SqlSchemaViolation.NotCreateIndex
                : !IsValidIdentifier(indexName) || !IsValidIdentifier(tableName) ? SqlSchemaViolation.InvalidName
                : SqlSystemSchemaGuard.IsProtectedTable(tableName) ? SqlSchemaViolation.ProtectedTable
                : SqlSystemSchemaGuard.IsProtectedIndex(indexName, tableName) ? SqlSchemaViolation.ProtectedIndex
                : SqlSchemaViolation.None;
            return violation == SqlSchemaViolation.None;
        }

        /// <summary>
        /// tableName is not checked itself. It is only passed to the guard together with the index
        /// name.
        /// </summary>
        public static bool TryValidateDropIndex(string indexName, string tableName, out SqlSchemaViolation violation)
        {
            violation = !IsValidIdentifier(indexName) ? SqlSchemaViolation.InvalidName
                : SqlSystemSchemaGuard.IsProtectedIndex(indexName, tableName) ? SqlSchemaViolation.ProtectedIndex
                : SqlSchemaViolation.None;
            return violation == SqlSchemaViolation.None;
        }

        public static bool TryValidateDropView(string viewName, out SqlSchemaViolation violation)
        {
            violation = !IsValidIdentifier(viewName) ? SqlSchemaViolation.InvalidName
                : SqlSystemSchemaGuard.IsProtectedView(viewName) ? SqlSchemaViolation.ProtectedView
                : SqlSchemaViolation.None;
            return violation == SqlSchemaViolation.None;
        }

        /// <summary>
        /// None, or any value not listed, gives an empty string.
        /// </summary>
        public static string FormatViolation(SqlSchemaViolation violation)
        {
            switch (violation)
            {
                case SqlSchemaViolation.InvalidName: return Loc.Get("SqlAdmin.Schema.Violation.InvalidName");
                case SqlSchemaViolation.NotCreateIndex: return Loc.Get("SqlAdmin.Schema.Violation.NotCreateIndex");
                case SqlSchemaViolation.ProtectedTable: return Loc.Get("SqlAdmin.Schema.Violation.ProtectedTable");
                case SqlSchemaViolation.ProtectedIndex: return Loc.Get("SqlAdmin.Schema.Violation.ProtectedIndex");
                case SqlSchemaViolation.ProtectedView: return Loc.Get("SqlAdmin.Schema.Violation.ProtectedView");
                default: return string.Empty;
            }
        }
    }
}
