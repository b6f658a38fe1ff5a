/*
 * Operations the SQL admin features run on a database file: reading the schema, tables and views,
 * and running ad-hoc SQL that can be cancelled. It also creates and drops indexes, drops views,
 * loads and saves scheduled tasks, and performs the backup, optimize and purge jobs.
 */
using System.Collections.Generic;
using WelneLia.Models;

namespace WelneLia.Services
{
    public interface ISqlAdminDatabase
    {
        string DatabasePath { get; }
        SqlSchemaCatalog GetSchemaCatalog();
        SqlTableStructure GetTableStructure(string tableName);
        List<SqlViewInfo> GetViews();
        SqlAdminResult ExecuteAdminSql(string sql);
        void CancelAdminSql();
        SqlAdminResult ApplySchemaIndex(string createIndexSql);
        SqlAdminResult DropSchemaIndex(string indexName, string tableName = null);
        SqlAdminResult DropSchemaView(string viewName);
        List<ScheduledTaskDefinition> LoadScheduledTasks();
        void SaveScheduledTasks(IEnumerable<ScheduledTaskDefinition> tasks);
        string BackupDatabase(string targetDirectory);
        void OptimizeDatabase();
        int PurgeOldData(System.TimeSpan retention);
    }
}
