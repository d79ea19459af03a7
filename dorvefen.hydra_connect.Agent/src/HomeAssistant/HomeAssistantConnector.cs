/*
 * Runs a background loop that connects a transport, publishes a retained discovery configuration
 * once per connection, then every second publishes sensor frames from the most recently observed
 * snapshot and keeps a retained availability topic at online or offline. Observe is the only
 * producer of data and simply replaces the latest snapshot with a timestamp, which the worker
 * reads without locking. ConfigureAsync and DisposeAsync take one semaphore and always stop the
 * running worker before changing anything, then Start launches a fresh worker bound to the current
 * settings. Status changes leave through Report and the Changed event.
 */
namespace dorvefen.hydra_connect.Agent.HomeAssistant;

internal sealed record HomeAssistantClientStatus(string? ServerVersion, bool ServerConnected, string McpStatus, bool? BotEnabled);

internal sealed class HomeAssistantConnector : IAsyncDisposable
{
    private readonly HomeAssistantSettingsStore _store;
    private readonly Func<IHomeAssistantTransport> _transportFactory;
    private readonly System.TimeProvider _timeProvider;
    private readonly Func<HomeAssistantClientStatus?> _clientStatus;
    private readonly Func<bool> _isAuthorized;
    /// <summary>
    /// Serializes ConfigureAsync and DisposeAsync so only one of them stops or restarts the worker
    /// at a time; RunAsync never takes it.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    private CancellationTokenSource? _runCancellation;
    private Task? _worker;
    /// <summary>
    /// Written by Observe and read by the worker through Volatile, each time as one whole record,
    /// so a snapshot and its timestamp are always read together.
    /// </summary>
    private ObservedSnapshot? _latest;
    /// <summary>
    /// Set only when the stored settings could not be read; it makes Start return early and
    /// ConfigureAsync throw, so within this class the defaults are never saved over the unreadable
    /// store.
    /// </summary>
    private readonly bool _loadFailed;
    private HomeAssistantSettings _settings;
    private HomeAssistantRuntimeState _state = new("NOT CONFIGURED", false, 0);

    public event Action? Changed;
    public HomeAssistantSettings Settings => Volatile.Read(ref _settings);
    public HomeAssistantRuntimeState State
    {
        get
        {
            var settings = Settings;
            // When enabled and configured but not authorized, the login message overrides whatever
            // the worker last reported, so callers see it without waiting for the worker's next
            // pass.
            return settings is not { Enabled: true, Configured: true } || _isAuthorized()
                ? Volatile.Read(ref _state)
                : new HomeAssistantRuntimeState("DISCORD LOGIN REQUIRED", false, 0);
        }
    }

