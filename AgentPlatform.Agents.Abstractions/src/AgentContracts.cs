/*
 * Declares immutable positional records that carry agent data: tool-call snapshots, model
 * descriptions, modes, prompt file attachments, permission requests and permission rules. They
 * hold values only, with no behaviour beyond record equality.
 */
using AgentPlatform.Contracts;

namespace AgentPlatform.Agents.Abstractions;

public sealed record ToolInvocationSnapshot(
    string CallId,
    string ToolName,
    string InputSummary,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int? ExitCode,
    IReadOnlyList<string> AffectedPaths);

/// <summary>
/// ContextLimit is optional and is 0 whenever a caller leaves it out.
/// </summary>
public sealed record ModelInfo(
    string ProviderId,
    string ProviderName,
    string ModelId,
    string Name,
    IReadOnlyList<string> Variants,
    long ContextLimit = 0);

public sealed record AgentMode(string Id, string Name);

/// <summary>
/// Record equality compares the Content array by reference, so two files with identical bytes in
/// separate arrays are not equal.
/// </summary>
public sealed record PromptFile(string Name, string Mime, byte[] Content);

public sealed record AgentPermissionRequest(
    string ExternalId,
    string SessionId,
    string Action,
    IReadOnlyList<string> Resources,
    string? SourceToolCallId,
    string Message,
    DateTimeOffset CreatedAt);

public sealed record AgentPermissionRule(
    string Action,
    string Resource,
    string Effect);
