namespace WelneLia.Companion.Api.Models
{
    /// <summary>
    /// One element of GET /api/sensors. The Display texts come formatted from the companion.
    /// </summary>
    public sealed class SensorSnapshot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public double? Value { get; set; }
        public string Unit { get; set; }
        public string Severity { get; set; }
        public string Group { get; set; }
        public int GroupSortOrder { get; set; }
        public string HardwareName { get; set; }
        public string HardwareType { get; set; }
        public string TileTitle { get; set; }
        public string DisplayValue { get; set; }
        public string DisplayMin { get; set; }
        public string DisplayMax { get; set; }
        public bool HasReading { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsInactive { get; set; }
        public bool IsMonitoringEnabled { get; set; }
        public bool ShowUsageBar { get; set; }
        public double UsageBarPercent { get; set; }
        public double[] History { get; set; }
    }
}
