namespace AgentPlatform.Connector;

/// <summary>Progress reporting for ACP installs.</summary>
public sealed record AcpInstallProgress(string Phase, int? Percent, string? Message, long? DownloadedBytes = null, long? TotalBytes = null);
