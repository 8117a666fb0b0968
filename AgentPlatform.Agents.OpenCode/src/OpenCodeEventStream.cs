/*
 * Streams the parsed OpenCode events for one folder, keeping a long-lived HTTP connection per
 * directory. Each pass of SubscribeAsync waits until the shared connection state has a URL, then
 * opens the request and completes that folder's ConnectedAsync task. It then yields events that
 * ReadEventsAsync parses from the body. When the stream ends or fails, the connection objects are
 * disposed and the folder's connected entry is dropped. The loop then logs, copies a fresh
 * endpoint into the shared OpenCodeConnectionState and waits before the next attempt.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Agents.OpenCode;

// Server-Sent Events consumer for the OpenCode global event stream (GET /api/event).
// Reconnects with exponential backoff capped at the configured maximum delay and re-reads
// the service endpoint before each retry so a backend restart to a new port is picked up.
public sealed class OpenCodeEventStream
{
    /// <summary>
    /// Name passed to the client factory on each connection attempt; one client is created per
    /// attempt and disposed when that attempt ends.
    /// </summary>
    public const string HttpClientName = "opencode-sse";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly OpenCodeOptions _options;
    private readonly OpenCodeConnectionState _state;
    private readonly OpenCodeServiceLocator _locator;
    private readonly ILogger<OpenCodeEventStream> _logger;
    // Per folder, completed while a subscription to it is connected: the server does not keep
    // the events of a folder nobody is listening to.
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _connected = new();

    public OpenCodeEventStream(
        IHttpClientFactory httpClientFactory,
        OpenCodeConnectionState state,
        OpenCodeServiceLocator locator,
        IOptions<OpenCodeOptions> options,
        ILogger<OpenCodeEventStream> logger)
    {
        _httpClientFactory = httpClientFactory;
        _state = state;
        _locator = locator;
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>Completes once a subscription to the folder is connected.</summary>
    public Task ConnectedAsync(string directory) => Connection(directory).Task;

    /// <summary>
    /// Shared by ConnectedAsync and the connect step: whichever runs first creates the entry, so a
    /// waiter arriving before the connection gets the same source the loop later completes.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the SSE loop when
    /// TrySetResult fires. Keys are directory strings as given, compared ordinally.
    /// </summary>
    private TaskCompletionSource Connection(string directory) =>
        _connected.GetOrAdd(directory, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

    /// <summary>
    /// The sequence never finishes by itself; it ends only on cancellation, and the same token also
    /// cancels reads from the open response.
    /// </summary>
    public async IAsyncEnumerable<OpenCodeRawEvent> SubscribeAsync(
        string directory,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // With the defaults 2 and 30, waits run 2, 4, 8, 16, 30, 30 seconds and so on. An initial
        // value of 0 is raised to 1, and a maximum below the initial value is raised to match it.
        var initialDelay = TimeSpan.FromSeconds(Math.Max(1, _options.Reconnect.InitialDelaySeconds));
        var maxDelay = TimeSpan.FromSeconds(Math.Max(initialDelay.TotalSeconds, _options.Reconnect.MaxDelaySeconds));
        var delay = initialDelay;

        while (!cancellationToken.IsCancellationRequested)
        {
            HttpClient? client = null;
            HttpResponseMessage? response = null;
            Exception? failure = null;
            Stream? stream = null;
            StreamReader? reader = null;

            try
            {
                // While no URL is known, the shared state is polled at the current delay; this
                // path neither grows the delay nor refreshes the endpoint.
                if (!_state.IsReady)
                {
                    await Task.Delay(delay, cancellationToken);
                    continue;
                }

                client = _httpClientFactory.CreateClient(HttpClientName);
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_state.Url!), "/api/event"));
                request.Headers.Accept.ParseAdd("text/event-stream");
                // The folder travels in a header, so each directory needs its own connection.
                request.Headers.TryAddWithoutValidation(OpenCodeAgentAdapter.DirectoryHeader, directory);

                // ResponseHeadersRead returns once headers arrive, leaving the endless body open
                // for streaming instead of buffering it.
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                reader = new StreamReader(stream);

                // A successful connect resets the backoff, so a drop after a long healthy session
                // retries after the initial delay again.
                delay = initialDelay;
                Connection(directory).TrySetResult();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation while connecting ends the enumeration with no log line and no
                // retry.
                response?.Dispose();
                client?.Dispose();
                yield break;
            }
            catch (Exception ex)
            {
                // Other connect errors, such as a refused connection, a non-success status or a
                // malformed URL, fall through to the logging, refresh and backoff below.
                failure = ex;
            }

            try
            {
                // The reader is set only after every connect step succeeded, so a failed attempt
                // skips straight to cleanup.
                if (failure is null && reader is not null)
                {
                    await using var iterator = ReadEventsAsync(reader, cancellationToken).GetAsyncEnumerator(cancellationToken);
                    while (true)
                    {
                        bool moved;
                        try
                        {
                            // MoveNextAsync is awaited in its own try because C# forbids yield
                            // return inside a try that has a catch; read errors become the failure
                            // and end this connection.
                            moved = await iterator.MoveNextAsync();
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                            break;
                        }
                        // The server closed the stream cleanly; this counts as an end rather than
                        // a failure, but still leads to a reconnect.
                        if (!moved) break;
                        yield return iterator.Current;
                    }
                }
            }
            finally
            {
                // Waiters from now on wait for the next connection.
                if (reader is not null) _connected.TryRemove(directory, out _);
                // Disposal is manual because these locals span the try block and the yielding
                // loop; reader first, client last. It also runs when the caller leaves mid-stream.
                reader?.Dispose();
                stream?.Dispose();
                response?.Dispose();
                client?.Dispose();
            }

            // Checked after cleanup so a cancelled read exits without the reconnect log.
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            if (failure is not null)
            {
                _logger.LogWarning("OpenCode SSE disconnected for {Directory} ({Message}). Retrying in {Delay}s...",
                    directory,
                    failure.Message,
                    delay.TotalSeconds);
            }
            else
            {
                _logger.LogWarning("OpenCode SSE ended for {Directory}. Reconnecting in {Delay}s...",
                    directory,
                    delay.TotalSeconds);
            }

            // The service info is re-read before waiting so the next attempt targets a backend
            // that restarted on a new port.
            RefreshEndpoint();

            try
            {
                await Task.Delay(delay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }

            // Doubling is capped at the maximum, so 16 becomes 30 rather than 32 with the
            // defaults.
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, maxDelay.TotalSeconds));
        }
    }

    /// <summary>
    /// Copies the locator's URL and password into the shared state only when the URL is absolute
    /// and loopback; otherwise the previous endpoint stays. Version is left unchanged.
    /// </summary>
    private void RefreshEndpoint()
    {
        var info = _locator.TryRead();
        if (info is null || !Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
        {
            return;
        }

        _state.Url = info.Url;
        _state.Password = info.Password;
    }

    // Parses the SSE wire format: events are separated by blank lines, with one or more
    // `data:` lines buffered until the terminating blank line. `:`-prefixed lines are
    // comments/heartbeats and are ignored.
    private static async IAsyncEnumerable<OpenCodeRawEvent> ReadEventsAsync(
        StreamReader reader,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Holds the data of the event being assembled; several data lines are joined with
        // newlines.
        var buffer = new System.Text.StringBuilder();

        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken);

            // At end of stream, an event lacking its closing blank line is still parsed and
            // yielded before the enumeration ends.
            if (line is null)
            {
                if (buffer.Length > 0)
                {
                    var trailing = OpenCodeRawEvent.Parse(buffer.ToString());
                    if (trailing is not null) yield return trailing;
                }
                yield break;
            }

            if (line.Length == 0)
            {
                if (buffer.Length > 0)
                {
                    var evt = OpenCodeRawEvent.Parse(buffer.ToString());
                    buffer.Clear();
                    // Parse may return null, in which case the block is dropped and reading
                    // continues.
                    if (evt is not null) yield return evt;
                }
                continue;
            }

            // Fields other than data, such as event: or id:, are dropped as well.
            if (line[0] == ':' || !line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            if (buffer.Length > 0) buffer.Append('\n');
            // The five-character prefix and any leading whitespace are skipped, so data: {"x":1}
            // adds {"x":1}.
            buffer.Append(line.AsSpan(5).TrimStart());
        }
    }
}
