using System.Collections.Generic;
using WelneLia.Helpers;

namespace WelneLia.ViewModels
{
    /// <summary>The fields of one result row, for SqlAdminRowDetailWindow.</summary>
    public class SqlAdminRowDetailViewModel
    {
        public SqlAdminRowDetailViewModel(string tableName, int rowNumber, IReadOnlyList<SqlAdminRowDetailFieldItem> fields)
        {
            TableName = tableName;
            RowNumber = rowNumber;
            Fields = fields;
        }

        public string TableName { get; }

        /// <summary>One-based; 0 for a missing row.</summary>
        public int RowNumber { get; }

        public IReadOnlyList<SqlAdminRowDetailFieldItem> Fields { get; }

        /// <summary>"Row 3", led by the table name when the result has one: "hub_clients – Row 3".</summary>
        public string Title =>
            string.IsNullOrEmpty(TableName)
                ? Loc.Format("SqlAdmin.Detail.Title", RowNumber)
                : TableName + " – " + Loc.Format("SqlAdmin.Detail.Title", RowNumber);
    }
}
