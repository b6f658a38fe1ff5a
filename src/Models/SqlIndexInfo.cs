namespace WelneLia.Models
{
    /// <summary>
    /// One index of a table; Origin is "c" (CREATE INDEX), "u" (UNIQUE) or "pk", and Sql is empty for automatic indexes.
    /// </summary>
    public class SqlIndexInfo
    {
        public string Name { get; set; }
        public string TableName { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsAuto { get; set; }
        public string Origin { get; set; }
        /// <summary>
        /// Indexed column names, comma separated.
        /// </summary>
        public string Columns { get; set; }
        public string Sql { get; set; }
    }
}
