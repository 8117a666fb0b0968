/*
 * Test helpers that collect an adapter's event stream in the background and poll it. A pump task
 * appends events under a lock that readers also take; disposal cancels the stream and awaits the
 * pump.
 */
using System.Text.Json;
using AgentPlatform.Agents.Abstractions;
using AgentPlatform.Contracts;

namespace AgentPlatform.Tests;

/// <summary>Reads an adapter's event stream and waits for what a test expects.</summary>
public sealed class EventLog : IAsyncDisposable
{
    private readonly List<AgentEvent> _events = [];
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _pump;

    public EventLog(IAgentAdapter adapter, string? directory = null)
    {
        _pump = Task.Run(async () =>
        {
            // Cancellation from DisposeAsync ends the stream, and the exception is swallowed so
            // awaiting the pump does not throw.
            try
            {
                await foreach (var e in adapter.StreamEventsAsync(new EventStreamOptions(directory), _cts.Token))
                    lock (_events) _events.Add(e);
            }
            catch (OperationCanceledException) { }
        });
    }

    public static string StubDll => Path.Combine(AppContext.BaseDirectory, "AgentPlatform.Stubs.dll");

    public List<AgentEvent> Of(string sessionId, AgentEventKind kind)
    {
        lock (_events) return _events.Where(e => e.SessionId == sessionId && e.Kind == kind).ToList();
    }

    /// <summary>
    /// Polls every 25 ms and returns the count-th match (count 2 returns found[1]), or throws after
    /// the given seconds.
    /// </summary>
    public async Task<AgentEvent> WaitAsync(string sessionId, AgentEventKind kind, int count = 1, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            var found = Of(sessionId, kind);
            if (found.Count >= count) return found[count - 1];
            await Task.Delay(25);
        }
        throw new TimeoutException($"no {kind} #{count} for {sessionId}");
    }

    public string Text(string sessionId, AgentEventKind kind, string property) =>
        string.Concat(Of(sessionId, kind).Select(e => e.Payload.GetProperty(property).GetString()));

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await _pump;
    }
}

public static class AgentEventExtensions
{
    /// <summary>
    /// A null value yields an empty string, while a missing property makes GetProperty throw.
    /// </summary>
    public static string Str(this AgentEvent e, string property) => e.Payload.GetProperty(property).GetString() ?? "";
}
