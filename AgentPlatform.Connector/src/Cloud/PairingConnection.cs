/*
 * Keeps a SignalR connection to /hubs/pairing open while enrollment is pending, identified by the
 * device code in a request header. Approval and cancellation messages from the hub are forwarded
 * to the Approved and Cancelled events. Subscribers can attach before or after ConnectAsync,
 * because the handlers read the events only when a message arrives.
 */
using AgentPlatform.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace AgentPlatform.Connector.Cloud;

/// <summary>
/// Holds an open SignalR connection to the Cloud while an enrollment is pending, so the Connector learns about
/// dashboard approval immediately instead of polling.
/// </summary>
public sealed class PairingConnection(ILogger<PairingConnection> logger) : IAsyncDisposable
{
    private readonly ILogger<PairingConnection> _logger = logger;
    private HubConnection? _connection;

    public event Func<PairingApprovedPayload, Task>? Approved;
    public event Func<Task>? Cancelled;

    public async Task ConnectAsync(string cloudUrl, string deviceCode, CancellationToken cancellationToken)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(cloudUrl.TrimEnd('/') + "/hubs/pairing", options =>
            {
                // The device code is the only credential sent on this connection.
                options.Headers.Add("X-Pairing-Device", deviceCode);
            })
            .WithAutomaticReconnect()
            .Build();

        // With no subscriber, these handlers return a completed task.
        _connection.On<PairingApprovedPayload>(HubMethodNames.PairingApproved, payload => Approved?.Invoke(payload) ?? Task.CompletedTask);
        _connection.On(HubMethodNames.PairingCancelled, () => Cancelled?.Invoke() ?? Task.CompletedTask);

        await _connection.StartAsync(cancellationToken);
        _logger.LogInformation("Pairing connection established; waiting for approval");
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }
    }
}
