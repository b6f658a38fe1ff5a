/*
 * Three kinds of scheduled job, matching ISqlAdminDatabase's purge, backup and optimize methods.
 */
namespace WelneLia.Models
{
    public enum ScheduledTaskType
    {
        PurgeOldData,
        BackupDatabase,
        OptimizeDatabase
    }
}
