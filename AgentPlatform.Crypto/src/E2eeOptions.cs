namespace AgentPlatform.Crypto;

/// <summary>
/// Configuration options for E2EE enforcement.
/// </summary>
public sealed class E2eeOptions
{
    /// <summary>
    /// Configuration section name for these settings. Being a const, its value is compiled into any
    /// assembly that references it, so callers built against an older value keep using it until
    /// they are rebuilt.
    /// </summary>
    public const string SectionName = "E2EE";

    /// <summary>Enable E2EE features (device registration, session keys, encrypted chat).</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Current encryption protocol version.</summary>
    public int CurrentVersion { get; set; } = 1;

    /// <summary>Fail closed: if OPAQUE/TLS is missing, refuse secret-bearing operations.</summary>
    public bool FailClosed { get; set; } = true;

    /// <summary>Require browser approval to bind the browser's first E2EE device.</summary>
    public bool RequireFirstBrowserApproval { get; set; } = true;

    /// <summary>Require explicit device approval for subsequent devices.</summary>
    public bool RequireDeviceApproval { get; set; } = true;

    /// <summary>Require ECDSA P-256 signatures on all encrypted envelopes.</summary>
    public bool RequireEnvelopeSignatures { get; set; } = true;
}
