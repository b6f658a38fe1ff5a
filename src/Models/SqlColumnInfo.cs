/*
 * Holds one column's position, name, type, NOT NULL flag, default value and primary-key flag; it
 * has no behavior of its own.
 */
namespace WelneLia.Models
{
    /// <summary>
    /// One row of PRAGMA table_info.
    /// </summary>
    public class SqlColumnInfo
    {
        public int Ordinal { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public bool NotNull { get; set; }
        public string DefaultValue { get; set; }
        public bool PrimaryKey { get; set; }
    }
}
