using System.Text.Json;

namespace AgentPlatform.Agents.Acp;

/// <summary>One selectable value of an ACP config option.</summary>
/// <param name="Value">Value identifier passed to <c>session/set_config_option</c>.</param>
/// <param name="Name">Display label for the message bar.</param>
public sealed record AcpConfigValue(string Value, string Name);

/// <summary>
/// The model / thought-level / mode options an ACP session advertises via
/// <c>configOptions</c>.
/// </summary>
public sealed class AcpConfigState
{
    /// <summary>Config option id to echo into <c>session/set_config_option</c> for the model.</summary>
    public string? ModelConfigId { get; private init; }

    /// <summary>Config option values for the model dropdown.</summary>
    public IReadOnlyList<AcpConfigValue> Models { get; private init; } = [];

    /// <summary>Active model value.</summary>
    public string? CurrentModel { get; private init; }

    /// <summary>
    /// Config option id for the reasoning-level option, echoed back the same way as ModelConfigId.
    /// </summary>
    public string? ThoughtConfigId { get; private init; }

    public IReadOnlyList<AcpConfigValue> Thoughts { get; private init; } = [];

    public string? CurrentThought { get; private init; }

    /// <summary>Config option id for the session's mode.</summary>
    public string? ModeConfigId { get; private init; }

    public IReadOnlyList<AcpConfigValue> Modes { get; private init; } = [];

    public string? CurrentMode { get; private init; }

    /// <summary>
    /// Parses a session result's <c>configOptions</c> array; the first matching
    /// option of each kind wins.
    /// </summary>
    public static AcpConfigState Parse(JsonElement configOptions)
    {
        string? modelId = null, thoughtId = null, modeId = null;
        string? currentModel = null, currentThought = null, currentMode = null;
        List<AcpConfigValue> models = [], thoughts = [], modes = [];

        if (configOptions.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement option in configOptions.EnumerateArray())
            {
                string? id = AcpJson.Str(option, "id");
                // The category is lower-cased so "Model" and "MODEL" match; a missing one becomes
                // empty and only the id can match.
                string category = (AcpJson.Str(option, "category") ?? string.Empty).ToLowerInvariant();
                string? current = AcpJson.Str(option, "currentValue");
                IReadOnlyList<AcpConfigValue> values = ReadValues(option);

                // The id checks here are case-sensitive, unlike the category check.
                bool isModel = category == "model" || category == "model_config" || id == "model";
                bool isThought = category == "thought_level" ||
                                 id is "effort" or "thought_level" or "reasoning";
                bool isMode = category == "mode" || id == "mode";

                // An option that hits more than one kind is claimed only by the first in model,
                // thought, mode order, and the else chain stops it from also filling a later kind.
                if (isModel && models.Count == 0)
                {
                    // A model option that lists no values leaves the list empty, so a later model
                    // option can still replace it.
                    modelId = id; currentModel = current; models.AddRange(values);
                }
                else if (isThought && thoughts.Count == 0)
                {
                    thoughtId = id; currentThought = current; thoughts.AddRange(values);
                }
                else if (isMode && modes.Count == 0)
                {
                    modeId = id; currentMode = current; modes.AddRange(values);
                }
            }
        }

        return new AcpConfigState
        {
            ModelConfigId = modelId, Models = models, CurrentModel = currentModel,
            ThoughtConfigId = thoughtId, Thoughts = thoughts, CurrentThought = currentThought,
            ModeConfigId = modeId, Modes = modes, CurrentMode = currentMode,
        };
    }

    /// <summary>Values of an option, whether flat or nested in groups.</summary>
    private static IReadOnlyList<AcpConfigValue> ReadValues(JsonElement option)
    {
        List<AcpConfigValue> values = [];
        // A missing "options" property, or one that is not an array, gives an empty list rather
        // than an error.
        if (!option.TryGetProperty("options", out JsonElement options) ||
            options.ValueKind != JsonValueKind.Array)
        {
            return values;
        }
        foreach (JsonElement raw in options.EnumerateArray())
        {
            // A group wraps its values one level deeper.
            if (raw.TryGetProperty("options", out JsonElement inner) &&
                inner.ValueKind == JsonValueKind.Array)
            {
                // Only one level of nesting is flattened; a group inside a group adds nothing,
                // because it has no "value".
                foreach (JsonElement value in inner.EnumerateArray())
                {
                    AddValue(values, value);
                }
                continue;
            }
            AddValue(values, raw);
        }
        return values;
    }

    private static void AddValue(List<AcpConfigValue> list, JsonElement value)
    {
        // An entry without a string value is dropped; a missing name falls back to the value
        // itself, e.g. {"value":"fast"} shows as "fast".
        string? v = AcpJson.Str(value, "value");
        if (v is null)
        {
            return;
        }
        list.Add(new AcpConfigValue(v, AcpJson.Str(value, "name") ?? v));
    }
}
