namespace AgentPlatform.Connector;

public sealed class ConnectorOptions
{
    public const string SectionName = "Connector";

    public string CloudUrl { get; set; } = "http://localhost:5180";

    public string? UpdatePublisherThumbprint { get; set; }

    public bool RequireUpdateSignature { get; set; } = true;

    /// <summary>
    /// When true, custom commands from <c>AgentAdd</c> require local approval before every execution.
    /// Built-in agents from the catalog are not affected.
    /// </summary>
    public bool RequireLocalApprovalForCustomCommands { get; set; } = true;

    public string? CredentialFile { get; set; }

    public string MachineName { get; set; } = string.Empty;

    public int HeartbeatSeconds { get; set; } = 20;

    public ReconnectOptions Reconnect { get; set; } = new();
    public List<string> Directories { get; set; } = new();

    public ClaudeOptions Claude { get; set; } = new();

    public CodexOptions Codex { get; set; } = new();

    public GrokOptions Grok { get; set; } = new();

    /// <summary>
    /// Per-command environment provisioning (keyed by the command name or full path used in AgentAdd).
    /// Each bundle is a set of env vars (e.g. API keys) for that command.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> SecretBundles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared empty result returned when no bundle matches; callers must not treat it as writable.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> NoSecrets = new Dictionary<string, string>();

    /// <summary>Env bundle configured for this command (exact name, then filename without extension), or empty.</summary>
    public IReadOnlyDictionary<string, string> ResolveForCommand(string command)
    {
        // Lookup order: the trimmed command exactly, then its file name without extension, e.g.
        // "C:\tools\foo.exe" falls back to "foo".
        if (string.IsNullOrWhiteSpace(command) || SecretBundles.Count == 0) return NoSecrets;
        var trimmed = command.Trim();
        var fileStem = Path.GetFileNameWithoutExtension(trimmed);
        if (TryGetBundle(trimmed, out var bundle) || TryGetBundle(fileStem, out bundle))
            return bundle;
        return NoSecrets;
    }

    bool TryGetBundle(string key, out IReadOnlyDictionary<string, string> bundle)
    {
        // The default dictionary is case-insensitive, but configuration binding may replace it, so
        // a case-insensitive scan follows the direct lookup.
        if (SecretBundles.TryGetValue(key, out var found)) { bundle = found; return true; }
        foreach (var kv in SecretBundles)
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            { bundle = kv.Value; return true; }
        bundle = NoSecrets;
        return false;
    }

    public SandboxOptions Sandbox { get; set; } = new();

    /// <summary>
    /// Named pools of commands, keyed case-insensitively.
    /// </summary>
    public Dictionary<string, List<string>> AccountPools { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ReconnectOptions
{
    public int InitialDelaySeconds { get; set; } = 2;

    public int MaxDelaySeconds { get; set; } = 30;
}

public sealed class ClaudeOptions
{
    public string? PermissionMode { get; set; }
}

public sealed class CodexOptions
{
    public string? SandboxMode { get; set; }

    public string? Model { get; set; }
}

public sealed class GrokOptions
{
    public string? PermissionMode { get; set; }

    public string? Model { get; set; }
}
