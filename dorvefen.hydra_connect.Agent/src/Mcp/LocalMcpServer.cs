/*
 * Runs a loopback-only HTTP endpoint that takes JSON-RPC POSTs at /mcp, passes each parsed body to
 * McpProtocolHandler and writes back its response. Every request first goes through a middleware
 * that answers 503 while suspended or stopped and 403 for a foreign Host or Origin. POSTs then
 * pass a non-blocking admission semaphore, a bounded body read and an active-call counter kept
 * under _requestSync. Start and stop are serialized by _lifecycleGate, and StopAsync closes
 * admission and waits for counted calls to finish before Kestrel is stopped and disposed.
 */
using System.Buffers;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Hydra;
using contracts = dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Mcp;

/// <summary>
/// Refuses every control operation with the same "unavailable" error.
/// </summary>
internal sealed class UnavailableMcpControlProvider : IMcpControlProvider
{
    private static InvalidOperationException Unavailable() => new("Local control is currently unavailable.");

    public McpClientState GetClientState() => throw Unavailable();

    public McpClientState SetStartWithWindows(bool enabled) => throw Unavailable();

    public McpClientState SetHydraAppPackFolder(string path) => throw Unavailable();

    public McpWireViewState GetWireViewState() => throw Unavailable();

    public McpWireViewBindingResult BindWireViewDevice(string portName) => throw Unavailable();

    public contracts.WireViewWriteResultMessage WriteWireView(
        string deviceId,
        string expectedRevision,
        string action,
        IReadOnlyList<double> values) => throw Unavailable();

    public contracts.Cb23StateMessage GetCb23State() => throw Unavailable();

    public contracts.Cb23CommandResultMessage ControlCb23(string action) => throw Unavailable();

    public contracts.YCruncherStateMessage GetYCruncherState() => throw Unavailable();

    public contracts.YCruncherResultMessage ControlYCruncher(
        string action,
        string? runId,
        contracts.YCruncherSettings? parameters) => throw Unavailable();

    public JsonElement InvokeHydraControl(string method, JsonElement parameters) => throw Unavailable();

    public JsonElement ValidateHydraControl(string method, JsonElement parameters) => throw Unavailable();
}

public sealed class LocalMcpServer : IAsyncDisposable
{
    /// <summary>
    /// One 256 KiB cap is applied twice: as Kestrel's request body limit and as the bound of the
    /// manual read loop in HandleAdmittedPostAsync.
    /// </summary>
    public const int MaximumRequestBytes = 256 * 1024;
    /// <summary>
    /// Sizes both the admission semaphore and the active-call counter check, so both gates allow
    /// the same number of calls.
    /// </summary>
    internal const int MaximumConcurrentCalls = 8;

    private readonly McpProtocolHandler _handler;
    private readonly int _port;
    /// <summary>
    /// Polled with a zero timeout, so a POST beyond the eighth concurrent one is refused at once
    /// instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _admission = new(MaximumConcurrentCalls, MaximumConcurrentCalls);
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards _acceptingRequests, _activeCalls and _callsDrained, which must change together for
    /// the drain in StopAsync to be exact.
    /// </summary>
    private readonly object _requestSync = new();
    private WebApplication? _application;
    /// <summary>
    /// Volatile because SetUpdateSuspended writes it without taking _requestSync.
    /// </summary>
    private volatile bool _suspended;
    private bool _acceptingRequests;
    private int _activeCalls;
    /// <summary>
    /// Replaced with a new source each time the call count rises from zero, and completed when the
    /// last call ends after admission was closed.
    /// </summary>
    private TaskCompletionSource? _callsDrained;

    /// <summary>
    /// Web defaults camel-case the handler's anonymous members and, unlike Protocol.Json, keep
    /// null properties, so a JSON-RPC error for an unusable request keeps "id": null.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJson = new(JsonSerializerDefaults.Web);

    public static int Port => 3000;
    public static string Endpoint => AgentBuild.LocalMcpEndpoint;

    public LocalMcpServer(
        IMcpTelemetryProvider? telemetry = null,
        IHydraLogSource? logs = null,
        IMcpControlProvider? controls = null,
        McpTelemetryHistory? history = null)
        : this(telemetry, logs, controls, Port, history)
    {
    }

