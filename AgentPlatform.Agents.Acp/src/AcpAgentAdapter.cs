/*
 * Runs one Agent Client Protocol agent as a child process and exposes it through IAgentAdapter.
 * EnsureConnectionAsync starts the process lazily under a gate, sends initialize and caches the
 * handshake and the advertised auth methods; OnProcessExited clears that cache so the next call
 * starts a new process. Agent notifications flow through OnNotification into per-session state
 * and, through the normalizer, into one unbounded event channel that StreamEventsAsync drains.
 * Permission requests from the agent wait on a TaskCompletionSource until ReplyPermissionAsync or
 * cancellation completes them. Sessions, prompts, modes and models are driven by requests over the
 * shared connection, and prompt turns run in the background so that their results arrive as
 * events.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using Microsoft.Extensions.Logging;
using static AgentPlatform.Agents.Acp.AcpJson;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Adapter that drives any agent implementing the Agent Client Protocol.
/// One instance manages one agent process and many sessions within it.
/// </summary>
public sealed class AcpAgentAdapter : IAgentAdapter, IAsyncDisposable
{
    /// <summary>
    /// Maps an agent Kind, matched case-insensitively, to the shell command that starts its
    /// interactive login; read by LoginCommandFor, HasKnownLogin and the credential branch of
    /// GetAuthStatusAsync. The initializer uses indexer assignments, so a key listed more than once
    /// keeps its last value instead of throwing when the type is initialized.
    /// </summary>
    private static readonly Dictionary<string, string> LoginCommands =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["claude"] = "claude",
            ["claude-acp"] = "claude",
            ["codex"] = "codex login",
            ["codex-acp"] = "codex login",
            ["gemini"] = "gemini",
            ["qwen"] = "qwen",
            ["qwen-code"] = "qwen",
            ["kimi"] = "kimi login",
            ["opencode"] = "opencode auth login",
            ["cursor-agent"] = "cursor-agent login",
            ["cursor"] = "cursor-agent login",
            ["copilot"] = "copilot",
            ["github-copilot-cli"] = "copilot",
            // Standalone ACP adapters
            ["auggie"] = "npx -y @augmentcode/auggie@1.2.0-prerelease.202610191517 auth login --headless",
            ["amp-acp"] = "amp login",
            ["autohand"] = "autohand login",
            ["dimcode"] = "npx.cmd -y dimcode@0.5.20 auth login --device-login --provider dimcode-api-oauth",
            ["minimax-code"] = "npx -y @minimax-ai/code@0.2.7 login",
            ["devin"] = "devin auth login",
            ["kimchi"] = "kimchi login",
            ["kilo"] = "npx.cmd -y @kilocode/cli@7.8.12 auth login",
            ["junie"] = "junie",
            ["openhands-cli"] = "wsl bash -lc \"openhands login\"",
            ["poolside"] = "pool login",
            ["vtcode"] = "vtcode login",
            // Mistral Vibe — OAuth via ACP (vibe-acp --setup)
            ["mistral-vibe"] = "vibe-acp --setup",
            ["poolside"] = "pool-windows-amd64 login",
            ["vtcode"] = "vtcode login openai",
            ["stakpak"] = "stakpak auth login",
            // ZeroClaw — OAuth via CLI (no ACP auth method)
            ["zeroclaw"] = "zeroclaw auth login --model-provider openai-codex"
        };

    /// <summary>
    /// Relative paths under the user profile whose existence GetAuthStatusAsync takes as a stored
    /// login; any one listed file existing is enough. A Kind ending in the ACP suffix falls back to
    /// the entry without that suffix when it has no entry of its own.
    /// </summary>
    private static readonly Dictionary<string, string[]> CredentialPaths =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["claude"] = [".claude/.credentials.json", ".claude.json"],
            ["codex"] = [".codex/auth.json"],
            ["gemini"] = [".gemini/oauth_creds.json", ".gemini/google_accounts.json"],
            ["qwen"] = [".qwen/oauth_creds.json"],
            ["opencode"] = [".local/share/opencode/auth.json", ".config/opencode/auth.json"],
            ["openclaw"] = [".openclaw/auth.json"],
            ["grok-build"] = [".grok/auth.json"],
            ["iflow"] = [".iflow/oauth_creds.json"],
            ["cursor-agent"] = [".cursor/cli-config.json"],
            ["copilot"] = [".config/github-copilot/apps.json"],
            ["github-copilot-cli"] = [".config/github-copilot/apps.json"],
            ["kimi"] = [".kimi/credentials/kimi-code.json"],
            ["kimchi"] = [".config/kimchi/config.json"],
            ["kilo"] = [".local/share/kilo/auth.json"],
            ["stakpak"] = [".stakpak/config.toml"],
            ["zeroclaw"] = [".zeroclaw/auth-profiles.json"],
            ["poolside"] = [".config/poolside/settings.yaml"]
        };

    private readonly AcpAgentOptions _options;
    private readonly AcpEventNormalizer _normalizer;
    private readonly ILogger _logger;
    /// <summary>
    /// Queues every normalized event from all sessions until a StreamEventsAsync reader takes it.
    /// Because the channel is unbounded, TryWrite fails only after DisposeAsync has completed the
    /// writer. With several concurrent readers, each event goes to just one of them.
    /// </summary>
    private readonly Channel<AgentEvent> _events =
        Channel.CreateUnbounded<AgentEvent>(new UnboundedChannelOptions { SingleReader = false });
    /// <summary>
    /// Session bookkeeping keyed by the agent's session id. CreateSessionAsync, LoadSessionAsync,
    /// SendPromptAsync and any session/update notification fill it, and entries survive agent
    /// process restarts.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionState> _sessions = new();
    /// <summary>
    /// Permission requests still waiting for an answer, keyed by tool call id or a generated id;
    /// HandlePermissionAsync adds and removes them and ReplyPermissionAsync resolves them.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingPermission> _permissions = new();
    /// <summary>
    /// Serializes startup in EnsureConnectionAsync so that concurrent callers start at most one
    /// agent process.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);
    /// <summary>
    /// Config options parsed from whichever response or notification arrived last. One value serves
    /// all sessions and is replaced whole, never edited in place, so readers copy the reference
    /// before using it.
    /// </summary>
    private volatile AcpConfigState _config;
    /// <summary>
    /// Display names of the advertised auth methods (the name, else the id); reset to empty when
    /// the process exits.
    /// </summary>
    private volatile IReadOnlyList<string> _authMethods = [];
    private volatile IReadOnlyList<string> _authMethodIds = [];
    private volatile IReadOnlyDictionary<string, TerminalAuth> _terminalAuth =
        new Dictionary<string, TerminalAuth>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 0 while live and 1 after DisposeAsync, which flips it once with Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Number of session/load requests in flight; while it is above zero, OnNotification stops
    /// emitting live events.
    /// </summary>
    private int _loading;
    /// <summary>
    /// Set together with _handshake at the end of a successful handshake and cleared with it on
    /// process exit; EnsureConnectionAsync treats both being non-null as connected.
    /// </summary>
    private AcpConnection _connection;
    private AgentHandshake _handshake;

    public AcpAgentAdapter(AcpAgentOptions options, AcpEventNormalizer normalizer, ILogger<AcpAgentAdapter> logger)
    {
        _options = options;
        _normalizer = normalizer;
        _logger = logger;
    }

    /// <summary>
    /// Falls back to "acp" when no Id is configured; this value keys both static tables and every
    /// per-agent branch below.
    /// </summary>
    public string Kind => string.IsNullOrWhiteSpace(_options.Id) ? "acp" : _options.Id;
    public AcpAgentOptions Options => _options;

    /// <summary>Command that starts this agent's login flow, when one is known.</summary>
    public string LoginCommand => LoginCommandFor();

    /// <summary>
    /// Consults only the static table, whereas LoginCommand can also fall back to the configured
    /// command.
    /// </summary>
    public bool HasKnownLogin => LoginCommands.ContainsKey(Kind);

    /// <summary>
    /// Built anew on every read; EnsureConnectionAsync also stores it in the handshake.
    /// </summary>
    public AgentCapabilities Capabilities => new AgentCapabilities(
        Sessions: true,
        Interrupt: true,
        Permissions: true,
        Forms: false,
        Attachments: false,
        StatefulSessions: true,
        StreamingText: true,
        ReliableFileChangeEvents: false,
        Compaction: false);

    public async Task<AgentHandshake> ProbeAsync(CancellationToken cancellationToken)
    {
        // Starts the agent on first use; later calls return the cached handshake without
        // contacting the process.
        await EnsureConnectionAsync(cancellationToken);
        return _handshake;
    }

    /// <summary>True once the command answered the ACP <c>initialize</c> handshake.</summary>
    public bool SupportsAcp => _handshake is not null;

    /// <summary>Why the last <see cref="HealthAsync"/> failed; null after a healthy probe.</summary>
    public string? HealthMessage { get; private set; }

    /// <summary>A login process that exits with code 0 counts as logged in.</summary>
    public static bool Ready(int exitCode) => exitCode == 0;

    /// <summary>Starts the agent and runs the handshake; false, with <see cref="HealthMessage"/>, when it does not answer.</summary>
    public async Task<bool> HealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation propagates; any other startup or handshake failure becomes false, with
            // its message kept in HealthMessage.
            await ProbeAsync(cancellationToken);
            HealthMessage = null;
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            HealthMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// amp ships its CLI as a platform binary inside @ampcode/cli and reaches it
    /// through a node .cmd shim. When that shim turns out to be (or point at) amp,
    /// return the real binary so the ACP adapter can spawn it directly.
    /// </summary>
    private static string ResolveAmpCli()
    {
        // With no PATH there is nothing to search, so the caller leaves its environment unchanged.
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Entries are checked in PATH order and the first hit wins: a native executable in the
        // directory, else a shim whose text names an existing absolute path to the executable,
        // else a fixed location under node_modules next to the shim.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // PATH entries wrapped in double quotes are unwrapped before Path.Combine.
            var d = dir.Trim('"');
            try
            {
                var exe = Path.Combine(d, "amp.exe");
                if (File.Exists(exe)) return exe;

                var shim = Path.Combine(d, "amp.cmd");
                if (File.Exists(shim))
                {
                    // The lazy match stops at the first executable name after a drive letter and
                    // never crosses a quote or line break, so a quoted path inside the shim is
                    // captured without its quotes.
                    var match = Regex.Match(File.ReadAllText(shim), @"(?i)([A-Z]:\\[^""\r\n]*?amp\.exe)");
                    if (match.Success && File.Exists(match.Groups[1].Value)) return match.Groups[1].Value;
                    var candidate = Path.Combine(d, "node_modules", "@ampcode", "cli", "bin", "amp.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch
            {
                // ignored — a bad entry in PATH shouldn't abort resolution
            }
        }
        return null;
    }

    public async Task<AgentAuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken)
    {
        // Checked first: any configured variable whose name ends in one of these suffixes counts
        // as logged in, without touching disk or the process. For example, a key named FOO_API_KEY
        // returns Ready.
        if (_options.Env.Keys.Any(k =>
                k.EndsWith("_API_KEY", StringComparison.OrdinalIgnoreCase) ||
                k.EndsWith("_AUTH_TOKEN", StringComparison.OrdinalIgnoreCase) ||
                k.EndsWith("_TOKEN", StringComparison.OrdinalIgnoreCase) ||
                k.EndsWith("_PAT", StringComparison.OrdinalIgnoreCase)))
        {
            return AgentAuthStatus.Ready(reason: "Configurado por variables de entorno (sin login).");
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Junie stores its session as a DPAPI blob keyed to the Windows user
        // under ~/.junie/dpapi_credentials/.
        if (Kind.Equals("junie", StringComparison.OrdinalIgnoreCase))
        {
            var junieDir = Path.Combine(home, ".junie", "dpapi_credentials");
            // The directory must exist and hold at least one file; an empty one falls through to
            // the generic checks below.
            if (Directory.Exists(junieDir) && Directory.EnumerateFiles(junieDir).Any())
                return AgentAuthStatus.Ready(reason: "Sesión de Junie detectada en el equipo.");
        }
        const string AcpSuffix = "-acp";
        // Example: Kind "foo-acp" with no entry of its own, where "foo" has an entry, reads the
        // "foo" file list; a Kind that is listed as it stands uses its own entry.
        var credentialKey = CredentialPaths.ContainsKey(Kind)
            ? Kind
            : Kind.EndsWith(AcpSuffix, StringComparison.OrdinalIgnoreCase)
                ? Kind[..^AcpSuffix.Length]
                : Kind;
        if (CredentialPaths.TryGetValue(credentialKey, out var files))
        {
            if (files.Any(f => File.Exists(Path.Combine(home, f))))
                return AgentAuthStatus.Ready(reason: "Sesión detectada en el equipo.");
            // This branch takes the login command only from the static table keyed by the full
            // Kind, so it can carry a null command where LoginCommandFor would have offered the
            // configured one.
            return AgentAuthStatus.LoginRequired(
                $"No se encontró la sesión de {_options.DisplayName}. Inicia sesión para usarlo.",
                LoginCommands.GetValueOrDefault(Kind));
        }

        // CLI sin cache conocido: si tiene un comando de login propio, se pide iniciar sesión.
        var loginCommand = LoginCommandFor();
        // Because LoginCommandFor falls back to the configured command, any Kind launched by
        // something other than a package runner stops here with LoginRequired and never reaches
        // the probe.
        if (!string.IsNullOrWhiteSpace(loginCommand))
        {
            return AgentAuthStatus.LoginRequired(
                $"No se detectó una sesión de {_options.DisplayName}. Inicia sesión para usarlo.",
                loginCommand);
        }

        try
        {
            // Reached only when no login command is known, so the running agent's handshake
            // decides.
            await ProbeAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure here, cancellation included, is reported as a login requirement that
            // carries the exception message.
            return AgentAuthStatus.LoginRequired(ex.Message, LoginCommandFor());
        }

        // An agent that declares authentication methods requires a session
        // before it will work.
        if (_authMethods.Count > 0)
            return AgentAuthStatus.LoginRequired(
                $"Requiere autenticación ({string.Join(", ", _authMethods)}).",
                LoginCommandFor());

        // Reached only when the agent started and advertised no auth methods.
        return AgentAuthStatus.Ready(reason: "Agente disponible.");
    }

    private string LoginCommandFor()
    {
        // Lookup order is the static table by Kind, then the configured command itself. For
        // example, Command "mytool" with an unlisted Kind yields "mytool".
        if (LoginCommands.TryGetValue(Kind, out var loginCommand))
            return loginCommand;
        var command = _options.Command;
        // Bridge adapters use a dependency-bearing npx binary. Refuse to invent a login command.
        if (string.IsNullOrWhiteSpace(command) || command is "npx" or "uvx" or "npm" or "pnpm" or "yarn")
            return null;
        return command;
    }

    /// <summary>Authentication method ids advertised by the agent at handshake.</summary>
    public IReadOnlyList<string> AuthMethodIds => _authMethodIds;

    /// <summary>Whether the agent advertised a command-backed (terminal) auth method for <paramref name="methodId"/>.</summary>
    public bool TryGetTerminalAuth(string methodId, out string command, out string[] args)
    {
        // Outputs are set to empty first, so callers get defined values when the method returns
        // false.
        command = string.Empty;
        args = [];
        // A blank id means PreferredAuthMethodId. The method returns false when the agent
        // advertised no ids or when the chosen method carries no terminal-auth command.
        var id = string.IsNullOrWhiteSpace(methodId) ? PreferredAuthMethodId : methodId;
        if (id is null || !_terminalAuth.TryGetValue(id, out var t))
            return false;
        command = t.Command;
        args = t.Args;
        return true;
    }

    /// <summary>Auth method Connector authenticates with by default (browser OAuth when offered).</summary>
    public string PreferredAuthMethodId =>
        _authMethodIds.FirstOrDefault(m =>
            string.Equals(m, "oauth-personal", StringComparison.OrdinalIgnoreCase)) ??
        _authMethodIds.FirstOrDefault();

    public async Task<AgentLoginResult> AuthenticateAsync(string methodId, CancellationToken cancellationToken)
    {
        try
        {
            // The handshake has to run first so that the auth method ids are known; a startup
            // failure comes back as an unsuccessful result, not as an exception.
            await EnsureConnectionAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            return new AgentLoginResult(false, ex.Message);
        }

        var id = string.IsNullOrWhiteSpace(methodId) ? PreferredAuthMethodId : methodId;
        // _connection can be null if the process exited right after the handshake; both cases end
        // as a failed login.
        if (_connection is null || string.IsNullOrWhiteSpace(id))
            return new AgentLoginResult(false, "El agente no ofrece métodos de autenticación.");
        try
        {
            // Success means only that the agent answered the authenticate request without an
            // error.
            await _connection.RequestAsync("authenticate", new { methodId = id }, cancellationToken);
            return new AgentLoginResult(true, $"Autenticación '{id}' completada.");
        }
        catch (Exception ex)
        {
            return new AgentLoginResult(false, ex.Message);
        }
    }

    public Task<AgentLoginResult> BeginLoginAsync(CancellationToken cancellationToken)
    {
        var loginCommand = LoginCommandFor();
        if (string.IsNullOrWhiteSpace(loginCommand))
        {
            return Task.FromResult(new AgentLoginResult(
                false,
                $"No hay un comando de login conocido para {_options.DisplayName}. Inicia sesión con su CLI."));
        }

        // The launcher's result decides success, and the command goes back in both cases so the
        // caller can show it for manual use.
        var launched = AgentLoginLauncher.TryLaunch(loginCommand);
        var message = launched
            ? $"Se abrió una terminal para iniciar sesión en {_options.DisplayName}. Completa el flujo y vuelve a esta ventana."
            : $"No se pudo abrir una terminal. Ejecuta manualmente: {loginCommand}";
        return Task.FromResult(new AgentLoginResult(launched, message, loginCommand));
    }

    private async Task EnsureConnectionAsync(CancellationToken cancellationToken)
    {
        // A disposed adapter never starts a new process; callers must use a fresh instance.
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(AcpAgentAdapter),
                "El agente fue reiniciado. Volvé a probar para usar la instancia nueva.");
        // Fast path without the gate. The check repeats inside the gate because another caller may
        // have finished startup while this one waited.
        if (_handshake is not null && _connection is not null) return;
        await _initGate.WaitAsync(cancellationToken);
        AcpConnection? started = null;
        try
        {
            if (_handshake is not null && _connection is not null) return;

            // Args are copied so per-launch additions leave _options.Args untouched. Env, by
            // contrast, is edited in place below, and every edit is guarded by ContainsKey, so
            // repeated launches add nothing twice and values the user set win.
            var args = _options.Args.ToList();
            // For this Kind, a default model setting is prepended unless an argument already names
            // one, and only when a provider key is in Env or the user's config path exists.
            if (Kind.Equals("vtcode", StringComparison.OrdinalIgnoreCase))
            {
                if (!args.Any(a => a.Contains("default_model", StringComparison.OrdinalIgnoreCase)))
                {
                    if (_options.Env.ContainsKey("OPENAI_API_KEY") || 
                        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vtcode")))
                    {
                        args.InsertRange(0, ["-c", "agent.default_model=gpt-4o"]);
                    }
                }
            }

            // ResolveLaunch runs before the Env edits below, which affect only the environment
            // passed to AcpConnection.Start.
            var (command, launchArgs) = ResolveLaunch(_options.Command, args);

            // amp ships its CLI as a platform binary inside @ampcode/cli and reaches it
            // through a .cmd shim. Point the adapter (and its Node wrapper) at the
            // real binary before it spawns, so it launches directly.
            if (Kind.Equals("amp-acp", StringComparison.OrdinalIgnoreCase) &&
                !_options.Env.ContainsKey("AMP_CLI_PATH"))
            {
                var ampCli = ResolveAmpCli();
                if (!string.IsNullOrWhiteSpace(ampCli))
                    _options.Env["AMP_CLI_PATH"] = ampCli;
            }

            // Autohand's own ACP launcher spawns `autohand.cmd`. Hand it a direct-launch
            // shim instead. A user-supplied AUTOHAND_CMD still wins, and the shim is
            // only wired in when it really exists.
            if (Kind.Equals("autohand", StringComparison.OrdinalIgnoreCase) &&
                !_options.Env.ContainsKey("AUTOHAND_CMD"))
            {
                var autohandShim = Path.Combine(AppContext.BaseDirectory, "autohand-shim.exe");
                if (File.Exists(autohandShim))
                    _options.Env["AUTOHAND_CMD"] = autohandShim;
            }

            // Goose takes its provider from GOOSE_PROVIDER rather than from the ACP
            // handshake. Default it to openai; an explicit provider already in Env wins.
            if (Kind.Equals("goose", StringComparison.OrdinalIgnoreCase) &&
                !_options.Env.ContainsKey("GOOSE_PROVIDER"))
                _options.Env["GOOSE_PROVIDER"] = "openai";

            // Same pattern as the block above: a provider default for this Kind, skipped when Env
            // already sets one.
            if (Kind.Equals("harn", StringComparison.OrdinalIgnoreCase) &&
                !_options.Env.ContainsKey("HARN_LLM_PROVIDER"))
                _options.Env["HARN_LLM_PROVIDER"] = "openai";

            // Two switch variables default to 1 for this Kind unless they are already set.
            if (Kind.Equals("vtcode", StringComparison.OrdinalIgnoreCase))
            {
                if (!_options.Env.ContainsKey("VT_ACP_ENABLED"))
                    _options.Env["VT_ACP_ENABLED"] = "1";
                if (!_options.Env.ContainsKey("VT_ACP_ZED_ENABLED"))
                    _options.Env["VT_ACP_ZED_ENABLED"] = "1";
            }

            // For this Kind, a base URL and a model are filled in only when a provider key is
            // present, and each is left alone if Env already has it.
            if (Kind.Equals("qwen-code", StringComparison.OrdinalIgnoreCase))
            {
                if (_options.Env.ContainsKey("OPENAI_API_KEY"))
                {
                    if (!_options.Env.ContainsKey("OPENAI_BASE_URL"))
                        _options.Env["OPENAI_BASE_URL"] = "https://api.openai.com/v1";
                    if (!_options.Env.ContainsKey("OPENAI_MODEL"))
                        _options.Env["OPENAI_MODEL"] = "gpt-4o";
                }
            }

            // started records the process before anything can fail, so the catch below can stop
            // it. Handlers are attached before initialize is sent, so notifications, agent
            // requests and an early exit during the handshake all have a receiver.
            var connection = started = AcpConnection.Start(command, launchArgs, null, _logger, _options.Env);
            connection.Notification += OnNotification;
            connection.RequestHandler = OnAgentRequestAsync;
            connection.Exited += OnProcessExited;

            // The client advertises file reads and writes as unsupported; OnAgentRequestAsync
            // answers only permission requests.
            JsonElement init = await connection.RequestAsync("initialize", new
            {
                protocolVersion = 1,
                clientCapabilities = new
                {
                    fs = new { readTextFile = false, writeTextFile = false }
                },
                clientInfo = new { name = "ConnectorCode.Connector", version = "1.0" }
            }, cancellationToken);

            // agentInfo is optional; when it is absent or not an object, name and version stay
            // null and the handshake version falls back to "acp".
            JsonElement agentInfo = init.TryGetProperty("agentInfo", out var ai) ? ai : default;
            string name = agentInfo.ValueKind == JsonValueKind.Object ? Str(agentInfo, "name") : null;
            string version = agentInfo.ValueKind == JsonValueKind.Object ? Str(agentInfo, "version") : null;
            // A missing or non-array authMethods leaves all three auth caches empty.
            var methods = init.TryGetProperty("authMethods", out var am) && am.ValueKind == JsonValueKind.Array
                ? am.EnumerateArray().ToList()
                : [];
            // Names fall back to ids, and entries with neither are dropped. Example: methods
            // [{id:"a",name:"Browser"},{id:"b"}] give names ["Browser","b"] and ids ["a","b"].
            _authMethods = methods
                .Select(m => Str(m, "name") ?? Str(m, "id"))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!)
                .ToList();
            _authMethodIds = methods
                .Select(m => Str(m, "id"))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!)
                .ToList();
            // ACP's Auth Methods RFD reserves `_meta["terminal-auth"]` for a command,
            // so keep the command-backed ones separately — authenticate() probes
            // sessions over stdio, which an interactive CLI cannot host.
            var terminalAuth = new Dictionary<string, TerminalAuth>(StringComparer.OrdinalIgnoreCase);
            // A method is kept only when it has a non-blank id, an object _meta holding an object
            // terminal-auth entry, and a non-blank command; args that are not strings are dropped.
            foreach (var method in methods)
            {
                var id = Str(method, "id");
                if (string.IsNullOrWhiteSpace(id) ||
                    !method.TryGetProperty("_meta", out var metaEl) || metaEl.ValueKind != JsonValueKind.Object ||
                    !metaEl.TryGetProperty("terminal-auth", out var ta) || ta.ValueKind != JsonValueKind.Object)
                    continue;
                var cmd = Str(ta, "command");
                if (string.IsNullOrWhiteSpace(cmd)) continue;
                var methodArgs = ta.TryGetProperty("args", out var ar) && ar.ValueKind == JsonValueKind.Array
                    ? ar.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!).ToArray()
                    : [];
                terminalAuth[id] = new TerminalAuth(cmd, methodArgs, Str(ta, "label"));
            }
            // Built locally and swapped in as one reference, so readers never see a half-filled
            // map.
            _terminalAuth = terminalAuth;

            // Copilot CLI needs a session before it works. When a token is exported
            // in the environment, authenticate with it at connect time.
            if (Kind.Equals("github-copilot-cli", StringComparison.OrdinalIgnoreCase))
            {
                // Runs only for this Kind, only when Env has a variable ending in _TOKEN and the
                // agent advertised at least one method. The first advertised id is used, and a
                // failure is only logged, so the connection still counts as ready.
                if (_options.Env.Keys.Any(k => k.EndsWith("_TOKEN", StringComparison.OrdinalIgnoreCase)) &&
                    _authMethodIds.Count > 0)
                {
                    try
                    {
                        await connection.RequestAsync("authenticate",
                            new { methodId = _authMethodIds[0] }, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug("Copilot authenticate returned: {Message}", ex.Message);
                    }
                }
            }

            // Published last, so callers on the fast path never see a connection whose auth caches
            // are still empty.
            _connection = connection;
            _handshake = new AgentHandshake(Kind, version ?? "acp", null, Capabilities);
            _logger.LogInformation("ACP agent {Kind} ready ({Name} {Version})", Kind, name ?? _options.Command, version ?? "?");
        }
        catch when (started is not null && _connection != started)
        {
            // A failed or cancelled handshake stops the process it started, so a retry leaves no
            // orphan behind.
            await started.DisposeAsync();
            // The original exception, cancellation included, propagates after cleanup; finally
            // still releases the gate.
            throw;
        }
        finally
        {
            _initGate.Release();
        }
    }

    /// <summary>
    /// Runs when the process ends. It drops the handshake, connection and auth caches so the next
    /// EnsureConnectionAsync starts a fresh process. Sessions and pending permissions stay, and
    /// each session's Connection still points at the old process, which is how LoadSessionAsync
    /// knows it must reload.
    /// </summary>
    private void OnProcessExited(int exitCode)
    {
        _logger.LogWarning("ACP agent {Kind} exited with code {Code}", Kind, exitCode);
        _handshake = null;
        _authMethods = [];
        _authMethodIds = [];
        _terminalAuth = new Dictionary<string, TerminalAuth>(StringComparer.OrdinalIgnoreCase);
        _connection = null;
    }

    private void OnNotification(string method, JsonElement parameters)
    {
        // Only session/update is handled; one without a sessionId or an update is ignored.
        if (!string.Equals(method, "session/update", StringComparison.Ordinal)) return;
        var sessionId = Str(parameters, "sessionId");
        if (sessionId is null || !parameters.TryGetProperty("update", out var update)) return;
        // Bookkeeping happens before the replay check, so usage and titles from replayed history
        // still reach the stored state.
        UpdateSession(sessionId, update);
        // Updates produced while a session/load is in flight are the agent
        // replaying that session's history; emitting them as live events would
        // duplicate it.
        if (Volatile.Read(ref _loading) > 0) return;
        // config_option_update mutates cached session options; keep its state fresh.
        if (string.Equals(Str(update, "sessionUpdate"), "config_option_update", StringComparison.Ordinal) &&
            update.TryGetProperty("configOptions", out var cfg))
            _config = AcpConfigState.Parse(cfg);
        // One update may yield zero or more events.
        foreach (var evt in _normalizer.NormalizeUpdate(sessionId, update))
            _events.Writer.TryWrite(evt);
    }

    private void UpdateSession(string sessionId, JsonElement update)
    {
        // An unknown id creates an entry, so sessions the adapter did not create still show up in
        // ListSessionsAsync.
        var state = _sessions.GetOrAdd(sessionId, id => new SessionState { SessionId = id });
        state.UpdatedAt = DateTimeOffset.UtcNow;
        switch (Str(update, "sessionUpdate"))
        {
            case "usage_update":
                // Missing fields keep the old value. For example, a usage_update with used=1200
                // and no cost sets ContextTokens to 1200 and leaves Cost unchanged.
                state.ContextTokens = Long(update, "used") ?? state.ContextTokens;
                if (update.TryGetProperty("cost", out var cost) && cost.ValueKind == JsonValueKind.Object)
                    state.Cost = AcpJson.Decimal(cost, "amount") ?? state.Cost;
                break;
            case "session_info_update":
                var title = Str(update, "title");
                // Blank titles are ignored, so a title once set is never cleared by an update.
                if (!string.IsNullOrWhiteSpace(title)) state.Title = title!;
                break;
        }
    }

    private async Task<JsonElement> OnAgentRequestAsync(string method, JsonElement parameters, CancellationToken cancellationToken)
    {
        // Only permission requests get an answer; every other method returns a default
        // JsonElement.
        if (string.Equals(method, "session/request_permission", StringComparison.Ordinal))
            return await HandlePermissionAsync(parameters, cancellationToken);
        return default;
    }

    private async Task<JsonElement> HandlePermissionAsync(JsonElement parameters, CancellationToken cancellationToken)
    {
        var sessionId = Str(parameters, "sessionId") ?? string.Empty;
        // The tool call id doubles as the permission id shown to clients; when it is missing, a
        // fresh GUID is used, so replies must use the id the listing returned.
        string toolCallId = parameters.TryGetProperty("toolCall", out var toolCall) &&
                            toolCall.ValueKind == JsonValueKind.Object
            ? Str(toolCall, "toolCallId")
            : null;
        var requestId = toolCallId ?? Guid.NewGuid().ToString("N");
        // Cloned so the options stay readable after the incoming message's JSON document is
        // released, because ReplyPermissionAsync reads them later.
        var options = parameters.TryGetProperty("options", out var opts) ? opts.Clone() : default;

        var pending = new PendingPermission { SessionId = sessionId, Options = options };
        // Registered before the event is emitted, so a reply triggered by that event finds the
        // entry.
        _permissions[requestId] = pending;
        _events.Writer.TryWrite(_normalizer.PermissionRequested(sessionId, parameters));

        string optionId;
        // Cancelling the agent's request completes the wait with null. Whichever comes first, a
        // reply or the cancellation, decides the result, because both use TrySetResult.
        using (cancellationToken.Register(() => pending.Decision.TrySetResult(null)))
            optionId = await pending.Decision.Task;
        // Removed whatever the outcome, so the request drops out of the listings.
        _permissions.TryRemove(requestId, out _);

        // Null becomes {"outcome":{"outcome":"cancelled"}}; an option id "allow" becomes
        // {"outcome":{"outcome":"selected","optionId":"allow"}}.
        return optionId is null
            ? JsonSerializer.SerializeToElement(new { outcome = new { outcome = "cancelled" } })
            : JsonSerializer.SerializeToElement(new { outcome = new { outcome = "selected", optionId } });
    }

    public Task<IReadOnlyList<ProjectRef>> ListProjectsAsync(CancellationToken cancellationToken)
    {
        // Configured directories, trimmed and without duplicates, in their configured order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        void Add(string directory)
        {
            // Duplicates are found case-insensitively after trimming, and the first spelling wins:
            // " /src/app " followed by "/SRC/app" yields the single entry "/src/app".
            if (string.IsNullOrWhiteSpace(directory)) return;
            var trimmed = directory.Trim();
            if (seen.Add(trimmed)) ordered.Add(trimmed);
        }

        foreach (var cwd in _options.Directories)
            Add(cwd);

        // The display name is the last path segment once trailing separators are trimmed. For
        // "/work/app/" it is "app"; for "/" the trimmed name is empty, so the full path is shown
        // instead.
        var projects = ordered
            .Select(d => new ProjectRef(d, Path.GetFileName(d.TrimEnd(Path.DirectorySeparatorChar, '/')) is { Length: > 0 } name ? name : d, d, null))
            .ToList();
        return Task.FromResult<IReadOnlyList<ProjectRef>>(projects);
    }

    public Task<IReadOnlyList<SessionRef>> ListSessionsAsync(SessionQuery query, CancellationToken cancellationToken)
    {
        // When a project is given, sessions are kept only on an exact, case-sensitive match of
        // their cwd. The rest are ordered newest first by UpdatedAt and capped at query.Limit.
        var sessions = _sessions.Values
            .Where(s => query.ProjectExternalId is null || s.Cwd == query.ProjectExternalId)
            .OrderByDescending(s => s.UpdatedAt)
            .Take(query.Limit)
            .Select(ToRef)
            .ToList();
        return Task.FromResult<IReadOnlyList<SessionRef>>(sessions);
    }

    public async Task<SessionRef> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken)
    {
        await EnsureConnectionAsync(cancellationToken);
        // Built as a dictionary so that Kind-specific keys can be added below.
        var parameters = new Dictionary<string, object?>
        {
            ["cwd"] = request.ProjectDirectory,
            ["mcpServers"] = Array.Empty<object>() // stdio transport only — no MCP servers for now
        };
        if (Kind.Equals("harn", StringComparison.OrdinalIgnoreCase))
        {
            // Harn exposes an explicit environment policy knob. "inherited" (not
            // "inherit") keeps the connector process environment — API keys,
            // HARN_LLM_PROVIDER — attached to the agent shell.
            parameters["environmentPolicy"] = new Dictionary<string, object?>
            {
                ["kind"] = "inherited"
            };
        }
        // ZeroClaw: agentAlias selects a named config
        if (Kind.Equals("zeroclaw", StringComparison.OrdinalIgnoreCase) &&
            _options.Env.TryGetValue("ZEROCLAW_AGENT_ALIAS", out var alias) &&
            !string.IsNullOrWhiteSpace(alias))
        {
            parameters["agentAlias"] = alias;
        }
        // The session id falls back to a fresh GUID when the reply carries none.
        var result = await _connection.RequestAsync("session/new", parameters, cancellationToken);
        var id = Str(result, "sessionId") ?? Guid.NewGuid().ToString("N");
        // Config options from the new session replace the shared config for every session.
        if (result.TryGetProperty("configOptions", out var cfg))
            _config = AcpConfigState.Parse(cfg);

        // Replaces any entry with the same id; Connection records the current process so
        // LoadSessionAsync can later tell whether a reload is needed.
        var state = new SessionState { SessionId = id, Cwd = request.ProjectDirectory, Title = string.IsNullOrWhiteSpace(request.Title) ? "Sesión" : request.Title, Connection = _connection };
        _sessions[id] = state;
        return ToRef(state);
    }

    public async Task SendPromptAsync(string sessionId, PromptInput prompt, CancellationToken cancellationToken)
    {
        await EnsureConnectionAsync(cancellationToken);
        // Marked running before the request is sent, so ListActiveSessionIdsAsync reports the
        // session at once.
        var state = _sessions.GetOrAdd(sessionId, id => new SessionState { SessionId = id });
        state.Running = true;
        state.Status = "running";
        state.UpdatedAt = DateTimeOffset.UtcNow;
        _events.Writer.TryWrite(_normalizer.PromptStarted(sessionId));

        // RequestAsync bloquea hasta que el turno ACP termina; se corre aparte para
        // que los permisos pendientes puedan resolverse mientras tanto.
        var parts = new List<object> { new { type = "text", text = prompt.Text } };
        // Each attached file follows the text as one resource part.
        if (prompt.Files is { Count: > 0 })
        {
            foreach (var file in prompt.Files)
                parts.Add(BuildResourcePart(file));
        }
        // Not awaited: the method returns once the turn is queued, and its end or failure reaches
        // callers only as events. CancellationToken.None keeps the turn alive after the caller's
        // token is cancelled; stopping it goes through InterruptAsync.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _connection.RequestAsync("session/prompt", new
                {
                    sessionId,
                    prompt = parts
                }, CancellationToken.None);
                // A reply without a stopReason is treated as "end_turn".
                var stopReason = Str(result, "stopReason") ?? "end_turn";
                state.Running = false;
                state.Status = "idle";
                state.UpdatedAt = DateTimeOffset.UtcNow;
                foreach (var evt in _normalizer.CompleteTurn(sessionId, stopReason))
                    _events.Writer.TryWrite(evt);
            }
            catch (Exception ex)
            {
                // A failure marks the session as "error" and emits a durable Error event with Seq
                // 0; UpdatedAt is left unchanged.
                _logger.LogWarning(ex, "ACP prompt failed for {SessionId}", sessionId);
                state.Running = false;
                state.Status = "error";
                _events.Writer.TryWrite(new AgentEvent(
                    EventId: Guid.NewGuid().ToString("N"),
                    SessionId: sessionId,
                    Seq: 0,
                    Timestamp: DateTimeOffset.UtcNow,
                    Kind: AgentEventKind.Error,
                    Durable: true,
                    Payload: JsonSerializer.SerializeToElement(new ErrorPayload(ex.Message)),
                    Envelope: null));
            }
        }, CancellationToken.None);
    }

    public async Task InterruptAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Does nothing without a live connection. session/cancel is a notification, so this does
        // not wait for the turn to stop; the background prompt task sets the status again when its
        // request returns.
        if (_connection is null) return;
        await _connection.NotifyAsync("session/cancel", new { sessionId }, cancellationToken);
        if (_sessions.TryGetValue(sessionId, out var state))
        {
            state.Running = false;
            state.Status = "idle";
        }
    }

    public async Task SetModelAsync(string sessionId, string providerId, string modelId, string variant, CancellationToken cancellationToken)
    {
        await EnsureConnectionAsync(cancellationToken);
        // The model step is skipped when the config offers no model option. The variant step runs
        // only for a non-blank variant and uses the thought option id from the config as refreshed
        // by the model step.
        if (_connection is null) return;
        // ACP selects the model with a select-type config option.
        try
        {
            var modelConfigId = _config?.ModelConfigId;
            if (modelConfigId is not null)
            {
                var result = await _connection.RequestAsync("session/set_config_option", new
                {
                    sessionId,
                    configId = modelConfigId,
                    value = modelId
                }, cancellationToken);
                if (result.TryGetProperty("configOptions", out var cfg))
                    _config = AcpConfigState.Parse(cfg);
            }

            if (!string.IsNullOrWhiteSpace(variant))
            {
                var thoughtId = _config?.ThoughtConfigId;
                if (thoughtId is not null)
                {
                    var result = await _connection.RequestAsync("session/set_config_option", new
                    {
                        sessionId,
                        configId = thoughtId,
                        value = variant
                    }, cancellationToken);
                    if (result.TryGetProperty("configOptions", out var cfg))
                        _config = AcpConfigState.Parse(cfg);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("No se pudo aplicar la selección de modelo/opción ACP: {Message}", ex.Message);
        }
    }

    public Task<IReadOnlyList<AgentMode>> ListModesAsync(CancellationToken cancellationToken)
    {
        // Empty until some session reply or update has supplied config options.
        var modes = _config?.Modes
            .Select(m => new AgentMode(m.Value, m.Name))
            .ToList();
        return Task.FromResult<IReadOnlyList<AgentMode>>(modes ?? []);
    }

    public async Task SetModeAsync(string sessionId, string modeId, CancellationToken cancellationToken)
    {
        await EnsureConnectionAsync(cancellationToken);
        if (_connection is null) return;
        try
        {
            // The mode config option is preferred; only agents without one get session/set_mode.
            var modeConfigId = _config?.ModeConfigId;
            if (modeConfigId is not null)
            {
                var result = await _connection.RequestAsync("session/set_config_option", new
                {
                    sessionId,
                    configId = modeConfigId,
                    value = modeId
                }, cancellationToken);
                if (result.TryGetProperty("configOptions", out var cfg))
                    _config = AcpConfigState.Parse(cfg);
            }
            else
            {
                await _connection.RequestAsync("session/set_mode", new { sessionId, modeId }, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("No se pudo cambiar el modo ACP: {Message}", ex.Message);
        }
    }

    public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken)
    {
        var config = _config;
        if (config is null || config.Models.Count == 0)
            return Task.FromResult<IReadOnlyList<ModelInfo>>(Array.Empty<ModelInfo>());

        // Every model gets the same list of thought variants.
        var variants = config.Thoughts.Select(t => t.Value).ToList();
        var models = config.Models.Select(m =>
        {
            // Example: "acme/model-x" gives provider "acme", while "model-x" and "/model-x" (slash
            // at index 0) give "acp".
            var slash = m.Value.IndexOf('/');
            var provider = slash > 0 ? m.Value[..slash] : "acp";
            return new ModelInfo(provider, provider, m.Value, m.Name, variants, 0);
        }).ToList();
        return Task.FromResult<IReadOnlyList<ModelInfo>>(models);
    }

    public async IAsyncEnumerable<AgentEvent> StreamEventsAsync(EventStreamOptions options, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // After disposal this returns at once; an enumeration already running ends when
        // DisposeAsync completes the writer or when the token is cancelled.
        if (Volatile.Read(ref _disposed) != 0)
            yield break;
        await foreach (var evt in _events.Reader.ReadAllAsync(cancellationToken))
            yield return evt;
    }

    /// <summary>
    /// Relies only on the Running flag, which SendPromptAsync sets and which the turn's end, a
    /// failure or InterruptAsync clears.
    /// </summary>
    public Task<IReadOnlyList<string>> ListActiveSessionIdsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>(_sessions.Values.Where(s => s.Running).Select(s => s.SessionId).ToList());

    public Task<SessionSnapshot> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Unknown ids get a placeholder with status "unknown" and zero usage instead of null.
        // Messages and tool invocations are empty in both branches.
        if (!_sessions.TryGetValue(sessionId, out var state))
        {
            return Task.FromResult(new SessionSnapshot(
                new SessionRef(sessionId, "Sesión", null, Kind, null, "unknown", null,
                    new TokenUsage(0, 0, 0, 0, 0, 0m), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
                Array.Empty<SessionMessageSnapshot>(),
                Array.Empty<ToolInvocationSnapshot>(),
                null, false, 0));
        }

        return Task.FromResult(new SessionSnapshot(
            ToRef(state),
            Array.Empty<SessionMessageSnapshot>(),
            Array.Empty<ToolInvocationSnapshot>(),
            PendingPermissions(sessionId),
            false,
            state.ContextTokens));
    }

    public async Task<SessionSnapshot> LoadSessionAsync(string sessionId, string projectDirectory, CancellationToken cancellationToken)
    {
        // Returns null when there is no connection, when no working directory is known, or when
        // the load fails; errors are logged, not thrown.
        await EnsureConnectionAsync(cancellationToken);
        if (_connection is null) return null;

        // Already known to this agent process — nothing to reattach to. A session from a process
        // that has since exited is loaded into the new one.
        if (_sessions.TryGetValue(sessionId, out var existing) && !string.IsNullOrWhiteSpace(existing.Cwd)
            && existing.Connection == _connection)
            return await GetSnapshotAsync(sessionId, cancellationToken);

        // The explicit directory wins, then the stored cwd; a session unknown here with no
        // directory given cannot be loaded.
        var cwd = !string.IsNullOrWhiteSpace(projectDirectory) ? projectDirectory : existing?.Cwd;
        if (string.IsNullOrWhiteSpace(cwd)) return null;

        try
        {
            // session/update notifications arriving while this scope is alive are
            // history replay — suppress their live events in OnNotification.
            Interlocked.Increment(ref _loading);
            JsonElement result;
            try
            {
                var load = new Dictionary<string, object?>
                {
                    ["sessionId"] = sessionId,
                    ["cwd"] = cwd,
                    ["mcpServers"] = Array.Empty<object>()
                };
                if (Kind.Equals("harn", StringComparison.OrdinalIgnoreCase))
                {
                    load["environmentPolicy"] = new Dictionary<string, object?>
                    {
                        ["kind"] = "inherited"
                    };
                }
                result = await _connection.RequestAsync("session/load", load, cancellationToken);
            }
            finally
            {
                // Decremented in finally so that a failed or cancelled load cannot leave live
                // events suppressed.
                Interlocked.Decrement(ref _loading);
            }

            // The entry is created only after a successful load. A session kept from an earlier
            // process gets its Connection updated, so the next call returns the snapshot directly.
            if (!_sessions.TryGetValue(sessionId, out var state))
            {
                state = new SessionState { SessionId = sessionId };
                _sessions[sessionId] = state;
            }
            state.Cwd = cwd;
            state.Connection = _connection;
            if (result.TryGetProperty("configOptions", out var cfg))
                _config = AcpConfigState.Parse(cfg);

            _logger.LogInformation("ACP session {SessionId} loaded (cwd {Cwd})", sessionId, cwd);
            return await GetSnapshotAsync(sessionId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("No se pudo cargar la sesión ACP {SessionId}: {Message}", sessionId, ex.Message);
            return null;
        }
    }

    public Task<IReadOnlyList<AgentPermissionRequest>> ListPendingPermissionsAsync(string sessionId, string directory, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentPermissionRequest>>(PendingPermissions(sessionId));

    private IReadOnlyList<AgentPermissionRequest> PendingPermissions(string sessionId) =>
        _permissions
            .Where(p => p.Value.SessionId == sessionId)
            .Select(p => new AgentPermissionRequest(p.Key, sessionId, "tool", Array.Empty<string>(), null, null, DateTimeOffset.UtcNow))
            .ToList();

    public Task ReplyPermissionAsync(string sessionId, string permissionId, AgentPermissionDecision decision, string directory, CancellationToken cancellationToken)
    {
        // Unknown or already answered ids are ignored. SelectOption picks an option id for the
        // decision from the options the agent offered, and a null pick ends the request as
        // cancelled.
        if (_permissions.TryGetValue(permissionId, out var pending))
        {
            var optionId = AcpPermissionMap.SelectOption(decision, pending.Options);
            pending.Decision.TrySetResult(optionId);
        }
        return Task.CompletedTask;
    }

    // Permission policy and interactive forms are agent-specific extensions;
    // ACP has no generic equivalent.
    public Task<IReadOnlyList<AgentPermissionPolicy>> GetPermissionPolicyAsync(string directory, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentPermissionPolicy>>(Array.Empty<AgentPermissionPolicy>());

    public Task<IReadOnlyList<AgentFormRequest>> ListPendingFormsAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AgentFormRequest>>(Array.Empty<AgentFormRequest>());

    public Task ReplyFormAsync(string sessionId, string formId, string answerJson, string directory, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    static object BuildResourcePart(PromptFile file)
    {
        var mime = string.IsNullOrWhiteSpace(file.Mime) ? "application/octet-stream" : file.Mime;
        var uri = "attachment://" + Uri.EscapeDataString(file.Name);
        if (IsTextMime(mime))
        {
            // Text-like content is decoded as UTF-8; everything else is sent as a base64 blob.
            var text = System.Text.Encoding.UTF8.GetString(file.Content);
            return new { type = "resource", resource = new { uri, mimeType = mime, text } };
        }
        return new { type = "resource", resource = new { uri, mimeType = mime, blob = Convert.ToBase64String(file.Content) } };
    }

    /// <summary>
    /// Matches on substrings, so "application/json" and "application/vnd.x+xml" count as text while
    /// "image/png" does not.
    /// </summary>
    static bool IsTextMime(string mime) =>
        mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
        || mime.Contains("json", StringComparison.OrdinalIgnoreCase)
        || mime.Contains("xml", StringComparison.OrdinalIgnoreCase)
        || mime.Contains("yaml", StringComparison.OrdinalIgnoreCase)
        || mime.Contains("csv", StringComparison.OrdinalIgnoreCase)
        || mime.Contains("javascript", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Model is always empty, and usage carries only the cost; Directory mirrors Cwd.
    /// </summary>
    private SessionRef ToRef(SessionState state) => new(
        ExternalId: state.SessionId,
        Title: string.IsNullOrWhiteSpace(state.Title) ? "Sesión" : state.Title,
        ProjectExternalId: state.Cwd,
        Agent: Kind,
        Model: "",
        Status: state.Status,
        Outcome: null,
        Usage: new TokenUsage(0, 0, 0, 0, 0, state.Cost),
        CreatedAt: state.CreatedAt,
        UpdatedAt: state.UpdatedAt)
    { Directory = state.Cwd };

    /// <summary>
    /// Mutable per-session record shared by request handlers, notification callbacks and background
    /// prompt tasks.
    /// </summary>
    private sealed class SessionState
    {
        public string SessionId = string.Empty;
        public string Cwd = string.Empty;
        public string Title = string.Empty;
        public string Status = "idle";
        public bool Running;
        public long ContextTokens;
        public decimal Cost;
        public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
        /// <summary>The agent process that created or loaded the session.</summary>
        public AcpConnection? Connection;
    }

    private sealed class PendingPermission
    {
        public string SessionId = string.Empty;
        public JsonElement Options;
        /// <summary>
        /// Completed with the chosen option id, or null for cancellation.
        /// RunContinuationsAsynchronously keeps the waiting handler from running inline on the
        /// thread that calls ReplyPermissionAsync.
        /// </summary>
        public TaskCompletionSource<string> Decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Command, args and optional label taken from a method's terminal-auth metadata.
    /// </summary>
    private sealed record TerminalAuth(string Command, string[] Args, string Label);

    /// <summary>
    /// Resolves the launch command/args for an agent executable. On Windows .exe
    /// paths launch directly, while .cmd/.bat shims and bare commands that cannot
    /// be resolved to a path go through cmd.exe.
    /// </summary>
    internal static (string Command, IReadOnlyList<string> Args) ResolveLaunch(string command, IReadOnlyList<string> args)
    {
        // Non-Windows hosts and blank commands get the input back unchanged.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(command))
            return (command, args);

        var rooted = Path.IsPathRooted(command);
        var isExe = command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

        if (rooted && isExe)
            return (command, args);

        // Bare command (e.g. "npx", "uvx"): prefer the PATH resolver so npm/uv
        // shims resolve PATHEXT to .exe when present (avoids cmd.exe word
        // splitting on JSON/parentheses args).
        if (!rooted)
        {
            // When the resolver returns a rooted path, the rest of the method treats it like a
            // configured absolute path.
            var resolved = AcpCatalog.ResolveExecutable(command);
            if (Path.IsPathRooted(resolved))
            {
                command = resolved;
                rooted = true;
                isExe = command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            }
        }

        if (rooted)
        {
            if (isExe)
                return (command, args);
            // Example: "C:\tools\agent.cmd" with args ["--acp"] becomes cmd.exe with ["/c",
            // "C:\tools\agent.cmd", "--acp"], after CmdLaunchSafety has checked the command and
            // each argument.
            if (command.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
                command.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
            {
                CmdLaunchSafety.EnsureSafeArgument(command);
                CmdLaunchSafety.EnsureSafeArguments(args);
                var cmdArgs = new List<string> { "/c", command };
                cmdArgs.AddRange(args);
                return ("cmd.exe", cmdArgs);
            }
            // Other rooted files launch directly.
            return (command, args);
        }

        // Resolver couldn't find a rooted path; keep legacy cmd.exe resolution.
        if (!isExe)
        {
            // An unresolved bare name such as "agent" goes through cmd.exe as ["/c", "agent",
            // ...args], so the shell's own lookup can find it.
            CmdLaunchSafety.EnsureSafeArgument(command);
            CmdLaunchSafety.EnsureSafeArguments(args);
            var cmdArgs = new List<string> { "/c", command };
            cmdArgs.AddRange(args);
            return ("cmd.exe", cmdArgs);
        }

        // An unrooted name that ends in .exe is launched as given.
        return (command, args);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call goes on; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Completing the writer ends running StreamEventsAsync loops once the queued events are
        // drained.
        _events.Writer.TryComplete();
        // Stops the agent process before the gate is disposed.
        if (_connection is not null) await _connection.DisposeAsync();
        _initGate.Dispose();
    }
}
