using System.Windows;

namespace WelneLia.Helpers
{
    /// <summary>
    /// Attached key under which a DataGrid column's layout is saved; it wins over every other key
    /// that <see cref="SqlAdminGridLayout.ResolveColumnKey"/> could derive.
    /// </summary>
    public static class DataGridColumnLayout
    {
        public static readonly DependencyProperty ColumnKeyProperty =
            DependencyProperty.RegisterAttached(
                "ColumnKey",
                typeof(string),
                typeof(DataGridColumnLayout),
                new PropertyMetadata(null));
    }
}
