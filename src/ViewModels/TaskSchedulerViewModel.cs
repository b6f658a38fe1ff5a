using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using WelneLia.Helpers;
using WelneLia.Hub.Helpers;
using WelneLia.Hub.Services;
using WelneLia.Models;
using WelneLia.Services;

namespace WelneLia.ViewModels
{
    /// <summary>
    /// The automation part of the SQL admin window: the scheduled task rows, the fields of a new
    /// task, add and remove, and a status line about the last run. Wraps the hub's one
    /// ScheduledTaskService.
    /// </summary>
    public sealed class TaskSchedulerViewModel : ObservableObject, IDisposable
    {
        private readonly ScheduledTaskService _service;
        private readonly Thread _ownerThread = Thread.CurrentThread;
        private List<ScheduledTaskItemViewModel> _selectedTasks = new List<ScheduledTaskItemViewModel>();
        private ScheduledTaskType _newTaskType = ScheduledTaskType.PurgeOldData;
        private ScheduleFrequency _newFrequency = ScheduleFrequency.Daily;
        private string _newTimeOfDay = "03:00";
        private int _newIntervalHours = 24;
        private int _newRetentionValue = 30;
        private RetentionPeriodUnit _newRetentionUnit = RetentionPeriodUnit.Days;
        private string _newBackupFolder = HubDatabaseService.DefaultBackupFolder;
        private string _statusText;

        public TaskSchedulerViewModel(ScheduledTaskService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            TaskTypeOptions = BuildOptions<ScheduledTaskType>(ScheduledTaskItemViewModel.GetTypeText);
            // Keys Scheduler.Frequency.Daily, .IntervalHours, .OnAppStart and
            // Scheduler.Retention.Days, .Hours.
            FrequencyOptions = BuildOptions<ScheduleFrequency>(f => Loc.Get("Scheduler.Frequency." + f));
            RetentionUnitOptions = BuildOptions<RetentionPeriodUnit>(u => Loc.Get("Scheduler.Retention." + u));
            AddTaskCommand = new RelayCommand(_ => AddTask(), p => TryBuildNewTask(out _));
            RemoveSelectedTasksCommand = new RelayCommand(_ => RemoveSelectedTasks(), _ => _selectedTasks.Count > 0);
            StatusText = Loc.Get("Scheduler.Status.Initial");
            ReloadTasks();
            _service.TasksChanged += OnServiceTasksChanged;
        }

        public ObservableCollection<ScheduledTaskItemViewModel> Tasks { get; } = new ObservableCollection<ScheduledTaskItemViewModel>();

        public IReadOnlyList<KeyValuePair<ScheduledTaskType, string>> TaskTypeOptions { get; }

        public IReadOnlyList<KeyValuePair<ScheduleFrequency, string>> FrequencyOptions { get; }

        public IReadOnlyList<KeyValuePair<RetentionPeriodUnit, string>> RetentionUnitOptions { get; }

        public RelayCommand AddTaskCommand { get; }

        public RelayCommand RemoveSelectedTasksCommand { get; }

        public ScheduledTaskType NewTaskType
        {
            get => _newTaskType;
            set => SetNewTaskField(ref _newTaskType, value);
        }

        public ScheduleFrequency NewFrequency
        {
            get => _newFrequency;
            set => SetNewTaskField(ref _newFrequency, value);
        }

        /// <summary>Local time "HH:mm" of a Daily task.</summary>
        public string NewTimeOfDay
        {
            get => _newTimeOfDay;
            set => SetNewTaskField(ref _newTimeOfDay, value);
        }

        public int NewIntervalHours
        {
            get => _newIntervalHours;
            set => SetNewTaskField(ref _newIntervalHours, value);
        }

        public int NewRetentionValue
        {
            get => _newRetentionValue;
            set => SetNewTaskField(ref _newRetentionValue, value);
        }

        public RetentionPeriodUnit NewRetentionUnit
        {
            get => _newRetentionUnit;
            set => SetNewTaskField(ref _newRetentionUnit, value);
        }

