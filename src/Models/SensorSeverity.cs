/*
 * Sensor states; the numeric order is not a severity order, since Careful (4) exceeds Critical
 * (2).
 */
namespace WelneLia.Models
{
    public enum SensorSeverity
    {
        Normal,
        Warning,
        Critical,
        Unknown,
        Careful
    }
}
