using System.Collections.Generic;

namespace WelneLia.Models
{
    /// <summary>
    /// Columns and indexes of one table; both lists stay empty for a missing table.
    /// </summary>
    public class SqlTableStructure
    {
        public string TableName { get; set; }
        public List<SqlColumnInfo> Columns { get; set; } = new List<SqlColumnInfo>();
        public List<SqlIndexInfo> Indexes { get; set; } = new List<SqlIndexInfo>();
    }
}
