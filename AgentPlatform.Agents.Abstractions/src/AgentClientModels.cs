/*
 * Immutable records that carry agent data between an adapter and its callers: permission rules
 * grouped per agent, form requests built from fields and their selectable options, and a
 * point-in-time view of a session with its messages, tools and pending permissions.
 */
using System.Collections.Generic;
using AgentPlatform.Contracts;

namespace AgentPlatform.Agents.Abstractions;

public sealed record AgentPermissionPolicy(
    string AgentId,
    IReadOnlyList<AgentPermissionRule> Rules);

public sealed record AgentFormOption(
    string Value,
    string Label,
    string? Description = null);

public sealed record AgentFormField(
    string Key,
    string Type,
    string Title,
    string? Description,
    bool Required,
    bool Custom,
    IReadOnlyList<AgentFormOption> Options);

public sealed record AgentFormRequest(
    string ExternalId,
    string SessionId,
    string Directory,
    string Title,
    IReadOnlyList<AgentFormField> Fields);

/// <summary>
/// AwaitingInput and ContextTokens default to false and 0 when a caller leaves them out.
/// </summary>
public sealed record SessionSnapshot(
    SessionRef Session,
    IReadOnlyList<SessionMessageSnapshot> Messages,
    IReadOnlyList<ToolInvocationSnapshot> Tools,
    IReadOnlyList<AgentPermissionRequest> PendingPermissions,
    bool AwaitingInput = false,
    long ContextTokens = 0);
