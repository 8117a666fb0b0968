/*
 * Holds the connector's whole visible state as a single ConnectorSnapshot, which each setter
 * replaces with a new copy made by a with expression and passed to Mutate. Mutate swaps the copy
 * in under a lock and raises Changed only when the new value differs from the old one. Agents are
 * tracked in two ways: the per-kind Agents list, and the flat AgentKind, AgentVersion, AgentOnline
 * and AgentAuth fields, which describe one agent. Some setters keep both in step, while others
 * touch only one of them.
 */
using System.Linq;

namespace AgentPlatform.Connector;

public sealed class ConnectorStatus
{
    private readonly object _gate = new();
    private ConnectorSnapshot _snapshot = new();

    /// <summary>
    /// The lock makes a reader see the reference most recently stored by Mutate, never one from an
    /// update still in progress.
    /// </summary>
    public ConnectorSnapshot Snapshot { get { lock (_gate) return _snapshot; } }

    /// <summary>Raised (outside the lock) with the new snapshot after any change.</summary>
    public event Action<ConnectorSnapshot>? Changed;

    public void SetMachine(string name, string os) => Mutate(s => s with { MachineName = name, Os = os });
    public void SetAccount(string? name, string? email, string? plan) => Mutate(s => s with { AccountName = name, AccountEmail = email, AccountPlan = plan });
    public void Connecting() => Mutate(s => s with { State = ConnectorState.Connecting });
    /// <summary>
    /// Reaching Connected drops the pairing code and its expiry, so a finished pairing leaves no
    /// code behind.
    /// </summary>
    public void Connected() => Mutate(s => s with { State = ConnectorState.Connected, PairingCode = null, PairingExpiresAt = null });
    public void Disconnected() => Mutate(s => s with { State = ConnectorState.Disconnected });

    /// <summary>The server revoked this device: forget the account, return to disconnected.</summary>
    public void Revoked() => Mutate(s => s with { State = ConnectorState.Disconnected, AccountName = null, AccountEmail = null, AccountPlan = null, PairingCode = null, PairingExpiresAt = null, IsDiscoveryRunning = false });

    /// <summary>
    /// Entering pairing clears any account fields along with storing the new code and its expiry.
    /// </summary>
    public void Pairing(string code, DateTimeOffset expiresAt) => Mutate(s => s with { State = ConnectorState.PairingRequired, PairingCode = code, PairingExpiresAt = expiresAt, AccountName = null, AccountEmail = null, AccountPlan = null });
    /// <summary>
    /// Approval stores the account, clears the pairing code and also turns the discovery flag off.
    /// </summary>
    public void PairingApproved(string? accountName, string? accountEmail, string? accountPlan) => Mutate(s => s with { State = ConnectorState.PairingApproved, AccountName = accountName, AccountEmail = accountEmail, AccountPlan = accountPlan, PairingCode = null, PairingExpiresAt = null, IsDiscoveryRunning = false });

