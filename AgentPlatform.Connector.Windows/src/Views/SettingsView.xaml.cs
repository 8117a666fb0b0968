/*
 * A settings panel for the connector. On construction it reads the JSON config file into bindable
 * properties, and on save it merges the edited values back into that same JSON and updates a
 * per-user Windows autostart entry. List-type settings are edited as newline-separated text, and
 * the two JSON-valued sections are edited as raw JSON text that is parsed only when saving. The
 * agent list comes from the main window's view model, or from a fixed list when that yields
 * nothing, and is rebuilt whenever the control loads or becomes visible. A search box narrows that
 * list while the selection is kept by agent kind.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using AgentPlatform.Connector.Windows.Services;

namespace AgentPlatform.Connector.Windows.Views;

public partial class SettingsView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// A per-user Run key. IsAutostartEnabled treats autostart as on whenever a value named
    /// RunValueName exists under it, whatever that value holds.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "AgentPlatform";
    /// <summary>
    /// The path is captured once when the control is created, so Load and Save_Click always read
    /// and write the same file.
    /// </summary>
    private readonly string _configFile = AppPaths.ConfigFile;
    private AgentConfigOption? _selectedAgent;
    private bool _sandboxEnabled, _autostart;
    private string _status = "";
    private string _sandboxRoots = string.Empty;
    private string _projectDirectories = string.Empty;
    private string _claudePermissionMode = string.Empty;
    private string _codexSandboxMode = string.Empty;
    private string _codexModel = string.Empty;
    private string _grokPermissionMode = string.Empty;
    private string _grokModel = string.Empty;
    /// <summary>
    /// A "{}" default means that, with no section in the file, saving writes an empty object under
    /// that key, because TrySetJson only removes the key for blank text or a JSON null.
    /// </summary>
    private string _secretBundlesJson = "{}";
    private string _accountPoolsJson = "{}";
    /// <summary>
    /// The full deduplicated agent list. FilteredAgents is the bound subset and is rebuilt from
    /// this list on every filter pass.
    /// </summary>
    private readonly List<AgentConfigOption> _allAgents = [];
    public ObservableCollection<AgentConfigOption> FilteredAgents { get; } = [];

    public SettingsView()
    {
        // Load runs before DataContext is assigned, so bindings pick up the loaded values when
        // they attach. Agents are loaded separately on Loaded and each time the panel becomes
        // visible again, so the list follows the view model's current agents.
        InitializeComponent(); Load(); DataContext = this;
        Loaded += (_, _) => LoadAgents();
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) LoadAgents(); };
    }

    public AgentConfigOption? SelectedAgent
    {
        get => _selectedAgent;
        // Every derived property reads _selectedAgent, so all of them are re-announced here.
        // Equals is reference equality for AgentConfigOption, so a freshly rebuilt instance with
        // the same kind still counts as a change.
        set { if (Equals(_selectedAgent, value)) return; _selectedAgent = value; Raise();
              Raise(nameof(HasSelectedAgent)); Raise(nameof(SelectedAgentName)); Raise(nameof(SelectedAgentKind));
              Raise(nameof(IsClaudeSelected)); Raise(nameof(IsCodexSelected)); Raise(nameof(IsGrokSelected));
              Raise(nameof(IsGenericAgentSelected)); }
    }
    public bool HasSelectedAgent => _selectedAgent is not null;
    public string SelectedAgentName => _selectedAgent?.Name ?? "";
    public string SelectedAgentKind => _selectedAgent?.Kind ?? "";
    /// <summary>
    /// A match is an exact kind, ignoring case, or the key appearing anywhere in the name. For
    /// example, an agent with kind "opencode" named "Claude helper" would count as Claude.
    /// </summary>
    public bool IsClaudeSelected => KindMatches("claude", "claude-acp", "claude-code");
    public bool IsCodexSelected => KindMatches("codex", "codex-acp");
    public bool IsGrokSelected => KindMatches("grok", "grok-build");
    public bool IsGenericAgentSelected => HasSelectedAgent && !IsClaudeSelected && !IsCodexSelected && !IsGrokSelected;
    private bool KindMatches(params string[] keys)
        => _selectedAgent is not null && keys.Any(k => string.Equals(_selectedAgent.Kind, k, StringComparison.OrdinalIgnoreCase) || _selectedAgent.Name.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rebuilds _allAgents from the view model and then refilters, trying to keep the agent kind
    /// that was selected before.
    /// </summary>
    private void LoadAgents()
    {
        var preferredKind = _selectedAgent?.Kind;
        var rows = new List<AgentConfigOption>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Application.Current?.MainWindow?.DataContext is ViewModels.MainViewModel vm)
            {
                // seen.Add returns false for a kind already added, so only the first agent of each
                // kind survives, compared case-insensitively.
                foreach (var agent in vm.AllAgents.Where(a => seen.Add(a.Kind)))
                    rows.Add(new AgentConfigOption(agent.Kind, agent.Name, agent.Configured, agent.Subtitle));
            }
        }
        catch { }

        // Fallback de desarrollo/offline: el catálogo siempre debe mostrar opciones reales disponibles.
        if (rows.Count == 0)
        {
            // The fallback list is used only when nothing was collected. If an exception stops the
            // loop partway, the agents already added are kept and no fallback is applied.
            foreach (var fallback in new[]
            {
                new AgentConfigOption("opencode", "OpenCode", true, "Agente configurado en este equipo"),
                new AgentConfigOption("claude-acp", "Claude Agent", false, "Compatible con ConnectorCode"),
                new AgentConfigOption("codex-acp", "Codex", false, "Compatible con ConnectorCode"),
                new AgentConfigOption("grok-build", "Grok Build", false, "Compatible con ConnectorCode")
            }) rows.Add(fallback);
        }

        // Clear and AddRange, rather than assigning a new list, because the field is readonly.
        _allAgents.Clear();
        _allAgents.AddRange(rows);
        ApplyAgentFilter(preferredKind);
    }

    /// <summary>
    /// Rebuilds FilteredAgents from _allAgents using the search text and then picks a selection.
    /// preferredKind lets LoadAgents carry over the kind it saw before the rebuild.
    /// </summary>
    private void ApplyAgentFilter(string? preferredKind = null)
    {
        var query = (AgentSearch?.Text ?? string.Empty).Trim();
        // The kind to keep is captured before FilteredAgents is cleared and before SelectedAgent
        // is reassigned below.
        var keep = preferredKind ?? _selectedAgent?.Kind;
        FilteredAgents.Clear();
        foreach (var agent in _allAgents)
        {
            // An empty query keeps every agent. Otherwise a case-insensitive substring of the
            // name, kind or subtitle is enough. For example, "acp" matches "claude-acp" and
            // "codex-acp" through the kind.
            if (query.Length == 0 ||
                agent.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                agent.Kind.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                agent.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase))
                FilteredAgents.Add(agent);
        }

        // Conserva la selección cuando el filtro todavía la contiene; si no, selecciona
        // el primer candidato para que el panel derecho no quede vacío durante la búsqueda.
        SelectedAgent = FilteredAgents.FirstOrDefault(a => string.Equals(a.Kind, keep, StringComparison.OrdinalIgnoreCase))
            ?? FilteredAgents.FirstOrDefault();
    }

    /// <summary>
    /// Runs on every keystroke, and the current selection is kept whenever it still matches.
    /// </summary>
    private void AgentSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyAgentFilter();

    /// <summary>
    /// Each setter returns early on an equal value, so bindings get no redundant notifications.
    /// </summary>
    public bool SandboxEnabled { get => _sandboxEnabled; set { if (_sandboxEnabled == value) return; _sandboxEnabled = value; Raise(); } }
    public string SandboxRoots { get => _sandboxRoots; set { if (_sandboxRoots == value) return; _sandboxRoots = value; Raise(); } }
    public string ProjectDirectories { get => _projectDirectories; set { if (_projectDirectories == value) return; _projectDirectories = value; Raise(); } }
    public string ClaudePermissionMode { get => _claudePermissionMode; set { if (_claudePermissionMode == value) return; _claudePermissionMode = value; Raise(); } }
    public string CodexSandboxMode { get => _codexSandboxMode; set { if (_codexSandboxMode == value) return; _codexSandboxMode = value; Raise(); } }
    public string CodexModel { get => _codexModel; set { if (_codexModel == value) return; _codexModel = value; Raise(); } }
    public string GrokPermissionMode { get => _grokPermissionMode; set { if (_grokPermissionMode == value) return; _grokPermissionMode = value; Raise(); } }
    public string GrokModel { get => _grokModel; set { if (_grokModel == value) return; _grokModel = value; Raise(); } }
    public string SecretBundlesJson { get => _secretBundlesJson; set { if (_secretBundlesJson == value) return; _secretBundlesJson = value; Raise(); } }
    public string AccountPoolsJson { get => _accountPoolsJson; set { if (_accountPoolsJson == value) return; _accountPoolsJson = value; Raise(); } }
    public bool Autostart { get => _autostart; set { if (_autostart == value) return; _autostart = value; Raise(); } }
    /// <summary>
    /// HasStatus is computed from _status, so it is raised alongside StatusMessage.
    /// </summary>
    public string StatusMessage { get => _status; set { if (_status == value) return; _status = value; Raise(); Raise(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrWhiteSpace(_status);
    public string LogsPath => AppPaths.LogsDirectory;
    public string CredentialPath => AppPaths.CredentialFile;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    /// <summary>
    /// Only the "Connector" section is read. Missing or wrongly typed entries keep their defaults.
    /// </summary>
    private void Load()
    {
        try
        {
            if (File.Exists(_configFile))
            {
                // Unreadable or invalid JSON throws into the catch below. Properties assigned
                // before the throw keep their new values.
                using var doc = JsonDocument.Parse(File.ReadAllText(_configFile));
                if (doc.RootElement.TryGetProperty("Connector", out var c))
                {
                    // Non-string and blank entries are dropped, and the rest are joined one per
                    // line for the text box.
                    if (c.TryGetProperty("Directories", out var dirs) && dirs.ValueKind == JsonValueKind.Array)
                        ProjectDirectories = string.Join("\n", dirs.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (c.TryGetProperty("Claude", out var claude) && claude.ValueKind == JsonValueKind.Object && claude.TryGetProperty("PermissionMode", out var claudePermission) && claudePermission.ValueKind == JsonValueKind.String)
                        ClaudePermissionMode = claudePermission.GetString() ?? string.Empty;
                    if (c.TryGetProperty("Codex", out var codex) && codex.ValueKind == JsonValueKind.Object && codex.TryGetProperty("SandboxMode", out var codexSandboxMode) && codexSandboxMode.ValueKind == JsonValueKind.String)
                        CodexSandboxMode = codexSandboxMode.GetString() ?? string.Empty;
                    // Codex is looked up a second time, so Model is read even when SandboxMode is
                    // absent.
                    if (c.TryGetProperty("Codex", out var codexModelSection) && codexModelSection.ValueKind == JsonValueKind.Object && codexModelSection.TryGetProperty("Model", out var codexModel) && codexModel.ValueKind == JsonValueKind.String)
                        CodexModel = codexModel.GetString() ?? string.Empty;
                    if (c.TryGetProperty("Grok", out var grok) && grok.ValueKind == JsonValueKind.Object)
                    {
                        if (grok.TryGetProperty("PermissionMode", out var grokPermission) && grokPermission.ValueKind == JsonValueKind.String)
                            GrokPermissionMode = grokPermission.GetString() ?? string.Empty;
                        if (grok.TryGetProperty("Model", out var grokModel) && grokModel.ValueKind == JsonValueKind.String)
                            GrokModel = grokModel.GetString() ?? string.Empty;
                    }
                    if (c.TryGetProperty("Sandbox", out var sb))
                    {
                        // Only real JSON booleans are accepted. A string like "true" leaves
                        // SandboxEnabled false.
                        if (sb.TryGetProperty("Enabled", out var en) && (en.ValueKind is JsonValueKind.True or JsonValueKind.False)) SandboxEnabled = en.GetBoolean();
                        if (sb.TryGetProperty("AllowedRoots", out var roots) && roots.ValueKind == JsonValueKind.Array)
                            SandboxRoots = string.Join("\n", roots.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                    // Serializing the JsonElement re-emits the section as indented text for
                    // editing. Save_Click parses it back.
                    if (c.TryGetProperty("SecretBundles", out var bundles) && bundles.ValueKind == JsonValueKind.Object)
                        SecretBundlesJson = JsonSerializer.Serialize(bundles, new JsonSerializerOptions { WriteIndented = true });
                    if (c.TryGetProperty("AccountPools", out var pools) && pools.ValueKind == JsonValueKind.Object)
                        AccountPoolsJson = JsonSerializer.Serialize(pools, new JsonSerializerOptions { WriteIndented = true });
                }
            }
        }
        catch { /* default values on error */ }
        // Sits outside the try, so autostart state is read even when the file is missing or
        // unparseable.
        Autostart = IsAutostartEnabled();
    }

    /// <summary>
    /// Reads the current file, edits only the keys this panel owns, and writes the result back. Any
    /// failure stops the save before the file is written.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each non-empty trimmed line becomes one root. For example, " C:\a \n\nC:\b" gives
            // two entries.
            var roots = SandboxRoots.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // A corrupt JSON document is not an empty document. Preserve it intact instead
            // of silently replacing it with defaults (including machine identity/secrets).
            JsonObject cfg;
            if (File.Exists(_configFile))
            {
                var existing = File.ReadAllText(_configFile);
                // A blank file is treated as an empty object. Invalid JSON makes JsonNode.Parse
                // throw, which the outer catch reports without writing. Valid JSON that is not an
                // object falls to the else branch.
                if (string.IsNullOrWhiteSpace(existing)) cfg = [];
                else if (JsonNode.Parse(existing) is JsonObject parsed)
                {
                    cfg = parsed;
                    // The backup is taken only when the current file parsed as an object. It
                    // overwrites any earlier .bak, and a failed copy does not stop the save.
                    try { File.Copy(_configFile, _configFile + ".bak", true); } catch { }
                }
                else
                {
                    StatusMessage = "No se guardó: el archivo de configuración actual no es JSON válido. No se sobrescribe para no perder tu configuración.";
                    return;
                }
            }
            else cfg = [];

            // Reusing the existing object keeps unknown keys inside Connector, and top-level keys
            // of cfg are never touched.
            var conn = cfg["Connector"] as JsonObject ?? [];
            var dirs = ProjectDirectories.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Directories and Sandbox are always written, even as empty arrays.
            conn["Directories"] = new JsonArray([.. dirs.Select(r => JsonValue.Create(r))]);
            var claude = conn["Claude"] as JsonObject ?? [];
            // A blank field removes its key, and a sub-object left with no keys is dropped so no
            // empty "Claude": {} remains. Other keys inside the sub-object are kept.
            if (string.IsNullOrWhiteSpace(ClaudePermissionMode)) claude.Remove("PermissionMode");
            else claude["PermissionMode"] = ClaudePermissionMode.Trim();
            if (claude.Count > 0) conn["Claude"] = claude; else conn.Remove("Claude");
            var codex = conn["Codex"] as JsonObject ?? [];
            if (string.IsNullOrWhiteSpace(CodexSandboxMode)) codex.Remove("SandboxMode");
            else codex["SandboxMode"] = CodexSandboxMode.Trim();
            if (string.IsNullOrWhiteSpace(CodexModel)) codex.Remove("Model");
            else codex["Model"] = CodexModel.Trim();
            if (codex.Count > 0) conn["Codex"] = codex; else conn.Remove("Codex");
            var grok = conn["Grok"] as JsonObject ?? [];
            if (string.IsNullOrWhiteSpace(GrokPermissionMode)) grok.Remove("PermissionMode");
            else grok["PermissionMode"] = GrokPermissionMode.Trim();
            if (string.IsNullOrWhiteSpace(GrokModel)) grok.Remove("Model");
            else grok["Model"] = GrokModel.Trim();
            if (grok.Count > 0) conn["Grok"] = grok; else conn.Remove("Grok");
            var sb = conn["Sandbox"] as JsonObject ?? [];
            sb["Enabled"] = SandboxEnabled;
            sb["AllowedRoots"] = new JsonArray([.. roots.Select(r => JsonValue.Create(r))]);
            conn["Sandbox"] = sb;

            // On invalid JSON the method returns before File.WriteAllText, so nothing is written
            // and autostart is unchanged.
            if (!TrySetJson(conn, "SecretBundles", SecretBundlesJson, out var bundleError))
            {
                StatusMessage = bundleError;
                return;
            }
            if (!TrySetJson(conn, "AccountPools", AccountPoolsJson, out var poolError))
            {
                StatusMessage = poolError;
                return;
            }
            // Needed when conn was created fresh because the file had no Connector object.
            cfg["Connector"] = conn;

            // The file is written before autostart is applied. SetAutostart swallows its own
            // errors, so the success message shows even if the registry update fails.
            File.WriteAllText(_configFile, cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            SetAutostart(Autostart);
            StatusMessage = "Guardado ✓ — reinicia el Conector para aplicar los cambios.";
        }
        catch (Exception ex) { StatusMessage = "No se pudo guardar: " + ex.Message; }
    }

    /// <summary>
    /// Blank text or a literal JSON null removes the key. Any other valid JSON, including arrays or
    /// numbers, is stored as it is. Only JsonException is caught and turned into a message.
    /// </summary>
    private static bool TrySetJson(JsonObject connector, string key, string text, out string error)
    {
        error = string.Empty;
        var value = (text ?? "").Trim();
        if (value.Length is 0) { connector.Remove(key); return true; }
        try
        {
            var node = JsonNode.Parse(value);
            if (node is null) connector.Remove(key); else connector[key] = node;
            return true;
        }
        catch (JsonException ex)
        {
            error = $"JSON inválido en {key}: {ex.Message}";
            return false;
        }
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e) => AppPaths.OpenFolder(AppPaths.LogsDirectory);

    /// <summary>
    /// The duplicate check ignores case, and the list is rejoined from trimmed, non-empty lines, so
    /// stray blank lines are also removed.
    /// </summary>
    private void AddProjectFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() is not true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;
        var directories = ProjectDirectories.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (directories.Contains(dialog.FolderName, StringComparer.OrdinalIgnoreCase)) return;
        ProjectDirectories = directories.Length == 0 ? dialog.FolderName : string.Join("\n", directories) + "\n" + dialog.FolderName;
    }

    private void OpenConfig_Click(object sender, RoutedEventArgs e)
    {
        // Opens the folder that contains the config file, not the file itself.
        var dir = Path.GetDirectoryName(_configFile);
        if (!string.IsNullOrEmpty(dir)) AppPaths.OpenFolder(dir);
    }

    /// <summary>
    /// Defaults to No, so only an explicit Yes continues. The view model does the unlinking, and
    /// this handler only reports the outcome.
    /// </summary>
    private async void UnlinkAll_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Se darán de baja TODOS los computadores de tu cuenta y este equipo volverá a la pantalla de enlace.\n\nNo se borran proyectos, sesiones ni historial: solo se desenlazan los equipos y se revocan sus credenciales.\n\n¿Quieres continuar?",
                "Dar de baja todos los dispositivos", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        if (Application.Current?.MainWindow?.DataContext is not ViewModels.MainViewModel vm)
        {
            StatusMessage = "No se pudo acceder al Connector. Reinícialo e inténtalo de nuevo.";
            return;
        }

        StatusMessage = "Dando de baja los dispositivos…";
        var ok = await vm.UnlinkAllDevicesAsync();
        StatusMessage = ok
            ? "Dispositivos dados de baja. El Connector pedirá un código nuevo de enlace."
            : "No se pudo dar de baja los dispositivos. Revisa tu conexión e inténtalo de nuevo.";
    }

    private static bool IsAutostartEnabled()
    {
        // A missing key or missing value reads as disabled, and the stored command is not compared
        // with the running executable.
        try { using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath); return key?.GetValue(RunValueName) is not null; }
        catch { return false; }
    }

    private static void SetAutostart(bool enabled)
    {
        try
        {
            // Opened writable. If the Run key does not exist, nothing is created.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key is null) return;
            if (enabled)
            {
                // The path is quoted so a path containing spaces stays one command. If ProcessPath
                // is blank, any earlier value is left in place.
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe))
                    key.SetValue(RunValueName, "\"" + exe + "\"");
            }
            else key.DeleteValue(RunValueName, false);
        }
        catch { }
    }

    /// <summary>
    /// An immutable row for the agent list. It does not override Equals, so selections compare by
    /// reference.
    /// </summary>
    public sealed class AgentConfigOption
    {
        public AgentConfigOption(string kind, string name, bool configured, string subtitle) { Kind = kind; Name = name; Configured = configured; Subtitle = subtitle; }
        public string Kind { get; } public string Name { get; } public bool Configured { get; } public string Subtitle { get; }
    }
}
