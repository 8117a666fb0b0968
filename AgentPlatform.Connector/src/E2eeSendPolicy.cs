namespace AgentPlatform.Connector;

/// <summary>
/// Decides whether an outbound payload must be dropped rather than downgraded to plaintext.
/// </summary>
public static class E2eeSendPolicy
{
    /// <summary>
    /// Drops only when encryption is on, fail-closed is set and no key exists; otherwise sending
    /// continues.
    /// </summary>
    public static bool DropWhenKeyMissing(bool enabled, bool failClosed, bool hasKey)
        => enabled && failClosed && !hasKey;
}
