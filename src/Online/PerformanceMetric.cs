namespace Torrinex
{
    /// <summary>The scopes the performance audit measures (PerformanceAudit.Measure).</summary>
    public enum PerformanceMetric
    {
        Network = 1,
        NetworkSend = 2
    }
}
