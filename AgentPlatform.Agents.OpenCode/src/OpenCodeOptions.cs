/*
 * Settings for the OpenCode agent and their configuration section name; the event stream clamps
 * the reconnect delays before use.
 */
namespace AgentPlatform.Agents.OpenCode;

public sealed class OpenCodeOptions
{
    public const string SectionName = "OpenCode";

    public string? ServiceFile { get; set; }

    public string? BaseUrl { get; set; }

    public OpenCodeReconnectOptions Reconnect { get; set; } = new();
}

public sealed class OpenCodeReconnectOptions
{
    public int InitialDelaySeconds { get; set; } = 2;
    public int MaxDelaySeconds { get; set; } = 30;
}