    public HomeAssistantConnector(HomeAssistantSettingsStore store, Func<IHomeAssistantTransport> transportFactory, System.TimeProvider? timeProvider = null, Func<HomeAssistantClientStatus?>? clientStatus = null, Func<bool>? isAuthorized = null)
    {
        _store = store;
        _transportFactory = transportFactory;
        _timeProvider = timeProvider ?? System.TimeProvider.System;
        _clientStatus = clientStatus ?? (() => null);
        _isAuthorized = isAuthorized ?? (() => true);
        try
        {
            _settings = _store.Load();
            // Unconfigured takes precedence over disabled: Configured false with Enabled true
            // gives NOT CONFIGURED, the same rule ConfigureAsync uses.
            _state = new(_settings.Configured ? _settings.Enabled ? "CONNECTING" : "OFF" : "NOT CONFIGURED", false, 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _settings = HomeAssistantSettings.Create();
            _loadFailed = true;
            _state = new("SETTINGS UNREADABLE", false, 0);
        }
    }

    /// <summary>
    /// Freshness is later measured from this monotonic timestamp taken on arrival, not from any
    /// time carried inside the snapshot.
    /// </summary>
    public void Observe(Hydra.NormalizedSnapshot snapshot)
        => Volatile.Write(ref _latest, new ObservedSnapshot(snapshot, _timeProvider.GetTimestamp()));

    public void Start()
    {
        if (_loadFailed) return;
        var settings = Settings;
        // A call while a worker exists does nothing; the worker captures this settings value and
        // never sees later changes until it is stopped and started again.
        if (settings is not { Enabled: true, Configured: true } || _worker is not null) return;
        var cancellation = new CancellationTokenSource();
        _runCancellation = cancellation;
        _worker = Task.Run(() => RunAsync(settings, cancellation.Token));
    }

    public async Task ConfigureAsync(HomeAssistantSettings settings, CancellationToken token)
    {
        if (_loadFailed) throw new InvalidOperationException("Restore or repair the saved Home Assistant settings before configuring the connector.");
        // Unconfigured settings are forced to disabled instead of being validated, so a cleared
        // configuration can still be saved.
        settings = settings.Configured ? settings.Validate() : settings with { Enabled = false };
        await _operations.WaitAsync(token);
        try
        {
            if (settings.Enabled) EnsureAuthorized();
            if (settings.DeviceId != Settings.DeviceId) throw new ArgumentException("Device identity cannot be changed.");
            if (Settings.DiscoveryPrefixLocked && settings.DiscoveryPrefix != Settings.DiscoveryPrefix)
                throw new ArgumentException("Discovery prefix is fixed after initial setup to prevent duplicate Home Assistant entities.");
            // The lock only ever turns on: once configured settings have been saved, every later
            // save keeps it set.
            settings = settings with { DiscoveryPrefixLocked = Settings.DiscoveryPrefixLocked || settings.Configured };
            // The worker is stopped before saving so it cannot keep publishing under the old
            // settings; if saving fails, Start restarts it with the unchanged stored settings
            // before the exception propagates.
            await StopCoreAsync();
            try { _store.Save(settings); }
            catch { Start(); throw; }
            Volatile.Write(ref _settings, settings);
            Report(new(settings.Configured ? settings.Enabled ? "CONNECTING" : "OFF" : "NOT CONFIGURED", false, 0));
            Start();
        }
        finally { _operations.Release(); }
    }

    private async Task RunAsync(HomeAssistantSettings settings, CancellationToken token)
    {
        // Back-off between attempts runs 1, 2, 4, 8, 16, then stays at 30 seconds; it resets to 1
        // once a connection has lasted 30 seconds or after an authorization loss.
        var delaySeconds = 1;
        while (!token.IsCancellationRequested)
        {
            IHomeAssistantTransport? transport = null;
            // Gives each single publish its own 5-second limit linked to the run token, and
            // rechecks authorization first.
            async Task PublishWithTimeoutAsync(string topic, string payload, bool retain)
            {
                EnsureAuthorized();
                using var publishTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                publishTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                await transport!.PublishAsync(topic, payload, retain, publishTimeout.Token);
            }
            try
            {
                // No transport is created while unauthorized; continue passes through the finally
                // with a null transport and skips the back-off delay, so this polls once a second.
                if (!_isAuthorized())
                {
                    Report(new("DISCORD LOGIN REQUIRED", false, 0));
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                    continue;
                }
                transport = _transportFactory();
                Report(new("CONNECTING", false, 0));
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                    await transport.ConnectAsync(settings, connectTimeout.Token);
                }
                EnsureAuthorized();
                var connectionStarted = _timeProvider.GetTimestamp();
                // Availability starts as retained offline and turns online only after the first
                // frame batch has been sent.
                await PublishWithTimeoutAsync(settings.AvailabilityTopic, "offline", true);
                var online = false;
                HomeAssistantDiscovery.PublicationPlan? plan = null;
                do
                {
                    EnsureAuthorized();
                    var observed = Volatile.Read(ref _latest);
                    var snapshot = observed?.Snapshot ?? HomeAssistantDiscovery.EmptySnapshot();
                    // Grace is three polling periods clamped to 5 to 30 seconds: a 1000 ms period
                    // gives 3000 ms, raised to 5000 ms, while a 20000 ms period gives 60000 ms,
                    // cut to 30000 ms.
                    var grace = TimeSpan.FromMilliseconds(Math.Clamp(snapshot.Catalog.Source.PollingPeriodMs * 3L, 5000, 30000));
                    var fresh = observed is not null && _timeProvider.GetElapsedTime(observed.Timestamp) <= grace;
                    // The plan is built from whatever snapshot is current on the first pass,
                    // possibly the empty one, and is reused until this connection ends.
                    if (plan is null)
                    {
                        plan = HomeAssistantDiscovery.CreatePlan(settings, snapshot);
                        await PublishWithTimeoutAsync(settings.DiscoveryTopic, plan.Configuration, true);
                    }
                    // All frames of one batch share a single 5-second limit rather than one per
                    // frame.
                    using (var batchTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        batchTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                        foreach (var frame in plan.Frames(snapshot, fresh, _clientStatus()))
                        {
                            EnsureAuthorized();
                            await transport.PublishAsync(frame.Topic, frame.Payload, false, batchTimeout.Token);
                        }
                    }
                    // Freshness is checked again after the batch because slow publishing can push
                    // the snapshot past its grace; the frames already sent treated it as fresh,
                    // but availability drops to offline.
                    var expiredDuringBatch = fresh && _timeProvider.GetElapsedTime(observed!.Timestamp) > grace;
                    if (expiredDuringBatch)
                    {
                        fresh = false;
                        if (online) { await PublishWithTimeoutAsync(settings.AvailabilityTopic, "offline", true); online = false; }
                    }
                    // Online is published once per connection and again after an expiry; a
                    // snapshot already stale when the pass began is not an expiry, so it leaves
                    // availability online.
                    if (!expiredDuringBatch && !online) { await PublishWithTimeoutAsync(settings.AvailabilityTopic, "online", true); online = true; }
                    if (_timeProvider.GetElapsedTime(connectionStarted) >= TimeSpan.FromSeconds(30)) delaySeconds = 1;
                    EnsureAuthorized();
                    Report(new(fresh ? "SENSORS PUBLISHING · 1000 MS" : "MQTT CONNECTED · HYDRA UNAVAILABLE", true, plan.SensorCount));
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                } while (!token.IsCancellationRequested);
                // Reached only once the run token is cancelled; continue leaves through the
                // finally and the while condition then ends the loop.
                continue;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (DiscordRequiredException)
            {
                Report(new("DISCORD LOGIN REQUIRED", false, 0));
                delaySeconds = 1;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Report(new("MQTT CONNECTION FAILED · RETRYING", false, 0));
            }
            finally
            {
                // Cleanup uses its own 2-second token because the run token is usually already
                // cancelled here; the retained offline message goes out before disconnecting.
                using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    if (transport is not null)
                    {
                        await transport.PublishAsync(settings.AvailabilityTopic, "offline", true, cleanupTimeout.Token);
                        await transport.DisconnectAsync(cleanupTimeout.Token);
                    }
                }
                catch (Exception exception) when (exception is not OutOfMemoryException) { }
                if (transport is not null)
                {
                    try { await transport.DisposeAsync(); }
                    catch (Exception exception) when (exception is not OutOfMemoryException) { }
                }
            }
            // Cancellation during the back-off wait ends the loop instead of reporting a failure.
            try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            delaySeconds = Math.Min(30, delaySeconds * 2);
        }
    }

