using System.Collections.Generic;

namespace WelneLia.ViewModels
{
    /// <summary>
    /// One field of a result row, or one member or item inside it: a short preview, the full
    /// text, and the child items of a structured value.
    /// </summary>
    public class SqlAdminRowDetailFieldItem
    {
        public SqlAdminRowDetailFieldItem(
            string name,
            string preview,
            string fullText,
            bool isStructured,
            IReadOnlyList<SqlAdminRowDetailFieldItem> children)
        {
            Name = name;
            Preview = preview;
            FullText = fullText;
            IsStructured = isStructured;
            Children = children;
        }

        public string Name { get; }
        public string Preview { get; }
        public string FullText { get; }
        public bool IsStructured { get; }
        public IReadOnlyList<SqlAdminRowDetailFieldItem> Children { get; }
    }
}
