using System;
using System.Runtime.Serialization;

namespace WelneLia.Models
{
    /// <summary>
    /// One scheduled maintenance task as stored by ScheduledTaskSerializer
    /// (DataContractJsonSerializer).
    /// </summary>
    [DataContract]
    public sealed class ScheduledTaskDefinition
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public ScheduledTaskType TaskType { get; set; }

        [DataMember]
        public ScheduleFrequency Frequency { get; set; }

        /// <summary>Local time of day at which a Daily task runs.</summary>
        [DataMember]
        public TimeSpan TimeOfDay { get; set; }

        /// <summary>Hours between two runs of an IntervalHours task.</summary>
        [DataMember]
        public int IntervalHours { get; set; }

        /// <summary>How much history a purge keeps, in RetentionUnit.</summary>
        [DataMember]
        public int RetentionValue { get; set; }

        [DataMember]
        public RetentionPeriodUnit RetentionUnit { get; set; }

        /// <summary>Folder a backup is written into.</summary>
        [DataMember]
        public string BackupFolder { get; set; }

        /// <summary>Null until the task has run.</summary>
        [DataMember]
        public DateTime? LastRunUtc { get; set; }

        [DataMember]
        public bool LastRunSucceeded { get; set; }

        /// <summary>
        /// What the last run returned: the removed row count of a purge, the backup file, or the
        /// error message of a failed run.
        /// </summary>
        [DataMember]
        public string LastRunDetail { get; set; }

        public TimeSpan Retention =>
            RetentionUnit == RetentionPeriodUnit.Hours
                ? TimeSpan.FromHours(RetentionValue)
                : TimeSpan.FromDays(RetentionValue);

        public ScheduledTaskDefinition Clone() => (ScheduledTaskDefinition)MemberwiseClone();
    }
}
