namespace AgentPlatform.Connector.Identity;

/// <summary>
/// E2EE anti-replay: recuerda los mensajes ya vistos para que no se acepte otra vez un mensaje
/// antiguo. Las claves quedan ligadas a sesión, remitente y mensaje.
/// </summary>
public sealed class E2eeReplayCache
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public E2eeReplayCache(int capacity = 10_000)
    {
        // A capacity of zero or less is raised to 1 so the eviction loop always keeps the most
        // recent key.
        _capacity = Math.Max(1, capacity);
    }

    /// <summary>
    /// Fields are joined with "|"; a "|" inside an ID can make two different triples produce the
    /// same key.
    /// </summary>
    public static string Key(string sessionExternalId, string senderDeviceId, string messageId)
        => sessionExternalId + "|" + senderDeviceId + "|" + messageId;

    public bool Contains(string key)
    {
        lock (_gate) return _seen.Contains(key);
    }

    public void Mark(string key)
    {
        lock (_gate)
        {
            // A duplicate Mark does nothing, so the queue holds each key once and keeps the
            // HashSet in step.
            if (!_seen.Add(key)) return;
            _order.Enqueue(key);
            // FIFO eviction: once the capacity is exceeded the oldest key is forgotten, and a
            // replay of it is no longer detected.
            while (_order.Count > _capacity)
                _seen.Remove(_order.Dequeue());
        }
    }
}
