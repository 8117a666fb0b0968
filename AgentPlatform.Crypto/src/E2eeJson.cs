/*
 * Shared System.Text.Json settings with web defaults and compact output. The helpers below use
 * them so every serialized form is consistent.
 */
using System.Text.Json;

namespace AgentPlatform.Crypto;

public static class E2eeJson
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options)!;

    public static byte[] SerializeToUtf8Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
}
