namespace AgentPlatform.Agents.Acp;

/// <summary>
/// How an agent connects to its model provider, taken from its published manifest. Carried on
/// the catalog entry so the UI can tell a missing credential apart from
/// "the agent needs log in" or "this agent cannot use a local model".
/// </summary>
public sealed record AcpProviderInfo(
    string Id,
    string Name,
    string Provider,
    IReadOnlyList<string> ApiKeyEnv,
    IReadOnlyList<string> BaseUrlEnv,
    IReadOnlyList<string> ModelEnv,
    bool OpenAiCompatible,
    string Install,
    string LoginCommand,
    string Confidence,
    string Notes)
{
    /// <summary>False when neither a provider nor a known confidence is set, so nothing here is reliable.</summary>
    public bool IsKnown => !string.IsNullOrWhiteSpace(Provider) || !string.Equals(Confidence, "unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a locally served model could back this agent.</summary>
    public bool CanUseLocalModel => OpenAiCompatible;
}
