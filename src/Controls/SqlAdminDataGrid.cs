using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WelneLia.Helpers;

namespace WelneLia.Controls
{
    /// <summary>
    /// Read-only grid of a SQL result. Its column layout is kept per set of result columns, and a
    /// double-clicked row opens in SqlAdminRowDetailWindow.
    /// </summary>
    public class SqlAdminDataGrid : DataGrid
    {
        private const string LayoutKeyPrefix = "SqlAdmin.Results:";
        private string _layoutKey;

        public SqlAdminDataGrid()
        {
            AutoGenerateColumns = false;
            IsReadOnly = true;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            ColumnReordered += (s, e) => SaveLayout();
            Unloaded += (s, e) => SaveLayout();
        }

        /// <summary>
        /// Saves the layout of the shown result, then shows the table with one column per result
        /// column plus the layout filler, in the layout saved for those columns; null clears the
        /// grid.
        /// </summary>
        public void BindResultsTable(DataTable table)
        {
            SaveLayout();
            ItemsSource = null;
            Columns.Clear();
            _layoutKey = null;
            if (table == null)
                return;

            for (var i = 0; i < table.Columns.Count; i++)
            {
                var name = table.Columns[i].ColumnName;
                // Cells read the value by position, so names like "count(*)" need no path
                // escaping; a doubled "_" keeps the header from taking it as an access key.
                var column = new DataGridTextColumn
                {
                    Header = name.Replace("_", "__"),
                    Binding = new Binding("[" + i + "]"),
                    SortMemberPath = name
                };
                SqlAdminGridLayout.SetColumnKey(column, name);
                Columns.Add(column);
            }

            SqlAdminGridLayout.EnsureFillerColumn(this);
            _layoutKey = LayoutKeyPrefix + string.Join("|", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            SqlAdminGridLayout.Apply(this, _layoutKey);
            ItemsSource = table.DefaultView;
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.ChangedButton != MouseButton.Left
                || !(e.OriginalSource is DependencyObject source)
                || !(ContainerFromElement(source) is DataGridRow row)
                || !(row.Item is DataRowView rowView))
                return;

            var detail = SqlAdminRowDetailFormatter.Build(rowView, row.GetIndex());
            new SqlAdminRowDetailWindow(detail) { Owner = Window.GetWindow(this) }.Show();
            e.Handled = true;
        }

        private void SaveLayout()
        {
            if (_layoutKey != null)
                SqlAdminGridLayout.Save(this, _layoutKey);
        }
    }
}
