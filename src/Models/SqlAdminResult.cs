using System;
using System.Data;

namespace WelneLia.Models
{
    /// <summary>
    /// Outcome of one SQL admin statement: rows for a query, an affected count for a change.
    /// </summary>
    public class SqlAdminResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public bool IsQuery { get; set; }
        /// <summary>
        /// True when the row cap cut the result short.
        /// </summary>
        public bool Truncated { get; set; }
        public string ErrorMessage { get; set; }
        public string StatusMessage { get; set; }
        public int RowsAffected { get; set; }
        public TimeSpan Duration { get; set; }
        public DataTable ResultTable { get; set; }
    }
}
