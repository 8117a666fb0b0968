/*
 * Runs an agent as a child process and exchanges newline-delimited JSON-RPC 2.0 messages with it
 * over its standard streams. Start builds the launch (wrapping .cmd/.bat scripts in cmd /c), then
 * starts two background loops: one parses stdout lines and routes them through Dispatch, the other
 * keeps the latest stderr lines for error text. Each outgoing request gets an increasing id and a
 * TaskCompletionSource in _pending, which Dispatch completes when the matching reply arrives. When
 * stdout ends, FailPending fails every remaining waiter with the exit code and stderr tail. All
 * writes pass through WriteAsync, one at a time, and DisposeAsync cancels the loops and kills the
 * process tree.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Agents.Acp;

/// <summary>
/// Conexión JSON-RPC 2.0 sobre stdio con un agente ACP: una línea = un mensaje.
/// Un lector en segundo plano enruta respuestas (por id) e notificaciones; un
/// lector de stderr mantiene un búfer acotado para diagnosticar fallos de
/// arranque. <see cref="RequestHandler"/> responde a las peticiones que el agente
/// dirige al cliente.
/// </summary>
public sealed class AcpConnection : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, so anonymous message objects serialize with the
    /// lowercase keys JSON-RPC expects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Process _process;
    private readonly StreamWriter _stdin;
    private readonly ILogger _logger;
    /// <summary>
    /// Outstanding requests keyed by the id that was sent; Dispatch removes an entry when its reply
    /// arrives, and FailPending fails and clears whatever is left.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Cancelled by DisposeAsync to stop both reader loops; also passed to RequestHandler and to
    /// replies sent for agent requests.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds at most 20 stderr lines of at most 400 characters each; guarded by _stderrGate because
    /// the stderr loop writes it while BuildExitDetail may read it from the stdout loop.
    /// </summary>
    private readonly Queue<string> _recentStderr = new();
    private readonly object _stderrGate = new();
    // Requests, notifications and replies to the agent come from different threads; one message
    // is written at a time.
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Incremented atomically before use, so the first request id is 1.
    /// </summary>
    private long _nextId;
    private volatile bool _disposed;

    private AcpConnection(Process process, ILogger logger)
    {
        _process = process;
        _stdin = process.StandardInput;
        _logger = logger;
    }

    /// <summary>Notificaciones entrantes del agente.</summary>
    public event Action<string, JsonElement>? Notification;

    /// <summary>Petición del agente al cliente (método, params); debe responder.</summary>
    public Func<string, JsonElement, CancellationToken, Task<JsonElement>>? RequestHandler;

    /// <summary>Se dispara cuando termina el proceso del agente.</summary>
    public event Action<int>? Exited;

    /// <summary>
    /// Environment entries from env are applied after PATH is prefixed, so an env entry for PATH
    /// replaces the prefixed value.
    /// </summary>
    public static AcpConnection Start(
        string command,
        IReadOnlyList<string> args,
        string workingDirectory,
        ILogger logger,
        IReadOnlyDictionary<string, string>? env = null)
    {
        // En Windows, un adaptador npm es un .cmd sin shebang: se ejecuta por
        // cmd /c. Se resuelve la ruta primero y PATH se enriquece con su carpeta.
        var executable = AcpCatalog.ResolveExecutable(command);
        var psi = new ProcessStartInfo
        {
            FileName = executable,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // For batch scripts, cmd.exe becomes the program and the script path follows /c; the
        // caller's args are appended below, giving cmd.exe /c script arg1 arg2.
        if (executable.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            || executable.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
        {
            CmdLaunchSafety.EnsureSafeArgument(executable);
            CmdLaunchSafety.EnsureSafeArguments(args);
            psi.FileName = "cmd.exe";
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(executable);
            var dir = Path.GetDirectoryName(executable);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                // Prefers a PATH already in the start info's environment and falls back to the
                // process variable; for example, script C:\tools\agent.cmd with PATH "X" gives
                // "C:\tools;X" on Windows.
                var path = psi.Environment.TryGetValue("PATH", out var p) && !string.IsNullOrWhiteSpace(p)
                    ? p
                    : Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                psi.Environment["PATH"] = dir + Path.PathSeparator + path;
            }
        }

        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        if (env is not null)
        {
            foreach (var kvp in env)
            {
                // Blank keys are skipped; a later entry overwrites an earlier value for the same
                // key.
                if (!string.IsNullOrWhiteSpace(kvp.Key))
                {
                    psi.Environment[kvp.Key] = kvp.Value;
                }
            }
        }

        AgentPlatform.Agents.Abstractions.CliProcess.WithUtf8(psi);
        // An empty or blank directory leaves WorkingDirectory unset, so the child starts in the
        // current process's directory.
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            psi.WorkingDirectory = workingDirectory;
        }

        // EnableRaisingEvents must be true for Process.Exited to fire.
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (!process.Start())
        {
            throw new InvalidOperationException($"No se pudo iniciar el agente ACP: {command}");
        }

        var connection = new AcpConnection(process, logger);
        // Exceptions from Exited subscribers are swallowed so they cannot escape from the process
        // event callback.
        process.Exited += (_, _) =>
        {
            try
            {
                connection.Exited?.Invoke(process.ExitCode);
            }
            catch
            {
                // El manejador del suscriptor es best-effort.
            }
        };
        // Both loops run in the background until end of stream or cancellation; the stdout loop's
        // finally fails any pending requests.
        _ = connection.ReaderLoopAsync();
        _ = connection.StderrLoopAsync();
        return connection;
    }

    /// <summary>Envía una petición y espera su respuesta.</summary>
    public async Task<JsonElement> RequestAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously so the awaiting caller's code does not run inline on
        // the stdout loop when Dispatch completes the task.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so that a reply arriving immediately still finds its entry.
        _pending[id] = tcs;

        await WriteAsync(new { jsonrpc = "2.0", id, method, @params = parameters }, cancellationToken);

        // Cancellation only ends the local wait; the request has already been written to the
        // agent.
        using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        return await tcs.Task;
    }

    /// <summary>Envía una notificación (sin respuesta).</summary>
    public Task NotifyAsync(string method, object? parameters, CancellationToken cancellationToken)
        => WriteAsync(new { jsonrpc = "2.0", method, @params = parameters }, cancellationToken);

    /// <summary>Responde a una petición del agente.</summary>
    public async Task RespondAsync(object id, object? result, object? error, CancellationToken cancellationToken)
    {
        // An error object takes precedence, so exactly one of error or result is sent; a null
        // result serializes as "result": null.
        object message = error is not null
            ? new { jsonrpc = "2.0", id, error }
            : new { jsonrpc = "2.0", id, result };
        await WriteAsync(message, cancellationToken);
    }

    private async Task WriteAsync(object message, CancellationToken cancellationToken)
    {
        // Serialized before taking the gate so the lock covers only the write; the newline ends
        // the message, and the flush delivers it at once.
        var json = JsonSerializer.Serialize(message, JsonOptions);
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            await _stdin.WriteAsync(json.AsMemory(), cancellationToken);
            await _stdin.WriteAsync('\n');
            await _stdin.FlushAsync(cancellationToken);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task ReaderLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // ReadLineAsync returns null at end of stream, when the agent closes stdout or
                // exits.
                var line = await _process.StandardOutput.ReadLineAsync(_cts.Token);
                if (line is null)
                {
                    break;
                }
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                JsonElement root;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    // Clone is required because the JsonDocument is disposed at the end of the
                    // using, which would invalidate elements that still point into it.
                    root = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // stdout ajeno al protocolo (logs accidentales): se registra y se descarta.
                    _logger.LogDebug("ACP non-JSON line: {Line}", line);
                    continue;
                }

                Dispatch(root);
            }
        }
        catch (OperationCanceledException)
        {
            // fin limpio
        }
        catch (Exception ex)
        {
            // Any other failure also ends the loop; it is logged, and the finally still runs.
            _logger.LogWarning(ex, "ACP reader loop ended");
        }
        finally
        {
            // Runs on every exit path, so no request waits forever after stdout closes.
            FailPending();
        }
    }

    private void Dispatch(JsonElement root)
    {
        // A message with method and id is an agent request, method alone is a notification, and id
        // alone is a reply.
        var hasId = root.TryGetProperty("id", out var id);
        var hasMethod = root.TryGetProperty("method", out var method);

        if (hasMethod && hasId)
        {
            // Petición del agente al cliente.
            var idCopy = id.Clone();
            var name = method.GetString() ?? string.Empty;
            // A missing params becomes a default JsonElement whose ValueKind is Undefined.
            var p = root.TryGetProperty("params", out var pr) ? pr.Clone() : default;
            // Not awaited, so the reader keeps reading while the request is answered; the reply
            // goes through the write gate.
            _ = HandleAgentRequestAsync(idCopy, name, p);
            return;
        }

        if (hasMethod)
        {
            // Notificación del agente.
            var name = method.GetString() ?? string.Empty;
            var p = root.TryGetProperty("params", out var pr) ? pr.Clone() : default;
            try
            {
                Notification?.Invoke(name, p);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("ACP notification handler error: {Message}", ex.Message);
            }
            return;
        }

        // Only integer ids are matched against _pending; replies with string ids, unknown ids or
        // already removed ids are ignored.
        if (hasId && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var numericId)
            && _pending.TryRemove(numericId, out var pending))
        {
            if (root.TryGetProperty("error", out var error))
            {
                // The raw JSON of the error object becomes the exception message seen by the
                // RequestAsync caller.
                pending.TrySetException(new InvalidOperationException(error.GetRawText()));
            }
            else
            {
                // A reply without result completes the request with a default JsonElement.
                pending.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
            }
        }
    }

    private async Task HandleAgentRequestAsync(JsonElement id, string method, JsonElement parameters)
    {
        try
        {
            // With no handler, or a handler that returns default, the reply is an empty object {}.
            var result = RequestHandler is null
                ? default
                : await RequestHandler(method, parameters, _cts.Token);
            await RespondAsync(id, result.ValueKind == JsonValueKind.Undefined ? new { } : (object)result, null, _cts.Token);
        }
        catch (Exception ex)
        {
            // -32603 is the JSON-RPC internal error code; the exception message is sent to the
            // agent as the error message.
            await RespondAsync(id, null, new { code = -32603, message = ex.Message }, _cts.Token);
        }
    }

    private async Task StderrLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var line = await _process.StandardError.ReadLineAsync(_cts.Token);
                if (line is null)
                {
                    break;
                }
                _logger.LogDebug("ACP stderr: {Line}", line);
                lock (_stderrGate)
                {
                    // For example, a 1000-character line is stored as its first 400 characters,
                    // and a 21st line pushes out the oldest one.
                    _recentStderr.Enqueue(line.Length <= 400 ? line : line[..400]);
                    while (_recentStderr.Count > 20)
                    {
                        _recentStderr.Dequeue();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // fin limpio
        }
        catch
        {
            // best-effort
        }
    }

    private void FailPending()
    {
        var detail = BuildExitDetail();
        // Enumerating a ConcurrentDictionary while it changes is allowed, and TrySetException does
        // nothing on tasks that are already completed or cancelled.
        foreach (var pending in _pending)
        {
            pending.Value.TrySetException(new InvalidOperationException(detail));
        }
        _pending.Clear();
    }

    private string BuildExitDetail()
    {
        var detail = "El agente ACP cerró la conexión.";
        try
        {
            if (_process.HasExited)
            {
                detail += $" (código {_process.ExitCode}).";
            }
        }
        catch
        {
            // best-effort
        }

        string[] tail;
        lock (_stderrGate)
        {
            tail = _recentStderr.ToArray();
        }
        if (tail.Length > 0)
        {
            var text = string.Join(" | ", tail);
            // Keeps the last 900 characters, the most recent output; 20 lines of 400 joined with "
            // | " is 8057 characters, cut down to its final 900.
            if (text.Length > 900)
            {
                text = text[^900..];
            }
            detail += " Detalle: " + text;
        }

        return detail;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // Volatile, so a second call made on another thread after the flag is set returns early.
        _disposed = true;
        try
        {
            // Cancelling makes both pending ReadLineAsync calls throw OperationCanceledException,
            // so the stdout loop's finally fails outstanding requests.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // ya disposed
        }

        try
        {
            if (!_process.HasExited)
            {
                // The whole tree is killed so that, for cmd /c launches, the script's child
                // processes stop along with cmd.exe.
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // El proceso puede haber salido entre la comprobación y el kill.
        }

        _process.Dispose();
        _cts.Dispose();
        await Task.CompletedTask;
    }
}
