/*
 * Immutable records that carry command arguments and one permission-resolution result. The target,
 * permission and form records each carry a Directory and an optional AgentKind that defaults to
 * null.
 */
using System.Text.Json;
using AgentPlatform.Crypto;

namespace AgentPlatform.Contracts;

/// <summary>
/// Wire payloads for commands and their results.
/// </summary>
public sealed record ResyncTargetPayload(
    Guid SessionId,
    string ExternalId,
    string Directory,
    string? AgentKind = null);

/// <summary>
/// Batches several resync targets in one command, each with its own session, directory and agent
/// kind.
/// </summary>
public sealed record ResyncCommandPayload(
    IReadOnlyList<ResyncTargetPayload> Targets);

public sealed record ResolvePermissionCommandPayload(
    Guid PermissionId,
    string SessionExternalId,
    string ExternalPermissionId,
    string Decision,
    string Directory,
    string? AgentKind = null);

/// <summary>
/// AnswerJson is a plain string, while E2eeAnswer is an optional encrypted envelope; it and
/// AuthorUserId default to null.
/// </summary>
public sealed record ReplyFormCommandPayload(
    Guid SessionId,
    string SessionExternalId,
    string FormId,
    string AnswerJson,
    string Directory,
    string? AgentKind = null,
    EncryptedEnvelope? E2eeAnswer = null,
    Guid? AuthorUserId = null);

/// <summary>
/// Carries both permission ids with a Success flag and a nullable Error.
/// </summary>
public sealed record PermissionResolutionResultPayload(
    Guid PermissionId,
    string ExternalPermissionId,
    bool Success,
    string? Error);
