using System.Text.Json;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Agents.OpenCode;

/// <summary>Address and password of a running OpenCode server.</summary>
public sealed record OpenCodeServiceInfo(string Url, string? Password);

/// <summary>
/// Reads the OpenCode service file (<c>OpenCode:ServiceFile</c>), a JSON object
/// <c>{"url": "...", "password": "..."}</c> that the server rewrites when it moves to a new port.
/// </summary>
public sealed class OpenCodeServiceLocator
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly OpenCodeOptions _options;

    public OpenCodeServiceLocator(IOptions<OpenCodeOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>Null when no file is configured, it is missing or unreadable, or it names no URL.</summary>
    public OpenCodeServiceInfo? TryRead()
    {
        if (string.IsNullOrWhiteSpace(_options.ServiceFile) || !File.Exists(_options.ServiceFile))
        {
            return null;
        }
        try
        {
            var info = JsonSerializer.Deserialize<OpenCodeServiceInfo>(File.ReadAllText(_options.ServiceFile), Json);
            return string.IsNullOrWhiteSpace(info?.Url) ? null : info;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