    internal LocalMcpServer(
        IMcpTelemetryProvider? telemetry,
        IHydraLogSource? logs,
        IMcpControlProvider? controls,
        int port,
        McpTelemetryHistory? history = null)
    {
        if (port is < 1 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }
        _port = port;
        // Null telemetry and log sources get default implementations, while controls and history
        // are passed to the handler as given, possibly null.
        _handler = new McpProtocolHandler(telemetry ?? new HydraMcpTelemetryProvider(), logs ?? new HydraLogSource(), controls, history);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            await StartCoreAsync(cancellationToken);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task StartCoreAsync(CancellationToken cancellationToken)
    {
        // A second start while an application exists does nothing.
        if (_application is not null) return;
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            options.Limits.MaxRequestBodySize = MaximumRequestBytes;
            // Binds only the IPv4 loopback address, so the endpoint is not reachable from other
            // machines.
            options.Listen(IPAddress.Loopback, _port);
        });

        WebApplication application = builder.Build();
        application.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            // Headers are set before any early return, so 503, 403, 404 and 405 answers all carry
            // no-store and nosniff.
            if (_suspended || !IsAcceptingRequests())
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            // An empty Origin passes, so clients that send none are served as long as the Host
            // header is allowed.
            if (!IsAllowedHost(context.Request.Host.Host) || !IsAllowedOrigin(context.Request.Headers.Origin.ToString(), _port))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next(context);
        });
        application.MapPost("/mcp", HandlePostAsync);
        // GET and DELETE on /mcp answer 405 with Allow: POST; other paths reach the fallback and
        // get 404.
        application.MapGet("/mcp", static context => MethodNotAllowedAsync(context));
        application.MapDelete("/mcp", static context => MethodNotAllowedAsync(context));
        application.MapFallback(static context =>
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        });

        try
        {
            await application.StartAsync(cancellationToken);
            // The application is kept and admission opened only after Kestrel has started; on
            // failure it is disposed and the original exception rethrown with its stack trace.
            _application = application;
            lock (_requestSync) _acceptingRequests = true;
        }
        catch (Exception exception)
        {
            await application.DisposeAsync();
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    private async Task HandlePostAsync(HttpContext context)
    {
        if (!context.Request.HasJsonContentType())
        {
            context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
            return;
        }
        // WaitAsync(0) returns false immediately when all slots are held, giving a 503 with
        // Retry-After of one second.
        if (!await _admission.WaitAsync(0, context.RequestAborted))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            context.Response.Headers.RetryAfter = "1";
            return;
        }
        try
        {
            await HandleAdmittedPostAsync(context);
        }
        finally { _admission.Release(); }
    }

    private async Task HandleAdmittedPostAsync(HttpContext context)
    {
        // Renting one byte more than the limit lets the loop see an oversized body; the rented
        // array may be larger, so count marks the valid bytes.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(MaximumRequestBytes + 1);
        int count = 0;
        bool answered = false;
        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(3));
        try
        {
            using CancellationTokenSource requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, deadline.Token);
            // The linked token fires on client abort or on the three-second source, and
            // CancelAfter adds a five-second bound, so the earliest of these ends the read, the
            // parse and the handler's cancellable analysis calls. The answer itself is written
            // until the client aborts, so the result of a slow control call still reaches it.
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            Stream body = context.Request.Body;
            while (true)
            {
                int read = await body.ReadAsync(buffer.AsMemory(count, buffer.Length - count), requestTimeout.Token);
                if (read == 0) break;
                count += read;
                // With the 262,144-byte limit, a 262,145-byte body makes count exceed it and the
                // call ends with 413 without parsing.
                if (count > MaximumRequestBytes)
                {
                    context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }
            }
            // Admission is checked again under the lock because StopAsync or SetUpdateSuspended
            // may have changed it while the body was being read.
            lock (_requestSync)
            {
                if (!_acceptingRequests || _suspended)
                {
                    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    answered = true;
                    return;
                }
                if (_activeCalls >= MaximumConcurrentCalls)
                {
                    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    context.Response.Headers.RetryAfter = "1";
                    answered = true;
                    return;
                }
                // Only the call that raises the count from zero creates the completion source, so
                // StopAsync always finds one while calls are active; asynchronous continuations
                // keep the waiter from running inside the lock.
                if (_activeCalls++ == 0) _callsDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            try
            {
                // The stream covers only the bytes read, not the rest of the rented array.
                await using MemoryStream stream = new(buffer, 0, count, writable: false);
                using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: requestTimeout.Token);
                McpHttpResponse result = _handler.Handle(document.RootElement,
                    new McpRequestContext(context.Request.Headers["MCP-Protocol-Version"],
                        context.Request.Headers["Mcp-Method"], context.Request.Headers["Mcp-Name"]),
                    requestTimeout.Token);
                // A 202 result is sent with no body.
                if (result.StatusCode == StatusCodes.Status202Accepted)
                {
                    context.Response.StatusCode = StatusCodes.Status202Accepted;
                    answered = true;
                    return;
                }
                context.Response.StatusCode = result.StatusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                // Set before serializing, so a cancellation during the write does not replace the
                // status already chosen.
                answered = true;
                await JsonSerializer.SerializeAsync(context.Response.Body, result.Body, ResponseJson, context.RequestAborted);
                return;
            }
            finally
            {
                lock (_requestSync)
                {
                    _activeCalls = Math.Max(0, _activeCalls - 1);
                    // The decrement is clamped at zero, and the drain completes only once
                    // admission is closed and the last counted call has left.
                    if (!_acceptingRequests && _activeCalls == 0) _callsDrained?.TrySetResult();
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON gets HTTP 200 carrying a JSON-RPC parse error with a null id,
            // provided nothing was written yet.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status200OK;
                answered = true;
                context.Response.ContentType = "application/json; charset=utf-8";
                await JsonSerializer.SerializeAsync(context.Response.Body,
                    new { jsonrpc = "2.0", id = (JsonElement?)null, error = new { code = -32700, message = "Parse error" } },
                    ResponseJson, context.RequestAborted);
            }
        }
        catch (OperationCanceledException)
        {
            if (!answered && !context.Response.HasStarted)
            {
                // A client abort maps to 400; otherwise the timeout fired, which maps to 500. Both
                // apply only when no answer was chosen or sent.
                context.Response.StatusCode = context.RequestAborted.IsCancellationRequested
                    ? StatusCodes.Status400BadRequest
                    : StatusCodes.Status500InternalServerError;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private static Task MethodNotAllowedAsync(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
        context.Response.Headers.Allow = "POST";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only these two names pass, compared without regard to case; an IPv6 loopback literal such as
    /// [::1] is refused.
    /// </summary>
    public static bool IsAllowedHost(string host) =>
        string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the fixed public Port of 3000.
    /// </summary>
    public static bool IsAllowedOrigin(string origin) => IsAllowedOrigin(origin, Port);

    internal static bool IsAllowedOrigin(string origin, int port)
    {
        if (string.IsNullOrEmpty(origin)) return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttp || uri.Port != port)
            return false;
        return IsAllowedHost(uri.Host);
    }

    /// <summary>
    /// While set, the middleware and the post-read check answer 503; calls already past the second
    /// check run to completion.
    /// </summary>
    public void SetUpdateSuspended(bool suspended) => _suspended = suspended;

    private bool IsAcceptingRequests()
    {
        lock (_requestSync) return _acceptingRequests;
    }

    public async Task StopAsync()
    {
        await _lifecycleGate.WaitAsync();
        try
        {
            Task drained;
            lock (_requestSync)
            {
                _acceptingRequests = false;
                // A non-zero count implies _callsDrained was created by the call that raised it
                // from zero, so the null-forgiving access holds.
                drained = _activeCalls == 0 ? Task.CompletedTask : _callsDrained!.Task;
            }
            await drained;
            await StopCoreAsync();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task StopCoreAsync()
    {
        if (_application is null) return;
        using CancellationTokenSource shutdown = new(TimeSpan.FromSeconds(3));
        // Stop errors and a three-second timeout are ignored so that disposal always runs and
        // _application is cleared, letting a later StartAsync build a new host.
        try { await _application.StopAsync(shutdown.Token); }
        catch { }
        await _application.DisposeAsync();
        _application = null;
    }

    /// <summary>
    /// Disposal is a full StopAsync, including waiting for active calls to drain.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
