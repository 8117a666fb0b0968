namespace AgentPlatform.Connector;

/// <summary>
/// Settings for the native Grok CLI agent: command, arguments, directories, permission mode and model.
/// </summary>
public sealed class GrokNativeOptions
{
    /// <summary>
    /// Defaults describe the plain "grok" command with no arguments or directories.
    /// </summary>
    public string Id { get; set; } = "grok";
    public string DisplayName { get; set; } = "Grok Build";
    public string Command { get; set; } = "grok";
    public IReadOnlyList<string> Args { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Directories { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Null leaves permission mode and model unset.
    /// </summary>
    public string? PermissionMode { get; set; }
    public string? Model { get; set; }
}
