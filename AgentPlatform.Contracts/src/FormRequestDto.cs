/*
 * Immutable records describing a form bound to a session: its title, status, creation time, and
 * fields that may carry selectable options.
 */
namespace AgentPlatform.Contracts;

public sealed record FormOptionDto(string Value, string Label, string? Description);

public sealed record FormFieldDto(
    string Key,
    string Type,
    string Title,
    string? Description,
    bool Required,
    bool Custom,
    IReadOnlyList<FormOptionDto>? Options);

/// <summary>
/// The last parameter defaults to null, so callers may omit it.
/// </summary>
public sealed record FormRequestDto(
    Guid SessionId,
    string FormId,
    string Title,
    IReadOnlyList<FormFieldDto> Fields,
    string Status,
    DateTimeOffset CreatedAt,
    string? E2eeEnvelope = null);
