namespace AgentPlatform.Contracts;

/// <summary>Snapshot the connector emits after attaching or after a resync request.</summary>
/// <remarks>
/// <para>
/// <strong>Authoritative state, no merge logic.</strong> The Mobile's local cache is fully
/// replaced from this snapshot when a <c>ResyncedPayload</c> arrives, by design — the
/// connector is the single source of truth for session state and history, the Mobile is a
/// transitive view. Don't try to diff or merge.
/// </para>
/// <para>
/// <strong>When the connector emits one:</strong>
/// </para>
/// <list type="bullet">
/// <item><description>On every <c>attach_session</c> command from the Mobile.</description></item>
/// <item><description>On connector startup, for every attached session in <c>AcpConnector.AttachedSessions</c>.</description></item>
/// </list>
/// <para>
/// The Mobile uses the snapshot to bring its <c>SessionDto</c>,<c> MessageDto</c> rows and
/// pending <c>PermissionRequestDto</c>s in line with the connector's truth — including
/// removing rows the connector no longer has.
/// </para>
/// </remarks>
/// <param name="ExternalId">ACP-assigned session id (<c>sess_…</c>).</param>
/// <param name="Title">Session title — usually agent-derived from the first prompt.</param>
/// <param name="Agent">Agent kind (e.g. <c>"cursor-acp"</c>).</param>
/// <param name="Model">Model identifier the agent reported.</param>
/// <param name="Status">Connector-tracked lifecycle state.</param>
/// <param name="Outcome">Verdict of the most recent prompt turn — <c>null</c> while one is in flight, otherwise <c>Completed</c> / <c>Cancelled</c> / <c>Error</c>. See @src/AgentPlatform.Contracts/SessionOutcome.cs for cross-repo semantics. NOT set by resync — equals the client's last known value (or <c>null</c> if the session has never finished a turn locally).</param>
/// <param name="InputTokens">Cumulative input-token count for this session.</param>
/// <param name="OutputTokens">Cumulative output-token count for this session.</param>
/// <param name="ReasoningTokens">Cumulative reasoning-token count for this session.</param>
/// <param name="Cost">Cumulative estimated cost for this session, in USD. <see cref="AcpCostEstimator"/> computes it **only when the agent doesn't report its own** (e.g. Gemini CLI), so a non-zero value here often signals fallback-priced data — surface it as "Est." rather than precise area billing. 0 when the agent reports authoritative cost or no usage has fired yet.</param>
/// <param name="Messages">Full transcript in chronological order. Cascade-resync replaces the cached <c>MessageDto</c> set entirely.</param>
/// <param name="Tools">Unified tool catalog (MCP + Agent Skills) active in this session. The Mobile uses this to populate its <c>ToolDto</c> cache and power <c>@</c>/<c>#</c> autocomplete.</param>
/// <param name="PendingPermissions">Permission requests still awaiting Mobile response. Each <see cref="SessionResyncPermission"/> carries the <c>permissionId</c> the connector is still tracking a TCS against — the user's eventual <c>respond_permission</c> with that ID will resolve. Mobile upserts these as <c>PermissionRequestDto</c> rows and renders them so the user can answer; permissions they previously answered live on a different device don't appear here (and the connector's TCS for them was already resolved when that response arrived).</param>
/// <param name="ContextTokens">ACP's UI-oriented running total. Unlike <c>InputTokens</c> / <c>OutputTokens</c> (which sum per-turn usage), this is the agent's latest fill reading — i.e. how full the context window currently is. The Mobile's <c>SnapshotContextTokens</c> branches on whether this is non-zero: positive means "trust the agent's value", zero means "fall back to summing user-message tokens". Cursor's <c>cursor-acp</c> agent intentionally emits zero here so the Mobile's charCount÷3 fallback keeps the bar honest. Default <c>0</c> for back-compat with connector builds that don't emit ACP usage updates.</param>
public sealed record SessionResyncPayload(
    string ExternalId,
    string Title,
    string Agent,
    string Model,
    string Status,
    string Outcome,
    long InputTokens,
    long OutputTokens,
    long ReasoningTokens,
    decimal Cost,
    IReadOnlyList<SessionResyncMessage> Messages,
    IReadOnlyList<SessionResyncTool> Tools,
    IReadOnlyList<SessionResyncPermission> PendingPermissions,
    long ContextTokens = 0);

/// <summary>One transcript entry of a <see cref="SessionResyncPayload"/>.</summary>
public sealed record SessionResyncMessage(string ExternalId, string Role, string Content, int OrderIndex, DateTimeOffset CreatedAt);

/// <summary>One tool invocation of a <see cref="SessionResyncPayload"/>.</summary>
public sealed record SessionResyncTool(
    string CallId,
    string ToolName,
    string InputSummary,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int? ExitCode,
    IReadOnlyList<string> AffectedPaths);

/// <summary>A permission request of a <see cref="SessionResyncPayload"/> still awaiting an answer.</summary>
public sealed record SessionResyncPermission(
    string PermissionId,
    string Action,
    IReadOnlyList<string> Resources,
    string? SourceToolCallId,
    string? Message,
    DateTimeOffset CreatedAt);

