/*
 * Sends OpenHands requests over HTTP in one of two API styles, chosen by the ApiVersion option:
 * "v1" uses fixed /api/v1 routes, and anything else uses configurable legacy paths with a
 * {sessionId} placeholder. The constructor checks the base URL and configures the shared
 * HttpClient, and every request then goes through SendAsync, which adds JSON content and the key
 * headers. Creating a conversation on V1 can start a task that is polled until it reports a
 * conversation id. Response bodies from creation and event fetches are handed to
 * OpenHandsEventMapper for parsing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AgentPlatform.Connector;

/// <summary>Minimal REST client for a configurable OpenHands compatible local server.</summary>
public sealed class OpenHandsRestClient
{
    private readonly HttpClient _http;
    private readonly OpenHandsOptions _options;

    /// <summary>
    /// Any ApiVersion value other than "v1", null included, selects the legacy paths.
    /// </summary>
    private bool IsV1 => string.Equals(_options.ApiVersion, "v1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets BaseAddress and Timeout on the given HttpClient, which HttpClient rejects once it has
    /// sent a request, so a fresh instance must be passed. A bad or unaccepted URL throws before
    /// any property is changed.
    /// </summary>
    public OpenHandsRestClient(HttpClient http, OpenHandsOptions options)
    {
        _http = http;
        _options = options;

        if (!Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri))
        {
            throw new ArgumentException("OpenHands:BaseUrl debe ser una URL absoluta.", nameof(options));
        }

        // Refuse transports that would put the bearer key on the clear channel; plain HTTP is
        // allowed only for loopback so a same-host server still works.
        if (!IsTrustedBaseUrl(baseUri))
        {
            throw new InvalidOperationException(
                "OpenHands:BaseUrl debe usar HTTPS. Solo se permite HTTP para loopback (servidor local).");
        }

        _http.BaseAddress = baseUri;
        // A timeout of 0 or less is raised to one second.
        _http.Timeout = TimeSpan.FromSeconds(Math.Max(1, options.RequestTimeoutSeconds));
    }

    /// <summary>True for absolute URLs that are safe to send the API key to: HTTPS, or HTTP on loopback.</summary>
    public static bool IsTrustedBaseUrl(string? baseUrl)
    {
        return Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && IsTrustedBaseUrl(uri);
    }

    public static bool IsTrustedBaseUrl(Uri uri)
    {
        // Userinfo in the authority (http://127.0.0.1@evil.example) defeats loopback detection and
        // exfiltrates the key; reject it outright.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps
               || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    /// <summary>Creates a conversation and returns its conversation id.</summary>
    public async Task<string?> CreateConversationAsync(string initialUserMessage, CancellationToken cancellationToken)
    {
        // Both styles return null when the response holds no usable id, while a failing HTTP
        // status throws.
        if (IsV1)
        {
            return await CreateConversationV1Async(initialUserMessage, cancellationToken);
        }

        // The legacy creation response is read with ExtractSessionId, so any of its id key
        // spellings is accepted.
        var body = JsonSerializer.Serialize(new { initial_user_msg = initialUserMessage });
        using var response = await SendAsync(HttpMethod.Post, _options.CreateSessionPath, body, cancellationToken);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        return OpenHandsEventMapper.ExtractSessionId(text);
    }

    /// <summary>V1: POST /api/v1/app-conversations returns a start task; poll until ready.</summary>
    private async Task<string?> CreateConversationV1Async(string initialUserMessage, CancellationToken cancellationToken)
    {
        // A blank Repository is sent as an explicit null selected_repository.
        var body = JsonSerializer.Serialize(new
        {
            initial_message = new
            {
                content = new[] { new { type = "text", text = initialUserMessage ?? string.Empty } }
            },
            selected_repository = string.IsNullOrWhiteSpace(_options.Repository) ? null : _options.Repository
        });

        // Invalid JSON in the creation response throws JsonException from Parse, since nothing
        // here catches it.
        using (var response = await SendAsync(HttpMethod.Post, "/api/v1/app-conversations", body, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(cancellationToken);

            string? startId = null;
            string? conversationId = null;
            using (var document = JsonDocument.Parse(text))
            {
                var root = document.RootElement;
                startId = GetString(root, "id");
                conversationId = GetString(root, "app_conversation_id");
            }

            if (!string.IsNullOrWhiteSpace(conversationId))
            {
                return conversationId; // conversation already materialized
            }

            if (string.IsNullOrWhiteSpace(startId))
            {
                return null;
            }

            // Async start: poll GET /start-tasks?ids=<startId> until app_conversation_id appears.
            for (var attempt = 0; attempt < 120; attempt++)
            {
                // The delay runs before each poll, so with 120 attempts the wait lasts about two
                // minutes plus request time, and cancellation stops it between polls.
                await Task.Delay(1000, cancellationToken);
                var poll = $"/api/v1/app-conversations/start-tasks?ids={Uri.EscapeDataString(startId)}";
                using var pollResponse = await SendAsync(HttpMethod.Get, poll, null, cancellationToken);
                // Failed polls are retried on the next attempt without counting as errors.
                if (!pollResponse.IsSuccessStatusCode)
                {
                    continue;
                }

                var pollText = await pollResponse.Content.ReadAsStringAsync(cancellationToken);
                using var pollDoc = JsonDocument.Parse(pollText);
                var rootEl = pollDoc.RootElement;
                // The poll result may be an array, of which only the first entry is read, or a
                // single object. An empty array reaches GetString as a non-object and yields no
                // id, so polling continues.
                var first = rootEl.ValueKind == JsonValueKind.Array && rootEl.GetArrayLength() > 0
                    ? rootEl[0]
                    : rootEl;

                var status = GetString(first, "status");
                // Only an ERROR status ends polling early; any other status keeps waiting until an
                // id appears.
                if (string.Equals(status, "ERROR", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(GetString(first, "error") ?? "OpenHands no pudo iniciar la conversación.");
                }

                var found = GetString(first, "app_conversation_id");
                if (!string.IsNullOrWhiteSpace(found))
                {
                    return found;
                }
            }

            // Reached only after every attempt passed without an id or an ERROR status.
            throw new TimeoutException("OpenHands tardó demasiado en preparar la conversación.");
        }
    }

    public async Task SendMessageAsync(string sessionId, string text, CancellationToken cancellationToken)
    {
        if (IsV1)
        {
            // run = true is sent with the message, and the session id is escaped into the route.
            var payload = JsonSerializer.Serialize(new
            {
                role = "user",
                content = new[] { new { type = "text", text } },
                run = true
            });
            using var response = await SendAsync(HttpMethod.Post, $"/api/v1/app-conversations/{Uri.EscapeDataString(sessionId)}/send-message", payload, cancellationToken);
            response.EnsureSuccessStatusCode();
            return;
        }

        var body = JsonSerializer.Serialize(new { message = text });
        using var legacyResponse = await SendAsync(HttpMethod.Post, Fill(_options.SendMessagePathFormat, sessionId), body, cancellationToken);
        legacyResponse.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the raw response body, which ParseEvents can read in either API style. The V1 query
    /// asks for at most 100 events ordered by timestamp.
    /// </summary>
    public async Task<string> GetEventsAsync(string sessionId, CancellationToken cancellationToken)
    {
        // V1 search endpoint; falls back to the configured path for legacy servers.
        var path = IsV1
            ? $"/api/v1/conversation/{Uri.EscapeDataString(sessionId)}/events/search?limit=100&sort_order=TIMESTAMP"
            : Fill(_options.EventsPathFormat, sessionId);

        using var response = await SendAsync(HttpMethod.Get, path, null, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    public async Task InterruptAsync(string sessionId, CancellationToken cancellationToken)
    {
        // V1 has no interrupt call here, and the legacy call is skipped when no path is
        // configured.
        if (IsV1)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_options.InterruptPathFormat))
        {
            return;
        }

        // The response is disposed without a status check, so a failing status code does not throw
        // here.
        using var response = await SendAsync(HttpMethod.Post, Fill(_options.InterruptPathFormat, sessionId), "{}", cancellationToken);
    }

    /// <summary>
    /// Any exception, cancellation included, is reported as false rather than thrown.
    /// </summary>
    public async Task<bool> HealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            var path = IsV1 ? "/api/v1/app-conversations/search?limit=1" : _options.HealthPath;
            using var response = await SendAsync(HttpMethod.Get, path, null, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static string? GetString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Sends a request and returns the raw response. The caller owns disposing it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? body, CancellationToken cancellationToken)
    {
        // Paths starting with "/" are resolved against BaseAddress from the host root, so any path
        // segment in the base URL is replaced.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        // With no key set, requests go out without authentication headers. With a key, the Bearer
        // header is always sent and V1 also gets X-Access-Token.
        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
            if (IsV1)
            {
                request.Headers.TryAddWithoutValidation("X-Access-Token", _options.ApiKey);
            }
        }

        // ResponseHeadersRead returns once headers arrive, and the body is read later by the
        // caller from the returned response.
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    /// <summary>
    /// Example: "/api/conversations/{sessionId}/events" with id "a b" becomes
    /// "/api/conversations/a%20b/events". A format without the placeholder is returned unchanged.
    /// </summary>
    private static string Fill(string format, string sessionId) =>
        format.Replace("{sessionId}", Uri.EscapeDataString(sessionId), StringComparison.Ordinal);
}
