/*
 * Mutable settings bag for the Claude agent; identifier, name and command default to fixed
 * strings, lists default to empty, permission mode to null.
 */
namespace AgentPlatform.Connector;

public sealed class ClaudeNativeOptions
{
    public string Id { get; set; } = "claude";
    public string DisplayName { get; set; } = "Claude Code";
    public string Command { get; set; } = "claude";
    public IReadOnlyList<string> Args { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Directories { get; set; } = Array.Empty<string>();
    public string? PermissionMode { get; set; }
}
