namespace WelneLia.Companion.Api
{
    /// <summary>
    /// Outcome of CompanionClient.CheckHealthDetailedAsync.
    /// </summary>
    public enum HealthCheckResult
    {
        Success,
        TokenRequired,
        Unreachable,
        Failed
    }
}