        public string NewBackupFolder
        {
            get => _newBackupFolder;
            set => SetNewTaskField(ref _newBackupFolder, value);
        }

        /// <summary>Scheduler.Status.Initial until a task runs, then what that run did.</summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>Called by the window with the rows selected in its list.</summary>
        public void UpdateSelectedTasks(List<ScheduledTaskItemViewModel> selected)
        {
            _selectedTasks = selected ?? new List<ScheduledTaskItemViewModel>();
            RemoveSelectedTasksCommand.RaiseCanExecuteChanged();
        }

        /// <summary>Stops listening to the service; the service keeps running.</summary>
        public void Dispose()
        {
            _service.TasksChanged -= OnServiceTasksChanged;
        }

        private static IReadOnlyList<KeyValuePair<T, string>> BuildOptions<T>(Func<T, string> getText)
        {
            return Enum.GetValues(typeof(T)).Cast<T>()
                .Select(v => new KeyValuePair<T, string>(v, getText(v)))
                .ToList();
        }

        private void SetNewTaskField<T>(ref T field, T value)
        {
            if (SetProperty(ref field, value))
            {
                AddTaskCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// False when a field the chosen type or frequency needs is invalid: the time for Daily, at
        /// least one hour for IntervalHours, a retention of at least 1 for a purge, a folder for a
        /// backup.
        /// </summary>
        private bool TryBuildNewTask(out ScheduledTaskDefinition task)
        {
            task = null;
            var timeValid = TimeSpan.TryParse(NewTimeOfDay?.Trim(), CultureInfo.InvariantCulture, out var timeOfDay)
                            && timeOfDay >= TimeSpan.Zero && timeOfDay < TimeSpan.FromDays(1);
            if ((NewFrequency == ScheduleFrequency.Daily && !timeValid)
                || (NewFrequency == ScheduleFrequency.IntervalHours && NewIntervalHours < 1)
                || (NewTaskType == ScheduledTaskType.PurgeOldData && NewRetentionValue < 1)
                || (NewTaskType == ScheduledTaskType.BackupDatabase && string.IsNullOrWhiteSpace(NewBackupFolder)))
            {
                return false;
            }

            task = new ScheduledTaskDefinition
            {
                TaskType = NewTaskType,
                Frequency = NewFrequency,
                TimeOfDay = timeValid ? timeOfDay : TimeSpan.Zero,
                IntervalHours = NewIntervalHours,
                RetentionValue = NewRetentionValue,
                RetentionUnit = NewRetentionUnit,
                BackupFolder = NewBackupFolder?.Trim()
            };
            return true;
        }

        private void AddTask()
        {
            if (TryBuildNewTask(out var task))
            {
                _service.AddTask(task);
            }
        }

        private void RemoveSelectedTasks()
        {
            foreach (var row in _selectedTasks.ToList())
            {
                _service.RemoveTask(row.Id);
            }
        }

        private void OnServiceTasksChanged(object sender, ScheduledTaskDefinition ranTask)
        {
            // Runs raise this on the service's timer thread; the bound rows change on the UI thread.
            if (Thread.CurrentThread == _ownerThread)
            {
                ApplyServiceChange(ranTask);
            }
            else
            {
                RunOnUi(() => ApplyServiceChange(ranTask));
            }
        }

        /// <summary>
        /// Kept apart so that changes made on the owner thread never reach WPF (DispatcherHelper
        /// names Application).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunOnUi(Action action) => DispatcherHelper.RunOnUi(action);

        private void ApplyServiceChange(ScheduledTaskDefinition ranTask)
        {
            ReloadTasks();
            if (ranTask != null)
            {
                var row = new ScheduledTaskItemViewModel(ranTask);
                StatusText = Loc.Format("Scheduler.Status.LastRun", row.TaskTypeText, row.LastRunText, row.OutcomeText);
            }
        }

        private void ReloadTasks()
        {
            // The list's selection goes with the old rows.
            UpdateSelectedTasks(null);
            Tasks.Clear();
            foreach (var definition in _service.GetTasks())
            {
                Tasks.Add(new ScheduledTaskItemViewModel(definition));
            }
        }
    }
}