    private void Report(HomeAssistantRuntimeState state)
    {
        // Skips both the write and the event when the new state compares equal to the current one,
        // so the one-second loop does not raise Changed on every pass.
        if (Volatile.Read(ref _state) == state) return;
        Volatile.Write(ref _state, state);
        Changed?.Invoke();
    }

    private void EnsureAuthorized()
    {
        if (!_isAuthorized()) throw new DiscordRequiredException();
    }

    private async Task StopCoreAsync()
    {
        // Cancels first, then awaits the worker so its offline message and disconnect finish
        // before the caller saves or disposes; the loop catches its own cancellation, so this
        // await completes normally.
        _runCancellation?.Cancel();
        if (_worker is not null) await _worker;
        _worker = null;
        _runCancellation?.Dispose();
        _runCancellation = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting here means an in-progress ConfigureAsync, and any worker it restarts, completes
        // before the worker is stopped for good.
        await _operations.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _operations.Release(); }
        _operations.Dispose();
    }

    private sealed record ObservedSnapshot(Hydra.NormalizedSnapshot Snapshot, long Timestamp);
    /// <summary>
    /// Thrown by the authorization checks inside the loop and caught on its own, so the status
    /// shows login required and back-off resets to one second.
    /// </summary>
    private sealed class DiscordRequiredException() : InvalidOperationException("Connect Discord before connecting Home Assistant.");
}
