using AgentPlatform.Crypto;

namespace AgentPlatform.Contracts;

/// <summary>
/// One attachment of a prompt: the file content travels inline as a Base64 string alongside its
/// name and MIME type.
/// </summary>
public sealed record PromptFilePayload(string Name, string Mime, string Base64);

/// <summary>
/// Optional members default to null so a sender may omit them; a receiver must treat null Files,
/// E2eeEnvelope, E2eeFiles, AuthorUserId, AuthorName and MessageId as absent rather than empty or
/// invalid.
/// </summary>
public sealed record SendPromptCommandPayload(
    Guid SessionId,
    string ExternalId,
    string Text,
    IReadOnlyList<PromptFilePayload>? Files = null,
    string? AgentKind = null,
    string? ProjectDirectory = null,
    // E2EE: when set, Text/Files are absent and the agent decrypts the envelope
    // (and any encrypted attachments) locally. Additive + backwards-compatible.
    EncryptedEnvelope? E2eeEnvelope = null,
    IReadOnlyList<EncryptedAttachment>? E2eeFiles = null,
    // The human's Hub user id, stamped on the turn's user message which
    // the Agent writes into its own SQLite. Backwards-compatible: omitted for
    // legacy/API-key turns, in which case the local user message is anonymous and
    // the Agent's local tail is unchanged.
    Guid? AuthorUserId = null,
    // Human-readable author name for group-chat rendering; optional.
    string? AuthorName = null,
    // Hub-generated id of the optimistically-saved local user message.
    // Passed through to the Agent so its per-prompt user message reuses this id
    // (turning the save-first optimistic message into a noop re-save). Optional;
    // pre-feature Hubs omit it and the Agent auto-generates its own user-message id
    // (current behavior preserved).
    Guid? MessageId = null);

/// <summary>
/// Variant carries no default, so every caller must pass it explicitly, even as null; only
/// AgentKind may be omitted.
/// </summary>
public sealed record SetModelCommandPayload(
    Guid SessionId,
    string ExternalId,
    string ProviderId,
    string ModelId,
    string? Variant,
    /// <summary>
    /// Optional agent-kind hint ("claude-code" | "codex"). The runtime already
    /// knows what it's driving (OpenCodeAgent / ClaudeCodeAgent / CodexAgent), so today this is for logging only.
    /// Kept opt-in for protocol forward-compat; do NOT make it required.
    /// </summary>
    string? AgentKind = null);

public sealed record SetModeCommandPayload(
    Guid SessionId,
    string ExternalId,
    string ModeId,
    /// <summary>
    /// Optional agent-kind hint ("opencode" | "claude-code" | "codex").
    /// Logging-only today (same rationale as SetModelCommandPayload.AgentKind). Opt-in.
    /// </summary>
    string? AgentKind = null);

/// <summary>
/// Carries no turn id, so an interrupt addresses whatever turn the session identified by SessionId
/// and ExternalId is running.
/// </summary>
public sealed record InterruptCommandPayload(
    Guid SessionId,
    string ExternalId,
    string? AgentKind = null);
