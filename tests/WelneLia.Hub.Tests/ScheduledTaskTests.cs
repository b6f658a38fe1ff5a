/*
 * Tests ScheduledTaskService and TaskSchedulerViewModel against a fresh database per test: tasks
 * are stored with SaveScheduledTasks, run by the service, then read back with LoadScheduledTasks
 * to see the recorded last run. Start runs on-app-start tasks, RunDueTasks runs the tasks IsDue
 * reports as due at a given UTC time, and each run stores its time, success and a detail string.
 * The view model test drives the add and remove commands and checks that the service and database
 * follow.
 */
using System;
using System.IO;
using System.Linq;
using WelneLia.Companion.Api.Models;
using WelneLia.Hub.Services;
using WelneLia.Models;
using WelneLia.Services;
using WelneLia.ViewModels;
using Xunit;

namespace WelneLia.Hub.Tests
{
    public sealed class ScheduledTaskTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hub-scheduler-" + Guid.NewGuid().ToString("N"));
        private readonly HubDatabaseService _db;

        public ScheduledTaskTests()
        {
            _db = new HubDatabaseService(Path.Combine(_folder, "hub-data.db"));
            _db.Initialize();
        }

        public void Dispose()
        {
            _db.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// First cell of a COUNT(*) query through the admin SQL, converted to long.
        /// </summary>
        private long Count(string table) =>
            Convert.ToInt64(_db.ExecuteAdminSql("SELECT COUNT(*) FROM " + table).ResultTable.Rows[0][0]);

        [Fact]
        public void Start_RunsOnAppStartPurge_AndRecordsIt()
        {
            // One quicklook row from 2000 plus one current row from SaveSnapshot; only the old one
            // is past the two-hour retention.
            _db.ExecuteAdminSql("INSERT INTO hub_quicklook(ClientId, RecordedUtc) VALUES('pc1', '2000-01-01T00:00:00.0000000Z')");
            _db.SaveSnapshot("pc1", "PC1", new QuicklookSnapshot(), null, null);
            _db.SaveScheduledTasks(new[]
            {
                new ScheduledTaskDefinition { Id = "p", TaskType = ScheduledTaskType.PurgeOldData, Frequency = ScheduleFrequency.OnAppStart, RetentionValue = 2, RetentionUnit = RetentionPeriodUnit.Hours }
            });

            var before = DateTime.UtcNow;
            // The service is disposed right after Start, and the purge has already happened by the
            // assertions below.
            using (var service = new ScheduledTaskService(_db))
            {
                service.Start();
            }

            Assert.Equal(1, Count("hub_quicklook"));
            var stored = Assert.Single(_db.LoadScheduledTasks());
            Assert.True(stored.LastRunSucceeded);
            // The detail is the number of rows purged, here the single 2000 row.
            Assert.Equal("1", stored.LastRunDetail);
            // LastRunUtc falls between the moment before Start and now, with one second of slack
            // each way.
            Assert.InRange(stored.LastRunUtc.Value, before.AddSeconds(-1), DateTime.UtcNow.AddSeconds(1));
        }

        [Fact]
        public void RunDueTasks_RunsDueIntervalBackup_SkipsTheRest_AndRecordsFailures()
        {
            var now = DateTime.UtcNow;
            string dueFolder = Path.Combine(_folder, "due"), notDueFolder = Path.Combine(_folder, "notdue");
            // due ran 7 hours ago on a 6-hour interval, so it runs; later ran 1 hour ago and start
            // is OnAppStart, so neither runs; bad has never run on a 1-hour interval and is due,
            // but its folder is blank.
            _db.SaveScheduledTasks(new[]
            {
                new ScheduledTaskDefinition { Id = "due", TaskType = ScheduledTaskType.BackupDatabase, Frequency = ScheduleFrequency.IntervalHours, IntervalHours = 6, BackupFolder = dueFolder, LastRunUtc = now.AddHours(-7) },
                new ScheduledTaskDefinition { Id = "later", TaskType = ScheduledTaskType.BackupDatabase, Frequency = ScheduleFrequency.IntervalHours, IntervalHours = 6, BackupFolder = notDueFolder, LastRunUtc = now.AddHours(-1) },
                new ScheduledTaskDefinition { Id = "start", TaskType = ScheduledTaskType.BackupDatabase, Frequency = ScheduleFrequency.OnAppStart, BackupFolder = notDueFolder },
                new ScheduledTaskDefinition { Id = "bad", TaskType = ScheduledTaskType.BackupDatabase, Frequency = ScheduleFrequency.IntervalHours, IntervalHours = 1, BackupFolder = " " }
            });
            var service = new ScheduledTaskService(_db);

            service.RunDueTasks(now);

            // The due task wrote exactly one backup file, and its LastRunDetail is that file's
            // path.
            var backup = Assert.Single(Directory.GetFiles(dueFolder));
            // The folder shared by later and start is never created, so neither task ran.
            Assert.False(Directory.Exists(notDueFolder));
            var tasks = _db.LoadScheduledTasks().ToDictionary(t => t.Id);
            Assert.True(tasks["due"].LastRunSucceeded);
            Assert.Equal(backup, tasks["due"].LastRunDetail);
            Assert.Null(tasks["later"].LastRunDetail);
            Assert.Null(tasks["start"].LastRunUtc);
            // A failed run is still recorded, with its time and LastRunSucceeded false.
            Assert.False(tasks["bad"].LastRunSucceeded);
            Assert.NotNull(tasks["bad"].LastRunUtc);
        }

        /// <summary>
        /// now is noon today in local time, converted to UTC. Daily at 03:00 and ran 7 hours ago
        /// means 05:00 today, after the slot, so not due; 10 hours ago means 02:00, before it, so
        /// due. An interval is due once the full 6.0 hours have passed, not at 5.9. OnAppStart is
        /// never due here.
        /// </summary>
        [Theory]
        [InlineData(ScheduleFrequency.Daily, 3, null, true)]        // time passed, never ran
        [InlineData(ScheduleFrequency.Daily, 13, null, false)]      // time not reached yet
        [InlineData(ScheduleFrequency.Daily, 3, 7.0, false)]        // ran today after 03:00
        [InlineData(ScheduleFrequency.Daily, 3, 10.0, true)]        // last ran before today's 03:00
        [InlineData(ScheduleFrequency.IntervalHours, 6, 6.0, true)]
        [InlineData(ScheduleFrequency.IntervalHours, 6, 5.9, false)]
        [InlineData(ScheduleFrequency.OnAppStart, 0, null, false)]
        public void IsDue_FollowsTheSchedule(ScheduleFrequency frequency, int hours, double? ranHoursAgo, bool expected)
        {
            var nowUtc = DateTime.Today.AddHours(12).ToUniversalTime();
            // hours fills both TimeOfDay and IntervalHours; each case uses the one its frequency
            // needs.
            var task = new ScheduledTaskDefinition
            {
                Frequency = frequency,
                TimeOfDay = TimeSpan.FromHours(hours),
                IntervalHours = hours,
                LastRunUtc = ranHoursAgo.HasValue ? nowUtc.AddHours(-ranHoursAgo.Value) : (DateTime?)null
            };

            Assert.Equal(expected, ScheduledTaskService.IsDue(task, nowUtc));
        }

        [Fact]
        public void ViewModel_AddsTask_AndRemovesTheSelectedOne_ThroughTheService()
        {
            var service = new ScheduledTaskService(_db);
            var vm = new TaskSchedulerViewModel(service);
            var initialStatus = vm.StatusText;
            vm.NewTaskType = ScheduledTaskType.BackupDatabase;
            vm.NewFrequency = ScheduleFrequency.IntervalHours;
            // An interval of 0 hours disables the add command.
            vm.NewIntervalHours = 0;
            Assert.False(vm.AddTaskCommand.CanExecute(null));
            vm.NewIntervalHours = 6;
            vm.NewBackupFolder = Path.Combine(_folder, "vm");
            vm.AddTaskCommand.Execute(null);
            vm.NewTaskType = ScheduledTaskType.OptimizeDatabase;
            vm.NewFrequency = ScheduleFrequency.Daily;
            // 25:00 is not a valid time of day, so adding stays disabled until a valid HH:mm is
            // set.
            vm.NewTimeOfDay = "25:00";
            Assert.False(vm.AddTaskCommand.CanExecute(null));
            vm.NewTimeOfDay = "04:15";
            vm.AddTaskCommand.Execute(null);

            Assert.Equal(2, vm.Tasks.Count);
            Assert.Equal(2, _db.LoadScheduledTasks().Count);
            // Nothing is selected yet, so removal is disabled.
            Assert.False(vm.RemoveSelectedTasksCommand.CanExecute(null));

            // One minute after UTC midnight the never-run 6-hour backup is due; the status text
            // changing shows the view model hears of runs made directly on the service.
            service.RunDueTasks(DateTime.UtcNow.Date.AddMinutes(1));
            Assert.NotEqual(initialStatus, vm.StatusText);

            // Selects the first task, the backup added first.
            vm.UpdateSelectedTasks(vm.Tasks.Take(1).ToList());
            vm.RemoveSelectedTasksCommand.Execute(null);

            var left = Assert.Single(_db.LoadScheduledTasks());
            Assert.Equal(ScheduledTaskType.OptimizeDatabase, left.TaskType);
            // The "04:15" text was stored as a TimeSpan of 4 hours 15 minutes.
            Assert.Equal(new TimeSpan(4, 15, 0), left.TimeOfDay);
            Assert.Equal(left.Id, Assert.Single(vm.Tasks).Id);
            vm.Dispose();
        }
    }
}
