namespace WelneLia.Companion.Api.Models
{
    /// <summary>
    /// Answer of GET /api/snapshot.
    /// </summary>
    public sealed class CompanionSnapshot
    {
        public string HostName { get; set; }
    }
}
