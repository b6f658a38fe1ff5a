namespace WelneLia.Companion.Api.Models
{
    /// <summary>
    /// One monitored PC as the hub stores it. A blank Id is filled in when the hub saves it.
    /// </summary>
    public sealed class CompanionConnection
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; } = 8765;
        public string Token { get; set; } = string.Empty;
    }
}
