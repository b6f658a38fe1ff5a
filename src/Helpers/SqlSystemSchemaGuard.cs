/*
 * Reports whether a named table, view, trigger or index is protected, by case-insensitive lookup
 * in fixed name sets. Tables, views and indexes named with an "sqlite_" prefix are also protected.
 * A blank name is never protected.
 */
using System;
using System.Collections.Generic;

namespace WelneLia.Helpers
{
    /// <summary>SQLite / engine metadata and core app tables that must not be dropped or altered from the SQL workspace.</summary>
    internal static class SqlSystemSchemaGuard
    {
        private static readonly HashSet<string> ProtectedTables = BuildProtectedTables();
        private static readonly HashSet<string> ProtectedViews = BuildProtectedViews();
        /// <summary>
        /// Triggers have no prefix rule; only these exact names are protected.
        /// </summary>
        private static readonly HashSet<string> ProtectedTriggers = new(StringComparer.OrdinalIgnoreCase)
        {
            "alerts_fts_ai",
            "alerts_fts_ad",
            "alerts_fts_au"
        };

        public static bool IsProtectedTable(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) return true;
            return ProtectedTables.Contains(name);
        }

        public static bool IsProtectedView(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) return true;
            if (ProtectedViews.Contains(name)) return true;
            return false;
        }

        public static bool IsProtectedTrigger(string name)
            => !string.IsNullOrWhiteSpace(name) && ProtectedTriggers.Contains(name);

        /// <summary>
        /// An index is protected by its own "sqlite_" name or by belonging to a protected table,
        /// e.g. any index on "hub_settings".
        /// </summary>
        public static bool IsProtectedIndex(string indexName, string tableName)
        {
            if (!string.IsNullOrWhiteSpace(indexName) && indexName.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
                return true;
            return IsProtectedTable(tableName);
        }

        private static HashSet<string> BuildProtectedTables()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "hub_settings",
            };
        }

        /// <summary>
        /// This set is empty, so only the "sqlite_" prefix protects a view.
        /// </summary>
        private static HashSet<string> BuildProtectedViews()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
            };
        }
    }
}
