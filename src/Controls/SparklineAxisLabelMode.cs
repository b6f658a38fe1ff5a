/*
 * Three modes for labelling a sparkline's axis, from no labels to every tick.
 */
namespace WelneLia.Controls
{
    public enum SparklineAxisLabelMode
    {
        None,

        ScaleEndpoints,

        AllTicks
    }
}
