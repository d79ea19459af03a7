/*
 * Runs one publishing session with the monitoring web service over a WebSocket: it connects with
 * bearer, version and capability headers, then loops reading changed telemetry snapshots and
 * sending sensor catalogs, samples, source status and watched log tails. A receive loop runs
 * alongside it on the same socket and handles log-watch and log-export control messages. Watch
 * requests are written into a shared LogWatchState, which the publish loop snapshots once a
 * second. Both loops send on one socket, so every send goes through a per-socket semaphore held in
 * a weak table. Each connection phase and source transition is logged under the attempt's
 * correlation id, and failures end the session by rethrowing to the caller.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Diagnostics;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.RemoteDesktop;
using dorvefen.hydra_connect.Agent.WireView;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Networking;

public sealed class TelemetryPublisher
{
    /// <summary>
    /// Maps each live socket to its send gate without keeping the socket alive. An entry exists
    /// only from just after connect until the session's finally block; a socket with no entry sends
    /// without a gate.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ClientWebSocket, SemaphoreSlim> PublisherSendGates = new();

    private readonly TelemetrySnapshotSource _telemetry;
    private readonly IHydraLogSource _logs;
    private readonly ConnectionDiagnosticsLog _diagnostics;
    /// <summary>
    /// Optional MCP status callback. When it is null, no periodic status refresh is sent and every
    /// status message carries a null McpStatus.
    /// </summary>
    private readonly Func<string>? _mcpStatus;

    /// <summary>
    /// Used only for the 30-second status probe in the publish loop, and only when the build does
    /// not follow HYDRA monitoring.
    /// </summary>
    private readonly HydraControlClient _control = new();

    /// <summary>
    /// Every dependency is optional and falls back to a default instance when null.
    /// </summary>
    public TelemetryPublisher(
        IHydraLogSource? logs = null,
        TelemetrySnapshotSource? telemetry = null,
        ConnectionDiagnosticsLog? diagnostics = null,
        Func<string>? mcpStatus = null)
    {
        _logs = logs ?? new HydraLogSource();
        _telemetry = telemetry ?? new TelemetrySnapshotSource();
        _diagnostics = diagnostics ?? new ConnectionDiagnosticsLog();
        _mcpStatus = mcpStatus;
    }

    /// <summary>
    /// Returns normally only when the socket leaves the Open state and the receive loop ends
    /// without error; that case is logged as DISCONNECTED. Cancellation and every other failure,
    /// during the connect or the session, are logged and then rethrown to the caller.
    /// </summary>
    public async Task RunConnectionAsync(
        AgentSettings settings,
        Action<AgentRuntimeState> report,
        CancellationToken cancellationToken,
        ConnectionAttempt? attempt = null)
    {
        // The attempt's correlation id is sent as a request header and appears on every
        // diagnostics entry of this session.
        attempt ??= ConnectionAttempt.Create(settings.ShortId);
        var started = Stopwatch.GetTimestamp();
        // The label is used only in diagnostics. A parseable http URL gives WS; https, any other
        // scheme or an unparseable URL gives WSS.
        var webSocketTransport = Uri.TryCreate(settings.ServerUrl, UriKind.Absolute, out var transportUri)
            && transportUri.Scheme == Uri.UriSchemeHttp
                ? "WS"
                : "WSS";
        _diagnostics.Write(attempt, "WEBSOCKET_CONNECT", "STARTED", webSocketTransport, settings.ServerUrl);
        var socket = new ClientWebSocket();
        try
        {
            Uri baseUri;
            UriBuilder builder;
            SourceStatusMessage sourceStatus;
            try
            {
                // Validation runs inside the try, so a bad server URL is logged as a failed
                // WEBSOCKET_CONNECT before the exception propagates.
                baseUri = ServerApiClient.ValidateBaseUri(settings.ServerUrl);
                // For example, an https base on port 8443 becomes wss on port 8443 at
                // /api/v2/publish/{ShortId}, with the query dropped. A default port is set to -1
                // so no explicit port appears in the URI.
                builder = new UriBuilder(baseUri)
                {
                    Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                    Port = baseUri.IsDefaultPort ? -1 : baseUri.Port,
                    Path = $"/api/v2/publish/{settings.ShortId}",
                    Query = string.Empty
                };
                // Request headers must be set before ConnectAsync, because the handshake is the
                // only request that carries them.
                socket.Options.SetRequestHeader("Authorization", $"Bearer {settings.PublisherSecret}");
                socket.Options.SetRequestHeader(Protocol.AgentVersionHeader, ProductVersion.Current);
                // Export capabilities are advertised only when the log source can export daily
                // logs. The receive loop rejects log_export requests that the worker will not
                // start.
                if (_logs is IHydraDailyLogExporter)
                    socket.Options.SetRequestHeader(
                        HydraLogExport.CapabilityHeader,
                        $"{HydraLogExport.Capability},{HydraLogExport.ZipCapability}");
                socket.Options.SetRequestHeader(Protocol.CorrelationIdHeader, attempt.CorrelationId);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                // Keeps the handshake's response status in HttpStatusCode for the failure below.
                socket.Options.CollectHttpResponseDetails = true;
                report(new AgentRuntimeState("Connecting to server …", false, false));

                await socket.ConnectAsync(builder.Uri, cancellationToken);
                _diagnostics.Write(
                    attempt,
                    "WEBSOCKET_CONNECT",
                    "SUCCEEDED",
                    webSocketTransport,
                    settings.ServerUrl,
                    Stopwatch.GetElapsedTime(started));
            }
            catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
            {
                _diagnostics.Write(
                    attempt,
                    "WEBSOCKET_CONNECT",
                    "CANCELLED",
                    webSocketTransport,
                    settings.ServerUrl,
                    Stopwatch.GetElapsedTime(started),
                    ConnectionFaultClassifier.Classify(exception, "WEBSOCKET_CONNECT", true));
                throw;
            }
            catch (Exception exception)
            {
                // HttpStatusCode holds the handshake response status, if one arrived. It is
                // classified together with the exception's type name.
                var failure = ConnectionFaultClassifier.ClassifyHttpStatus(
                    socket.HttpStatusCode,
                    exception.GetType().Name);
                _diagnostics.Write(
                    attempt,
                    "WEBSOCKET_CONNECT",
                    "FAILED",
                    webSocketTransport,
                    settings.ServerUrl,
                    Stopwatch.GetElapsedTime(started),
                    failure);
                throw;
            }
            report(new AgentRuntimeState("Server connected · waiting for HYDRA", true, false));
            // The linked source replaces the token for the rest of the session. The finally block
            // can then stop the receive loop, the export worker and any pending delay without
            // cancelling the caller's token.
            using var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationToken = connectionCancellation.Token;
            // The gate is registered before the receive loop starts, so from here on every send
            // from either loop is serialized.
            using var publisherSendGate = new SemaphoreSlim(1, 1);
            PublisherSendGates.Add(socket, publisherSendGate);
            var logWatch = new LogWatchState();
            // The export worker gets the session token and is disposed when the session scope
            // ends.
            await using var logExports = new HydraLogExportWorker(
                _logs,
                settings,
                cancellationToken);
            // Started but not awaited here. Its exceptions surface when the publish loop sees it
            // completed, or when the loop ends.
            var receiveTask = ReceiveControlsAsync(
                socket,
                logWatch,
                cancellationToken,
                logExports);
            // Signature of the last catalog sent. Null forces the catalog to be resent before the
            // next due sample.
            string? catalogSignature = null;
            // Write counter handed to ReadIfChanged. It stays null until the first read and is
            // reset to null after a source error.
            long? lastWriteCounter = null;
            var hydraWasAvailable = false;
            sourceStatus = SourceStatusMessage.Create(true, false, "hydra_waiting");
            string? lastMcpStatus = null;
            // MinValue makes the first pass send a status message at once when a callback is
            // present.
            var nextMcpStatus = DateTimeOffset.MinValue;
            // Sends the current sourceStatus with the latest MCP value. It records that value and
            // sets a 5-second deadline, so status is resent at least every 5 seconds and whenever
            // the callback's value changes.
            async Task PublishSourceStatusAsync()
            {
                var status = PrepareSourceStatus(sourceStatus, _mcpStatus?.Invoke());
                await SendAsync(socket, status, cancellationToken);
                lastMcpStatus = status.McpStatus;
                nextMcpStatus = DateTimeOffset.UtcNow.AddSeconds(5);
            }
            var hydraUnavailableReported = false;
            var hydraHadUnavailableTransition = false;
            // A 10 ms probe is used until the first snapshot supplies HYDRA's polling period.
            var probeDelayMs = 10;
            var nextStatusCheck = DateTimeOffset.MinValue;
            var lastUiReport = DateTimeOffset.MinValue;
            DateTimeOffset? lastHydraSuccessUtc = null;
            // A 1000 ms default gives a 5000 ms offline grace period until the first snapshot
            // arrives.
            var lastPollingPeriodMs = 1000;
            var publicationCadence = new TelemetryPublicationCadence(
                AgentBuild.WebsitePublicationInterval);
            // Staleness is measured from this connect time until HYDRA has produced at least one
            // read.
            var connectedUtc = DateTimeOffset.UtcNow;
            string? logCatalogSignature = null;
            // Maps each log path to its last uploaded "size|ticks" signature. Keys are
            // case-insensitive, matching the watched path set.
            var logSignatures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lastLogWatchVersion = 0L;
            var nextLogCheck = DateTimeOffset.MinValue;
            var sessionStarted = Stopwatch.GetTimestamp();
            try
            {
                while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    // Awaiting a completed receive task rethrows its error, such as a server close
                    // or an invalid control message, into the session catch.
                    if (receiveTask.IsCompleted)
                        await receiveTask;
                    var loopNow = DateTimeOffset.UtcNow;
                    // The callback is invoked every pass, so a changed MCP value is published
                    // within one probe interval rather than waiting for the 5-second refresh.
                    if (_mcpStatus is not null
                        && (loopNow >= nextMcpStatus
                            || !string.Equals(_mcpStatus(), lastMcpStatus, StringComparison.Ordinal)))
                    {
                        await PublishSourceStatusAsync();
                    }
                    if (loopNow >= nextLogCheck)
                    {
                        // Log discovery and tail uploads run at most once per second.
                        nextLogCheck = loopNow.AddSeconds(1);
                        try
                        {
                            var (watchedPaths, watchVersion) = logWatch.Snapshot();
                            // When the watch set changes, the signatures of the currently watched
                            // paths are dropped. Their tails are then resent even if the files are
                            // unchanged.
                            if (watchVersion != lastLogWatchVersion)
                            {
                                foreach (var path in watchedPaths)
                                    logSignatures.Remove(path);
                                lastLogWatchVersion = watchVersion;
                            }
                            logCatalogSignature = await PublishLogsAsync(
                                socket,
                                settings,
                                watchedPaths,
                                logSignatures,
                                logCatalogSignature,
                                cancellationToken);
                        }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                        {
                            // Log discovery and upload must never terminate live telemetry.
                        }
                    }
                    try
                    {
                        // The probe result is discarded and its listed errors are ignored; it runs
                        // at most every 30 seconds.
                        if (!AgentBuild.WebsiteFollowsHydraMonitoring && DateTimeOffset.UtcNow >= nextStatusCheck)
                        {
                            nextStatusCheck = DateTimeOffset.UtcNow.AddSeconds(30);
                            try { await _control.GetStatusAsync(cancellationToken); }
                            catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException) { }
                        }
                        TelemetrySnapshotRead? telemetryRead;
                        try
                        {
                            // InvalidDataException is not one of the availability types. An
                            // unexpected read error therefore skips the inner catch and ends the
                            // session as FAILED.
                            telemetryRead = _telemetry.ReadIfChanged(lastWriteCounter);
                        }
                        catch (Exception exception) when (IsUnexpectedRecoverableTelemetryError(exception))
                        {
                            throw new InvalidDataException("HYDRA telemetry source failed.", exception);
                        }
                        // Null means no new snapshot. Stale is reported once per outage, after the
                        // grace period has passed since the last success. For example, at a 1000
                        // ms polling period the grace is max(5000, 3000) = 5000 ms.
                        if (telemetryRead is null)
                        {
                            var lastSuccess = lastHydraSuccessUtc ?? connectedUtc;
                            if (!hydraUnavailableReported
                                && DateTimeOffset.UtcNow - lastSuccess >= GetOfflineGracePeriod(lastPollingPeriodMs))
                            {
                                hydraWasAvailable = false;
                                hydraHadUnavailableTransition = true;
                                hydraUnavailableReported = true;
                                _diagnostics.Write(
                                    attempt,
                                    "HYDRA_SOURCE",
                                    "FAILED",
                                    "LOCAL",
                                    settings.ServerUrl,
                                    null,
                                    new ConnectionFailure(
                                        ConnectionFaultDomain.LocalAgentOrUser,
                                        "HYDRA_DATA_STALE"));
                                sourceStatus = SourceStatusMessage.Create(true, false, "data_stale");
                                await PublishSourceStatusAsync();
                                report(new AgentRuntimeState(
                                    "HYDRA telemetry stale",
                                    true,
                                    false,
                                    "HYDRA stopped publishing new samples."));
                            }
                            await Task.Delay(probeDelayMs, cancellationToken);
                            // Continue skips the delay at the bottom of the loop, so each pass
                            // waits only once.
                            continue;
                        }
                        var normalized = telemetryRead.Snapshot;
                        // For example, a 1000 ms polling period gives 125, clamped to 50 ms; a 16
                        // ms period gives 2, clamped to 5 ms.
                        probeDelayMs = GetProbeIntervalMs(normalized.Catalog.Source.PollingPeriodMs);
                        lastHydraSuccessUtc = DateTimeOffset.UtcNow;
                        lastPollingPeriodMs = normalized.Catalog.Source.PollingPeriodMs;

                        // The first success after connect is not a recovery. Only a success after
                        // a reported stale or unavailable transition counts.
                        var recoveredFromUnavailable = !hydraWasAvailable
                            && hydraHadUnavailableTransition;
                        // The available status is stored on every read. It is sent at once only on
                        // recovery; otherwise it goes out with the MCP refresh, if there is one.
                        sourceStatus = SourceStatusMessage.Create(true, true);
                        if (recoveredFromUnavailable)
                            await PublishSourceStatusAsync();

                        if (publicationCadence.IsDue(
                            telemetryRead.WriteCounter,
                            normalized.CatalogSignature,
                            recoveredFromUnavailable))
                        {
                            // The catalog is sent before the sample whenever its signature differs
                            // from the last one sent, so the server receives sensor definitions
                            // before values that depend on them.
                            if (!string.Equals(catalogSignature, normalized.CatalogSignature, StringComparison.Ordinal))
                            {
                                await SendAsync(socket, normalized.Catalog, cancellationToken);
                                catalogSignature = normalized.CatalogSignature;
                            }
                            await SendAsync(socket, normalized.Sample, cancellationToken);
                            // The cadence is marked only after both sends succeed. If a send
                            // fails, the exception ends the session.
                            publicationCadence.MarkSent(telemetryRead.WriteCounter, normalized.CatalogSignature);
                        }
                        lastWriteCounter = telemetryRead.WriteCounter;

                        var reportedNow = DateTimeOffset.UtcNow;
                        // The UI is updated at once on the first success or on recovery, and after
                        // that at most every 250 ms.
                        if (!hydraWasAvailable
                            || reportedNow - lastUiReport >= TimeSpan.FromMilliseconds(250))
                        {
                            if (!hydraWasAvailable)
                                _diagnostics.Write(
                                    attempt,
                                    "HYDRA_SOURCE",
                                    hydraHadUnavailableTransition ? "RECOVERED" : "SUCCEEDED",
                                    "LOCAL",
                                    settings.ServerUrl);
                            hydraWasAvailable = true;
                            hydraHadUnavailableTransition = false;
                            lastUiReport = reportedNow;
                            report(new AgentRuntimeState(
                                "Live telemetry active",
                                true,
                                true,
                                null,
                                normalized.Sample.TimestampUtc,
                                normalized.Catalog.Sensors.Count,
                                normalized.Catalog.Source.AppVersion,
                                normalized.Catalog.Source.PollingPeriodMs));
                        }
                        // Clearing the flag lets the next stale period or error be reported again.
                        hydraUnavailableReported = false;
                    }
                    catch (Exception exception) when (IsHydraAvailabilityError(exception))
                    {
                        // If there has never been a success, the grace period counts as already
                        // elapsed, so the first error after connect is reported at once.
                        var gracePeriodElapsed = !lastHydraSuccessUtc.HasValue
                            || DateTimeOffset.UtcNow - lastHydraSuccessUtc.Value >= GetOfflineGracePeriod(lastPollingPeriodMs);
                        if (gracePeriodElapsed && !hydraUnavailableReported)
                        {
                            hydraWasAvailable = false;
                            hydraHadUnavailableTransition = true;
                            // Resetting the write counter and catalog signature makes the catalog
                            // and sample resend on the first successful read after the outage.
                            lastWriteCounter = null;
                            catalogSignature = null;
                            hydraUnavailableReported = true;
                            // FileNotFoundException is reported as missing shared memory; every
                            // other availability error is reported as a read failure.
                            var hydraFailureCode = exception is FileNotFoundException
                                ? "HYDRA_SHARED_MEMORY_UNAVAILABLE"
                                : "HYDRA_READ_FAILED";
                            var hydraStatusCode = exception is FileNotFoundException
                                ? "shared_memory_unavailable"
                                : "hydra_read_error";
                            _diagnostics.Write(
                                attempt,
                                "HYDRA_SOURCE",
                                "FAILED",
                                "LOCAL",
                                settings.ServerUrl,
                                null,
                                new ConnectionFailure(
                                    ConnectionFaultDomain.LocalAgentOrUser,
                                    hydraFailureCode,
                                    ExceptionType: exception.GetType().Name));
                            sourceStatus = SourceStatusMessage.Create(
                                true,
                                false,
                                hydraStatusCode);
                            await PublishSourceStatusAsync();
                            report(new AgentRuntimeState(
                                "HYDRA telemetry unavailable",
                                true,
                                false,
                                exception.Message));
                        }
                        // While HYDRA is failing, the loop retries every 250 ms. The next
                        // successful read overwrites this interval.
                        probeDelayMs = 250;
                    }
                    await Task.Delay(probeDelayMs, cancellationToken);
                }
                // The loop can end because the socket closed. Awaiting the receive task surfaces
                // its close error, which is normally a classified exception.
                await ObserveReceiveCompletionAsync(receiveTask);
                // If the loop ended because of cancellation, this raises it so the session is
                // logged as CANCELLED rather than DISCONNECTED.
                cancellationToken.ThrowIfCancellationRequested();
                _diagnostics.Write(
                    attempt,
                    "WEBSOCKET_SESSION",
                    "DISCONNECTED",
                    webSocketTransport,
                    settings.ServerUrl,
                    Stopwatch.GetElapsedTime(sessionStarted),
                    new ConnectionFailure(
                        ConnectionFaultDomain.Unknown,
                        "WEBSOCKET_CLOSED_WITHOUT_STATUS"));
            }
            catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
            {
                _diagnostics.Write(
                    attempt,
                    "WEBSOCKET_SESSION",
                    "CANCELLED",
                    webSocketTransport,
                    settings.ServerUrl,
                    Stopwatch.GetElapsedTime(sessionStarted),
                    ConnectionFaultClassifier.Classify(exception, "WEBSOCKET_SESSION", true));
                throw;
            }
            catch (Exception exception)
            {
                _diagnostics.Write(
                    attempt,
                    "WEBSOCKET_SESSION",
                    "FAILED",
                    webSocketTransport,
                    settings.ServerUrl,
                    Stopwatch.GetElapsedTime(sessionStarted),
                    ConnectionFaultClassifier.Classify(exception, "WEBSOCKET_SESSION"));
                throw;
            }
            finally
            {
                // The receive loop is cancelled and awaited before its gate is removed, so its
                // close acknowledgement never runs without the gate. Its outcome is ignored here.
                connectionCancellation.Cancel();
                try { await receiveTask; }
                catch { }
                PublisherSendGates.Remove(socket);
            }
        }
        finally
        {
            socket.Dispose();
        }
    }

    /// <summary>
    /// The record copy gets a fresh timestamp and the current MCP value; the stored status itself
    /// is not changed.
    /// </summary>
    internal static SourceStatusMessage PrepareSourceStatus(SourceStatusMessage status, string? mcpStatus)
        => status with
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            McpStatus = mcpStatus
        };

    /// <summary>
    /// Awaiting rethrows whatever ended the receive loop; a normal completion returns quietly.
    /// </summary>
    internal static async Task ObserveReceiveCompletionAsync(Task receiveTask)
    {
        await receiveTask;
    }

    /// <summary>
    /// The message is serialized with the protocol's JSON options. Anything over 1,048,576 bytes is
    /// rejected before the socket is used, and that error ends the session.
    /// </summary>
    private static async Task SendAsync<T>(ClientWebSocket socket, T message, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Protocol.Json);
        if (payload.Length > Protocol.MaximumMessageBytes)
        {
            throw new ClassifiedConnectionException(
                ConnectionFaultDomain.LocalAgentOrUser,
                "CLIENT_PAYLOAD_TOO_LARGE",
                "Normalized telemetry message exceeds 1 MiB.");
        }

        // Control and publication are independent loops. WebSocket permits a
        // receive and a send to proceed concurrently, but not two sends.
        if (!PublisherSendGates.TryGetValue(socket, out var gate))
        {
            // Only a socket with no registered gate takes this path.
            await socket.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken);
            return;
        }

        await gate.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns the new catalog signature for the caller to pass back next time. The signature joins
    /// only the paths with newlines, so a size or timestamp change does not resend the catalog;
    /// only a change in the file list or its order does.
    /// </summary>
    private async Task<string> PublishLogsAsync(
        ClientWebSocket socket,
        AgentSettings settings,
        IReadOnlySet<string> watchedPaths,
        Dictionary<string, string> knownSignatures,
        string? catalogSignature,
        CancellationToken cancellationToken)
    {
        var files = _logs.List();
        var descriptors = files.Select(static file => new LogFileDescriptor(file.Path, file.SizeBytes, file.LastWriteUtc)).ToArray();
        var currentCatalogSignature = string.Join('\n', descriptors.Select(static file => file.Path));
        if (!string.Equals(catalogSignature, currentCatalogSignature, StringComparison.Ordinal))
        {
            await SendAsync(socket, LogCatalogMessage.Create(descriptors), cancellationToken);
            catalogSignature = currentCatalogSignature;
            var activePaths = descriptors.Select(static file => file.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Signatures of files that no longer exist are dropped, so a file that reappears is
            // uploaded again.
            foreach (var path in knownSignatures.Keys.Where(path => !activePaths.Contains(path)).ToArray())
                knownSignatures.Remove(path);
        }

        // Signatures of paths that are no longer watched are dropped, so watching a path again
        // resends its tail.
        foreach (var path in knownSignatures.Keys.Where(path => !watchedPaths.Contains(path)).ToArray())
            knownSignatures.Remove(path);

        // The path check uses the watched set's own comparer, which is case-insensitive.
        foreach (var file in files.Where(file => watchedPaths.Contains(file.Path)))
        {
            // For example, a 2048-byte file gives "2048" followed by a bar and its UTC write
            // ticks. Any change in size or write time triggers a new upload.
            var signature = $"{file.SizeBytes}|{file.LastWriteUtc.UtcTicks}";
            if (knownSignatures.TryGetValue(file.Path, out var previous) && string.Equals(previous, signature, StringComparison.Ordinal))
                continue;

            var tail = _logs.Read(file.Path);
            // Secrets, tokens and the viewer URL from the settings are passed to the sanitizer
            // before the tail is sent.
            var sanitized = HydraLogSanitizer.Sanitize(tail.Content, [
                settings.PublisherSecret,
                settings.AccessToken,
                settings.WriteToken,
                settings.ViewerUrl
            ]);
            await SendAsync(
                socket,
                LogTailMessage.Create(
                    tail.Path,
                    tail.SizeBytes,
                    tail.LastWriteUtc,
                    tail.ReturnedLines,
                    tail.Truncated,
                    sanitized),
                cancellationToken);
            // The signature is recorded only after the send succeeds, so a failed upload is not
            // marked as done.
            knownSignatures[file.Path] = signature;
        }
        return currentCatalogSignature;
    }

    /// <summary>
    /// Any unknown type, invalid payload or rejected export ends the loop with an exception, which
    /// ends the whole session.
    /// </summary>
    private static async Task ReceiveControlsAsync(
        ClientWebSocket socket,
        LogWatchState logWatch,
        CancellationToken cancellationToken,
        HydraLogExportWorker? logExports = null)
    {
        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            var bytes = await ReadServerControlAsync(socket, cancellationToken);
            // Malformed JSON throws here, which also faults the receive task.
            using var document = JsonDocument.Parse(bytes);
            var type = document.RootElement.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;
            if (type == "log_export")
            {
                var exportRequest = JsonSerializer.Deserialize<LogExportRequestMessage>(
                    document.RootElement,
                    Protocol.Json);
                // A request that cannot be read, arrives without a worker, or is refused by
                // TryStart is treated as an unsupported control.
                if (exportRequest is null
                    || logExports is null
                    || !logExports.TryStart(exportRequest))
                    throw CreateUnsupportedControlException();
                continue;
            }
            if (type != "log_watch")
                throw CreateUnsupportedControlException();

            var watch = JsonSerializer.Deserialize<LogWatchMessage>(document.RootElement, Protocol.Json);
            // A watch request must name the protocol exactly and list at most 10 paths, each
            // non-blank and at most 512 characters long. An empty list is accepted and clears the
            // watch set.
            if (watch is null
                || watch.Protocol != Protocol.Version
                || watch.Paths is null
                || watch.Paths.Count > 10
                || watch.Paths.Any(path => string.IsNullOrWhiteSpace(path) || path.Length > Protocol.MaximumLogPathLength))
            {
                throw CreateUnsupportedControlException();
            }
            logWatch.Set(watch.Paths);
        }
    }

    /// <summary>
    /// Assembles one text message across its fragments into at most 16 KiB, the size of the receive
    /// buffer.
    /// </summary>
    internal static async Task<byte[]> ReadServerControlAsync(
        WebSocket socket,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            // On a server close, the close is acknowledged within 2 seconds, under the send gate
            // when one is registered, so it cannot overlap a publisher send. Acknowledgement
            // errors are ignored, and a classified exception carrying the close status is always
            // thrown.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                try
                {
                    if (socket is ClientWebSocket publisher
                        && PublisherSendGates.TryGetValue(publisher, out var gate))
                    {
                        await gate.WaitAsync(timeout.Token);
                        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Acknowledged", timeout.Token); }
                        finally { gate.Release(); }
                    }
                    else
                    {
                        await socket.CloseOutputAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Acknowledged",
                            timeout.Token);
                    }
                }
                catch (Exception exception) when (exception is WebSocketException or IOException
                    or OperationCanceledException or ObjectDisposedException) { }
                var failure = ConnectionFaultClassifier.ClassifyWebSocketClose(
                    result.CloseStatus,
                    result.CloseStatusDescription);
                throw new ClassifiedConnectionException(
                    failure.FaultDomain,
                    failure.FailureCode,
                    "Server closed the WebSocket connection.",
                    closeStatus: result.CloseStatus);
            }
            // Binary frames and messages that would exceed 16,384 bytes in total are rejected. For
            // example, fragments of 10 KiB and 8 KiB fail on the second fragment.
            if (result.MessageType != WebSocketMessageType.Text
                || message.Length + result.Count > buffer.Length)
            {
                throw new ClassifiedConnectionException(
                    ConnectionFaultDomain.ServerResponse,
                    "INVALID_SERVER_CONTROL",
                    "Invalid server control message.");
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return message.ToArray();
        }
    }

    /// <summary>
    /// The receive loop calls Set and the publish loop calls Snapshot. Set replaces the whole set
    /// instead of changing it, so a snapshot can be enumerated outside the lock.
    /// </summary>
    private sealed class LogWatchState
    {
        private readonly object _sync = new();
        private IReadOnlySet<string> _paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private long _version;

        public (IReadOnlySet<string> Paths, long Version) Snapshot()
        {
            lock (_sync) return (_paths, _version);
        }

        public void Set(IEnumerable<string> paths)
        {
            var replacement = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            lock (_sync)
            {
                // The version increases only on a real change. Resending the same paths in any
                // order or case does not force re-uploads.
                if (_paths.SetEquals(replacement))
                    return;
                _paths = replacement;
                _version++;
            }
        }
    }

    internal static ClassifiedConnectionException CreateUnsupportedControlException()
        => new(
            ConnectionFaultDomain.ServerResponse,
            "UNSUPPORTED_SERVER_CONTROL",
            "Unsupported server control message.");

    /// <summary>
    /// These exception types mean the HYDRA source is temporarily unavailable. The loop keeps
    /// running and reports the outage instead of failing the session.
    /// </summary>
    private static bool IsHydraAvailabilityError(Exception exception)
        => exception is FileNotFoundException
            or IOException
            or TimeoutException
            or UnauthorizedAccessException
            or JsonException;

    /// <summary>
    /// Any other error, except cancellation and out-of-memory, counts as a source fault. The caller
    /// wraps it so that it ends the session.
    /// </summary>
    private static bool IsUnexpectedRecoverableTelemetryError(Exception exception)
        => !IsHydraAvailabilityError(exception)
            && exception is not OperationCanceledException and not OutOfMemoryException;

    public static int GetProbeIntervalMs(int hydraPollingPeriodMs)
        => Math.Clamp(hydraPollingPeriodMs / 8, 5, 50);

    /// <summary>
    /// For example, a 2500 ms polling period gives 7500 ms. A zero or negative period is treated as
    /// 1 ms, giving the 5000 ms floor.
    /// </summary>
    public static TimeSpan GetOfflineGracePeriod(int hydraPollingPeriodMs)
        => TimeSpan.FromMilliseconds(Math.Max(
            5000,
            3L * Math.Max(1, hydraPollingPeriodMs)));
}
