namespace AgentPlatform.Contracts;

/// <summary>Normalized token usage for one agent run (provider-agnostic units).</summary>
public sealed record NormalizedUsage(long Input, long Output, long CacheRead = 0, long CacheWrite = 0, decimal Cost = 0)
{
    /// <summary>
    /// Cost is kept out of the sum; only token counts are added.
    /// </summary>
    public long Total => Input + Output + CacheRead + CacheWrite;
}
