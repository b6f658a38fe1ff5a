namespace WelneLia.Companion.Api.Models
{
    /// <summary>
    /// One element of GET /api/alerts.
    /// </summary>
    public sealed class AlertSnapshot
    {
        public string SensorId { get; set; }
        public string Name { get; set; }
        public string Severity { get; set; }
        public double Value { get; set; }
        public string Message { get; set; }
    }
}
