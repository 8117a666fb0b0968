/*
 * Immutable records for a session's migrated data: a message list plus optional tool and
 * permission lists, each permission pairing an id with an EncryptedEnvelope.
 */
using AgentPlatform.Crypto;

namespace AgentPlatform.Contracts;

public sealed record MigratedPermissionPayload(Guid Id, EncryptedEnvelope Envelope);

public sealed record E2eeMigratedPayload(
    Guid SessionId,
    IReadOnlyList<MigratedMessagePayload> Messages,
    IReadOnlyList<MigratedToolPayload>? Tools = null,
    IReadOnlyList<MigratedPermissionPayload>? Permissions = null);
