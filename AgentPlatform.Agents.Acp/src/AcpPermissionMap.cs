using System.Text.Json;
using AgentPlatform.Agents.Abstractions;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Maps the host's permission decision onto the option the agent offered in its
/// <c>session/request_permission</c> request. ACP options carry a <c>kind</c> such as
/// <c>allow_once</c>, <c>allow_always</c>, <c>reject_once</c> or <c>reject_always</c>;
/// the agent supplies the concrete <c>optionId</c> to echo back.
/// </summary>
public static class AcpPermissionMap
{
    /// <summary>
    /// Rows are indexed by tier: 0 Approve, 1 Always, 2 any other decision; each row lists
    /// kinds in preference order.
    /// </summary>
    private static readonly string[][] Preference =
    [
        ["allow_once", "allow_always"],
        ["allow_always", "allow_once"],
        ["reject_once", "reject_always"],
    ];

    public static string? SelectOption(AgentPermissionDecision decision, JsonElement options)
    {
        if (options.ValueKind != JsonValueKind.Array || options.GetArrayLength() == 0)
            return null;

        // Any decision not explicitly allowed, including future enum values, falls into the reject
        // tier.
        var tier = decision switch
        {
            AgentPermissionDecision.Approve => 0,
            AgentPermissionDecision.Always => 1,
            _ => 2,
        };

        // Preference order wins over array order: for Approve an allow_once anywhere beats an
        // earlier allow_always.
        foreach (var wanted in Preference[tier])
        {
            foreach (var option in options.EnumerateArray())
            {
                if (string.Equals(AcpJson.Str(option, "kind"), wanted, StringComparison.OrdinalIgnoreCase))
                    return AcpJson.Str(option, "optionId");
            }
        }

        // Nothing of the exact kind; fall back to the first option rather than hanging the turn. A
        // rejection never falls back, since the first option may grant; null answers "cancelled".
        return tier == 2 ? null : AcpJson.Str(options.EnumerateArray().First(), "optionId");
    }
}
