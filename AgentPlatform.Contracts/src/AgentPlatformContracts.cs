/*
 * Declares sealed positional records for agent measurements, login prompts, reports, install
 * progress and permission rules. Each is an immutable data shape with value-based equality and no
 * behaviour of its own, so callers only construct and read them.
 */
using System;

namespace AgentPlatform.Contracts;

public sealed record AgentMeasurementDto(
    bool Ok,
    string Status,
    string Detail,
    int Seconds,
    DateTimeOffset At,
    string? Reply = null);

public sealed record AgentLoginPromptDto(
    string AgentKind,
    string? Url,
    string? Code,
    string? Message,
    DateTimeOffset At,
    string? Status = null);

public sealed record AgentReportDto(
    Guid Id,
    Guid AgentInstanceId,
    string AgentKind,
    string Message,
    string? Context,
    string Status,
    DateTimeOffset CreatedAt);

/// <summary>
/// Percent and both byte counts may be null, and the two byte counts default to null when omitted.
/// </summary>
public sealed record AgentInstallProgressDto(
    string AgentKind,
    string Phase,
    int? Percent,
    string? Message,
    DateTimeOffset At,
    long? DownloadedBytes = null,
    long? TotalBytes = null);

public sealed record PermissionRuleDto(
    string AgentId,
    string Action,
    string Resource,
    string Effect);
