/*
 * Runs the codex command-line tool as a child process once per prompt turn and turns its
 * JSON-lines output into platform events. SendPromptAsync builds the arguments, starts the process
 * in a background task, writes the prompt to stdin and reads stdout line by line. Each line goes
 * through CodexStreamParser, and each resulting signal is written as an AgentEvent to one
 * unbounded channel shared by all sessions, which StreamEventsAsync drains. Session state lives
 * only in memory in _sessions. When the stream reports a thread id, the session's next turn uses
 * "exec resume" with that id. _running maps each session to its live process, so InterruptAsync
 * and DisposeAsync can kill it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Agents.Acp;
using AgentPlatform.Contracts;
using static AgentPlatform.Contracts.Payloads;
using Microsoft.Extensions.Logging;
using AgentEvent = AgentPlatform.Contracts.AgentEvent;

namespace AgentPlatform.Connector;

/// <summary>
/// Modo Codex "nativo": lanza el binario oficial <c>codex</c> una vez por turno con
/// <c>codex exec --json</c>, parsea su stream JSONL y lo traduce a eventos del protocolo.
/// Codex gestiona su propia autenticación. Cada turno abre su propio proceso.
/// </summary>
public sealed class CodexNativeAdapter : IAgentAdapter, IAsyncDisposable
{
	private readonly CodexNativeOptions _options;
	private readonly ILogger _logger;
	private readonly SandboxGuard? _sandbox;
	private readonly IReadOnlyDictionary<string, string>? _secrets;
	/// <summary>
	/// Every session writes to this one channel. Because it is unbounded, TryWrite does not wait
	/// for readers.
	/// </summary>
	private readonly Channel<AgentEvent> _events = Channel.CreateUnbounded<AgentEvent>();
	/// <summary>
	/// In-memory session table keyed by the adapter's own ids. Sessions are added by
	/// CreateSessionAsync, and by SendPromptAsync or SetModelAsync on first use of an unknown id.
	/// </summary>
	private readonly ConcurrentDictionary<string, CodexSession> _sessions = new();
	/// <summary>
	/// Holds at most one process per session id. A new turn for the same session overwrites the
	/// entry.
	/// </summary>
	private readonly ConcurrentDictionary<string, Process> _running = new();
	/// <summary>
	/// Web defaults give camelCase property names in the serialized payloads.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

	public CodexNativeAdapter(CodexNativeOptions options, ILogger logger, SandboxGuard? sandbox = null, IReadOnlyDictionary<string, string>? secrets = null)
	{
		_options = options;
		_logger = logger;
		_sandbox = sandbox;
		_secrets = secrets;
	}

	/// <summary>
	/// Falls back to "codex" when the configured Id is blank.
	/// </summary>
	public string Kind => string.IsNullOrWhiteSpace(_options.Id) ? "codex" : _options.Id;

	public AgentCapabilities Capabilities { get; } = new(
		true,
		true,
		true,
		true,
		true,
		false,
		true,
		false,
		false,
		true,
		false,
		true,
		false,
		true,
		false,
		true,
		true);

	/// <summary>
	/// The command counts as present when it is found on PATH or exists as a file path. Otherwise
	/// probing throws. If --version yields nothing, the handshake reports "codex" as its version.
	/// </summary>
	public async Task<AgentHandshake> ProbeAsync(CancellationToken cancellationToken)
	{
		if (!AcpCatalog.IsOnPath(_options.Command) && !File.Exists(_options.Command))
		{
			throw new InvalidOperationException($"Command not found: {_options.Command}");
		}

		var version = await TryVersionAsync(cancellationToken);
		return new AgentHandshake(Kind, version ?? "codex", null, Capabilities);
	}

	/// <summary>
	/// Runs "&lt;command&gt; --version" and keeps the first non-empty trimmed line of stdout. For
	/// output "abc\nxyz" it returns "abc". Any exception, including cancellation, yields null.
	/// </summary>
	private async Task<string?> TryVersionAsync(CancellationToken cancellationToken)
	{
		try
		{
			var psi = new ProcessStartInfo
			{
				FileName = AcpCatalog.ResolveExecutable(_options.Command),
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};
			CliProcess.WithUtf8(psi);
			psi.ArgumentList.Add("--version");
			using var process = Process.Start(psi);
			if (process is null) return null;
			CliProcess.DrainStderr(process, null);
			var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
			await process.WaitForExitAsync(cancellationToken);
			// Trimming each piece after splitting on '\n' also removes a trailing '\r' from
			// Windows line endings.
			var first = output.Trim().Split('\n').FirstOrDefault()?.Trim();
			return string.IsNullOrWhiteSpace(first) ? null : first;
		}
		catch
		{
			return null;
		}
	}

	public Task<AgentAuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken)
	{
		// Ready only means the executable can be found. No login state is checked here.
		var available = AcpCatalog.IsOnPath(_options.Command) || File.Exists(_options.Command);
		return Task.FromResult(available
			? AgentAuthStatus.Ready(null, "Codex CLI disponible.")
			: AgentAuthStatus.LoginRequired($"No se encontró {_options.Command}.", _options.Command));
	}

	public Task<AgentLoginResult> BeginLoginAsync(CancellationToken cancellationToken)
	{
		// The same "<command> login" string is returned as the manual fallback whether or not a
		// terminal opened.
		var launched = AgentLoginLauncher.TryLaunch($"{_options.Command} login");
		return Task.FromResult(new AgentLoginResult(
			launched,
			launched
				? "Se abrió una terminal para iniciar sesión en Codex."
				: $"Ejecuta manualmente: {_options.Command} login",
			$"{_options.Command} login"));
	}

	public Task<IReadOnlyList<ProjectRef>> ListProjectsAsync(CancellationToken cancellationToken)
	{
		// Each configured directory becomes a project whose id and path are the directory itself.
		// Its name is the last segment after trailing separators are trimmed, so "C:\work\app\"
		// gives "app".
		IReadOnlyList<ProjectRef> projects = _options.Directories.Select(d => new ProjectRef(
			d,
			Path.GetFileName(d.TrimEnd('\\', '/')),
			d,
			null)).ToList();
		return Task.FromResult(projects);
	}

	public Task<IReadOnlyList<SessionRef>> ListSessionsAsync(SessionQuery query, CancellationToken cancellationToken)
	{
		// The project filter is an exact string match on Cwd. Sessions are ordered newest first,
		// and Limit is applied after filtering.
		var sessions = _sessions.Values
			.Where(s => query.ProjectExternalId == null || s.Cwd == query.ProjectExternalId)
			.OrderByDescending(s => s.UpdatedAt)
			.Take(query.Limit)
			.Select(ToRef)
			.ToList();
		return Task.FromResult<IReadOnlyList<SessionRef>>(sessions);
	}

	public Task<SessionRef> CreateSessionAsync(CreateSessionRequest request, CancellationToken cancellationToken)
	{
		// Ids are "codex_" followed by the first 12 hex characters of a GUID.
		var id = "codex_" + Guid.NewGuid().ToString("N")[..12];
		var session = new CodexSession
		{
			Id = id,
			Cwd = request.ProjectDirectory,
			Title = string.IsNullOrWhiteSpace(request.Title) ? "Sesión" : request.Title!
		};
		// A new session has no ExternalId, so its first turn starts with plain "exec" rather than
		// "exec resume".
		_sessions[id] = session;
		return Task.FromResult(ToRef(session));
	}

	/// <summary>
	/// Returns as soon as the process setup is scheduled. The turn runs in a background task, and
	/// its outcome arrives only as events on the shared channel. An unknown session id is created
	/// on the fly with an empty Cwd.
	/// </summary>
	public Task SendPromptAsync(string sessionId, PromptInput prompt, CancellationToken cancellationToken)
	{
		var state = _sessions.GetOrAdd(sessionId, id => new CodexSession { Id = id });
		state.Status = "running";
		state.UpdatedAt = DateTimeOffset.UtcNow;

		_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow, AgentEventKind.StatusChanged, false,
			JsonSerializer.SerializeToElement(new StatusChanged("running"), Json)));

		// Solo las imágenes viajan por -i; el resto de adjuntos se prepara junto al texto del prompt.
		var images = (prompt.Files ?? []).Where(f => f.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)).ToList();
		// Non-image files are passed to Prepare together with the prompt text. Prepare returns the
		// text to send and an attachment directory, which may be null.
		var files = (prompt.Files ?? []).Where(f => !f.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)).ToList();
		var (promptText, attachmentDir) = AgentAttachments.Prepare(prompt.Text, files, state.Id, string.Empty);
		// Each image is written into the session's attachment directory, and the written path is
		// passed later through -i.
		var attachmentPaths = images.Select(f =>
		{
			var dir = AgentAttachments.SessionDirectory(state.Id);
			return AgentAttachments.WriteFile(dir, f);
		}).ToList();
		// Decides whether the session attachment directory is exposed to the CLI with --add-dir.
		var anyAttachment = attachmentPaths.Count > 0 || attachmentDir != null;

		var psi = new ProcessStartInfo
		{
			FileName = AcpCatalog.ResolveExecutable(_options.Command),
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			UseShellExecute = false,
			CreateNoWindow = true
		};
		// Configured Args come before "exec", so they act as top-level CLI arguments. A first turn
		// yields "[args] exec --json --skip-git-repo-check -m M -s S -i img --add-dir dir". A
		// resumed turn yields "[args] exec resume ID --json --skip-git-repo-check -m M -i img".
		foreach (var arg in _options.Args) psi.ArgumentList.Add(arg);
		// ExternalId is set only by a Session signal from an earlier turn's stream.
		var isResume = !string.IsNullOrWhiteSpace(state.ExternalId);
		psi.ArgumentList.Add("exec");
		if (isResume)
		{
			psi.ArgumentList.Add("resume");
			psi.ArgumentList.Add(state.ExternalId!);
		}
		psi.ArgumentList.Add("--json");
		psi.ArgumentList.Add("--skip-git-repo-check");
		// A model chosen through SetModelAsync takes precedence over the configured default.
		var modelArg = !string.IsNullOrWhiteSpace(state.Model) ? state.Model : _options.Model;
		if (!string.IsNullOrWhiteSpace(modelArg))
		{
			psi.ArgumentList.Add("-m");
			psi.ArgumentList.Add(modelArg);
		}
		// --sandbox solo se admite en codex exec; en exec resume no existe ese flag
		if (!isResume && !string.IsNullOrWhiteSpace(_options.SandboxMode))
		{
			psi.ArgumentList.Add("-s");
			psi.ArgumentList.Add(_options.SandboxMode);
		}
		foreach (var path in attachmentPaths)
		{
			psi.ArgumentList.Add("-i");
			psi.ArgumentList.Add(path);
		}
		// El directorio de adjuntos sólo se añade en el arranque inicial, no en exec resume.
		if (!isResume && anyAttachment)
		{
			psi.ArgumentList.Add("--add-dir");
			psi.ArgumentList.Add(AgentAttachments.SessionDirectory(state.Id));
		}
		ProcessEnvironment.Apply(psi, _sandbox, _secrets);
		CliProcess.WithUtf8(psi);
		// The sandbox may map the session directory to another path. If the result is blank or
		// does not exist, WorkingDirectory is left unset.
		var workdir = _sandbox?.ResolveWorkdir(state.Cwd) ?? state.Cwd;
		if (!string.IsNullOrWhiteSpace(workdir) && Directory.Exists(workdir))
		{
			psi.WorkingDirectory = workdir;
		}

		// Fire-and-forget task. Every exception is caught inside, so failures surface only as
		// Error and SessionCompleted events.
		_ = Task.Run(async () =>
		{
			// One message id is shared by all deltas of this turn and by its final
			// MessageCompleted.
			var messageId = "codex-" + Guid.NewGuid().ToString("N");
			var fullText = new StringBuilder();
			var hadError = false;
			Process? process = null;
			try
			{
				process = new Process { StartInfo = psi, EnableRaisingEvents = true };
				if (!process.Start()) throw new InvalidOperationException($"No se pudo iniciar {_options.Command}");
				// Registered only after a successful start, so InterruptAsync can find and kill
				// this process.
				_running[sessionId] = process;
				CliProcess.DrainStderr(process, _logger);

				// The prompt travels over stdin. Closing the stream tells the CLI the input is
				// complete.
				await process.StandardInput.WriteAsync(promptText);
				await process.StandardInput.FlushAsync();
				process.StandardInput.Close();

				string? line;
				// The loop ends when stdout closes, either because the process exited or because
				// it was killed.
				while ((line = await process.StandardOutput.ReadLineAsync()) != null)
				{
					foreach (var signal in CodexStreamParser.ParseLine(line))
					{
						switch (signal.Kind)
						{
							case CodexSignalKind.Session:
								if (!string.IsNullOrWhiteSpace(signal.Text))
								{
									// Storing the thread id switches the session's next turn to
									// "exec resume".
									state.ExternalId = signal.Text;
								}
								break;
							case CodexSignalKind.Text:
								fullText.Append(signal.Text);
								_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
									AgentEventKind.MessageDelta, false,
									JsonSerializer.SerializeToElement(new MessageDelta(messageId, signal.Text ?? string.Empty), Json)));
								break;
							case CodexSignalKind.ToolStarted:
								// When the parser gives no tool call id or name, the event gets a
								// fresh GUID and the name "command" instead.
								_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
									AgentEventKind.ToolStarted, true,
									JsonSerializer.SerializeToElement(new ToolStarted(
										signal.ToolCallId ?? EventId(), signal.ToolName ?? "command", signal.InputJson), Json)));
								break;
							case CodexSignalKind.ToolCompleted:
								_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
									AgentEventKind.ToolCompleted, true,
									JsonSerializer.SerializeToElement(new ToolCompleted(
										signal.ToolCallId ?? EventId(), signal.Text, signal.ExitCode, Array.Empty<string>()), Json)));
								break;
							case CodexSignalKind.Usage:
								_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
									AgentEventKind.UsageSnapshot, true,
									JsonSerializer.SerializeToElement(new UsageSnapshot(
										signal.InputTokens, signal.OutputTokens, 0L, 0m), Json)));
								break;
							case CodexSignalKind.Error:
								hadError = true;
								var errMsg = signal.Text ?? "Codex error";
								// The message is prefixed with the classifier's category in
								// brackets, for example "[x] message".
								_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
									AgentEventKind.Error, true,
									JsonSerializer.SerializeToElement(new ErrorPayload(
										$"[{AgentErrorClassifier.Classify(errMsg)}] {errMsg}"), Json)));
								break;
						}
					}
				}

				// Waiting for exit makes ExitCode readable below.
				await process.WaitForExitAsync();
				// Removes the entry only while it still points to this process. A newer turn's
				// entry for the same session is left in place.
				_running.TryRemove(KeyValuePair.Create(sessionId, process));
				state.Status = "idle";
				state.UpdatedAt = DateTimeOffset.UtcNow;
				_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
					AgentEventKind.MessageCompleted, true,
					JsonSerializer.SerializeToElement(new MessageCompleted(messageId, fullText.ToString().TrimEnd()), Json)));
				// A turn fails if any Error signal was seen or the exit code is nonzero. For
				// example, exit code 0 after an error line still reports "failed", and a process
				// killed by InterruptAsync normally exits nonzero.
				var failed = hadError || process.ExitCode != 0;
				_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
					AgentEventKind.SessionCompleted, true,
					JsonSerializer.SerializeToElement(new SessionCompleted(failed ? "failed" : "succeeded", failed ? "CLI exit" : null), Json)));
				process.Dispose();
			}
			catch (Exception ex)
			{
				// Only this turn's entry is removed, and its process is stopped and released.
				if (process is not null) _running.TryRemove(KeyValuePair.Create(sessionId, process));
				// Kill errors are ignored, because the process may exit between the HasExited
				// check and Kill.
				try { if (process is not null && !process.HasExited) process.Kill(entireProcessTree: true); } catch { }
				process?.Dispose();
				state.Status = "idle";
				_logger.LogWarning(ex, "Codex native turn failed for {SessionId}", sessionId);
				_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
					AgentEventKind.Error, true,
					JsonSerializer.SerializeToElement(new ErrorPayload(
						$"[{AgentErrorClassifier.Classify(ex.Message)}] {ex.Message}"), Json)));
				_events.Writer.TryWrite(new AgentEvent(EventId(), sessionId, 0, DateTimeOffset.UtcNow,
					AgentEventKind.SessionCompleted, true,
					JsonSerializer.SerializeToElement(new SessionCompleted("failed", ex.Message), Json)));
			}
		});
		return Task.CompletedTask;
	}

	/// <summary>
	/// Yields events of every session from the shared channel, and the options argument is not
	/// consulted. With several concurrent readers, each event goes to only one of them.
	/// </summary>
	public async IAsyncEnumerable<AgentEvent> StreamEventsAsync(EventStreamOptions options, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		await foreach (var item in _events.Reader.ReadAllAsync(cancellationToken))
		{
			yield return item;
		}
	}

	public Task InterruptAsync(string sessionId, CancellationToken cancellationToken)
	{
		// Removing the entry first means the background task's pair-based TryRemove finds nothing
		// left to remove. That task then sees stdout close and reports completion. An id with no
		// running process is a no-op.
		if (_running.TryRemove(sessionId, out var process))
		{
			try
			{
				if (!process.HasExited) process.Kill(entireProcessTree: true);
			}
			catch
			{
			}
		}
		return Task.CompletedTask;
	}

	public Task<IReadOnlyList<string>> ListActiveSessionIdsAsync(CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<string>>(_sessions.Values.Where(s => s.Status == "running").Select(s => s.Id).ToList());

	public Task<SessionSnapshot?> GetSnapshotAsync(string sessionId, CancellationToken cancellationToken)
	{
		// An unknown id yields a blank snapshot instead of null. No message or tool history is
		// kept for any session.
		var session = _sessions.TryGetValue(sessionId, out var s) ? s : new CodexSession { Id = sessionId };
		return Task.FromResult<SessionSnapshot?>(new SessionSnapshot(
			ToRef(session), Array.Empty<SessionMessageSnapshot>(), Array.Empty<ToolInvocationSnapshot>(), null, false, 0L));
	}

	/// <summary>
	/// Earlier Codex sessions cannot be loaded back, so null is returned.
	/// </summary>
	public Task<SessionSnapshot?> LoadSessionAsync(string sessionId, string? projectDirectory, CancellationToken cancellationToken) =>
		Task.FromResult<SessionSnapshot?>(null);

	/// <summary>
	/// This adapter has no permission or form flow. The list methods return empty lists, and
	/// replies are accepted and ignored.
	/// </summary>
	public Task<IReadOnlyList<AgentPermissionRequest>> ListPendingPermissionsAsync(string sessionId, string? directory, CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<AgentPermissionRequest>>(Array.Empty<AgentPermissionRequest>());

	public Task ReplyPermissionAsync(string sessionId, string permissionId, AgentPermissionDecision decision, string? directory, CancellationToken cancellationToken) =>
		Task.CompletedTask;

	public Task<IReadOnlyList<AgentFormRequest>> ListPendingFormsAsync(CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<AgentFormRequest>>(Array.Empty<AgentFormRequest>());

	public Task ReplyFormAsync(string sessionId, string formId, string answerJson, string? directory, CancellationToken cancellationToken) =>
		Task.CompletedTask;

	/// <summary>
	/// The model applies from the next turn onward through -m. The provider and variant arguments
	/// are ignored.
	/// </summary>
	public Task SetModelAsync(string sessionId, string? providerId, string modelId, string? variant, CancellationToken cancellationToken)
	{
		var state = _sessions.GetOrAdd(sessionId, id => new CodexSession { Id = id });
		state.Model = modelId;
		state.UpdatedAt = DateTimeOffset.UtcNow;
		return Task.CompletedTask;
	}

	public Task<IReadOnlyList<AgentMode>> ListModesAsync(CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<AgentMode>>(Array.Empty<AgentMode>());

	/// <summary>
	/// Modes are not supported. The call accepts any id and changes nothing.
	/// </summary>
	public Task SetModeAsync(string sessionId, string modeId, CancellationToken cancellationToken) => Task.CompletedTask;

	public Task<IReadOnlyList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<ModelInfo>>(ReadCachedModels());

	/// <summary>
	/// Lee el catálogo de modelos cacheado por Codex en $CODEX_HOME/models_cache.json
	/// (o %USERPROFILE%\.codex) y lo ordena por prioridad; se ignoran los modelos con
	/// <c>visibility != "list"</c>.
	/// </summary>
	private static IReadOnlyList<ModelInfo> ReadCachedModels()
	{
		// A missing file, unreadable JSON or any other exception yields an empty list.
		try
		{
			// CODEX_HOME overrides the default ".codex" folder under the user profile.
			var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
			var root = !string.IsNullOrWhiteSpace(codexHome)
				? codexHome
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
			var cachePath = Path.Combine(root, "models_cache.json");
			if (!File.Exists(cachePath)) return Array.Empty<ModelInfo>();
			using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(cachePath));
			if (!doc.RootElement.TryGetProperty("models", out var models) || models.ValueKind != System.Text.Json.JsonValueKind.Array)
			{
				return Array.Empty<ModelInfo>();
			}
			var items = new List<(int Priority, ModelInfo Info)>();
			foreach (var m in models.EnumerateArray())
			{
				var visibility = m.TryGetProperty("visibility", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
				// Visibility must equal "list", compared case-insensitively. A missing or
				// non-string visibility skips the model.
				if (!string.Equals(visibility, "list", StringComparison.OrdinalIgnoreCase)) continue;
				var slug = m.TryGetProperty("slug", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.String ? s.GetString() : null;
				// A slug is required because it becomes the model id. display_name is optional and
				// falls back to the slug.
				if (string.IsNullOrWhiteSpace(slug)) continue;
				var name = m.TryGetProperty("display_name", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.String ? n.GetString() : null;
				// A missing or non-integer priority becomes int.MaxValue, which sorts the entry
				// last. Priorities 2, none and 1 come out in the order 1, 2, none.
				var priority = m.TryGetProperty("priority", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number && p.TryGetInt32(out var pri) ? pri : int.MaxValue;
				items.Add((priority, new ModelInfo(
					ProviderId: "openai",
					ProviderName: "OpenAI",
					ModelId: slug,
					Name: name ?? slug,
					Variants: [])));
			}
			// OrderBy is stable, so models with equal priority keep their file order.
			return items.OrderBy(x => x.Priority).Select(x => x.Info).ToList();
		}
		catch
		{
			return Array.Empty<ModelInfo>();
		}
	}

	public Task<IReadOnlyList<AgentPermissionPolicy>> GetPermissionPolicyAsync(string? directory, CancellationToken cancellationToken) =>
		Task.FromResult<IReadOnlyList<AgentPermissionPolicy>>(Array.Empty<AgentPermissionPolicy>());

	/// <summary>
	/// 32 lowercase hex characters with no dashes.
	/// </summary>
	private static string EventId() => Guid.NewGuid().ToString("N");

	/// <summary>
	/// Mutable per-session state. It is written both by request methods and by the background turn
	/// task.
	/// </summary>
	private sealed class CodexSession
	{
		public string Id { get; set; } = string.Empty;
		public string Cwd { get; set; } = string.Empty;
		public string Title { get; set; } = "Sesión";
		public string Status { get; set; } = "idle";
		public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
		public string? ExternalId { get; set; }
		public string? Model { get; set; }
	}

	/// <summary>
	/// Token usage is reported as zeros. The fifth-from-last value is the current time at each
	/// call, not a stored creation time.
	/// </summary>
	private static SessionRef ToRef(CodexSession s) =>
		new(s.Id, s.Title, s.Cwd, "codex", null, s.Status, null, new TokenUsage(0, 0, 0, 0, 0, 0m), DateTimeOffset.UtcNow, s.UpdatedAt);

	/// <summary>
	/// Kills every process still registered and clears the map. Session state and the event channel
	/// are left as they are.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		foreach (var proc in _running.Values)
		{
			try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
		}
		_running.Clear();
		return ValueTask.CompletedTask;
	}
}
