/*
 * When a scheduled task runs: daily, every set number of hours, or at application start.
 */
namespace WelneLia.Models
{
    public enum ScheduleFrequency
    {
        Daily,
        IntervalHours,
        OnAppStart
    }
}
