namespace WelneLia.Companion.Api.Models
{
    /// <summary>
    /// Answer of GET /api/quicklook; a load or temperature the companion does not know is null.
    /// </summary>
    public sealed class QuicklookSnapshot
    {
        public double? CpuLoad { get; set; }
        public double? GpuLoad { get; set; }
        public double? MemoryLoad { get; set; }
        public double? CpuTemp { get; set; }
        public double? GpuTemp { get; set; }
        public int ActiveAlerts { get; set; }
    }
}
