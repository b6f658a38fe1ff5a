using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using WelneLia.Helpers;
using WelneLia.Models;

namespace WelneLia.Services
{
    /// <summary>
    /// Runs the scheduled maintenance tasks through the database: the OnAppStart ones once in
    /// Start, then the Daily and IntervalHours ones whenever the one-minute check finds them due.
    /// One instance serves the whole hub.
    /// </summary>
    public sealed class ScheduledTaskService : IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);
        private readonly ISqlAdminDatabase _database;
        private readonly object _sync = new object();
        private readonly List<ScheduledTaskDefinition> _tasks;
        private Timer _timer;
        private int _running;

        public ScheduledTaskService(ISqlAdminDatabase database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _tasks = _database.LoadScheduledTasks();
        }

        /// <summary>
        /// Raised after a task was added or removed (argument null) or has run (argument: a copy
        /// of that task). Runs raise it on the timer thread.
        /// </summary>
        public event EventHandler<ScheduledTaskDefinition> TasksChanged;

        /// <summary>Copies of the definitions, in the order they were added.</summary>
        public List<ScheduledTaskDefinition> GetTasks()
        {
            lock (_sync)
            {
                return _tasks.Select(t => t.Clone()).ToList();
            }
        }

        /// <summary>
        /// Runs the OnAppStart tasks on the calling thread, then starts the one-minute check.
        /// </summary>
        public void Start()
        {
            RunTasks(t => t.Frequency == ScheduleFrequency.OnAppStart, DateTime.UtcNow);
            _timer = new Timer(_ => OnTimer(), null, CheckInterval, CheckInterval);
        }

        /// <summary>
        /// Runs the Daily and IntervalHours tasks due at nowUtc; the timer calls this each minute.
        /// A call made while an earlier run is still busy returns at once.
        /// </summary>
        public void RunDueTasks(DateTime nowUtc)
        {
            RunTasks(t => IsDue(t, nowUtc), nowUtc);
        }

        /// <summary>Stores a copy of the task, with a new Id when it has none, and returns it.</summary>
        public ScheduledTaskDefinition AddTask(ScheduledTaskDefinition task)
        {
            var stored = task.Clone();
            if (string.IsNullOrWhiteSpace(stored.Id))
            {
                stored.Id = Guid.NewGuid().ToString("N");
            }

            lock (_sync)
            {
                _tasks.Add(stored);
                _database.SaveScheduledTasks(_tasks);
            }

            TasksChanged?.Invoke(this, null);
            return stored.Clone();
        }

        public bool RemoveTask(string id)
        {
            lock (_sync)
            {
                if (_tasks.RemoveAll(t => t.Id == id) == 0)
                {
                    return false;
                }

                _database.SaveScheduledTasks(_tasks);
            }

            TasksChanged?.Invoke(this, null);
            return true;
        }

        /// <summary>Stops the one-minute check.</summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// A Daily task is due once today's local TimeOfDay has passed and it has not run since;
        /// an IntervalHours task when it never ran or IntervalHours have passed.
        /// OnAppStart tasks are never due here.
        /// </summary>
        internal static bool IsDue(ScheduledTaskDefinition task, DateTime nowUtc)
        {
            switch (task.Frequency)
            {
                case ScheduleFrequency.Daily:
                    var todayRunUtc = (nowUtc.ToLocalTime().Date + task.TimeOfDay).ToUniversalTime();
                    return nowUtc >= todayRunUtc && (task.LastRunUtc == null || task.LastRunUtc.Value < todayRunUtc);
                case ScheduleFrequency.IntervalHours:
                    return task.LastRunUtc == null
                           || nowUtc - task.LastRunUtc.Value >= TimeSpan.FromHours(task.IntervalHours);
                default:
                    return false;
            }
        }

        private void OnTimer()
        {
            // An exception escaping a timer callback would end the process.
            try
            {
                RunDueTasks(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Scheduled task check failed.", nameof(ScheduledTaskService));
            }
        }

        private void RunTasks(Func<ScheduledTaskDefinition, bool> select, DateTime nowUtc)
        {
            // The timer does not wait for a slow run, so an overlapping call is skipped.
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }

            try
            {
                List<ScheduledTaskDefinition> selected;
                lock (_sync)
                {
                    selected = _tasks.Where(select).ToList();
                }

                foreach (var task in selected)
                {
                    bool succeeded;
                    string detail;
                    try
                    {
                        detail = Execute(task);
                        succeeded = true;
                    }
                    catch (Exception ex)
                    {
                        detail = ex.Message;
                        succeeded = false;
                    }

                    ScheduledTaskDefinition ran;
                    lock (_sync)
                    {
                        task.LastRunUtc = nowUtc;
                        task.LastRunSucceeded = succeeded;
                        task.LastRunDetail = detail;
                        ran = task.Clone();
                        _database.SaveScheduledTasks(_tasks);
                    }

                    TasksChanged?.Invoke(this, ran);
                }
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
        }

        /// <summary>Returns what the run produced, for ScheduledTaskDefinition.LastRunDetail.</summary>
        private string Execute(ScheduledTaskDefinition task)
        {
            switch (task.TaskType)
            {
                case ScheduledTaskType.PurgeOldData:
                    return _database.PurgeOldData(task.Retention).ToString(CultureInfo.InvariantCulture);
                case ScheduledTaskType.BackupDatabase:
                    return _database.BackupDatabase(task.BackupFolder);
                case ScheduledTaskType.OptimizeDatabase:
                    _database.OptimizeDatabase();
                    return string.Empty;
                default:
                    throw new NotSupportedException(task.TaskType.ToString());
            }
        }
    }
}
