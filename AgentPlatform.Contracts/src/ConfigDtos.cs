namespace AgentPlatform.Contracts;

/// <summary>
/// One LLM model reachable through the user's connected providers, grouped by provider.
/// </summary>
public sealed record ModelInfoDto(
    string ProviderId,           // "anthropic", "openai", etc.
    string ProviderName,         // "Anthropic", "OpenAI", etc. — UI label
    string ModelId,              // "claude-sonnet-4-6"
    string Name,                 // human-friendly model name
    IReadOnlyList<string> Variants,
    long ContextLimit = 0        // context window size in tokens; 0 = unknown
);

/// <summary>
/// One agent mode (e.g. "build", "plan", or a custom mode).
/// </summary>
public sealed record AgentModeDto(string Id, string Name);

/// <summary>Platform version response.</summary>
public sealed record VersionDto(string Version);

/// <summary>
/// User's locale + timezone.
/// </summary>
public sealed record UserSettingsDto(string? Language, string? TimeZoneId);

/// <summary>
/// Tenant plan usage and caps shown in the UI.
/// </summary>
public sealed record PlanViewDto(
    string Plan,
    string DisplayName,
    int MaxMachines,
    int MaxConcurrentProjects,
    int MaxConcurrentSessions,
    int MaxUsers,
    decimal MonthlyUsd,
    bool TrialActive,
    string? TrialEndsAt,
    bool RemovedFromTeam = false,
    string? RemovedFromTeamName = null,
    bool BillingManaged = false,
    int MaxConcurrentDevices = 1);
