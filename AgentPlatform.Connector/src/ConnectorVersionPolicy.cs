namespace AgentPlatform.Connector;

/// <summary>
/// Decides whether an update candidate should replace the running connector.
/// GitHub release tags normally look like v0.1.0; package manifests can also advertise 0.1.2.
/// </summary>
public static class ConnectorVersionPolicy
{
    /// <summary>
    /// Returns true only when candidate should replace current; an empty or whitespace candidate is
    /// never newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        var parsedCandidate = Parse(candidate);
        var parsedCurrent = Parse(current ?? string.Empty);

        // Some local/self-hosted connectors run a non-SemVer identity such as
        // "platform-ebe3cf9d07". Treat a different release label as an update so
        // manual check-and-apply does not get stuck after pairing.
        if (parsedCandidate is null || parsedCurrent is null)
            return !string.Equals(candidate.Trim(), (current ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        return parsedCandidate > parsedCurrent;
    }

    private static Version? Parse(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // Only one leading "v" or "V" is stripped; "vv1.0" does not parse.
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V')) trimmed = trimmed[1..];

        // Accept suffixes such as 0.1.2-alpha.1 and 0.1.2+build.5 for future release channels.
        var suffixStart = trimmed.IndexOfAny(['-', '+', ' ']);
        // Pre-release and build suffixes are discarded, so 0.1.2-alpha.1 equals 0.1.2 and is not
        // newer than it.
        if (suffixStart >= 0) trimmed = trimmed[..suffixStart];

        // Missing components come back as -1 from Version and are clamped to 0, e.g. "1.2" becomes
        // 1.2.0.0.
        return string.IsNullOrWhiteSpace(trimmed) || !System.Version.TryParse(trimmed, out var parsed)
            ? null
            : new Version(Math.Max(parsed.Major, 0), Math.Max(parsed.Minor, 0), Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
    }
}
