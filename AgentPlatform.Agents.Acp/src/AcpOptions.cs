namespace AgentPlatform.Agents.Acp;

public sealed class AcpOptions
{
    public const string SectionName = "Acp";

    public List<AcpAgentOptions> Agents { get; set; } = [];

    /// <summary>How long a brand-new agent is given to open its ACP session.</summary>
    public int InitTimeoutSeconds { get; set; } = 30;
}

public sealed class AcpAgentOptions
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string[] Args { get; set; } = [];

    /// <summary>Extra directories the agent is allowed to read. The session cwd is always included.</summary>
    public List<string> Directories { get; set; } = [];

    /// <summary>
    /// Uses an ordinal, case-sensitive key comparer, unlike the known-env map.
    /// </summary>
    public Dictionary<string, string> Env { get; set; } = [];
}
