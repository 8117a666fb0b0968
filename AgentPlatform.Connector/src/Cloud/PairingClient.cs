/*
 * Sends the two enrollment requests, start and poll, as JSON POSTs and parses the JSON reply. Both
 * go through PostAsync, so a non-success status surfaces as an HttpRequestException from
 * EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using AgentPlatform.Contracts;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Connector.Cloud;

/// <summary>
/// HTTP client used during enrollment: start the offer and poll for approval.
/// </summary>
public sealed class PairingClient(IHttpClientFactory httpClientFactory)
{
    public const string HttpClientName = "cloud";

    public Task<PairingStartResponse> StartAsync(string cloudUrl, PairingStartRequest request, CancellationToken cancellationToken)
        => PostAsync<PairingStartRequest, PairingStartResponse>(cloudUrl, "/api/pairing/start", request, cancellationToken);

    public Task<PairingPollResponse> PollAsync(string cloudUrl, PairingPollRequest request, CancellationToken cancellationToken)
        => PostAsync<PairingPollRequest, PairingPollResponse>(cloudUrl, "/api/pairing/poll", request, cancellationToken);

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string cloudUrl, string path, TRequest body, CancellationToken cancellationToken)
    {
        // A client is taken from the factory on each call under the "cloud" name, so its settings
        // come from that named registration.
        using var client = httpClientFactory.CreateClient(HttpClientName);
        using var response = await client.PostAsJsonAsync(cloudUrl.TrimEnd('/') + path, body, cancellationToken);
        response.EnsureSuccessStatusCode();

        return (await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken))!;
    }
}