/// <summary>
/// Greeting the connector sends immediately after authentication succeeds. Carries the
/// connector's current server time, heartbeat cadence, and — when the platform relay has
/// a newer binary than the one currently running — the version metadata that drives
/// the connector's in-place self-update. Backward-compatible: connectors built before
/// <c>LatestConnectorVersion</c>/<c>UpdateUrl</c> existed will simply ignore the extra
/// fields, since they parse by property name and tolerate unknown keys.
/// </summary>
/// <param name="Message">Human-readable greeting suitable for connector logs.</param>
/// <param name="ServerTimeUtc">The platform relay's clock at the time of authentication.</param>
/// <param name="HeartbeatSeconds">How often the connector should send a heartbeat (seconds).</param>
/// <param name="LatestConnectorVersion">
/// SemVer-ish version string for the newest connector binary available from the relay
/// (e.g. <c>"1.2.0"</c>). Omitted when the relay can't resolve one — connector leaves
/// itself alone in that case.
/// </param>
/// <param name="UpdateUrl">
/// Relative URL of the connector binary download (e.g. <c>"/downloads/connector/win-x64"</c>).
/// </param>
/// <param name="E2eeDevices">
/// P-256 key-agreement device public keys the connector should trust for new <see cref="MobileMessagePayload"/>
/// envelopes. Refreshed on reconnect and pushed via <see cref="E2eeDevicesUpdatedPayload"/> when
/// a Mobile device registers.
/// </param>
/// <param name="RemovedAgents">
/// Agent kinds that the user has explicitly disabled. The connector will permanently stop
/// running these agents and delete their sessions from its local store so they are not
/// re-announced to the Mobile.
/// </param>
/// <param name="AllowedAgents">
/// When set (non-<c>null</c>), only the listed agent kinds are advertised to the Mobile and
/// sessions of unlisted agents are removed from the local store. <c>null</c> means "all
/// known agents" (legacy mode). Set by the platform relay based on the user's tier and any
/// per-agent toggle.
/// </param>
/// <param name="Sessions">
/// Sessions whose durable per-install columns the relay needs authoritatively. The connector
/// composes one entry per local <c>ConnectorSession</c> on every Connect / Welcome exchange;
/// the relay's <c>ApplyAttachedSessionsAsync</c> uses it to backfill <c>Session.Id</c> into
/// <c>ConnectorSession.ClientSessionId</c> for rows where the post-<c>CreateSession</c> update
/// didn't land and to refresh existing values on every sync. This is the imprescindible
/// recovery channel for cross-Mobile attaches and connector restarts: without it,
/// <c>attach_session</c> falls through to <c>Guid.NewGuid()</c> (a "synthetic" id no Mobile
/// shares) and the new device's <c>StartCreatingAgent</c> gate hangs on the 30s timeout
/// because the ACP <c>session/new</c> response carries that synthetic id.
/// </param>
/// <param name="UpdateSha256">SHA-256 of the download at <c>UpdateUrl</c>, checked before it is installed.</param>
public sealed record WelcomePayload(
    string Message,
    DateTimeOffset ServerTimeUtc,
    int HeartbeatSeconds,
    string? LatestConnectorVersion = null,
    string? UpdateUrl = null,
    IReadOnlyList<E2eeDevicePublicKey>? E2eeDevices = null,
    IReadOnlyList<string>? RemovedAgents = null,
    IReadOnlyList<string>? AllowedAgents = null,
    IReadOnlyList<SessionAlias>? Sessions = null,
    string? UpdateSha256 = null);

/// <summary>
/// Maps a connector-local <see cref="AcpConnector.CreateSession"/> wire id (<c>Guid</c>) to
/// the ACP <c>externalId</c> the connector keyed its row on.
/// </summary>
/// <param name="Id">The wire id the Mobile._clientSessionId was minted from.</param>
/// <param name="ExternalId">The ACP <c>externalId</c> (<c>ConnectorSession.ExternalId</c>) the relay should stamp <c>ConnectorSession.ClientSessionId</c> with.</param>
public sealed record SessionAlias(Guid Id, string ExternalId);

/// <summary>
/// Payload for the <c>create_session</c> command the relay forwards from a Mobile's
/// <c>/agent</c> segment. The Mobile does NOT pin the agent kind — the connector picks
/// it from its <c>AgentCatalog</c>, which also resolves the per-agent
/// <c>rootPath</c> for cwd-only adapters. The Mobile today sends <c>Kind: ""</c> blank;
/// the field is kept on the payload because the connector reads it as fallback when the
/// catalog can't resolve (catalog gap, agent disabled by the user mid-resync, etc.).
/// </summary>
/// <param name="SessionId">Mobile-minted id the connector uses for the new session row.</param>
/// <param name="AgentKind">Connector-side agent kind. Empty from new Mobiles; required when the catalog misses. Existing values: <c>cursor-acp</c>, <c>gemini-acp</c>, <c>opencode-acp</c>, <c>cline-acp</c>.</param>
/// <param name="ProjectExternalId">Optional project context the Mobile's <c>/project</c> segment scoped at session start.</param>
/// <param name="ProjectDirectory">Optional absolute path the new session's ACP <c>cwd</c> should be. Always set by new Mobiles; the catalog branch overrides it for cwd-only adapters.</param>
/// <param name="Title">Optional human-readable title persisted to <c>Session.Title</c>.</param>
public sealed record CreateSessionCommandPayload(
    Guid SessionId,
    string AgentKind,
    string? ProjectExternalId,
    string? ProjectDirectory,
    string? Title);