    /// <summary>Adds or refreshes one known agent, marking it online.</summary>
    public void AgentDetected(string kind, string version) => Mutate(s =>
    {
        // Kinds match ignoring case, so detecting "Claude" refreshes an existing "claude" entry
        // instead of adding a second one.
        var existing = s.Agents.FirstOrDefault(a => string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase));
        var rest = s.Agents.Where(a => !string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase)).ToList();
        // Re-registering an existing agent keeps its last known auth state; a new one starts unknown.
        rest.Add(new ConnectorAgent(kind, version, true, existing?.Authenticated, existing?.AuthState, existing?.AuthReason, existing?.LoginCommand));
        // The refreshed agent is removed and re-added, so it moves to the end of the list, and the
        // flat fields now describe it.
        return s with { AgentOnline = true, AgentKind = kind, AgentVersion = version, Agents = rest };
    });

    /// <summary>Removes one agent (the relay disconnected it). Other agents are untouched.</summary>
    public void AgentRemoved(string kind) => Mutate(s =>
    {
        var rest = s.Agents.Where(a => !string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase)).ToList();
        // The flat fields fall back to the first remaining agent; for example, removing claude
        // from [claude, codex] leaves AgentKind "codex", and an empty list gives null fields with
        // online and authenticated false.
        var first = rest.FirstOrDefault();
        return s with { Agents = rest, AgentKind = first?.Kind, AgentVersion = first?.Version, AgentOnline = first?.Online ?? false, AgentAuthenticated = first is null ? false : first.Authenticated, AgentAuthState = first?.AuthState, AgentAuthReason = first?.AuthReason, AgentAuthLoginCommand = first?.LoginCommand };
    });

    /// <summary>The relay connection dropped: every known agent is no longer deliverable.</summary>
    public void AgentLost() => Mutate(s => s with { AgentOnline = false, Agents = s.Agents.Select(a => a with { Online = false }).ToList() });

    /// <summary>One agent's online state changed (e.g. it crashed or came back).</summary>
    public void AgentStateChanged(string kind, bool online) => Mutate(s => s with { Agents = s.Agents.Select(a => string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase) ? a with { Online = online } : a).ToList() });

    /// <summary>
    /// This overload changes only the flat auth fields and leaves the Agents list as it is.
    /// </summary>
    public void AgentAuth(bool authenticated, string? state, string? reason, string? loginCommand) => Mutate(s => s with { AgentAuthenticated = authenticated, AgentAuthState = state, AgentAuthReason = reason, AgentAuthLoginCommand = loginCommand });
    /// <summary>
    /// This overload changes only the matching list entry, found ignoring case, and leaves the flat
    /// auth fields alone; an unknown kind changes nothing in the list.
    /// </summary>
    public void AgentAuth(string kind, bool authenticated, string? state, string? reason, string? loginCommand) => Mutate(s => s with
    {
        Agents = s.Agents.Select(a => string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase)
            ? a with { Authenticated = authenticated, AuthState = state, AuthReason = reason, LoginCommand = loginCommand }
            : a).ToList()
    });

    /// <summary>
    /// Only the URL is set; UpdateRequired and the version and hash fields keep their values.
    /// </summary>
    public void UpdateAvailable(string? url) => Mutate(s => s with { UpdateUrl = url });
    public void UpdateRequired(string version, string url, string sha256) => Mutate(s => s with { UpdateRequired = true, UpdateVersion = version, UpdateUrl = url, UpdateSha256 = sha256 });
    /// <summary>
    /// Clearing also nulls UpdateUrl, which removes a URL stored by UpdateAvailable as well.
    /// </summary>
    public void UpdateCleared() => Mutate(s => s with { UpdateRequired = false, UpdateVersion = null, UpdateUrl = null, UpdateSha256 = null });
    public void Projects(int count) => Mutate(s => s with { ProjectCount = count });

    public void DiscoveryStarted() => Mutate(s => s with { IsDiscoveryRunning = true });
    public void DiscoveryCompleted() => Mutate(s => s with { IsDiscoveryRunning = false });
    public void SetDetectedAgents(IReadOnlyList<ConnectorAgent> agents) => Mutate(s => s with { DetectedAgents = agents });
    public void SetCatalog(IReadOnlyList<ConnectorCatalogAgent> catalog) => Mutate(s => s with { Catalog = catalog });
    public void SetCloudSummary(ConnectorCloudSummary summary) => Mutate(s => s with { CloudSummary = summary });

    private void Mutate(Func<ConnectorSnapshot, ConnectorSnapshot> update)
    {
        ConnectorSnapshot next;
        lock (_gate)
        {
            // The update runs under the lock, so concurrent setters are applied one after another
            // and none overwrites another's change.
            next = update(_snapshot);
            // An equal result returns early, so no-op calls such as a repeated Connected raise no
            // Changed event.
            if (Equals(next, _snapshot)) return;
            _snapshot = next;
        }
        // Raising the event after the lock is released means handlers can read Snapshot or call
        // setters, and slow handlers do not block other threads' mutations.
        Changed?.Invoke(next);
    }
}
