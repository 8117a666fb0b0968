namespace AgentPlatform.Connector.Identity;

/// <summary>
/// Datos de una clave de dispositivo desconocida, presentados al usuario del connector
/// para verificar por un canal limpio (teléfono, presencia física) antes de fiarse de ella.
/// </summary>
public sealed record DeviceApprovalRequest(
    string DeviceId,
    string Name,
    string Fingerprint,
    string KeyAgreementPublicKey,
    string SigningPublicKey);
