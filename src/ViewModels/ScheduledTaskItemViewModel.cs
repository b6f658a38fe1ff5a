/*
 * Turns one ScheduledTaskDefinition into the display texts of a scheduler row: its type, its
 * schedule, its last run time and its outcome. Each text is worked out from Definition on every
 * read. Nothing here raises a change notification, so a changed definition needs a new row;
 * TaskSchedulerViewModel builds new rows on each reload.
 */
using System;
using System.Globalization;
using WelneLia.Helpers;
using WelneLia.Models;

namespace WelneLia.ViewModels
{
    /// <summary>
    /// One row of the scheduler list: a copy of a task definition shown as text.
    /// </summary>
    public sealed class ScheduledTaskItemViewModel : ObservableObject
    {
        public ScheduledTaskItemViewModel(ScheduledTaskDefinition definition)
        {
            // Every text property reads Definition without a null check, so a row cannot exist
            // without one.
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        }

        public ScheduledTaskDefinition Definition { get; }

        public string Id => Definition.Id;

        public string TaskTypeText => GetTypeText(Definition.TaskType);

        public string ScheduleText
        {
            get
            {
                switch (Definition.Frequency)
                {
                    case ScheduleFrequency.Daily:
                        // The TimeSpan custom format "hh\:mm" gives hours and minutes with an
                        // escaped colon and drops any days, so three hours shows as "03:00" in
                        // every culture.
                        return Loc.Format("Scheduler.Schedule.Daily", Definition.TimeOfDay.ToString("hh\\:mm", CultureInfo.InvariantCulture));
                    case ScheduleFrequency.IntervalHours:
                        return Loc.Format("Scheduler.Schedule.IntervalHours", Definition.IntervalHours);
                    // Every other frequency, OnAppStart included, gets the on-start text, which
                    // takes no time or interval.
                    default:
                        return Loc.Get("Scheduler.Schedule.OnAppStart");
                }
            }
        }

        /// <summary>Local time of the last run, or Scheduler.LastRun.Never.</summary>
        public string LastRunText =>
            Definition.LastRunUtc.HasValue
                ? Definition.LastRunUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : Loc.Get("Scheduler.LastRun.Never");

        /// <summary>Empty until the task has run.</summary>
        public string OutcomeText
        {
            get
            {
                // A task that has never run has no outcome, so the row and the scheduler's status
                // line show nothing for it.
                if (!Definition.LastRunUtc.HasValue)
                {
                    return string.Empty;
                }

                // A failure is reported the same way for every task type, with LastRunDetail as
                // the format argument.
                if (!Definition.LastRunSucceeded)
                {
                    return Loc.Format("Scheduler.Result.Failed", Definition.LastRunDetail);
                }

                switch (Definition.TaskType)
                {
                    case ScheduledTaskType.PurgeOldData:
                        return Loc.Format("Scheduler.Result.Purged", Definition.LastRunDetail);
                    case ScheduledTaskType.BackupDatabase:
                        return Loc.Format("Scheduler.Result.BackupWritten", Definition.LastRunDetail);
                    // The remaining type, OptimizeDatabase, reports a fixed text and ignores
                    // LastRunDetail.
                    default:
                        return Loc.Get("Scheduler.Result.Optimized");
                }
            }
        }

        /// <summary>Keys Scheduler.Type.PurgeOldData, .BackupDatabase and .OptimizeDatabase.</summary>
        internal static string GetTypeText(ScheduledTaskType type) => Loc.Get("Scheduler.Type." + type);
    }
}
