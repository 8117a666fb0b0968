namespace AgentPlatform.Contracts;

using System;
using System.Collections.Generic;

// --- Client -> Cloud capability announcement payloads -----------------------

/// <summary>
/// One model reported by the local agent CLI's own model listing. Mirrors
/// <c>ModelInfo</c> with the provider metadata
/// inlined onto the model itself so the cloud can group by provider without
/// a second lookup.
/// </summary>
/// <param name="ProviderId">The provider id; <c>opencode</c> when the
/// CLI does not reveal a real provider id.</param>
/// <param name="ProviderName">Display name for the provider.</param>
/// <param name="ModelId">BARE id the CLI reports (e.g. <c>claude-sonnet-4-20250514</c>);
/// the cloud's <c>AgentPathDisplay.ToModelId</c> re-qualifies it into
/// <c>&lt;ProviderId&gt;/&lt;ModelId&gt;</c> on its side.</param>
/// <param name="Name">Human-readable display name for the model.</param>
/// <param name="Variants">Ordered, stable reasoning/effort tiers;
/// empty = no reasoning selector. Never an invented
/// fourth tier.</param>
/// <param name="ContextLimit">Context window size in tokens, 0 = unknown.</param>
public sealed record ModelInfoPayload(
    string ProviderId,
    string ProviderName,
    string ModelId,
    string Name,
    IReadOnlyList<string> Variants,
    long ContextLimit = 0);

/// <summary>
/// Snapshot replace for one agent's detected models (full
/// replace, not a diff). Sent on connect/resume and once
/// per 30s detection refresh while connected.
/// </summary>
/// <param name="AgentKind">The same AgentKind string carried on the
/// AgentSession.Start this capability set is announced for.</param>
public sealed record ModelsDetectedPayload(
    string AgentKind,
    IReadOnlyList<ModelInfoPayload> Models);

/// <summary>
/// One agent-defined operating mode the agent's own discovery reports
/// directly (Opencode = <c>config.agent</c>, Codex =
/// <c>config.toml</c> [agents], Claude = slash commands - real data only,
/// never synthesized). The cloud forwards it as-is and owns
/// mode-selection persistence. Named distinctly from the
/// proto3 <c>AgentMode</c> enum on purpose.
/// </summary>
/// <param name="Id">The agent's own mode identifier; echoed verbatim as
/// <c>AgentConfig.AgentMode</c> when the operator picks this mode.</param>
/// <param name="Name">Human-readable display name.</param>
public sealed record AgentModePayload(string Id, string Name);

/// <summary>
/// Snapshot replace for one agent's operating-mode list.
/// An empty <c>Modes</c> (e.g. Codex when
/// <c>config.toml</c> declares no [agents]) means this agent exposes no mode
/// concept.
/// </summary>
/// <param name="AgentKind">The same AgentKind string carried on the
/// AgentSession.Start this mode set is announced for.</param>
public sealed record ModesDetectedPayload(
    string AgentKind,
    IReadOnlyList<AgentModePayload> Modes);

// --- Client -> Cloud session metadata push payload -------------------------

/// <summary>
/// One <c>session.upserted</c> event payload: the client
/// app owns agent-CLI session discovery and pushes the session's metadata
/// (including its cloud conversation id, already minted during
/// AgentSession.Start) up through the existing SignalR
/// push channel. Cloud-side consumption is the MetadataIngester's.
/// Timestamp fields are the SOURCE's authored time - never the
/// ingestion time.
/// </summary>
/// <param name="CloudSessionId">The cloud conversation one-time-minted at the
/// start of this session's conversation and continued by <c>last_session_id</c>
/// on later prompts.</param>
/// <param name="ExternalId">The agent CLI's own session id, round-tripped on
/// AgentSession.Resume.</param>
/// <param name="ProjectExternalId">The cloud project's Id (<c>ProjectScope</c>),
/// sent as a string to avoid a Contracts-layer Guid dependency; the cloud's
/// reducer parses it. Optional - absent when the session isn't project-scoped.</param>
/// <param name="Status">Optional <c>active</c> | <c>closed</c>.</param>
/// <param name="Outcome">Optional <c>completed</c> | <c>cancelled</c> |
/// <c>error</c> | <c>null</c>.</param>
/// <param name="ReasoningTokens">Reported cumulative, not summed on each push
/// - the cloud MAX-merges this ingester's own prior value.</param>
public sealed record SessionUpsertedPayload(
    string CloudSessionId,
    string ExternalId,
    string Title,
    string Agent,
    string Model,
    string? ProjectExternalId = null,
    string? Status = null,
    string? Outcome = null,
    long InputTokens = 0,
    long OutputTokens = 0,
    long ReasoningTokens = 0,
    decimal Cost = 0,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? UpdatedAt = null);
