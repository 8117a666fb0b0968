/*
 * Shared wire contracts for SignalR traffic between the cloud, a connector and clients. The
 * connector sends a ConnectorEnvelope whose Type is a ConnectorMessageTypes string. The cloud
 * sends a CloudCommand whose Type is a CloudCommandTypes string. Both carry their body as an
 * untyped JsonElement for the receiver to parse. The enums, hub method names, permission decision
 * strings and legal versions give both sides one fixed vocabulary, so a value changed here must
 * change on every side that is built from it.
 */
using System.Text.Json;

namespace AgentPlatform.Contracts;

public static class Protocol
{
    /// <summary>
    /// Because this is a const, its value is copied into each assembly that uses it at compile
    /// time, so code built against an older value keeps that value until it is rebuilt.
    /// </summary>
    public const int Version = 1;
}

public enum AgentErrorKind
{
    /// <summary>
    /// Unknown is pinned to 0, so an enum left at its default reads as Unknown. The rest are
    /// numbered implicitly from 1 (Authentication is 1, InternalServerError is 5), so a member
    /// inserted in the middle shifts every later number if the value is ever stored or sent as a
    /// number.
    /// </summary>
    Unknown = 0,
    Authentication,
    OutOfTokens,
    RateLimit,
    ServerOverloaded,
    InternalServerError
}

public enum AgentEventKind
{
    /// <summary>
    /// Only the first value is explicit and the rest count up from it, so MessageDelta is 3 and
    /// UserMessage is 23. New kinds belong at the end, or the numbers of existing kinds change.
    /// </summary>
    SessionStarted = 0,
    StatusChanged,
    ReasoningDelta,
    MessageDelta,
    MessageCompleted,
    ToolStarted,
    ToolProgress,
    ToolCompleted,
    ToolFailed,
    FileChanged,
    CommandStarted,
    CommandCompleted,
    UsageUpdated,
    Error,
    Retry,
    SessionCompleted,
    SessionRenamed,
    FormRequested,
    FormResolved,
    UsageSnapshot,
    UsageContext,
    PermissionRequested,
    PermissionResolved,
    UserMessage
}

/// <summary>
/// These strings are matched exactly, as text, against ConnectorEnvelope.Type. The dotted prefixes
/// (connector., agent., session., permission., and others) group the tags by subject.
/// </summary>
public static class ConnectorMessageTypes
{
    public const string Hello = "connector.hello";
    public const string E2eeDevice = "connector.e2eeDevice";
    public const string E2eeSessionKey = "connector.e2eeSessionKey";
    public const string E2eeMigrated = "connector.e2eeMigrated";
    public const string Heartbeat = "connector.heartbeat";
    public const string AgentDetected = "agent.detected";
    public const string AgentStateChanged = "agent.state.changed";
    public const string AgentAuthStatus = "agent.authstatus";
    public const string AgentInventory = "agent.inventory";
    public const string HistoryResult = "history.result";
    public const string ProjectDetected = "project.detected";
    public const string ModelsDetected = "models.detected";
    public const string ModesDetected = "modes.detected";
    public const string SessionUpserted = "session.upserted";
    public const string SessionEvent = "session.event";
    public const string SessionCompleted = "session.completed";
    public const string SessionResynced = "session.resynced";
    public const string CommandResult = "command.result";
    public const string PermissionRequested = "permission.requested";
    public const string PermissionResolved = "permission.resolved";
    public const string PermissionResolutionResult = "permission.resolution.result";
    public const string AgentMeasurement = "agent.measurement";
    public const string AgentLoginPrompt = "agent.loginPrompt";
    public const string AgentInstallProgress = "agent.installProgress";
}

/// <summary>
/// Most tags start with "command.", but Welcome, Ping, RefreshAccount and Revoked use "connector.".
/// The prefix therefore doesn't tell the direction: "connector.welcome" is a cloud command, while
/// "connector.hello" is a connector message.
/// </summary>
public static class CloudCommandTypes
{
    public const string Welcome = "connector.welcome";
    public const string CreateSession = "command.createSession";
    public const string SendPrompt = "command.sendPrompt";
    public const string SetModel = "command.setModel";
    public const string SetMode = "command.setMode";
    public const string Interrupt = "command.interrupt";
    public const string Resync = "command.resync";
    public const string SyncSessions = "command.syncSessions";
    public const string ResolvePermission = "command.resolvePermission";
    public const string DetectAgents = "command.detectAgents";
    public const string AddAgent = "command.addAgent";
    public const string RemoveAgent = "command.removeAgent";
    public const string E2eeDevices = "command.e2eeDevices";
    public const string EnsureE2eeSessionKey = "command.ensureE2eeSessionKey";
    public const string MigrateLegacy = "command.migrateLegacy";
    public const string ReplyForm = "command.replyForm";
    public const string GetHistory = "command.getHistory";
    public const string AgentLogin = "command.agentLogin";
    public const string MeasureAgent = "command.measureAgent";
    public const string SetAgentProvider = "command.setAgentProvider";
    public const string TestAgent = "command.testAgent";
    public const string AcceptAgentLicense = "command.acceptAgentLicense";
    public const string ConfigureOpenHands = "command.configureOpenHands";
    public const string CancelAgentInstall = "command.cancelAgentInstall";
    public const string AddProject = "command.addProject";
    public const string Ping = "connector.ping";
    public const string RefreshAccount = "connector.refreshAccount";
    public const string Revoked = "connector.revoked";
}

public static class HubMethodNames
{
    /// <summary>
    /// These values are sent as SignalR method names, so they must match the other side's strings
    /// exactly. The constant names differ from their values, for example ConnectorReceive is just
    /// "Receive".
    /// </summary>
    public const string ConnectorReceive = "Receive";
    public const string ConnectorDispatch = "Dispatch";
    public const string ClientSubscribeSession = "SubscribeSession";
    public const string ClientUnsubscribeSession = "UnsubscribeSession";
    public const string ClientSessionEvent = "sessionEvent";
    public const string ClientSessionState = "sessionState";
    public const string ClientMachineState = "machineState";
    public const string ClientPermissionChanged = "permissionChanged";
    public const string PairingApproved = "pairingApproved";
    public const string PairingCancelled = "pairingCancelled";
}

/// <summary>
/// What the cloud pushes to the connector on <see cref="HubMethodNames.ConnectorDispatch"/>. Type is one of
/// <see cref="CloudCommandTypes"/>; the command id comes back in the connector's command.result.
/// </summary>
public sealed record CloudCommand(string Type, string CommandId, JsonElement Payload);

/// <summary>
/// What the connector sends on <see cref="HubMethodNames.ConnectorReceive"/>. Type is one of
/// <see cref="ConnectorMessageTypes"/>.
/// </summary>
public sealed record ConnectorEnvelope(string Type, JsonElement Payload);

/// <summary>
/// Decisions are plain strings, not an enum, so any string can be carried in their place and
/// nothing in this type rejects an unlisted one.
/// </summary>
public static class PermissionDecisions
{
    public const string Approve = "approve";
    public const string Always = "always";
    public const string Reject = "reject";
}

// ---------------------------------------------------------------------------
// Legal
// ---------------------------------------------------------------------------

/// <summary>
/// The current version of the linked legal documents.
/// </summary>
public static class LegalVersions
{
    /// <summary>
    /// Privacy and Terms carry separate version strings, so raising one leaves the other unchanged.
    /// </summary>
    public const string Privacy = "1.1";
    public const string Terms = "1.0";
}
