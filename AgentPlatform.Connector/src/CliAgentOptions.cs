/*
 * Mutable settings bag for a generic command-line agent; strings default to empty and both lists
 * to empty arrays, not null.
 */
namespace AgentPlatform.Connector;

public sealed class CliAgentOptions
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public IReadOnlyList<string> Args { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Directories { get; set; } = Array.Empty<string>();
}
