namespace WelneLia.Companion.Api.Models
{
    /// <summary>
    /// What a scan learned from one address: IsWelneLia when a companion answered, RequiresToken
    /// when it refused the request for want of the right token (HostName is then unknown).
    /// </summary>
    public sealed class ApiProbeResult
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string HostName { get; set; }
        public bool IsWelneLia { get; set; }
        public bool RequiresToken { get; set; }
    }
}
