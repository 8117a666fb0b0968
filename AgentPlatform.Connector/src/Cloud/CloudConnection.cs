/*
 * Maintains the Connector's SignalR link to the cloud hub at /hubs/connector and turns hub traffic
 * into the class's own events. ConnectAsync builds and starts the connection. Commands dispatched
 * by the cloud go to CommandReceived, while reconnect and close notices are logged and then
 * forwarded to Reconnected and Closed. SendAsync pushes envelopes upstream and works only while
 * the connection is in the Connected state.
 */
using AgentPlatform.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector.Cloud;

/// <summary>
/// Owns the SignalR connection from the Connector to the Cloud.
/// Auto reconnects with token based authentication.
/// </summary>
public sealed class CloudConnection(ILogger<CloudConnection> logger) : IAsyncDisposable
{
    private readonly ILogger<CloudConnection> _logger = logger;
    private HubConnection? _connection;

    public event Func<CloudCommand, Task>? CommandReceived;
    public event Func<Task>? Reconnected;
    public event Func<Task>? Closed;

    public bool IsConnected => _connection is not null && _connection.State == HubConnectionState.Connected;

    public async Task ConnectAsync(string cloudUrl, string token, CancellationToken cancellationToken)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(cloudUrl.TrimEnd('/') + "/hubs/connector", options =>
            {
                // The token is captured once, so every automatic reconnect authenticates with this
                // same value.
                options.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .WithAutomaticReconnect()
            .Build();

        // With no subscriber, the handler returns a completed task instead of null.
        _connection.On<CloudCommand>(HubMethodNames.ConnectorDispatch, command => CommandReceived?.Invoke(command) ?? Task.CompletedTask);

        _connection.Reconnecting += error =>
        {
            _logger.LogWarning("Cloud connection lost ({Message}); reconnecting...", error?.Message);
            return Task.CompletedTask;
        };

        _connection.Reconnected += async connectionId =>
        {
            _logger.LogInformation("Cloud reconnected ({ConnectionId})", connectionId);
            if (Reconnected is not null)
            {
                await Reconnected();
            }
        };

        // SignalR raises Closed when the connection is stopped, or when automatic reconnect gives
        // up, which by default is after four failed attempts.
        _connection.Closed += async error =>
        {
            _logger.LogWarning("Cloud connection closed ({Message})", error?.Message);
            if (Closed is not null)
            {
                await Closed();
            }
        };

        await _connection.StartAsync(cancellationToken);
        _logger.LogInformation("Connected to Cloud at {Url}", cloudUrl);
    }

    public async Task StopAsync()
    {
        if (_connection is not null)
        {
            await _connection.StopAsync();
        }
    }

    public async Task SendAsync(ConnectorEnvelope envelope, CancellationToken cancellationToken)
    {
        // Throws while the connection is missing, reconnecting or disconnected, so callers see one
        // exception type for all of these cases.
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            throw new InvalidOperationException("Cloud connection is not established.");
        }

        await _connection.SendAsync(HubMethodNames.ConnectorReceive, envelope, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }
    }
}
