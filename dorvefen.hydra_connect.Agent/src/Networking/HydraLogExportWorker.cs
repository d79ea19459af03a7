/*
 * Runs at most one background log export at a time. It checks the request, reads and scrubs the
 * latest daily log within a deadline, optionally compresses it, and POSTs it to the server with
 * the request's bearer token. Read failures are sent as an empty body with an error code header,
 * transport failures are swallowed, and the byte buffers are zeroed at the end.
 */
using System.Net.Http.Headers;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Networking;

internal sealed class HydraLogExportWorker : IAsyncDisposable
{
    private readonly IHydraLogSource _source;
    private readonly AgentSettings _settings;
    private readonly CancellationToken _connectionToken;
    private readonly Func<HttpMessageHandler>? _handlerFactory;
    private Task _pending = Task.CompletedTask;

    public HydraLogExportWorker(
        IHydraLogSource source,
        AgentSettings settings,
        CancellationToken connectionToken,
        Func<HttpMessageHandler>? handlerFactory = null)
    {
        _source = source;
        _settings = settings;
        _connectionToken = connectionToken;
        _handlerFactory = handlerFactory;
    }

    public bool TryStart(LogExportRequestMessage request)
    {
        // A new request is refused while an earlier export is still running, and also when it is
        // no longer valid at the current UTC time.
        if (!_pending.IsCompleted || !request.IsValid(DateTimeOffset.UtcNow)) return false;
        _pending = Task.Run(() => ExportAsync(request), _connectionToken);
        return true;
    }

    private async Task ExportAsync(LogExportRequestMessage request)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_connectionToken);
        // Without an issue time, the deadline is the time left until expiry; with one, it is a
        // fixed 90 seconds.
        var remaining = request.IssuedUtc is null
            ? request.ExpiresUtc - DateTimeOffset.UtcNow
            : TimeSpan.FromSeconds(HydraLogExport.TimeoutSeconds);
        // CancelAfter rejects negative spans, so a request that has already expired gets 1 ms and
        // cancels almost at once; for example, an expiry 10 s ago gives 1 ms.
        cancellation.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1));
        byte[]? exported = null, sanitized = null, upload = null;
        try
        {
            HydraDailyLog? log = null;
            string? sourceError = null;
            try
            {
                if (!_settings.DiscordBotEnabled)
                    throw new HydraLogExportException("bot_disabled");
                if (_source is not IHydraDailyLogExporter dailyExporter)
                    throw new HydraLogExportException("unsupported_client");
                // In zip mode the source may be up to 64 MiB (67,108,864 bytes), because
                // compression must later bring it under MaximumBytes; plain text is capped at
                // MaximumBytes directly.
                var sourceLimit = request.RequireZip
                    ? HydraLogExport.MaximumSourceBytes
                    : request.MaximumBytes;
                try
                {
                    log = dailyExporter.ReadLatestDaily(sourceLimit, cancellation.Token);
                    exported = log.Bytes;
                    sanitized = HydraLogSource.SanitizeExport(exported, sourceLimit,
                        _settings.PublisherSecret,
                        _settings.AccessToken,
                        _settings.WriteToken,
                        _settings.ViewerUrl);
                }
                catch (HydraLogExportException exception)
                    when (request.RequireZip && exception.Code == "too_large")
                {
                    throw new HydraLogExportException("source_too_large");
                }
                cancellation.Token.ThrowIfCancellationRequested();
                upload = request.RequireZip
                    ? HydraLogSource.CompressExport(log, sanitized, request.MaximumBytes, cancellation.Token)
                    : sanitized;
            }
            catch (HydraLogExportException exception) { sourceError = exception.Code; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
            { sourceError = "read_failed"; }

            // Unless a factory is supplied, redirects and cookies are off. The client timeout is
            // infinite because the linked token carries the deadline.
            using var handler = _handlerFactory?.Invoke() ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            using var client = new HttpClient(handler)
            {
                BaseAddress = ServerApiClient.ValidateBaseUri(_settings.ServerUrl),
                Timeout = Timeout.InfiniteTimeSpan
            };
            using var message = new HttpRequestMessage(
                HttpMethod.Post,
                "/api/v2/log-export/" + request.RequestId);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.UploadToken);
            // upload is non-null whenever sourceError is null, since the only path out of the try
            // without an error assigns it.
            message.Content = new ByteArrayContent(sourceError is null ? upload! : []);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            if (sourceError is not null)
                message.Headers.Add(HydraLogExport.ErrorHeader, sourceError);
            else
            {
                message.Headers.Add(HydraLogExport.FileNameHeader, log!.FileName);
                // The format follows reference identity: without zip, upload is the sanitized
                // array itself, giving txt; compression returns another array, giving zip.
                message.Headers.Add(HydraLogExport.FormatHeader, ReferenceEquals(upload, sanitized) ? "txt" : "zip");
                message.Headers.Add(HydraLogExport.LastWriteHeader, log.LastWriteUtc.ToUniversalTime().ToString("O"));
                message.Headers.Add(HydraLogExport.CapturedHeader, log.CapturedUtc.ToUniversalTime().ToString("O"));
            }
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException or InvalidOperationException) { }
        finally
        {
            if (exported is not null) Array.Clear(exported);
            if (sanitized is not null && sanitized != exported) Array.Clear(sanitized);
            if (upload is not null && upload != sanitized) Array.Clear(upload);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Awaiting the last export lets it finish or cancel before disposal; only cancellation is
        // absorbed here.
        try { await _pending; }
        catch (OperationCanceledException) { }
    }
}
