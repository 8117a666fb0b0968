namespace AgentPlatform.Contracts;

/// <summary>
/// A project row as node publishes it (or as replayed by server from DB).
/// permissionsJson is a JSON-serialized project_permission.rules_json blob: a JSON array of
/// {"action":...,"resource":...,"effect":...} objects. ProjectDetectedHandler deserializes and
/// pushes these via IPolicyEngine.SetProjectPermissions.
/// Branch is the VCS branch/bookmark for git or jj projects (null if absent/undetectable).
/// </summary>
public sealed record ProjectRefPayload(
    string ExternalId,
    string Name,
    string CanonicalPath,
    string Vcs,
    string? PermissionsJson = null,
    string? Branch = null);
