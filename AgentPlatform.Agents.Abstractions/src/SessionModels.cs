namespace AgentPlatform.Agents.Abstractions;

/// <summary>Stable reference for any agent session.</summary>
public sealed record SessionRef(
    string ExternalId,
    string Title,
    string? ProjectExternalId,
    string Agent,
    string Model,
    string Status,            // "idle" | "busy" | "completed" | "failed"
    string? Outcome,           // null when run is still in progress
    TokenUsage Usage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    public string? Directory { get; init; }  // worktree / CWD bundled per session
    /// <summary>
    /// BusyAt and IdleAt sit outside the positional constructor and are set only through init, so
    /// they stay null unless a creator fills them.
    /// </summary>
    public DateTimeOffset? BusyAt { get; init; }
    public DateTimeOffset? IdleAt { get; init; }
}

/// <summary>
/// Limit is a positional parameter with a default of 50, so callers that pass only the project id
/// get 50 results; a null ProjectExternalId leaves the query unscoped by project.
/// </summary>
public sealed record SessionQuery(
    string? ProjectExternalId,
    int Limit = 50);

public sealed record CreateSessionRequest(
    string? ProjectExternalId,
    string? ProjectDirectory,
    string? Title);

/// <summary>
/// Files defaults to null rather than an empty list, so readers must treat null and empty alike as
/// "no attachments".
/// </summary>
public sealed record PromptInput(
    string Text,
    IReadOnlyList<PromptFile>? Files = null);

/// <summary>
/// Controls how a session event stream is established.
///
/// Agents that expose a global server bus (OpenCode: <c>/api/event</c>) ignore
/// <paramref name="Directory"/> — they use project-agnostic routing. Agents
/// that require directory-scoped subscriptions may choose to honour it; the
/// platform treats it as an opaque optional input and never interprets it.
/// Pass <c>null</c> to take the project-agnostic path.
/// </summary>
public sealed record EventStreamOptions(string? Directory = null);

/// <summary>
/// Snapshot of a single persisted conversation message owned by an agent.
/// The agent OWNS its message store; the platform proxies to fetch it on demand
/// and does NOT copy history into its own database.
/// </summary>
public sealed record SessionMessageSnapshot(
    string ExternalId,
    string Role,       // "user" | "assistant" | "system"
    string Content,
    int OrderIndex,
    DateTimeOffset CreatedAt);
