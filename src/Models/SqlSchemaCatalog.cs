using System.Collections.Generic;

namespace WelneLia.Models
{
    /// <summary>
    /// Names of the user tables and views, as listed in the SQL admin sidebar.
    /// </summary>
    public class SqlSchemaCatalog
    {
        public List<string> Tables { get; set; } = new List<string>();
        public List<string> Views { get; set; } = new List<string>();
    }
}
