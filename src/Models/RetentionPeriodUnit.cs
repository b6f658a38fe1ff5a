/*
 * Unit for a retention period; Days is first and therefore the default.
 */
namespace WelneLia.Models
{
    public enum RetentionPeriodUnit
    {
        Days,
        Hours
    }
}
