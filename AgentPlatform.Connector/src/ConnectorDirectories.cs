/*
 * Keeps a list of directory paths in which two paths count as equal after trimming whitespace and
 * trailing slashes or backslashes, ignoring case. Add refuses a path equal to one already stored,
 * and Remove deletes every equal entry. Add, Remove and Snapshot lock the same gate, but Items
 * hands out the live list.
 */
namespace AgentPlatform.Connector;

/// <summary>
/// Thread-safe list of directory paths, compared case-insensitively and ignoring trailing separators.
/// </summary>
public sealed class ConnectorDirectories
{
    readonly object _gate = new();

    public ConnectorDirectories(IReadOnlyList<string> seed)
    {
        // When seed is already a List<string>, Items is that same object, so changes made through
        // either reference are visible to the other.
        Items = seed as List<string> ?? seed.ToList();
    }

    public List<string> Items { get; }

    public bool Add(string path)
    {
        var normalized = Normalize(path);
        // A path that is empty after normalising, such as "  " or "/", is rejected before taking
        // the lock.
        if (normalized.Length == 0) return false;

        lock (_gate)
        {
            if (Items.Any(d => string.Equals(Normalize(d), normalized, StringComparison.OrdinalIgnoreCase)))
                return false;
            // The trimmed input is stored rather than the normalised form, so " C:\Work\ " is kept
            // as "C:\Work\" but compared as "C:\Work".
            Items.Add(path.Trim());
            return true;
        }
    }

    public bool Remove(string path)
    {
        var normalized = Normalize(path);
        lock (_gate)
        {
            return Items.RemoveAll(d =>
                string.Equals(Normalize(d), normalized, StringComparison.OrdinalIgnoreCase)) > 0;
        }
    }

    public IReadOnlyList<string> Snapshot()
    {
        lock (_gate)
            return Items.ToList();
    }

    static string Normalize(string path) => path.Trim().TrimEnd('\\', '/');
}
