/*
 * Backs the connector's WPF main window. It keeps the latest ConnectorSnapshot from
 * ConnectorStatus and computes most displayed values from it each time they are read. Its
 * RelayCommands call the runner, open web pages or folders, or change local view, tab, scope and
 * computer selection. Snapshots arrive through the status Changed event and are moved onto the UI
 * dispatcher; Apply then swaps the snapshot, repairs scope and computer selection, and calls
 * Raise(null). Agent lists come from the cloud lists for the current scope and selected computer,
 * or from local agents when the cloud reports none. A separate path downloads an update installer
 * to a temporary file, checks its hash and optional signature, renames it, and checks it again
 * before launching it.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Connector;
using AgentPlatform.Connector.Identity;
using AgentPlatform.Connector.Windows.Services;

namespace AgentPlatform.Connector.Windows.ViewModels;

/// <summary>
/// Holds no agent or computer lists of its own: apart from update and UI state, every value is
/// computed from _snapshot on each read, so repeated reads repeat the grouping and filtering.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    private readonly AgentPlatform.Connector.ConnectorStatus _status;
    private readonly ConnectorRunner _runner;
    private readonly ConnectorOptions _options;
    private readonly MachineIdentityStore _identityStore;
    /// <summary>
    /// One-second timer that refreshes the pairing expiry and uptime texts; a DispatcherTimer ticks
    /// on the dispatcher of the thread that created it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _countdown;

    /// <summary>
    /// Computer id chosen by the user; it can be stale, so readers go through EffectiveComputerId,
    /// which checks it against ActiveComputers.
    /// </summary>
    private string? _selectedComputerId;
    private bool _isUpdateDownloading;
    private double _updateDownloadProgress;
    private bool _isUpdateDownloaded;
    private bool _isUpdateInstalling;
    /// <summary>
    /// Set together with _updateDownloadSha256 only after a verified download; both are cleared
    /// together whenever the file is rejected or gone, and InstallUpdate re-verifies against this
    /// pair.
    /// </summary>
    private string? _updateDownloadPath;
    private string? _updateDownloadSha256;

    /// <summary>
    /// Replaced as a whole by Apply and never mutated here; derived properties read whichever
    /// snapshot is current at the moment they are read.
    /// </summary>
    private ConnectorSnapshot _snapshot = new();
    /// <summary>
    /// Creation time of the view model, the zero point for UptimeText.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Either "workspace" or "team"; SetDashboardScope and Apply fall back to "workspace" whenever
    /// CanViewTeam is false.
    /// </summary>
    private string _dashboardScope = "workspace";
    private string _searchQuery = string.Empty;
    public string UptimeText { get; private set; } = "0m";
    private string _view = "home";
    private string _agentTab = "configured";
    private string _updateDownloadStatus = string.Empty;

    public string PairingCopyText { get; private set; } = "Copiar";
    public string PairingExpiresText { get; private set; } = string.Empty;

    /// <summary>
    /// Builds every command first, then takes the current snapshot, subscribes to changes and
    /// starts the countdown. Async handlers are started with a discard, so their exceptions are not
    /// observed by the command.
    /// </summary>
    public MainViewModel(AgentPlatform.Connector.ConnectorStatus status, ConnectorRunner runner, ConnectorOptions options, MachineIdentityStore identityStore)
    {
        _status = status;
        _runner = runner;
        _options = options;
        _identityStore = identityStore;

        CancelPairingCommand = new RelayCommand(_ => _runner.RequestNewPairing());
        OpenDashboardCommand = new RelayCommand(_ => _ = OpenDashboardAsync());
        OpenDiagnosticsCommand = new RelayCommand(_ => _ = OpenDiagnosticsAsync());
        OpenAccountCommand = new RelayCommand(_ => OpenAccount());
        OpenLogsCommand = new RelayCommand(_ => AppPaths.OpenFolder(AppPaths.LogsDirectory));
        ReconnectAgentCommand = new RelayCommand(_ => _ = _runner.RequestAgentLoginAsync());
        // Acts only when the command parameter is a string kind; a null or non-string parameter
        // does nothing.
        LoginAgentCommand = new RelayCommand(o => { if (o is string kind) _runner.RequestAgentLoginAsync(kind); });
        OpenUpdateCommand = new RelayCommand(_ => Open(UpdateUrl));
        DownloadUpdateCommand = new RelayCommand(_ => _ = DownloadUpdateAsync());
        InstallUpdateCommand = new RelayCommand(_ => InstallUpdate());
        CopyPairingCommand = new RelayCommand(_ => CopyPairing());
        OpenSettingsCommand = new RelayCommand(_ => SetView("settings"));
        OpenConfigFolderCommand = new RelayCommand(_ => OpenConfigFolder());
        ShowHomeCommand = new RelayCommand(_ => SetView("home"));
        ShowLogsCommand = new RelayCommand(_ => SetView("logs"));
        // Each agent shortcut switches to the home view before picking a tab; the compatible and
        // all shortcuts both select the "all" tab.
        ShowConfiguredAgentsCommand = new RelayCommand(_ => { SetView("home"); SetAgentTab("configured"); });
        ShowCompatibleAgentsCommand = new RelayCommand(_ => { SetView("home"); SetAgentTab("all"); });
        ShowDetectedAgentsCommand = new RelayCommand(_ => { SetView("home"); SetAgentTab("detected"); });
        ShowAllAgentsCommand = new RelayCommand(_ => { SetView("home"); SetAgentTab("all"); });
        OpenDevicesWebCommand = new RelayCommand(_ => _ = OpenWebAsync("/devices"));
        OpenProjectsWebCommand = new RelayCommand(_ => _ = OpenWebAsync("/home#/proyectos"));
        OpenSessionsWebCommand = new RelayCommand(_ => _ = OpenWebAsync("/home#/sesiones"));
        OpenAgentsWebCommand = new RelayCommand(_ => _ = OpenWebAsync("/home#/agentes"));
        ShowWorkspaceCommand = new RelayCommand(_ => SetDashboardScope("workspace"));
        ShowTeamCommand = new RelayCommand(_ => SetDashboardScope("team"));
        SelectComputerCommand = new RelayCommand(p => SelectComputer(p as string));

        // Created here rather than in a field initializer so it binds to the dispatcher of the
        // thread that constructs the view model.
        _countdown = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => UpdateCountdown();

        // The snapshot is read before subscribing, so bindings have data even if Changed never
        // fires.
        _snapshot = status.Snapshot;
        status.Changed += OnStatusChanged;
        _countdown.Start();
    }

    public RelayCommand CancelPairingCommand { get; }
    public RelayCommand OpenDashboardCommand { get; }
    public RelayCommand OpenDiagnosticsCommand { get; }
    public RelayCommand OpenAccountCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand ReconnectAgentCommand { get; }
    public RelayCommand LoginAgentCommand { get; }
    public RelayCommand OpenUpdateCommand { get; }
    public RelayCommand DownloadUpdateCommand { get; }
    public RelayCommand InstallUpdateCommand { get; }
    public RelayCommand CopyPairingCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand OpenConfigFolderCommand { get; }
    public RelayCommand ShowHomeCommand { get; }
    public RelayCommand ShowLogsCommand { get; }
    public RelayCommand ShowConfiguredAgentsCommand { get; }
    public RelayCommand ShowCompatibleAgentsCommand { get; }
    public RelayCommand ShowDetectedAgentsCommand { get; }
    public RelayCommand ShowAllAgentsCommand { get; }
    public RelayCommand OpenDevicesWebCommand { get; }
    public RelayCommand OpenProjectsWebCommand { get; }
    public RelayCommand OpenSessionsWebCommand { get; }
    public RelayCommand OpenAgentsWebCommand { get; }
    public RelayCommand ShowWorkspaceCommand { get; }
    public RelayCommand ShowTeamCommand { get; }
    public RelayCommand SelectComputerCommand { get; }

    /// <summary>Desvincula todos los dispositivos de la cuenta.</summary>
    public Task<bool> UnlinkAllDevicesAsync() => _runner.UnlinkAllDevicesAsync();

    /// <summary>
    /// A null assignment is stored as empty so the filters can call Trim safely; dependent list
    /// properties are raised only when Set reports a real change.
    /// </summary>
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (Set(ref _searchQuery, value ?? string.Empty))
            {
                Raise(nameof(HasSearchQuery));
                Raise(nameof(Agents));
                Raise(nameof(DetectedAgents));
                Raise(nameof(CompatibleAgents));
                Raise(nameof(AllAgents));
                Raise(nameof(AllAgentCount));
                Raise(nameof(AllAgentsTabText));
            }
        }
    }

    /// <summary>
    /// Whitespace-only queries count as no query; the list filters also Trim before matching, so
    /// the two agree.
    /// </summary>
    public bool HasSearchQuery => !string.IsNullOrWhiteSpace(_searchQuery);
    public bool IsHomeView => _view == "home";
    public bool IsSettingsView => _view == "settings";
    public bool IsLogsView => _view == "logs";
    /// <summary>
    /// Raises all three view flags on every call so exactly one of them is true for the known view
    /// names.
    /// </summary>
    private void SetView(string view) { _view = view; Raise(nameof(IsHomeView)); Raise(nameof(IsSettingsView)); Raise(nameof(IsLogsView)); }
    public bool IsConfiguredAgentsTab => _agentTab == "configured";
    public bool IsDetectedAgentsTab => _agentTab == "detected";
    public bool IsAllAgentsTab => _agentTab == "all";
    private void SetAgentTab(string tab) { _agentTab = tab; Raise(nameof(IsConfiguredAgentsTab)); Raise(nameof(IsDetectedAgentsTab)); Raise(nameof(IsAllAgentsTab)); }
    /// <summary>
    /// A request for "team" is accepted only while CanViewTeam is true, otherwise it becomes
    /// "workspace"; for example, "team" without permission while already on workspace returns
    /// before raising anything. A real change clears the computer selection so the new scope starts
    /// on its first computer.
    /// </summary>
    private void SetDashboardScope(string scope)
    {
        scope = scope == "team" && CanViewTeam ? "team" : "workspace";
        if (_dashboardScope == scope) return;
        _dashboardScope = scope;
        _selectedComputerId = null;
        Raise(nameof(IsTeamScope));
        Raise(nameof(IsWorkspaceScope));
        Raise(nameof(DeviceCount));
        Raise(nameof(AgentCount));
        Raise(nameof(ProjectCount));
        Raise(nameof(SessionCount));
        Raise(nameof(Agents));
        Raise(nameof(HasAgents));
        Raise(nameof(AgentsSectionTitle));
        Raise(nameof(AgentsEmptyText));
        Raise(nameof(ConfiguredAgentsTabText));
        Raise(nameof(DetectedAgents));
        Raise(nameof(DetectedAgentCount));
        Raise(nameof(DetectedAgentsTabText));
        Raise(nameof(ComputerTabs));
        Raise(nameof(ShowComputerTabs));
        Raise(nameof(ShowComputerHeader));
    }

    /// <summary>
    /// An agent counts as configured if Authenticated is true, or if it is online, not explicitly
    /// unauthenticated, and its AuthState is neither login_required nor unavailable
    /// (case-insensitive). Example: online, Authenticated null, AuthState "ready" is included;
    /// online with "login_required" is not; offline with Authenticated true is included.
    /// </summary>
    private IReadOnlyList<ConnectorAgent> ConfiguredAgentsSource =>
        MergedAgents.Where(a => a.Authenticated == true || (a.Online && a.Authenticated != false && !string.Equals(a.AuthState, "login_required", StringComparison.OrdinalIgnoreCase) && !string.Equals(a.AuthState, "unavailable", StringComparison.OrdinalIgnoreCase))).ToList();

    public int ConfiguredAgentCount => ConfiguredAgentsSource.Count;

    /// <summary>Agentes disponibles en este computador: los que reportó el CLI local
    /// y los detectados localmente por el conector.</summary>
    private IReadOnlyList<ConnectorAgent> MergedAgents
    {
        // Entries are keyed by Kind without case, and detected agents are written second, so a
        // detected "codex" replaces a reported "Codex" of the same kind.
        get
        {
            var byKind = new Dictionary<string, ConnectorAgent>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in _snapshot.Agents) byKind[a.Kind] = a;
            foreach (var a in _snapshot.DetectedAgents) byKind[a.Kind] = a;
            return byKind.Values.ToList();
        }
    }

    /// <summary>Indica si el equipo seleccionado es este computador. Con un solo equipo siempre lo es.</summary>
    private bool IsSelectedComputerLocal
    {
        get
        {
            // With zero or one computer there are no tabs and the view is treated as local.
            // Otherwise the selected computer's Name must equal MachineName; a missing selection
            // yields a null Name and therefore false.
            if (!ShowComputerTabs) return true;
            var selected = ActiveComputers.FirstOrDefault(c => string.Equals(c.Id, EffectiveComputerId, StringComparison.OrdinalIgnoreCase));
            return string.Equals(selected?.Name, MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Detected agents are known only for this machine, so selecting another computer's tab shows
    /// an empty detected list.
    /// </summary>
    private IReadOnlyList<ConnectorAgent> DetectedAgentsSource => IsSelectedComputerLocal ? MergedAgents : Array.Empty<ConnectorAgent>();

    public int DetectedAgentCount => DetectedAgentsSource.Count;

    public int CompatibleAgentCount => EffectiveCatalog.Count;

    public string ConfiguredAgentsTabText => $"Agentes configurados ({SelectedComputerAgentCount})";

    /// <summary>
    /// Without tabs this uses the scope-wide AgentCount. With tabs it uses the selected computer's
    /// AgentCount, and falls back to the number of cloud agents matched to it when that computer is
    /// not found.
    /// </summary>
    private int SelectedComputerAgentCount
    {
        get
        {
            if (!ShowComputerTabs) return AgentCount;
            var selected = EffectiveComputerId;
            var computer = ActiveComputers.FirstOrDefault(c => string.Equals(c.Id, selected, StringComparison.OrdinalIgnoreCase));
            return computer?.AgentCount ?? ActiveCloudAgents.Count;
        }
    }

    public string DetectedAgentsTabText => $"Agentes detectados ({DetectedAgentCount})";
    public string CompatibleAgentsTabText => $"Compatibles ({CompatibleAgentCount})";

    /// <summary>
    /// The server-sent catalog wins whenever it has at least one entry; otherwise the lazily built
    /// local catalog is used.
    /// </summary>
    private IReadOnlyList<(string Kind, string Name)> EffectiveCatalog =>
        _snapshot.Catalog.Count > 0
            ? _snapshot.Catalog.Select(c => (c.Kind, c.Name)).ToList()
            : Catalog.Value;

    /// <summary>
    /// Filters catalog entries by name or kind, marks those whose kind is configured, and flags
    /// login-needed kinds. Sorting puts configured entries first, then login-needed ones, then the
    /// rest, each group ordered by name.
    /// </summary>
    public IReadOnlyList<CatalogAgentItem> CompatibleAgents
    {
        get
        {
            var configured = ConfiguredAgentsSource.Select(a => a.Kind).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // GroupBy then First keeps one agent per kind, so duplicate kinds in the snapshot
            // cannot make ToDictionary throw.
            var byKind = _snapshot.Agents.GroupBy(a => a.Kind, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var query = _searchQuery.Trim();
            return EffectiveCatalog
                .Where(c => string.IsNullOrEmpty(query) || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                                      || c.Kind.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(c =>
                {
                    var isConfigured = configured.Contains(c.Kind);
                    byKind.TryGetValue(c.Kind, out var local);
                    // Only unconfigured kinds can need login, and only when the first reported
                    // agent of that kind has Authenticated false and AuthState exactly
                    // "login_required"; a missing local agent fails the property pattern.
                    var needsLogin = !isConfigured && local is { Authenticated: false, AuthState: "login_required" };
                    return new CatalogAgentItem(c.Kind, c.Name, isConfigured, needsLogin, MachineName);
                })
                .OrderByDescending(c => c.Configured).ThenByDescending(c => c.NeedsLogin)
                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    public IReadOnlyList<CatalogAgentItem> AllAgents => CompatibleAgents;

    public int AllAgentCount => AllAgents.Count;
    public string AllAgentsTabText => $"Catálogo ({AllAgentCount})";

    /// <summary>
    /// Seeds the list with OpenCode so the catalog is never empty, even when reading AcpCatalog.All
    /// throws.
    /// </summary>
    private static IReadOnlyList<(string Kind, string Name)> BuildCatalog()
    {
        var items = new List<(string Kind, string Name)> { ("opencode", "OpenCode") };
        try
        {
            // Todos los agentes publicados en el catálogo ACP. La entrada de opencode y
            // las entradas sin id se omiten.
            foreach (var e in AcpCatalog.All)
            {
                if (string.IsNullOrWhiteSpace(e.Id) || string.Equals(e.Id, "opencode", StringComparison.OrdinalIgnoreCase)) continue;
                // Entries with a blank display name fall back to their id as the shown name.
                var name = string.IsNullOrWhiteSpace(e.DisplayName) ? e.Id : e.DisplayName;
                items.Add((e.Id, name));
            }
        }
        catch
        {
            // Si el registro no está disponible, queda al menos la entrada de OpenCode.
        }

        // Keeps the first entry for each kind, ignoring case, then orders by display name in the
        // current culture.
        return items
            .GroupBy(i => i.Kind, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
    public bool HasPairingCode => !string.IsNullOrWhiteSpace(_snapshot.PairingCode);
    /// <summary>
    /// Uses the version of the assembly that holds ConnectorRunner. Build is -1 when not set and is
    /// shown as 0, and Revision is dropped: version 2.3 becomes "v2.3.0".
    /// </summary>
    public string VersionText
    {
        get
        {
            var version = typeof(ConnectorRunner).Assembly.GetName().Version;
            if (version is null) return "v1.0.0";
            var build = version.Build >= 0 ? version.Build : 0;
            return $"v{version.Major}.{version.Minor}.{build}";
        }
    }
    public string CloudUrl => _options.CloudUrl;

    public ConnectorState State => _snapshot.State;
    public bool IsPairing => _snapshot.State == ConnectorState.PairingRequired;
    public bool IsPairingApproved => _snapshot.State == ConnectorState.PairingApproved;
    public bool IsConnected => _snapshot.State == ConnectorState.Connected;
    public bool IsConnecting => _snapshot.State == ConnectorState.Connecting;
    public bool IsDisconnected => _snapshot.State == ConnectorState.Disconnected;
    /// <summary>
    /// Onboarding stays visible during both pairing states and whenever no account name is known,
    /// even if connected.
    /// </summary>
    public bool ShowOnboarding => IsPairing || IsPairingApproved || !HasAccount;

    /// <summary>
    /// Any state not listed, including Disconnected, uses the default arm; StatusShort,
    /// StatusSubtitle and StatusBrush follow the same pattern.
    /// </summary>
    public string StatusTitle => _snapshot.State switch
    {
        ConnectorState.Connected => "Conectado",
        ConnectorState.Connecting => "Conectando",
        ConnectorState.PairingRequired => "Emparejamiento requerido",
        ConnectorState.PairingApproved => "Emparejamiento aprobado",
        _ => "Desconectado",
    };

    public string StatusShort => _snapshot.State switch
    {
        ConnectorState.Connected => "Conectado",
        ConnectorState.Connecting => "Conectando",
        ConnectorState.PairingRequired => "Emparejar",
        ConnectorState.PairingApproved => "Conectando",
        _ => "Sin conexión",
    };

    public string StatusSubtitle => _snapshot.State switch
    {
        ConnectorState.Connected => "Tu computador está en línea y listo.",
        ConnectorState.Connecting => "Estableciendo conexión segura.",
        ConnectorState.PairingRequired => "Ingresa el código en otro dispositivo.",
        ConnectorState.PairingApproved => "Conectando a tu cuenta.",
        _ => "Esperando conexión.",
    };

    /// <summary>
    /// Both pairing states share the amber brush with Connecting; Resolve supplies gray if the
    /// resource is missing.
    /// </summary>
    public System.Windows.Media.Brush StatusBrush => _snapshot.State switch
    {
        ConnectorState.Connected => Resolve("GreenBrush"),
        ConnectorState.Connecting => Resolve("AmberBrush"),
        ConnectorState.PairingRequired => Resolve("AmberBrush"),
        ConnectorState.PairingApproved => Resolve("AmberBrush"),
        _ => Resolve("TextMutedBrush"),
    };

    /// <summary>
    /// The fallback name is also what IsSelectedComputerLocal and the local synthetic computer
    /// compare against.
    /// </summary>
    public string MachineName => string.IsNullOrWhiteSpace(_snapshot.MachineName) ? "Este computador" : _snapshot.MachineName!;
    public string Os => string.IsNullOrWhiteSpace(_snapshot.Os) ? "Windows" : _snapshot.Os!;

    public bool HasAccount => !string.IsNullOrWhiteSpace(_snapshot.AccountName);
    public string AccountName => _snapshot.AccountName ?? "Sin emparejar";
    public string AccountEmail => _snapshot.AccountEmail ?? string.Empty;
    public bool HasAccountPlan => !string.IsNullOrWhiteSpace(_snapshot.AccountPlan);
    public string AccountPlan => _snapshot.AccountPlan ?? string.Empty;
    /// <summary>
    /// With an account plan of "Pro" this gives "&lt;name&gt; (Plan Pro)"; without a plan it is
    /// just the account name.
    /// </summary>
    public string AccountTitle => HasAccountPlan ? $"{AccountName} (Plan {AccountPlan})" : AccountName;
    /// <summary>
    /// A missing cloud summary means no team permission, which in turn forces workspace scope
    /// everywhere.
    /// </summary>
    public bool CanViewTeam => _snapshot.CloudSummary?.CanViewTeam == true;
    public bool IsTeamScope => CanViewTeam && _dashboardScope == "team";
    public bool IsWorkspaceScope => !IsTeamScope;
    public string AgentsSectionTitle => IsTeamScope ? "Tus agentes (Mi equipo de trabajo)" : "Tus agentes (Mi espacio)";
    public string AgentsEmptyText => IsTeamScope ? "Aún no hay agentes configurados en el equipo de trabajo." : "Aún no hay agentes configurados en tu espacio.";
    /// <summary>
    /// Falls back from the scope-specific count to the summary total, then to 1 with an account or
    /// 0 without. Example: workspace scope, WorkspaceDevices null and Devices 3 gives 3.
    /// </summary>
    public int DeviceCount => (IsTeamScope ? _snapshot.CloudSummary?.TeamDevices : _snapshot.CloudSummary?.WorkspaceDevices) ?? _snapshot.CloudSummary?.Devices ?? (HasAccount ? 1 : 0);
    /// <summary>
    /// When the cloud gives no agent counts, the local configured-agent count is used.
    /// </summary>
    public int AgentCount => (IsTeamScope ? _snapshot.CloudSummary?.TeamAgents : _snapshot.CloudSummary?.WorkspaceAgents) ?? _snapshot.CloudSummary?.Agents ?? ConfiguredAgentCount;
    public bool IsDiscoveryRunning => _snapshot.IsDiscoveryRunning;
    public int SessionCount => (IsTeamScope ? _snapshot.CloudSummary?.TeamSessions : _snapshot.CloudSummary?.WorkspaceSessions) ?? _snapshot.CloudSummary?.Sessions ?? 0;
    public string PlanText => _snapshot.CloudSummary?.Plan ?? (HasAccountPlan ? AccountPlan : "—");
    /// <summary>
    /// The expiry is converted to local time before formatting as day/month/year.
    /// </summary>
    public string PlanExpiryText => _snapshot.CloudSummary?.PlanExpiresAt is { } d ? $"Válido hasta {d.ToLocalTime():dd/MM/yyyy}" : "Sin vencimiento";
    public bool HasPlanExpiry => true;
    public string UserDisplayName => HasAccount ? AccountName : MachineName;
    /// <summary>
    /// Splits on spaces, dots, dashes and underscores. With two or more parts it takes their first
    /// letters ("dev-box" gives "DB"); otherwise it takes the first two characters ("laptop" gives
    /// "LA"), or the whole value uppercased if shorter.
    /// </summary>
    public string AccountInitials
    {
        get
        {
            var value = HasAccount ? AccountName : MachineName;
            if (string.IsNullOrWhiteSpace(value)) return "CC";
            var parts = value.Trim().Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2) return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
            return value.Length < 2 ? value.ToUpperInvariant() : value[..2].ToUpperInvariant();
        }
    }
    /// <summary>
    /// The last fallback is the locally counted ProjectCount from the snapshot.
    /// </summary>
    public int ProjectCount => (IsTeamScope ? _snapshot.CloudSummary?.TeamProjects : _snapshot.CloudSummary?.WorkspaceProjects) ?? _snapshot.CloudSummary?.Projects ?? _snapshot.ProjectCount;
    public string ProjectCountText => ProjectCount == 1 ? "1 proyecto" : $"{ProjectCount} proyectos";

    /// <summary>
    /// Uses the cloud's computer list for the scope. Otherwise it groups the scope's agent list by
    /// DeviceId, or by Device when DeviceId is blank, into computers that are online if any agent
    /// is. Failing that, workspace scope alone gets one computer named after this machine when
    /// local configured agents exist. Example: two agents with DeviceId "d1" on "PC-1" and one with
    /// none on "PC-2" give ("d1","PC-1",2) and ("PC-2","PC-2",1).
    /// </summary>
    private IReadOnlyList<ConnectorComputer> ActiveComputers =>
        (IsTeamScope ? _snapshot.CloudSummary?.TeamComputerList : _snapshot.CloudSummary?.WorkspaceComputerList)
        is { Count: > 0 } computers ? computers
        : (IsTeamScope ? _snapshot.CloudSummary?.TeamAgentList : _snapshot.CloudSummary?.WorkspaceAgentList) is { Count: > 0 } list
            ? list.GroupBy(a => string.IsNullOrWhiteSpace(a.DeviceId) ? a.Device : a.DeviceId, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ConnectorComputer(g.Key, g.First().Device, g.Any(a => a.Online), g.Count()))
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList()
            : (!IsTeamScope && ConfiguredAgentsSource.Count > 0
                ? new[] { new ConnectorComputer(MachineName, MachineName, ConfiguredAgentsSource.Any(a => a.Online), ConfiguredAgentsSource.Count) }
                : Array.Empty<ConnectorComputer>());

    /// <summary>
    /// No computers gives null, and one computer gives its id whatever was stored. With several,
    /// the stored selection is kept only if it still exists (case-insensitive), otherwise the first
    /// computer is used.
    /// </summary>
    private string EffectiveComputerId
    {
        get
        {
            var computers = ActiveComputers;
            if (computers.Count <= 1) return computers.FirstOrDefault()?.Id;
            return !string.IsNullOrWhiteSpace(_selectedComputerId) && computers.Any(c => string.Equals(c.Id, _selectedComputerId, StringComparison.OrdinalIgnoreCase)) ? _selectedComputerId! : computers[0].Id;
        }
    }
    public bool ShowComputerTabs => ActiveComputers.Count > 1;
    public bool ShowComputerHeader => ActiveComputers.Count > 0;
    /// <summary>
    /// Compares against the raw stored id, not the effective one, and raises only agent-related
    /// properties; ComputerTabs is raised by SelectComputer.
    /// </summary>
    public string SelectedComputerId { get => EffectiveComputerId; set { if (!string.Equals(value, _selectedComputerId, StringComparison.OrdinalIgnoreCase)) { _selectedComputerId = value; Raise(nameof(SelectedComputerId)); Raise(nameof(Agents)); Raise(nameof(HasAgents)); Raise(nameof(ConfiguredAgentsTabText)); Raise(nameof(DetectedAgents)); Raise(nameof(DetectedAgentCount)); Raise(nameof(DetectedAgentsTabText)); } } }
    /// <summary>
    /// IsSelected is computed from EffectiveComputerId, so a stale stored id still highlights the
    /// first tab.
    /// </summary>
    public IReadOnlyList<ComputerTabItem> ComputerTabs { get { var selected = EffectiveComputerId; return ActiveComputers.Select(c => new ComputerTabItem(c.Id, c.Name, c.Online, c.AgentCount, string.Equals(c.Id, selected, StringComparison.OrdinalIgnoreCase))).ToList(); } }
    /// <summary>
    /// Blank or unknown ids are ignored, which keeps _selectedComputerId pointing at a listed
    /// computer after a click.
    /// </summary>
    private void SelectComputer(string? id) { if (string.IsNullOrWhiteSpace(id) || !ActiveComputers.Any(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))) return; SelectedComputerId = id; Raise(nameof(ComputerTabs)); }

    /// <summary>Agentes de la nube del scope actual, filtrados por el equipo seleccionado.</summary>
    private IReadOnlyList<ConnectorTeamAgent> ActiveCloudAgents
    {
        // With tabs, agents match the selected computer by DeviceId, or by Device name when their
        // DeviceId is blank. This mirrors the grouping key in ActiveComputers, so each synthetic
        // computer sees exactly the agents it was built from.
        get
        {
            var all = IsTeamScope ? _snapshot.CloudSummary?.TeamAgentList : _snapshot.CloudSummary?.WorkspaceAgentList;
            if (all is not { Count: > 0 }) return Array.Empty<ConnectorTeamAgent>();
            if (!ShowComputerTabs) return all;
            var selected = EffectiveComputerId;
            var selectedName = ActiveComputers.FirstOrDefault(c => string.Equals(c.Id, selected, StringComparison.OrdinalIgnoreCase))?.Name;
            return all.Where(a => (!string.IsNullOrWhiteSpace(a.DeviceId) && string.Equals(a.DeviceId, selected, StringComparison.OrdinalIgnoreCase)) ||
                (string.IsNullOrWhiteSpace(a.DeviceId) && !string.IsNullOrWhiteSpace(selectedName) && string.Equals(a.Device, selectedName, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }

    /// <summary>True si la nube reportó agentes para el scope actual.
    /// Si existe, las listas locales no la sustituyen.</summary>
    private bool HasAnyCloudAgents => IsTeamScope ? _snapshot.CloudSummary?.TeamAgentList is { Count: > 0 } : _snapshot.CloudSummary?.WorkspaceAgentList is { Count: > 0 };

    /// <summary>Agentes configurados del scope actual (de la nube o, si no hay, los locales).</summary>
    public IReadOnlyList<AgentItem> Agents
    {
        get
        {
            var query = _searchQuery.Trim();
            // Con datos de la nube se usan los agentes del equipo seleccionado.
            if (ActiveCloudAgents is { Count: > 0 } cloud)
                return cloud.Select(a => new AgentItem(a.Kind, string.IsNullOrWhiteSpace(a.Name) ? AgentDisplayName(a.Kind) : a.Name, a.Online, null, null, null, null, a.Device))
                    .Where(a => string.IsNullOrEmpty(query) || a.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || a.Kind.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Team scope never falls back to local agents, and once the cloud reports any agents
            // for the scope, a computer with none shows an empty list rather than local ones.
            if (IsTeamScope || HasAnyCloudAgents) return Array.Empty<AgentItem>();
            return ConfiguredAgentsSource
                .Select(a => new AgentItem(a.Kind, AgentDisplayName(a.Kind), a.Online, a.Authenticated, a.AuthState, a.AuthReason, a.LoginCommand, MachineName))
                .Where(a => string.IsNullOrEmpty(query) || a.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || a.Kind.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    /// <summary>Todos los agentes detectados en este computador, incluso los no configurados.</summary>
    public IReadOnlyList<AgentItem> DetectedAgents
    {
        get
        {
            var query = _searchQuery.Trim();
            // Uses the same query rule as Agents, and local entries carry auth state, reason and
            // login command into each AgentItem.
            return DetectedAgentsSource
                .Select(a => new AgentItem(a.Kind, AgentDisplayName(a.Kind), a.Online, a.Authenticated, a.AuthState, a.AuthReason, a.LoginCommand, MachineName))
                .Where(a => string.IsNullOrEmpty(query) || a.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                                       || a.Kind.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Follows the same branch order as Agents but ignores the search query, so it tells whether
    /// agents exist before filtering.
    /// </summary>
    public bool HasAgents
    {
        get
        {
            if (ActiveCloudAgents.Count > 0) return true;
            if (IsTeamScope || HasAnyCloudAgents) return false;
            return ConfiguredAgentsSource.Count > 0;
        }
    }

    /// <summary>
    /// Kind is trimmed and lowercased before matching the fixed aliases, so " CLAUDE-ACP" gives
    /// "Claude Code". Other kinds are looked up in the local catalog; no match yields a default
    /// tuple with a null Name, which falls back to the raw kind.
    /// </summary>
    private static string AgentDisplayName(string kind) => kind.Trim().ToLowerInvariant() switch
    {
        "opencode" => "OpenCode",
        "claude" or "claude-acp" or "claude-code" => "Claude Code",
        "codex" or "codex-acp" => "OpenAI Codex",
        "grok-build" or "grok" => "Grok",
        "openhands" or "openhands-cli" => "OpenHands",
        "gemini" => "Gemini CLI",
        "copilot" or "github-copilot" or "github-copilot-cli" => "GitHub Copilot",
        "qwen-code" or "qwen" => "Qwen Code",
        "zeroclaw" => "ZeroClaw",
        "kilo" => "Kilo",
        _ => Catalog.Value.FirstOrDefault(c => string.Equals(c.Kind, kind, StringComparison.OrdinalIgnoreCase)).Name is var registry && !string.IsNullOrWhiteSpace(registry) ? registry : kind
    };

    public bool AgentAuthenticated => _snapshot.AgentAuthenticated == true;
    /// <summary>
    /// Login is reported as needed only when authentication is explicitly false and the state is
    /// exactly "login_required".
    /// </summary>
    public bool AgentNeedsLogin => _snapshot.AgentAuthenticated == false && _snapshot.AgentAuthState == "login_required";
    public string AgentAuthText => _snapshot.AgentAuthState switch
    {
        "ready" => "Sesión del proveedor detectada",
        "login_required" => "Requiere iniciar sesión",
        "unavailable" => "Agente no disponible",
        _ => string.Empty,
    };
    public string AgentAuthReason => _snapshot.AgentAuthReason ?? string.Empty;
    public string AgentAuthLoginCommand => _snapshot.AgentAuthLoginCommand ?? string.Empty;

    public bool HasUpdate => !string.IsNullOrWhiteSpace(_snapshot.UpdateUrl);
    public string UpdateUrl => _snapshot.UpdateUrl ?? string.Empty;
    /// <summary>
    /// The hash is normalized by UpdateIntegrity before DownloadUpdateAsync checks its format with
    /// IsSha256Hex.
    /// </summary>
    public string UpdateSha256 => UpdateIntegrity.NormalizeSha256(_snapshot.UpdateSha256);
    public bool IsUpdateRequired => _snapshot.UpdateRequired;
    public string UpdateVersionText => !string.IsNullOrWhiteSpace(_snapshot.UpdateVersion) ? "Versión " + _snapshot.UpdateVersion : string.Empty;
    /// <summary>
    /// Gates CanDownloadUpdate; DownloadUpdateAsync repeats the same URL check itself, so the
    /// command refuses even if invoked while disabled.
    /// </summary>
    public bool CanOpenUpdate => UpdateIntegrity.IsTrustedDownloadUrl(UpdateUrl, _options.CloudUrl);

    /// <summary>
    /// These setters raise CanDownloadUpdate or CanInstallUpdate so the buttons follow the flags.
    /// </summary>
    public bool IsUpdateDownloading { get => _isUpdateDownloading; private set { if (Set(ref _isUpdateDownloading, value)) Raise(nameof(CanDownloadUpdate)); } }
    public double UpdateDownloadProgress { get => _updateDownloadProgress; private set => Set(ref _updateDownloadProgress, value); }
    public string UpdateDownloadStatus { get => _updateDownloadStatus; private set => Set(ref _updateDownloadStatus, value); }
    public bool IsUpdateDownloaded { get => _isUpdateDownloaded; private set { if (Set(ref _isUpdateDownloaded, value)) Raise(nameof(CanInstallUpdate)); } }
    public bool CanDownloadUpdate => CanOpenUpdate && !IsUpdateDownloading;
    public bool CanInstallUpdate => IsUpdateDownloaded && !_isUpdateInstalling;

    /// <summary>
    /// Refuses to start while a download runs, when no URL exists, when the URL fails the check
    /// against CloudUrl, or when no well-formed SHA-256 is published. Otherwise it streams to a
    /// temporary file, verifies it, and renames it into place. Continuations resume on the calling
    /// UI context, so the property updates in the loop reach bindings directly.
    /// </summary>
    private async Task DownloadUpdateAsync()
    {
        if (IsUpdateDownloading) return;
        var url = UpdateUrl;
        if (string.IsNullOrWhiteSpace(url)) { UpdateDownloadStatus = "No hay una URL de descarga disponible."; return; }

        if (!UpdateIntegrity.IsTrustedDownloadUrl(url, _options.CloudUrl))
        {
            UpdateDownloadStatus = "La URL de descarga no es segura (se exige HTTPS).";
            return;
        }

        var expectedSha256 = UpdateSha256;
        if (!UpdateIntegrity.IsSha256Hex(expectedSha256))
        {
            // Sin hash publicado no se puede verificar la integridad: no descargamos en silencio.
            UpdateDownloadStatus = "El servidor no publicó el SHA-256 del instalador. Descárgalo manualmente desde el sitio oficial.";
            return;
        }

        // Clearing the previous download state first means an older installer cannot be launched
        // while a new file is being written to the same folder.
        _isUpdateInstalling = false;
        Raise(nameof(CanInstallUpdate));
        IsUpdateDownloading = true;
        IsUpdateDownloaded = false;
        _updateDownloadPath = null;
        _updateDownloadSha256 = null;
        UpdateDownloadProgress = 0;
        UpdateDownloadStatus = "Iniciando descarga…";
        try
        {
            var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentPlatform", "updates");
            Directory.CreateDirectory(updates);
            var target = Path.Combine(updates, "ConnectorCodeSetup.exe");
            var temp = target + ".download";
            // The timeout is disabled so a slow, large installer is not cut off by HttpClient's
            // default limit.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            // Returning at headers lets the body be streamed in chunks, which is what makes
            // progress reporting possible.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length becomes -1, which keeps percentage at 0 and switches the
            // status text to megabytes only.
            var total = response.Content.Headers.ContentLength ?? -1L;
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(temp))
            {
                var buffer = new byte[81920];
                long read = 0;
                var last = DateTime.UtcNow;
                int count;
                while ((count = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, count));
                    read += count;
                    // Percent rounded to one decimal: 5,242,880 of 20,971,520 bytes gives 25.0.
                    if (total > 0) UpdateDownloadProgress = Math.Round(read * 100.0 / total, 1);
                    // The status text is rebuilt at most about every 150 ms, while the progress
                    // value changes every chunk.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 150)
                    {
                        UpdateDownloadStatus = total > 0
                            ? $"Descargando… {UpdateDownloadProgress:0}% · {read / 1048576.0:0.0} de {total / 1048576.0:0.0} MB"
                            : $"Descargando… {read / 1048576.0:0.0} MB";
                        last = DateTime.UtcNow;
                    }
                }
            }

            // Integridad e identidad: SHA-256 publicado y, si se exige, firma del editor.
            var verification = UpdateIntegrity.VerifyFile(
                temp, expectedSha256, _options.RequireUpdateSignature, _options.UpdatePublisherThumbprint);
            // A rejected file is deleted before reporting, so nothing unverified stays in the
            // updates folder.
            if (!verification.IsValid)
            {
                TryDelete(temp);
                UpdateDownloadStatus = "Descarga rechazada: " + verification.Error;
                return;
            }

            // The earlier installer at the target name is overwritten only after the new file
            // passed verification.
            File.Move(temp, target, overwrite: true);
            _updateDownloadPath = target;
            _updateDownloadSha256 = expectedSha256;
            UpdateDownloadProgress = 100;
            IsUpdateDownloaded = true;
            UpdateDownloadStatus = "Descarga verificada. Pulsa “Instalar actualización”.";
        }
        catch (Exception ex)
        {
            // Any failure, including a non-success status from EnsureSuccessStatusCode, ends here,
            // and the finally block re-enables the download button.
            UpdateDownloadStatus = "No se pudo descargar la actualización: " + ex.Message;
        }
        finally
        {
            IsUpdateDownloading = false;
        }
    }

    /// <summary>
    /// Requires a previously verified path and re-verifies it with the stored hash before
    /// launching; a failed check deletes the file and forces a new download.
    /// </summary>
    private void InstallUpdate()
    {
        if (_isUpdateInstalling) return;
        var path = _updateDownloadPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            UpdateDownloadStatus = "La descarga no está disponible. Descárgala de nuevo.";
            return;
        }

        // Se revalida justo antes de ejecutar: el archivo pudo alterarse tras la descarga.
        var verification = UpdateIntegrity.VerifyFile(
            path, _updateDownloadSha256, _options.RequireUpdateSignature, _options.UpdatePublisherThumbprint);
        if (!verification.IsValid)
        {
            TryDelete(path);
            _updateDownloadPath = null;
            _updateDownloadSha256 = null;
            IsUpdateDownloaded = false;
            UpdateDownloadStatus = "Instalador rechazado: " + verification.Error + " Descárgalo de nuevo.";
            return;
        }

        // The flag is set before starting the process so a second click is refused while the
        // installer runs.
        _isUpdateInstalling = true;
        Raise(nameof(CanInstallUpdate));
        try
        {
            // Shell execution lets Windows launch the installer; Start can return null in that
            // mode, which is then treated as an immediate exit.
            var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            UpdateDownloadStatus = "Instalador abierto. Sigue los pasos para actualizar.";
            if (process is null)
            {
                OnUpdateInstallerExited(path);
                return;
            }
            // Exited fires only with EnableRaisingEvents; the HasExited check covers an installer
            // that finished before the handler was attached.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => OnUpdateInstallerExited(path);
            if (process.HasExited) OnUpdateInstallerExited(path);
        }
        catch (Exception ex)
        {
            _isUpdateInstalling = false;
            Raise(nameof(CanInstallUpdate));
            UpdateDownloadStatus = "No se pudo abrir el instalador: " + ex.Message;
        }
    }

    /// <summary>El instalador terminó. Si el archivo sigue ahí, se permite reintentar sin volver a descargar;
    /// si ya no existe, hay que descargarlo de nuevo.</summary>
    private void OnUpdateInstallerExited(string path)
    {
        // Exited is raised off the UI thread, so the state change is marshalled to the dispatcher.
        // It runs inline when there is no dispatcher, when shutdown has begun, or when already on
        // the UI thread, and an InvalidOperationException from Invoke is ignored.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        Action apply = () =>
        {
            _isUpdateInstalling = false;
            if (File.Exists(path))
            {
                UpdateDownloadStatus = "El instalador se cerró sin completar la actualización. Puedes volver a intentarlo.";
                Raise(nameof(CanInstallUpdate));
            }
            else
            {
                _updateDownloadPath = null;
                _updateDownloadSha256 = null;
                IsUpdateDownloaded = false;
                UpdateDownloadStatus = "El instalador se cerró sin completar la actualización. Descarga de nuevo para reintentar.";
                Raise(nameof(CanInstallUpdate));
                Raise(nameof(CanDownloadUpdate));
            }
        };
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.CheckAccess()) apply();
        else { try { dispatcher.Invoke(apply); } catch (InvalidOperationException) { } }
    }

    /// <summary>
    /// Deletion is best effort: a locked or missing file leaves no error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    /// <summary>
    /// A row of dashes stands in when the snapshot has no pairing code.
    /// </summary>
    public string PairingCode => _snapshot.PairingCode ?? "------";

    /// <summary>
    /// Written only by UpdateCountdown, which raises its change.
    /// </summary>
    public bool IsExpired { get; private set; }

    /// <summary>
    /// Changed can fire on any thread; Invoke blocks that thread until the snapshot is applied on
    /// the UI thread.
    /// </summary>
    private void OnStatusChanged(ConnectorSnapshot snapshot)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Apply(snapshot);
        else dispatcher.Invoke(() => Apply(snapshot));
    }

    private void Apply(ConnectorSnapshot snapshot)
    {
        _snapshot = snapshot;
        // Si el toggle estaba en equipo pero la nube devolvió que no tiene permiso, vuelvo al personal.
        if (_dashboardScope == "team" && !CanViewTeam) _dashboardScope = "workspace";
        // The selection is repaired before raising: if the chosen computer vanished from the new
        // snapshot, the first id, or null, takes its place.
        var computerIds = ActiveComputers.Select(c => c.Id).ToList();
        if (string.IsNullOrWhiteSpace(_selectedComputerId) || !computerIds.Any(id => string.Equals(id, _selectedComputerId, StringComparison.OrdinalIgnoreCase)))
            _selectedComputerId = computerIds.FirstOrDefault();
        UpdateCountdown();
        // Raising with null refreshes every binding at once, since almost every property reads
        // from the new snapshot.
        Raise(null);
    }

    /// <summary>
    /// Runs every second and after each snapshot. 90 seconds left shows "Expira en 01:30", and a
    /// past expiry shows "Expirado". Uptime of 2 h 5 min reads "2h 5m", and under an hour only
    /// minutes show.
    /// </summary>
    private void UpdateCountdown()
    {
        if (_snapshot.PairingExpiresAt is { } expires)
        {
            var remaining = expires - DateTimeOffset.UtcNow;
            IsExpired = remaining <= TimeSpan.Zero;
            PairingExpiresText = IsExpired ? "Expirado" : $"Expira en {remaining:mm\\:ss}";
        }
        else
        {
            IsExpired = false;
            PairingExpiresText = string.Empty;
        }

        Raise(nameof(PairingExpiresText));
        Raise(nameof(IsExpired));
        var uptime = DateTimeOffset.UtcNow - _startedAt;
        UptimeText = uptime.TotalHours >= 1 ? $"{(int)uptime.TotalHours}h {uptime.Minutes}m" : $"{uptime.Minutes}m";
        Raise(nameof(UptimeText));
    }

    /// <summary>
    /// Copies the shown code, changes the label to "Copiado", and uses a one-shot timer that stops
    /// itself after 1.6 s to restore "Copiar"; each click starts its own timer.
    /// </summary>
    private void CopyPairing()
    {
        try
        {
            System.Windows.Clipboard.SetText(PairingCode);
            PairingCopyText = "Copiado";
            Raise(nameof(PairingCopyText));

            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                PairingCopyText = "Copiar";
                Raise(nameof(PairingCopyText));
            };
            timer.Start();
        }
        catch
        {
            // El portapapeles puede no estar disponible.
        }
    }

    /// <summary>
    /// Opens the folder that holds the config file; a path without a directory part does nothing.
    /// </summary>
    private static void OpenConfigFolder()
    {
        var folder = Path.GetDirectoryName(AppPaths.ConfigFile);
        if (!string.IsNullOrEmpty(folder)) AppPaths.OpenFolder(folder);
    }

    private Task OpenDashboardAsync() => OpenWebAsync("/");
    private Task OpenDiagnosticsAsync() => OpenWebAsync("/diagnostics");

    /// <summary>Abre una ruta del panel web autenticando al usuario del escritorio con la identidad de la máquina.</summary>
    private async Task OpenWebAsync(string path)
    {
        var baseUrl = _options.CloudUrl.TrimEnd('/');
        try
        {
            var identity = _identityStore.Load();
            if (identity is null) { Open(baseUrl + path); return; }
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", identity.Token);
            using var response = await client.PostAsync(baseUrl + "/api/connector/dashboard-link", null);
            if (!response.IsSuccessStatusCode) { Open(baseUrl + path); return; }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
            if (string.IsNullOrWhiteSpace(token)) { Open(baseUrl + path); return; }
            Open($"{baseUrl}/auth/connect#t={Uri.EscapeDataString(token)}&next={Uri.EscapeDataString(path)}");
        }
        catch { Open(baseUrl + path); }
    }

    /// <summary>
    /// Shell execution hands the URL to the system's default handler; any launch error is
    /// swallowed.
    /// </summary>
    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Ignored: browser may be unavailable.
        }
    }

    /// <summary>
    /// When a pairing code exists it is passed escaped in the query so the web page can prefill it.
    /// </summary>
    private void OpenAccount()
    {
        var baseUrl = _options.CloudUrl.TrimEnd('/');
        var code = _snapshot.PairingCode;
        Open(string.IsNullOrWhiteSpace(code) ? $"{baseUrl}/pair" : $"{baseUrl}/pair?code={Uri.EscapeDataString(code)}");
    }

    /// <summary>
    /// Falls back to gray when there is no application or the key does not resolve to a Brush.
    /// </summary>
    private static System.Windows.Media.Brush Resolve(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

    /// <summary>
    /// Static and lazy: the ACP catalog is read once per process on first use, and every instance
    /// shares the result.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(string Kind, string Name)>> Catalog = new(BuildCatalog);

    /// <summary>
    /// Subtitle priority is configured, then needs login, then merely compatible, matching the
    /// StatusText order.
    /// </summary>
    public sealed class CatalogAgentItem
    {
        public CatalogAgentItem(string kind, string name, bool configured, bool needsLogin, string machineName)
        {
            Kind = kind;
            Name = name;
            Configured = configured;
            NeedsLogin = needsLogin;
            Subtitle = configured
                ? "Configurado en " + machineName
                : needsLogin
                    ? "Instalado en este equipo · requiere iniciar sesión"
                    : "Compatible con ConnectorCode · Protocolo ACP";
        }

        public string Kind { get; }
        public string Name { get; }
        public bool Configured { get; }
        public bool NeedsLogin { get; }
        public string Subtitle { get; }
        public string StatusText => Configured ? "Configurado" : NeedsLogin ? "Requiere sesión" : "Compatible";
    }

    public sealed class ComputerTabItem
    {
        public ComputerTabItem(string id, string name, bool online, int agentCount, bool isSelected) { Id = id; Name = name; Online = online; AgentCount = agentCount; IsSelected = isSelected; }
        public string Id { get; }
        public string Name { get; }
        public bool Online { get; }
        public int AgentCount { get; }
        public bool IsSelected { get; }
        /// <summary>
        /// Uses the singular only for exactly one agent; zero reads "0 agentes".
        /// </summary>
        public string Subtitle => AgentCount == 1 ? "1 agente" : $"{AgentCount} agentes";
    }

    public sealed class AgentItem
    {
        /// <summary>
        /// Authenticated null sets neither NeedsLogin nor Unavailable. AuthText checks the state
        /// string before online status, so an offline agent in state "ready" still shows an active
        /// session, and an unknown state shows "Sin conexión" only when offline.
        /// </summary>
        public AgentItem(string kind, string name, bool online, bool? authenticated, string? state, string? reason, string? loginCommand, string machineName)
        {
            Kind = kind;
            Name = name;
            Online = online;
            Authenticated = authenticated == true;
            NeedsLogin = authenticated == false && state == "login_required";
            Unavailable = authenticated == false && state == "unavailable";
            AuthText = state switch
            {
                "ready" => "Detectado en " + machineName + " · Sesión activa",
                "login_required" => "Requiere iniciar sesión",
                "unavailable" => "No disponible",
                _ when !online => "Sin conexión",
                _ => "Detectado en " + machineName,
            };
            StatusBadge = online ? "Disponible" : "Sin conexión";
            LoginHint = BuildHint(reason, loginCommand);
            LoginCommand = loginCommand;
        }

        public string Kind { get; }
        public string Name { get; }
        public bool Online { get; }
        public bool Authenticated { get; }
        public bool NeedsLogin { get; }
        public bool Unavailable { get; }
        public string AuthText { get; }
        public string StatusBadge { get; }
        public string? LoginHint { get; }
        public string? LoginCommand { get; }

        /// <summary>
        /// Returns null when both parts are blank, the reason alone when there is no command, and
        /// otherwise reason plus command. With a null reason this gives " · comando:
        /// &lt;command&gt;".
        /// </summary>
        private static string? BuildHint(string? reason, string? loginCommand)
        {
            if (string.IsNullOrWhiteSpace(reason) && string.IsNullOrWhiteSpace(loginCommand)) return null;
            if (!string.IsNullOrWhiteSpace(loginCommand)) return reason + " · comando: " + loginCommand;
            return reason;
        }
    }
}
