namespace AgentPlatform.Contracts;

/// <summary>
/// Configured account pools by agent kind, plus "currently loaded" memory across runs.
/// Kinds are matched case-insensitively; rotation is per-kind.
/// </summary>
public sealed class AccountPoolRegistry
{
    private readonly IReadOnlyDictionary<string, List<string>> _pools;
    private readonly Dictionary<string, AccountPool> _built = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _current = new(StringComparer.OrdinalIgnoreCase);

    public AccountPoolRegistry(IReadOnlyDictionary<string, List<string>> pools) =>
        _pools = pools ?? new Dictionary<string, List<string>>();

    /// <summary>True when this kind has a pool (≥1 configured account).</summary>
    public bool HasPool(string kind) => TryMembers(kind, out var m) && m.Count > 0;

    /// <summary>The account currently loaded for this kind (first member on a fresh process); null without a pool.</summary>
    public string? Current(string kind)
    {
        if (!TryMembers(kind, out var m) || m.Count == 0) return null;
        // Once set, the loaded account sticks across runs and is only replaced by a successful
        // Rotate.
        if (_current.TryGetValue(kind, out var cur)) return cur;
        // The first Next on a freshly built pool yields member 0, unless the kind's AccountPool
        // was already built and advanced.
        var first = GetPool(kind, m).Next();
        if (first is not null) _current[kind] = first;
        return first;
    }

    /// <summary>Rotate this kind past a failed account; the account now current, or null (no pool / single member / non-rotatable kind).</summary>
    public string? Rotate(string kind, AgentErrorKind error)
    {
        if (!TryMembers(kind, out var m) || m.Count <= 1) return null;
        // Current is non-null here because the members list is non-empty; m[0] only covers a pool
        // whose entries are all blank.
        var from = Current(kind) ?? m[0];
        var next = GetPool(kind, m).Rotate(from, error);
        // A null result leaves the loaded account unchanged, so a non-rotatable failure does not
        // move the kind off its account.
        if (next is not null) _current[kind] = next;
        return next;
    }

    private bool TryMembers(string kind, out List<string> members)
    {
        // The configured dictionary may use any comparer, so matching is done by a linear scan
        // that ignores case.
        foreach (var kv in _pools)
            if (string.Equals(kv.Key, kind, StringComparison.OrdinalIgnoreCase))
            {
                members = kv.Value;
                return true;
            }

        members = [];
        return false;
    }

    /// <summary>
    /// Pools are built lazily and cached per kind, and they keep the member list as it was at first
    /// use.
    /// </summary>
    private AccountPool GetPool(string kind, List<string> members) =>
        _built.TryGetValue(kind, out var p) ? p : _built[kind] = new AccountPool(members);
}
