namespace AgentPlatform.Contracts;

/// <summary>
/// Broadcast by node when it detects changes to a repository (new or removed project).
/// Server handler persists/prunes, then broadcasts PROJECT_LIST.
/// </summary>
public sealed record ProjectDetectedPayload(
    string AgentKind,
    IReadOnlyList<ProjectRefPayload> Projects);
