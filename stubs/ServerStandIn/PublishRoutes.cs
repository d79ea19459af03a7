/*
 * Stand-in for the monitoring web server's agent side (part of the server stand-in, see
 * StandInServer.cs): the publishing WebSocket at /api/v2/publish/{shortId} and the log export
 * upload at /api/v2/log-export/{requestId}. The WebSocket takes the registration's publisher secret
 * as bearer and keeps every JSON message the agent sends (status, catalog, sample, log_catalog,
 * log_tail) with the handshake's headers; its session can send log_watch and log_export. A
 * malformed message closes it with 1007, a binary one with 1003, one over 1 MiB with 1009. An
 * upload must carry the upload token of an export request this server sent; each request is
 * answered once, and what came (body and X-Hydra-Log-* headers) is kept.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using dorvefen.hydra_connect.Contracts;
using static dorvefen.hydra_connect.ServerStandIn.ConnectionRoutes;

namespace dorvefen.hydra_connect.ServerStandIn;

internal static class PublishRoutes
{
    public static void MapPublishRoutes(this IEndpointRouteBuilder app, StandInState state)
    {
        app.Map("/api/v2/publish/{shortId}", async (string shortId, HttpContext context) =>
        {
            var registration = state.Find(shortId);
            if (registration is null) return Error(404, "Unknown connection.");
            if (Bearer(context) is not { } secret || !StandInState.Equal(secret, registration.PublisherSecret))
                return Error(401, "Invalid publisher secret.");
            if (!context.WebSockets.IsWebSocketRequest) return Error(400, "WebSocket required.");
            var headers = context.Request.Headers;
            var session = new PublishSession(shortId, await context.WebSockets.AcceptWebSocketAsync(), state,
                headers[Protocol.AgentVersionHeader].ToString(),
                headers[HydraLogExport.CapabilityHeader].ToString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                headers[Protocol.CorrelationIdHeader].ToString());
            state.SetSession(session);
            try { await session.ReceiveAsync(context.RequestAborted); }
            finally { state.RemoveSession(session); }
            return Results.Empty;
        });

        app.MapPost("/api/v2/log-export/{requestId}", async (string requestId, HttpContext context) =>
        {
            if (state.TakeExport(requestId, Bearer(context)) is not { } export) return Error(401, "Invalid upload token.");
            if (export.Request.ExpiresUtc <= DateTimeOffset.UtcNow) return Error(410, "Export request expired.");
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body, context.RequestAborted);
            if (body.Length > export.Request.MaximumBytes) return Error(413, "Upload too large.");
            var headers = context.Request.Headers;
            string? Header(string name) => headers.TryGetValue(name, out var value) ? value.ToString() : null;
            state.AddUpload(new LogExportUpload(requestId, export.ShortId, Header(HydraLogExport.FileNameHeader),
                Header(HydraLogExport.FormatHeader), Header(HydraLogExport.LastWriteHeader),
                Header(HydraLogExport.CapturedHeader), Header(HydraLogExport.ErrorHeader), body.ToArray()));
            return Results.NoContent();
        });
    }
}

public sealed class PublishSession(string shortId, WebSocket socket, StandInState state, string agentVersion,
    IReadOnlyList<string> capabilities, string correlationId)
{
    private readonly List<JsonElement> _received = [];
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public string ShortId => shortId;
    public string AgentVersion => agentVersion;
    public IReadOnlyList<string> Capabilities => capabilities;
    public string CorrelationId => correlationId;

    public IReadOnlyList<JsonElement> Received
    {
        get { lock (_received) return _received.ToArray(); }
    }

    /// <summary>Returns the first kept message of this type, waiting for it when none came yet.</summary>
    public async Task<JsonElement> WaitForAsync(string type, TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        while (true)
        {
            foreach (var message in Received)
                if (message.TryGetProperty("type", out var value) && value.GetString() == type)
                    return message;
            await Task.Delay(20, cancellation.Token);
        }
    }

    public Task SendLogWatchAsync(params string[] paths) => SendAsync(LogWatchMessage.Create(paths));

    /// <summary>
    /// Sends a request the agent accepts: issued now, expiring after the fixed 90 seconds. Only an
    /// agent that offered the export capability (the zip one for a zip request) is asked.
    /// </summary>
    public async Task<LogExportRequestMessage> RequestLogExportAsync(int maximumBytes = HydraLogExport.MaximumBytes,
        bool requireZip = false)
    {
        if (!capabilities.Contains(requireZip ? HydraLogExport.ZipCapability : HydraLogExport.Capability))
            throw new InvalidOperationException("The agent did not offer this log export.");
        var issued = DateTimeOffset.UtcNow;
        var request = new LogExportRequestMessage("log_export", Protocol.Version, Guid.NewGuid().ToString("N"),
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), maximumBytes,
            issued.AddSeconds(HydraLogExport.TimeoutSeconds), requireZip, issued);
        state.AddExport(request, shortId);
        await SendAsync(request);
        return request;
    }

    public async Task CloseAsync(WebSocketCloseStatus status, string description)
    {
        await _sendGate.WaitAsync();
        try { await socket.CloseOutputAsync(status, description, CancellationToken.None); }
        finally { _sendGate.Release(); }
    }

    private async Task SendAsync<T>(T message)
    {
        await _sendGate.WaitAsync();
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Protocol.Json),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _sendGate.Release(); }
    }

    internal async Task ReceiveAsync(CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            // CloseSent stays in the loop, so the agent's acknowledgement of a server close is read.
            while (socket.State is WebSocketState.Open or WebSocketState.CloseSent)
            {
                var result = await socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.CloseReceived)
                        await CloseAsync(WebSocketCloseStatus.NormalClosure, "");
                    return;
                }
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    await CloseAsync(WebSocketCloseStatus.InvalidMessageType, "Text only.");
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (message.Length > Protocol.MaximumMessageBytes)
                {
                    await CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message too big.");
                    return;
                }
                if (!result.EndOfMessage) continue;
                try
                {
                    using var document = JsonDocument.Parse(message.ToArray());
                    lock (_received) _received.Add(document.RootElement.Clone());
                }
                catch (JsonException)
                {
                    await CloseAsync(WebSocketCloseStatus.InvalidPayloadData, "Malformed message.");
                    return;
                }
                message.SetLength(0);
            }
        }
        // The agent never closes: on cancellation it drops the socket, which ends here as an abort.
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException) { }
    }
}
