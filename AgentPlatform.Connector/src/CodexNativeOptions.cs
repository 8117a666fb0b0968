/*
 * Mutable settings bag for the Codex agent with fixed default identifier, name and command;
 * sandbox mode and model stay null unless set.
 */
namespace AgentPlatform.Connector;

public sealed class CodexNativeOptions
{
    public string Id { get; set; } = "codex";
    public string DisplayName { get; set; } = "OpenAI Codex";
    public string Command { get; set; } = "codex";
    public IReadOnlyList<string> Args { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Directories { get; set; } = Array.Empty<string>();
    public string? SandboxMode { get; set; }
    public string? Model { get; set; }
}
