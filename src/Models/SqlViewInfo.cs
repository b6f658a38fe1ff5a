namespace WelneLia.Models
{
    /// <summary>
    /// A view and its CREATE VIEW text.
    /// </summary>
    public class SqlViewInfo
    {
        public string Name { get; set; }
        public string Sql { get; set; }
    }
}
