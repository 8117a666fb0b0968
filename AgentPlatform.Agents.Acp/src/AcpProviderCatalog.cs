using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Catálogo de proveedores de modelo para los agentes ACP que actúan como
/// cliente directo del modelo.
///
/// <see cref="All"/> es la fuente de verdad del proveedor id → (endpoint,
/// variables de entorno, confidence), cargada desde el JSON embebido
/// (contrato acp-providers.json).
/// </summary>
public static class AcpProviderCatalog
{
    /// <summary>Todos los proveedores del catálogo: id → endpoint/variables de entorno.</summary>
    public static IReadOnlyList<AcpProviderInfo> All => CatalogLazy.Value;

    /// <summary>
    /// Lookup is case-insensitive and returns the first match, so a duplicate id in the catalogue
    /// is never reachable. Null, empty or whitespace ids give null without scanning.
    /// </summary>
    public static AcpProviderInfo? Resolve(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Variables de entorno que dirigen a un endpoint compatible con OpenAI.
    /// Devuelve un diccionario vacío si el proveedor no es compatible con OpenAI.
    /// </summary>
    public static Dictionary<string, string> BuildOpenAiCompatibleEnv(AcpProviderInfo info, string baseUrl, string apiKey, string model)
    {
        // The key comparer is case-insensitive, so variable names differing only in case overwrite
        // each other instead of coexisting.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!info.OpenAiCompatible) return env;
        // Only the first declared variable name is written. An empty list falls back to the
        // generic OpenAI names, so a provider marked compatible always gets a key and URL entry.
        var keyVar = info.ApiKeyEnv.FirstOrDefault() ?? "OPENAI_API_KEY";
        var urlVar = info.BaseUrlEnv.FirstOrDefault() ?? "OPENAI_BASE_URL";
        env[keyVar] = apiKey;
        env[urlVar] = baseUrl;
        // The model variable has no fallback: with no declared name, or a blank model, nothing is
        // written for the model.
        var modelVar = info.ModelEnv.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(modelVar) && !string.IsNullOrWhiteSpace(model))
        {
            env[modelVar] = model;
        }
        return env;
    }

    /// <summary>
    /// Aplica credenciales/endpoint/modelo por las variables de entorno declaradas
    /// por el proveedor en el catálogo. Solo se escriben los valores no vacíos
    /// cuyo nombre de variable está declarado.
    /// </summary>
    public static void ApplyProviderEnv(AcpProviderInfo info, IDictionary<string, string> env, string? apiKey, string? baseUrl, string? model)
    {
        // Unlike the OpenAI-compatible builder, this applies no default names, so a provider with
        // an empty list simply gets no variable for that value.
        Set(info.ApiKeyEnv.FirstOrDefault(), apiKey, env);
        Set(info.BaseUrlEnv.FirstOrDefault(), baseUrl, env);
        Set(info.ModelEnv.FirstOrDefault(), model, env);
    }

    private static void Set(string? name, string? value, IDictionary<string, string> env)
    {
        // Existing entries are overwritten, but a blank value never clears one that the caller's
        // dictionary already holds.
        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value)) env[name!] = value!;
    }

    /// <summary>
    /// Carga el catálogo desde el JSON embebido (acp-providers.json).
    /// </summary>
    private static readonly Lazy<IReadOnlyList<AcpProviderInfo>> CatalogLazy = new(Load);

    /// <summary>
    /// Any failure (missing resource, malformed JSON) yields an empty catalogue rather than an
    /// exception. Because the result sits in a Lazy, that empty result is kept for the life of the
    /// process.
    /// </summary>
    private static IReadOnlyList<AcpProviderInfo> Load()
    {
        try
        {
            using var stream = typeof(AcpProviderCatalog).Assembly.GetManifestResourceStream("acp-providers.json");
            // The resource name must match the manifest name exactly, including any namespace
            // prefix the build adds.
            if (stream == null) return Array.Empty<AcpProviderInfo>();
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            var entries = JsonSerializer.Deserialize<List<Entry>>(json, JsonOptions) ?? new List<Entry>();
            // Entries without an id are dropped; blank names fall back to the id and a blank
            // confidence becomes "unknown", so consumers never see null fields.
            return entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Id))
                .Select(e => new AcpProviderInfo(
                    e.Id!,
                    string.IsNullOrWhiteSpace(e.Name) ? e.Id! : e.Name!,
                    e.Provider ?? string.Empty,
                    e.ApiKeyEnv ?? Array.Empty<string>(),
                    e.BaseUrlEnv ?? Array.Empty<string>(),
                    e.ModelEnv ?? Array.Empty<string>(),
                    e.OpenAiCompatible,
                    e.Install ?? string.Empty,
                    e.LoginCommand ?? string.Empty,
                    string.IsNullOrWhiteSpace(e.Confidence) ? "unknown" : e.Confidence!,
                    e.Notes ?? string.Empty))
                .ToList();
        }
        catch
        {
            return Array.Empty<AcpProviderInfo>();
        }
    }

    /// <summary>
    /// Los campos coinciden con el contrato del JSON (acp-providers.json):
    /// id, name, provider, apiKeyEnv, baseUrlEnv, modelEnv, openAiCompatible,
    /// install, loginCommand, confidence, notes.
    /// </summary>
    private sealed record Entry(
        string? Id,
        string? Name,
        string? Provider,
        string[]? ApiKeyEnv,
        string[]? BaseUrlEnv,
        string[]? ModelEnv,
        bool OpenAiCompatible,
        string? Install,
        string? LoginCommand,
        string? Confidence,
        string? Notes);

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, which lets "apiKeyEnv" in
    /// the JSON bind to ApiKeyEnv.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
