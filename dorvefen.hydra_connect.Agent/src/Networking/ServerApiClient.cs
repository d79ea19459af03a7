/*
 * Sends JSON requests to the server's v2 API and turns the replies into typed results or
 * exceptions. Every public call goes through one private send path. That path checks the base
 * address, builds a fresh client with a ten-second timeout, and adds an optional bearer and a
 * correlation header. It logs a started event, then a succeeded, cancelled or failed event with
 * the elapsed time. Error bodies are reduced to one readable message, and a 503 carrying the
 * maintenance code becomes a classified server fault. Connection calls authenticate with the
 * settings' publisher secret and pairing calls with a poll token, while version, registration and
 * pairing creation send no bearer.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Diagnostics;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Networking;

public sealed class ServerApiClient
{
    private readonly ConnectionDiagnosticsLog _diagnostics;
    /// <summary>
    /// When this is null, each request uses a default HttpClient; otherwise each request gets a new
    /// handler from the factory, which is disposed together with its client.
    /// </summary>
    private readonly Func<HttpMessageHandler>? _handlerFactory;

    public ServerApiClient(ConnectionDiagnosticsLog? diagnostics = null, Func<HttpMessageHandler>? handlerFactory = null)
    {
        _diagnostics = diagnostics ?? new ConnectionDiagnosticsLog();
        _handlerFactory = handlerFactory;
    }

    /// <summary>
    /// An empty bearer means no Authorization header is set. A null attempt makes SendAsync create
    /// one with no short id.
    /// </summary>
    public Task<SystemVersionInfo> GetSystemVersionAsync(string serverUrl, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<SystemVersionInfo>(serverUrl, string.Empty, HttpMethod.Get, "/api/v2/system/version", "HTTP_VERSION", null, token, attempt);

    public Task<RegistrationResult> RegisterAsync(string serverUrl, string nickname, string accessToken,
        string deviceFingerprint, bool isPrivate, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<RegistrationResult>(serverUrl, string.Empty, HttpMethod.Post, "/api/v2/registrations", "HTTP_REGISTER",
            new RegistrationRequest(nickname, accessToken, deviceFingerprint, isPrivate), token, attempt);

    public Task<DiscordPairingCreateResult> CreateDiscordPairingAsync(string serverUrl, string accessToken,
        string deviceFingerprint, bool isPrivate, string deviceBindingHash, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<DiscordPairingCreateResult>(serverUrl, string.Empty, HttpMethod.Post, "/api/v2/discord/pairings", "HTTP_REGISTER",
            new DiscordPairingCreateRequest(accessToken, deviceFingerprint, isPrivate, deviceBindingHash), token, attempt);

    /// <summary>
    /// The pairing id is escaped as a single path segment, so a slash or question mark in it cannot
    /// change the route; the poll token is sent as the bearer.
    /// </summary>
    public Task<DiscordPairingStatusResult> GetDiscordPairingAsync(
        string serverUrl,
        string pairingId,
        string pollToken,
        CancellationToken token,
        ConnectionAttempt? attempt = null)
        => SendAsync<DiscordPairingStatusResult>(
            serverUrl,
            pollToken,
            HttpMethod.Get,
            $"/api/v2/discord/pairings/{Uri.EscapeDataString(pairingId)}",
            "HTTP_REGISTER",
            null,
            token,
            attempt);

    public Task<DiscordPairingStatusResult> CompleteDiscordPairingAsync(
        string serverUrl,
        string pairingId,
        string pollToken,
        string deviceBindingSecret,
        string browserHandoffProof,
        CancellationToken token,
        ConnectionAttempt? attempt = null,
        string? existingPublisherSecret = null)
        => SendAsync<DiscordPairingStatusResult>(
            serverUrl,
            pollToken,
            HttpMethod.Post,
            $"/api/v2/discord/pairings/{Uri.EscapeDataString(pairingId)}/complete",
            "HTTP_REGISTER",
            new DiscordPairingCompleteRequest(deviceBindingSecret, browserHandoffProof, existingPublisherSecret),
            token,
            attempt);

    /// <summary>
    /// When no attempt is passed, one is created from the settings' short id before sending.
    /// </summary>
    public Task<ConnectionInfo> GetConnectionAsync(AgentSettings settings, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<ConnectionInfo>(settings.ServerUrl, settings.PublisherSecret, HttpMethod.Get,
            "/api/v2/connection", "HTTP_CONNECTION_READ", null, token, attempt ?? ConnectionAttempt.Create(settings.ShortId));

    public Task<ConnectionInfo> UpdateConnectionAsync(AgentSettings settings, ConnectionUpdate update, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<ConnectionInfo>(settings.ServerUrl, settings.PublisherSecret, HttpMethod.Patch,
            "/api/v2/connection", "HTTP_CONNECTION_UPDATE", update, token, attempt ?? ConnectionAttempt.Create(settings.ShortId));

    public Task<AccessTokenResult> UpdateAccessTokenAsync(AgentSettings settings, string accessToken, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<AccessTokenResult>(settings.ServerUrl, settings.PublisherSecret, HttpMethod.Post,
            "/api/v2/connection/access-token", "HTTP_ACCESS_TOKEN_UPDATE", new AccessTokenUpdate(accessToken), token,
            attempt ?? ConnectionAttempt.Create(settings.ShortId));

    public Task<ViewerSessionsInfo> GetViewerSessionsAsync(AgentSettings settings, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<ViewerSessionsInfo>(settings.ServerUrl, settings.PublisherSecret, HttpMethod.Get,
            "/api/v2/connection/viewers", "HTTP_VIEWERS_READ", null, token,
            attempt ?? ConnectionAttempt.Create(settings.ShortId));

    public Task<ViewerSessionsInfo> DisconnectViewersAsync(AgentSettings settings, CancellationToken token, ConnectionAttempt? attempt = null)
        => SendAsync<ViewerSessionsInfo>(settings.ServerUrl, settings.PublisherSecret, HttpMethod.Post,
            "/api/v2/connection/viewers/disconnect", "HTTP_VIEWERS_DISCONNECT", null, token,
            attempt ?? ConnectionAttempt.Create(settings.ShortId));

    /// <summary>
    /// Declared with object? because a 204 reply returns default without reading a body; any other
    /// success still goes through JSON decoding and must not decode to null.
    /// </summary>
    public async Task DeleteConnectionAsync(AgentSettings settings, CancellationToken token, ConnectionAttempt? attempt = null) =>
        await SendAsync<object?>(settings.ServerUrl, settings.PublisherSecret, HttpMethod.Delete,
            "/api/v2/connection", "HTTP_CONNECTION_DELETE", null, token,
            attempt ?? ConnectionAttempt.Create(settings.ShortId));

    /// <summary>
    /// Returns the first non-blank string among the error, detail and title fields of a JSON object
    /// body, so {"detail":"Nickname taken"} gives "Nickname taken". A body that is not JSON, is not
    /// an object, or lacks those fields is returned trimmed. A blank body becomes a status message,
    /// e.g. "Server returned 502.".
    /// </summary>
    public static string ParseErrorDetail(string responseBody, int statusCode)
    {
        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            try
            {
                using var document = JsonDocument.Parse(responseBody);
                foreach (string property in new[] { "error", "detail", "title" })
                {
                    // The root-kind check runs inside the loop, so an array or plain-string JSON
                    // body skips all three names and falls through to the raw trimmed text.
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty(property, out var value) &&
                        value.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(value.GetString()))
                        return value.GetString()!;
                }
            }
            catch (JsonException)
            {
                // Non-JSON proxy bodies also carry operator-readable information.
            }

            return responseBody.Trim();
        }

        return $"Server returned {statusCode}.";
    }

    /// <summary>
    /// True only when the body is a JSON object whose code field is exactly the string
    /// "maintenance", compared case-sensitively; blank or non-JSON bodies give false instead of
    /// throwing.
    /// </summary>
    internal static bool IsMaintenanceUnavailable(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return false;
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("code", out var code) &&
                code.ValueKind == JsonValueKind.String &&
                string.Equals(code.GetString(), "maintenance", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns default only for 204 No Content; every other success must decode to a non-null T.
    /// Every exception is logged and then rethrown unchanged, so callers see the original exception
    /// type.
    /// </summary>
    private async Task<T?> SendAsync<T>(string serverUrl, string bearer, HttpMethod method, string path, string phase,
        object? body, CancellationToken token, ConnectionAttempt? attempt)
    {
        attempt ??= ConnectionAttempt.Create();
        long started = Stopwatch.GetTimestamp();
        // The transport label only feeds the log entries; an unparsable URL is labelled HTTPS here
        // and is rejected later by ValidateBaseUri.
        string transport = Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri? uri) &&
            uri.Scheme == Uri.UriSchemeHttp ? "HTTP" : "HTTPS";
        _diagnostics.Write(attempt, phase, "STARTED", transport, serverUrl);

        try
        {
            using HttpClient client = _handlerFactory is null
                ? new HttpClient()
                : new HttpClient(_handlerFactory(), disposeHandler: true);
            // Validation runs inside the try, so an invalid server URL is logged as FAILED before
            // its ArgumentException reaches the caller.
            client.BaseAddress = ValidateBaseUri(serverUrl);
            // The timeout covers the whole request. When it elapses, the caller's token is not
            // cancelled, so the resulting cancellation is logged by the FAILED branch rather than
            // as CANCELLED.
            client.Timeout = TimeSpan.FromSeconds(10);
            if (!string.IsNullOrEmpty(bearer))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            using var request = new HttpRequestMessage(method, path);
            // Sends the correlation id of the same attempt whose events are written to the
            // diagnostics log.
            request.Headers.TryAddWithoutValidation(Protocol.CorrelationIdHeader, attempt.CorrelationId);
            if (body is not null)
                request.Content = JsonContent.Create(body, options: Protocol.Json);

            using var response = await client.SendAsync(request, token);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read first because both the maintenance check and the error message
                // are derived from it.
                string responseBody = await response.Content.ReadAsStringAsync(token);
                // Only a 503 whose body carries the maintenance code becomes a classified fault;
                // other 503s become an HttpRequestException with the parsed message and the status
                // code.
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable && IsMaintenanceUnavailable(responseBody))
                    throw new ClassifiedConnectionException(ConnectionFaultDomain.ServerResponse, "SERVER_MAINTENANCE",
                        "Server maintenance is active.");
                throw new HttpRequestException(ParseErrorDetail(responseBody, (int)response.StatusCode),
                    null, response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                _diagnostics.Write(attempt, phase, "SUCCEEDED", transport, serverUrl,
                    duration: Stopwatch.GetElapsedTime(started));
                return default;
            }

            T? result = await response.Content.ReadFromJsonAsync<T>(Protocol.Json, token);
            // A JSON body of literal null decodes to null and is reported as an empty response.
            if (result is null)
                throw new InvalidDataException("Server returned an empty response.");
            _diagnostics.Write(attempt, phase, "SUCCEEDED", transport, serverUrl,
                duration: Stopwatch.GetElapsedTime(started));
            return result;
        }
        catch (OperationCanceledException ex) when (token.IsCancellationRequested)
        {
            _diagnostics.Write(attempt, phase, "CANCELLED", transport, serverUrl,
                duration: Stopwatch.GetElapsedTime(started), failure: ConnectionFaultClassifier.Classify(ex, phase, true));
            throw;
        }
        catch (Exception ex)
        {
            _diagnostics.Write(attempt, phase, "FAILED", transport, serverUrl,
                duration: Stopwatch.GetElapsedTime(started), failure: ConnectionFaultClassifier.Classify(ex, phase, false));
            throw;
        }
    }

    /// <summary>
    /// Trims surrounding spaces and trailing slashes, then requires HTTPS, or plain HTTP only on a
    /// loopback host such as localhost or 127.0.0.1. A value with credentials, a path, a query or a
    /// fragment throws ArgumentException.
    /// </summary>
    public static Uri ValidateBaseUri(string value)
    {
        if (!Uri.TryCreate(value.Trim().TrimEnd('/'), UriKind.Absolute, out Uri? uri))
            throw new ArgumentException("Server URL is invalid.");
        if (uri.Scheme != Uri.UriSchemeHttps &&
            (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            throw new ArgumentException("Server URL must use HTTPS (HTTP is allowed only for localhost).");
        // A parsed origin-only URI has the AbsolutePath "/", so any path segment fails this check
        // along with user info, a query or a fragment.
        if (!string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Server URL must contain only the server origin without credentials, path, query or fragment.");
        return uri;
    }
}
