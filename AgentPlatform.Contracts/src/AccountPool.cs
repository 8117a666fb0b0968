namespace AgentPlatform.Contracts;

/// <summary>
/// The pure rotation mechanism behind self-healing (no IO, no process knowledge): an ordered
/// pool of account identities and a cursor. "Rotate never retry the same account" — on a
/// failure of a kind that rotation can fix, <see cref="Rotate"/> advances to the next member,
/// wrapping around; the caller re-runs once per member (<see cref="Count"/>) and then surfaces,
/// so the attempts are bounded by construction. Which kinds are worth rotating for lives in
/// <see cref="AgentErrorClassifier.IsRotatable"/>.
///
/// A single-member pool never rotates — re-running the same account is the plain
/// classify/backoff/retry path's job, not this one's (one pool member = no pool).
/// </summary>
public sealed class AccountPool
{
    private readonly IReadOnlyList<string> _members;
    /// <summary>
    /// Starts at -1 so the first Next returns member 0; after that it always holds the index of the
    /// last member returned.
    /// </summary>
    private int _cursor = -1;

    /// <summary>
    /// Blank entries are dropped and duplicates collapse case-insensitively, keeping the first
    /// spelling, so Count equals the number of real rotation steps a caller can take.
    /// </summary>
    public AccountPool(IReadOnlyList<string> members) =>
        _members = members.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Distinct members (blanks/duplicates dropped, order preserved).</summary>
    public int Count => _members.Count;

    /// <summary>The next account in rotation, advancing the cursor (wraps).</summary>
    public string? Next()
    {
        if (_members.Count == 0) return null;
        // Wraps around: with 3 members the cursor goes 0, 1, 2, 0, and so on.
        _cursor = (_cursor + 1) % _members.Count;
        return _members[_cursor];
    }

    /// <summary>
    /// Rotate past a failed account on a rotatable error kind. Position is derived from
    /// <paramref name="current"/> — an unknown/empty/removed current is treated as the pool's
    /// first account, so rotation moves on to the second. Null when there's nothing to rotate
    /// to (single member, or a non-rotatable kind) — the caller surfaces the classified error.
    /// </summary>
    public string? Rotate(string? current, AgentErrorKind kind)
    {
        if (_members.Count <= 1 || !AgentErrorClassifier.IsRotatable(kind)) return null;
        // The position comes from the failed account rather than the stored cursor, so rotating
        // past "b" in [a, b, c] always yields "c", whatever Next calls came before.
        var idx = _members.ToList().FindIndex(m => string.Equals(m, current, StringComparison.OrdinalIgnoreCase));
        // An unmatched current is treated as index 0, so with [a, b, c] the rotation returns "b".
        _cursor = idx < 0 ? 0 : idx;
        return Next();
    }
}
