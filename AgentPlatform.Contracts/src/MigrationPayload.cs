namespace AgentPlatform.Contracts;

using AgentPlatform.Crypto;

/// <summary>
/// Input message — plaintext.
/// No `Content_DEK`/`Content_Nonce`/`Content_Tag` fields — ciphertext output doesn't go here.
/// </summary>
public sealed record LegacyMessagePayload(Guid Id, string Role, string Content, int OrderIndex);

/// <summary>
/// Legacy tool call in plaintext, like LegacyMessagePayload. Error is null when the call recorded
/// no error. Status is carried as a raw int, so its values are not checked against any enum here.
/// </summary>
public sealed record LegacyToolPayload(Guid Id, string CallId, string ToolName, string Input, string? Error, string Paths, int Status, int OrderIndex);

public sealed record LegacyPermissionPayload(Guid Id, string Action, IReadOnlyList<string> Resources, string? Message, int OrderIndex);

/// <summary>
/// Tools and Permissions default to null when a command carries only messages, so null here means
/// nothing of that kind was sent, not an empty migration.
/// </summary>
public sealed record MigrateLegacyCommandPayload(
    Guid SessionId,
    string? ExternalId,
    IReadOnlyList<LegacyMessagePayload> Messages,
    IReadOnlyList<LegacyToolPayload>? Tools = null,
    IReadOnlyList<LegacyPermissionPayload>? Permissions = null);

/// <summary>
/// Migrated message carrying its content as an <paramref name="Envelope"/> that is already encrypted.
/// </summary>
public sealed record MigratedMessagePayload(Guid Id, EncryptedEnvelope Envelope);

/// <summary>
/// Tool call output: everything but Id is inside the encrypted envelope.
/// </summary>
public sealed record MigratedToolPayload(Guid Id, EncryptedEnvelope Envelope);
