/*
 * Runs the agent's whole lifetime. The constructor connects the settings store, the telemetry
 * source, the device connectors, the local tool server and the update manager, and Start launches
 * three background workers. Settings, runtime state and tool-server state are immutable records
 * kept behind one lock, and every change raises Changed. Each server-facing settings operation
 * holds one semaphore for its full duration. It refuses to run while an update is being prepared
 * or maintenance is active, then asks the server for its version before acting. A signalled
 * configuration change cancels and replaces a shared token, which wakes any waiting delay. Update
 * preparation suspends benchmarks, device writes and the tool server, and undoes all of that if
 * any step fails.
 */
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Diagnostics;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.Mcp;
using dorvefen.hydra_connect.Agent.Networking;
using dorvefen.hydra_connect.Agent.Updates;
using dorvefen.hydra_connect.Agent.WireView;
using dorvefen.hydra_connect.Agent.Benchmarks;
using dorvefen.hydra_connect.Agent.HomeAssistant;
using dorvefen.hydra_connect.Contracts;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace dorvefen.hydra_connect.Agent;

public sealed partial class AgentController : IAsyncDisposable
{
    private readonly AgentSettingsStore _store = new();
    private readonly StartupManager _startup = new();
    private readonly ConnectionDiagnosticsLog _connectionLog = new();
    private readonly ServerApiClient _api;
    private readonly TelemetryPublisher _publisher;
    private readonly HydraMcpTelemetryProvider _localTelemetry;
    private readonly TelemetrySnapshotSource _telemetry;
    private readonly McpTelemetryHistory _mcpHistory;
    private readonly HydraMonitoringDefaults _monitoringDefaults = new();
    private readonly IHydraLogSource _logs;
    private readonly LocalMcpServer _mcp;
    private readonly LocalMcpControlProvider _mcpControls;
    private readonly WireViewWriteGate _wireViewWriteGate;
    private readonly WireViewConnectionGate? _wireViewConnection;
    private readonly WireViewConnector? _wireViewConnector;
    private readonly IWireViewWriter _wireViewWriter;
    private readonly ICb23Controller _cb23;
    private readonly YCruncherController? _yCruncher;
    /// <summary>
    /// Set only after _cb23 has accepted the update suspension, so cancelling preparation resumes
    /// CB23 starts only when this controller was the one that suspended them.
    /// </summary>
    private bool _cb23UpdateReserved;
    private readonly AgentUpdateManager _updates;
    /// <summary>
    /// Guards _settings, _state, _mcpState, the version strings, _lastHydraSeenUtc and
    /// _updatePreparationInProgress, and also the swap of _configurationChanged for a new source.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Held through EnterSettingsOperationAsync for the whole of a settings-changing server
    /// operation, including its awaits, so registration, rotation, privacy changes and deletion
    /// never interleave.
    /// </summary>
    private readonly SemaphoreSlim _settingsOperationGate = new(1, 1);
    /// <summary>
    /// Serializes starting and stopping the local tool server between SetMcpEnabledAsync and the
    /// RunMcpAsync loop.
    /// </summary>
    private readonly SemaphoreSlim _mcpOperationGate = new(1, 1);
    /// <summary>
    /// Wake-up signal for RunMcpAsync with a maximum count of 1. Several preference changes made
    /// before the loop wakes therefore collapse into one re-apply.
    /// </summary>
    private readonly SemaphoreSlim _mcpChanged = new(0, 1);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Never reset, only replaced. Readers take its token under _sync and link it into their
    /// delays, so the next signalled change or update preparation wakes them.
    /// </summary>
    private CancellationTokenSource _configurationChanged = new();
    private Task? _worker;
    private Task? _mcpWorker;
    private Task? _localTelemetryWorker;
    private AgentSettings _settings;
    /// <summary>
    /// Starting runtime state shown before any server or local reading: not connected, app
    /// unavailable, zero sensors.
    /// </summary>
    private AgentRuntimeState _state = new("Not registered", false, false, null, null, 0, null);
    private LocalMcpRuntimeState _mcpState = new(false, LocalMcpServer.Endpoint, null);
    private string _latestAgentVersion = "";
    private string? _serverVersion;
    /// <summary>
    /// Time of the most recent report in which the app was available. Report compares it with the
    /// offline grace period to keep the last sample briefly visible.
    /// </summary>
    private DateTimeOffset? _lastHydraSeenUtc;
    /// <summary>
    /// True from the moment PrepareUpdateInstallationAsync passes its checks until
    /// CancelUpdateInstallationPreparation clears it. While set, server operations and connector
    /// actions are refused.
    /// </summary>
    private bool _updatePreparationInProgress;
    internal HomeAssistantConnector? HomeAssistant { get; }

    public event Action? Changed;

    /// <summary>
    /// Builds every component in dependency order. Settings load first because the auto-start
    /// reconcile at the end and several closures read them. Components receive getters instead of
    /// values, so they always see the current settings and state.
    /// </summary>
    public AgentController()
    {
        _api = new(_connectionLog);
        _settings = _store.Load();
        _logs = new HydraLogSource(ResolveHydraExecutablePath);
        // The gate exists only when the build enables the connector. When it is null, the
        // telemetry source, the write gate and the control provider all get no connection gate,
        // and no connector is created.
        _wireViewConnection = AgentBuild.WireViewConnectorEnabled
            ? new WireViewConnectionGate(() => ConnectorsAuthorized)
            : null;
        _telemetry = new(null, null, null, wireViewConnection: _wireViewConnection);
        if (_wireViewConnection is not null)
        {
            // The connector may act only while the client is registered and Discord-linked, no
            // update is being prepared, and the controller has not been disposed.
            _wireViewConnector = new(_telemetry, _wireViewConnection,
                new WireViewConnectorSettingsStore(), () => ConnectorsAuthorized &&
                !IsUpdatePreparationInProgress() && !_lifetime.IsCancellationRequested);
            _wireViewConnector.Changed += OnComponentChanged;
        }
        // The status callback builds its snapshot under _sync. Retries are allowed only while
        // ConnectorsAuthorized holds.
        HomeAssistant = new(new(),
            () => new HomeAssistantMqttTransport(),
            timeProvider: null,
            clientStatus: GetHomeAssistantClientStatus,
            isAuthorized: () => ConnectorsAuthorized);
        HomeAssistant.Changed += OnComponentChanged;
        // Every telemetry snapshot fans out to the MQTT connector and to the tool-server history
        // through these two subscriptions.
        _telemetry.SnapshotAvailable += HomeAssistant.Observe;
        _mcpHistory = new McpTelemetryHistory();
        _telemetry.SnapshotAvailable += snapshot => _mcpHistory.Record(snapshot);
        _localTelemetry = new(_telemetry);
        _wireViewWriteGate = new(_wireViewConnection);
        _wireViewWriter = new WireViewWriter();
        _cb23 = new Cb23Controller();
        _yCruncher = AgentBuild.YCruncherControlEnabled ? new(_cb23) : null;
        // The update manager reads maintenance mode through State each time, rather than keeping
        // its own copy.
        _updates = new(() => State.MaintenanceMode);
        _publisher = new(_logs, _telemetry, _connectionLog,
            GetMcpPublicationStatus);
        // The control provider receives the auto-start and app-pack setters, so tool-server
        // requests go through the same validation and persistence as the UI does.
        _mcpControls = new(() => Settings, () => State, () => UpdateState,
            SetAutoStart, SetHydraAppPackPath, _telemetry.WireViewBinding,
            _wireViewWriter, _wireViewWriteGate, _cb23,
            _telemetry.InvalidateWireViewConfiguration, _yCruncher,
            AgentBuild.HydraControlEnabled
                ? new HydraControlGateway(new HydraControlClient())
                : null, _wireViewConnection);
        _mcp = new(_localTelemetry, _logs, _mcpControls, _mcpHistory);
        _updates.Changed += OnComponentChanged;
        // StartupManager decides the effective auto-start value from the saved preference and the
        // startup entry. When that value differs, the store is written directly, because no
        // Changed listener can be attached while the constructor is still running.
        bool reconciledAutoStart = StartupManager.ReconcilePreference(_settings.AutoStart,
            () => _startup.SetEnabled(true), () => _startup.IsEnabled);
        if (reconciledAutoStart != _settings.AutoStart)
        {
            _settings = _settings with { AutoStart = reconciledAutoStart };
            _store.Save(_settings);
        }
    }

    /// <summary>
    /// Each accessor reads under _sync. The records are replaced with `with` and never mutated, so
    /// a returned snapshot stays consistent after the lock is released.
    /// </summary>
    public AgentSettings Settings { get { lock (_sync) return _settings; } }
    public AgentRuntimeState State { get { lock (_sync) return _state; } }
    public LocalMcpRuntimeState McpState { get { lock (_sync) return _mcpState; } }
    public string LatestAgentVersion { get { lock (_sync) return _latestAgentVersion; } }
    public string? ServerVersion { get { lock (_sync) return _serverVersion; } }
    public AgentUpdateState UpdateState => _updates.State;
    public string ConnectionLogDirectory => _connectionLog.DirectoryPath;

    /// <summary>
    /// Reads one settings snapshot, so both flags come from the same record even if another thread
    /// saves in between.
    /// </summary>
    internal bool ConnectorsAuthorized { get {
        var settings = Settings;
        return settings.IsRegistered && settings.DiscordLinked;
    } }
    internal bool WireViewConnected => _wireViewConnection?.IsConnected ?? false;
    internal bool WireViewConnectionRequested => _wireViewConnector?.Requested ?? false;
    internal WireViewSnapshot? WireViewSnapshot => _telemetry.LastWireView;
    /// <summary>
    /// Returns an empty list when no connector binding exists.
    /// </summary>
    internal IReadOnlyList<LocatedWireViewDevice> FindWireViewDevices() =>
        _telemetry.WireViewBinding?.GetState().AvailableDevices ?? [];
    /// <summary>
    /// Throws instead of silently succeeding when the build has no connector.
    /// </summary>
    internal Task ConnectWireViewAsync(string? portName) => (_wireViewConnector ??
        throw new InvalidOperationException("WireView connector is unavailable."))
        .ConnectAsync(portName, _lifetime.Token);
    internal Task DisconnectWireViewAsync() => _wireViewConnector?.DisconnectAsync(
        _lifetime.Token) ?? Task.CompletedTask;
    /// <summary>
    /// The ??= assignments keep a repeated Start from launching a second copy of any worker. The
    /// connectors and the update manager are started again on each call.
    /// </summary>
    public void Start()
    {
        HomeAssistant?.Start();
        _wireViewConnector?.Start();
        _worker ??= Task.Run(RunAsync);
        _mcpWorker ??= Task.Run(RunMcpAsync);
        _localTelemetryWorker ??= Task.Run(RunLocalTelemetryStatusAsync);
        _updates.Start();
    }

    /// <summary>
    /// Reported ready only while all three workers exist and are still running, and the update
    /// manager also reports startup health.
    /// </summary>
    internal bool IsReadyForUpdateHealth =>
        AreLocalWorkersReady(_worker, _mcpWorker, _localTelemetryWorker) &&
        _updates.IsReadyForStartupHealth;

    /// <summary>
    /// An empty array counts as not ready. A task that has completed counts as not ready whether it
    /// finished, faulted or was cancelled. For example, (running, null, running) gives false, and
    /// (running, running, faulted) gives false.
    /// </summary>
    internal static bool AreLocalWorkersReady(params Task?[] workers) =>
        workers.Length != 0 && workers.All(worker => worker is not null &&
            !worker.IsCompleted);

    /// <summary>
    /// Shuts down in dependency order. Connectors are detached and disposed before the workers are
    /// awaited, and the update manager, y-cruncher and CB23 are disposed after the workers end.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Starting this disposal before cancellation lets it run while the other parts shut down.
        // It is awaited only after the workers have ended.
        Task? yCruncherDisposal = _yCruncher?.DisposeAsync().AsTask();
        // Cancelling both sources ends the worker loops and wakes any delay linked to the
        // configuration token.
        _lifetime.Cancel();
        _configurationChanged.Cancel();
        if (_wireViewConnector is not null)
        {
            _wireViewConnector.Changed -= OnComponentChanged;
            await _wireViewConnector.DisposeAsync();
        }
        if (HomeAssistant is not null)
        {
            _telemetry.SnapshotAvailable -= HomeAssistant.Observe;
            HomeAssistant.Changed -= OnComponentChanged;
            await HomeAssistant.DisposeAsync();
        }
        // Worker failures, cancellation included, are swallowed, so shutdown always reaches the
        // remaining disposals.
        Task?[] workers = [_worker, _mcpWorker, _localTelemetryWorker];
        foreach (var worker in workers.Where(task => task is not null).Cast<Task>())
        {
            try { await worker; } catch { }
        }
        await _updates.DisposeAsync();
        if (yCruncherDisposal is not null) await yCruncherDisposal;
        await _cb23.DisposeAsync();
        _updates.Changed -= OnComponentChanged;
        _configurationChanged.Dispose();
        _lifetime.Dispose();
        _settingsOperationGate.Dispose();
    }

    public Task CheckForUpdatesAsync(bool allowMetered, CancellationToken token) =>
        _updates.CheckNowAsync(allowMetered, token);

    public Task DownloadUpdateOnMeteredConnectionAsync(CancellationToken token) =>
        _updates.DownloadOnMeteredConnectionAsync(token);

    /// <summary>
    /// Reserves everything an installation needs, in this order: the y-cruncher and CB23 start
    /// suspension, the update manager reservation, device writes, the tool server, and a
    /// configuration wake-up. It then asks the update manager for the prepared package. Any failure
    /// along the way rolls back through CancelUpdateInstallationPreparation and rethrows the
    /// original exception.
    /// </summary>
    public async Task<PreparedAgentUpdate> PrepareUpdateInstallationAsync(
        CancellationToken token)
    {
        // The check and the flag are set under one lock, so two concurrent callers cannot both
        // proceed. The second one gets the "already being prepared" error.
        lock (_sync)
        {
            if (_updatePreparationInProgress) throw new InvalidOperationException(
                "An update installation is already being prepared.");
            if (_state.MaintenanceMode) throw new InvalidOperationException(
                "Updates are paused during server maintenance.");
            _updatePreparationInProgress = true;
        }
        try
        {
            // A running stress test or benchmark refuses the suspension. The exception that
            // follows lands in the catch below, which clears the flag again.
            if (_yCruncher is not null && !_yCruncher.TrySuspendStartsForUpdate())
                throw new InvalidOperationException(
                    "Stop the active y-cruncher stress test before installing an update.");
            if (!_cb23.TrySuspendStartsForUpdate())
                throw new InvalidOperationException(
                    "Stop the active CB23 benchmark before installing an update.");
            _cb23UpdateReserved = true;
            _updates.ReserveInstallationPreparation();
            // Waits for any in-flight device write to finish before the installation continues.
            await _wireViewWriteGate.SuspendForUpdateAsync(token);
            _mcp.SetUpdateSuspended(true);
            // The source is cancelled but not replaced, so every reader keeps seeing cancellation
            // until the preparation is cancelled or the process ends.
            CancellationTokenSource currentConfiguration;
            lock (_sync) currentConfiguration = _configurationChanged;
            currentConfiguration.Cancel();
            return _updates.PrepareInstallation();
        }
        catch
        {
            CancelUpdateInstallationPreparation();
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no preparation is active, so it can be called from the failure path and by
    /// callers alike. Otherwise it clears the flag, resumes the tool server, device writes and
    /// benchmarks, releases the update reservation, and raises Changed.
    /// </summary>
    public void CancelUpdateInstallationPreparation()
    {
        lock (_sync)
        {
            if (!_updatePreparationInProgress) return;
            _updatePreparationInProgress = false;
            // Only a cancelled source is replaced. An untouched source stays, so code already
            // waiting on its token is not disturbed.
            if (_configurationChanged.IsCancellationRequested)
            {
                _configurationChanged.Dispose();
                _configurationChanged = new();
            }
        }
        _mcp.SetUpdateSuspended(false);
        _wireViewWriteGate.ResumeAfterUpdateFailure();
        if (_cb23UpdateReserved)
        {
            _cb23UpdateReserved = false;
            _cb23.ResumeStartsAfterUpdateFailure();
        }
        _yCruncher?.ResumeStartsAfterUpdateFailure();
        _updates.CancelInstallationPreparation();
        Changed?.Invoke();
    }

    /// <summary>
    /// Validates the URL and nickname locally, checks that the server is reachable and not in
    /// maintenance, then either registers a new connection or updates the existing one. Each
    /// outcome is written to the connection log.
    /// </summary>
    public async Task SaveConfigurationAsync(string serverUrl, string nickname,
        bool isPrivate, bool autoStart, CancellationToken token)
    {
        await using var settingsOperation = await EnterSettingsOperationAsync(token);
        EnsureServerOperationsAvailable();
        var connectionAttempt = ConnectionAttempt.Create();
        // The raw input is kept for the failure log, because serverUrl is normalized in place just
        // below.
        string requestedServerUrl = serverUrl;
        try
        {
            // Normalizes the URL to its validated absolute form without a trailing slash. That
            // way, later case-insensitive comparisons with the stored ServerUrl match whether or
            // not the user typed a slash.
            serverUrl = ServerApiClient.ValidateBaseUri(serverUrl).ToString().TrimEnd('/');
            if (!AgentBuild.IsAllowedServer(new Uri(serverUrl)))
                throw new ArgumentException(
                    "This client accepts only its configured server.");
            nickname = nickname.Trim();
            // Length is counted after trimming. "  ab  " becomes "ab" (2 characters) and fails; 24
            // characters pass and 25 fail.
            if (nickname.Length is < 3 or > 24) throw new ArgumentException(
                "Nickname must contain 3-24 characters.");
        }
        catch (ArgumentException error)
        {
            _connectionLog.Write(connectionAttempt, "CLIENT_CONFIGURATION", "FAILED",
                "LOCAL", requestedServerUrl,
                failure: ConnectionFaultClassifier.Classify(error,
                "CLIENT_CONFIGURATION", cancellationRequested: false));
            throw;
        }
        await EnsureServerOperationsAvailableAsync(serverUrl, token, connectionAttempt);
        var settings = Settings;
        // When memory says the client is unregistered, a registration already persisted for the
        // same server (compared case-insensitively) is adopted. This keeps the save from
        // registering a second connection.
        if (!settings.IsRegistered)
        {
            var persisted = _store.Load();
            if (persisted.IsRegistered && string.Equals(persisted.ServerUrl, serverUrl,
                StringComparison.OrdinalIgnoreCase))
            {
                lock (_sync) _settings = persisted;
                settings = persisted;
            }
        }
        connectionAttempt = connectionAttempt.WithShortId(settings.ShortId);
        // The path of the running executable wins over the saved one, so the stored path follows
        // the app after it moves.
        string? hydraPath = HydraInstallationLocator.FindRunningExecutablePath() ?? settings.HydraExecutablePath;
        // Moving a live registration to another server is refused and logged. The registration has
        // to be deleted first.
        if (settings.IsRegistered && !string.Equals(settings.ServerUrl, serverUrl, StringComparison.OrdinalIgnoreCase))
        {
            var error = new InvalidOperationException(
                "Delete the current registration before changing the server endpoint.");
            _connectionLog.Write(connectionAttempt, "CLIENT_CONFIGURATION", "FAILED",
                "LOCAL", serverUrl,
                failure: ConnectionFaultClassifier.Classify(error,
                "CLIENT_CONFIGURATION", cancellationRequested: false));
            throw error;
        }
        string? candidateAccessToken = null;
        string? candidateDeviceFingerprint = null;
        // A fresh access token and device fingerprint are created only for a new registration.
        // Updates keep the existing credentials.
        if (!settings.IsRegistered)
        {
            candidateAccessToken = DeviceIdentity.CreateAccessToken();
            candidateDeviceFingerprint = DeviceIdentity.GetFingerprint();
        }

        // The startup entry's state is captured before anything changes, so the catch below can
        // restore it if the server call or the save fails.
        bool previousAutoStart = _startup.IsEnabled;
        try
        {
            if (previousAutoStart != autoStart) _startup.SetEnabled(autoStart);
            if (!settings.IsRegistered)
            {
                var registration = await _api.RegisterAsync(serverUrl, nickname,
                    candidateAccessToken!, candidateDeviceFingerprint,
                    isPrivate, token, connectionAttempt);
                connectionAttempt = connectionAttempt.WithShortId(registration.ShortId);
                // The new settings start with an empty write token and an empty app-pack path, not
                // linked to Discord and with bot access on.
                var registered = new AgentSettings(serverUrl, registration.Nickname,
                    registration.ShortId, registration.PublisherSecret,
                    candidateAccessToken!, "", registration.ViewerUrl,
                    registration.IsPrivate, autoStart, hydraPath,
                    false, "", true, settings.McpEnabled);
                // If saving locally fails, the registration just created on the server is deleted.
                // Errors from that delete are ignored.
                try
                {
                    SaveSettings(registered);
                    _connectionLog.Write(connectionAttempt, "CLIENT_CONFIGURATION",
                        "SUCCEEDED", "LOCAL", serverUrl);
                }
                catch (Exception saveException)
                {
                    try
                    {
                        await _api.DeleteConnectionAsync(registered, CancellationToken.None,
                            connectionAttempt);
                    }
                    catch
                    {
                    }
                    // Rethrows the save failure with its original stack trace, never the exception
                    // from the cleanup delete.
                    ExceptionDispatchInfo.Capture(saveException).Throw();
                }
            }
            else
            {
                // The server's confirmed nickname, viewer URL and privacy replace the local
                // values, so the stored profile mirrors what the server accepted.
                var info = await _api.UpdateConnectionAsync(settings,
                    new ConnectionUpdate(nickname, isPrivate), token, connectionAttempt);
                SaveSettings(settings with { Nickname = info.Nickname, ViewerUrl = info.ViewerUrl,
                    IsPrivate = info.IsPrivate, AutoStart = autoStart,
                    HydraExecutablePath = hydraPath });
                _connectionLog.Write(connectionAttempt, "CLIENT_CONFIGURATION",
                    "SUCCEEDED", "LOCAL", serverUrl);
            }
        }
        catch
        {
            try
            {
                if (_startup.IsEnabled != previousAutoStart) _startup.SetEnabled(previousAutoStart);
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Pairs the device through a browser login. It creates a pairing that carries a hash of a
    /// fresh secret, opens the server-issued authorization URL, and polls until the pairing is
    /// registered, cancelled, invalid or expired. It then saves Discord-linked settings.
    /// </summary>
    public async Task RegisterWithDiscordAsync(string serverUrl, bool isPrivate,
        bool autoStart, Action<Uri>? showAuthorization, CancellationToken token)
    {
        await using var settingsOperation = await EnterSettingsOperationAsync(token);
        EnsureServerOperationsAvailable();
        if (!AgentBuild.DiscordOAuthEnabled) throw new InvalidOperationException(
            "Discord registration is unavailable in this build.");
        var current = Settings;
        // A client that is registered but not yet linked may continue. Its publisher secret is
        // passed on completion, so the server can link the existing profile.
        if (current.IsRegistered && current.DiscordLinked) throw new InvalidOperationException(
            "This client is already connected with Discord.");
        var serverUri = ServerApiClient.ValidateBaseUri(serverUrl);
        if (!AgentBuild.IsAllowedServer(serverUri))
        {
            throw new InvalidOperationException(
                "This client accepts only its configured server.");
        }
        serverUrl = serverUri.ToString().TrimEnd('/');
        var connectionAttempt = ConnectionAttempt.Create();
        await EnsureServerOperationsAvailableAsync(serverUrl, token, connectionAttempt);
        // A valid existing access token is reused. Only a missing or invalid one is replaced with
        // a new token.
        string accessToken = current.HasValidAccessToken
            ? current.AccessToken
            : DeviceIdentity.CreateAccessToken();
        string deviceFingerprint = AgentBuild.ScopeDeviceFingerprint(
            DeviceIdentity.GetFingerprint());
        string? hydraPath = HydraInstallationLocator.FindRunningExecutablePath()
            ?? current.HydraExecutablePath;
        bool previousAutoStart = _startup.IsEnabled;
        try
        {
            if (previousAutoStart != autoStart) _startup.SetEnabled(autoStart);
            // Thirty-two random bytes, encoded as unpadded base64url. Only the SHA-256 digest of
            // this text goes into the pairing request. The secret itself is sent only when the
            // pairing is completed.
            string deviceBindingSecret = Base64Url(
                RandomNumberGenerator.GetBytes(32));
            string deviceBindingHash = Base64Url(SHA256.HashData(
                Encoding.ASCII.GetBytes(deviceBindingSecret)));
            var pairing = await _api.CreateDiscordPairingAsync(serverUrl, accessToken,
                deviceFingerprint, isPrivate, deviceBindingHash, token, connectionAttempt);
            // The handoff is registered under this pairing id before the browser opens, so a proof
            // that arrives early is not missed. Disposing it ends the registration on every exit
            // path.
            using var handoff = DiscordPairingHandoffBroker.Register(pairing.PairingId);
            var authorizationUri = ValidateDiscordAuthorizeUrl(
                pairing.AuthorizeUrl, serverUri);
            // Without a callback, the system shell opens the URL in the default browser.
            if (showAuthorization is null)
                Process.Start(new ProcessStartInfo(authorizationUri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            else showAuthorization(authorizationUri);
            // The server's expiry is clamped to 30–600 seconds: 10 becomes 30, and 900 becomes
            // 600.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(
                Math.Clamp(pairing.ExpiresInSeconds, 30, 600));
            RegistrationResult? registration = null;
            while (DateTimeOffset.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                var pairingStatus = await _api.GetDiscordPairingAsync(serverUrl,
                    pairing.PairingId, pairing.PollToken, token, connectionAttempt);
                // Once the local proof has arrived, every pass also completes the pairing with the
                // secret and the proof, and that response replaces the polled status. The await
                // cannot block because the task has already succeeded.
                if (handoff.Proof.IsCompletedSuccessfully)
                    pairingStatus = await _api.CompleteDiscordPairingAsync(serverUrl,
                        pairing.PairingId, pairing.PollToken, deviceBindingSecret,
                        await handoff.Proof, token, connectionAttempt,
                        current.IsRegistered ? current.PublisherSecret : null);
                if (string.Equals(pairingStatus.Status, "registered",
                    StringComparison.Ordinal) && pairingStatus.Registration is not null)
                {
                    registration = pairingStatus.Registration;
                    break;
                }
                if (string.Equals(pairingStatus.Status, "cancelled",
                    StringComparison.Ordinal))
                    throw new OperationCanceledException(
                        "Discord authorization was cancelled.");
                // Any other status ends the login as invalid server data. So does "registered"
                // without a registration object, because it matches neither of the two accepted
                // waiting states.
                if (!string.Equals(pairingStatus.Status, "pending",
                    StringComparison.Ordinal) && !string.Equals(pairingStatus.Status,
                    "awaiting_client", StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Server returned an invalid Discord pairing state.");
                // Sleeps up to one second, or less when the proof arrives; once it has arrived,
                // the full second. A cancelled token ends the delay task without throwing here, and
                // ThrowIfCancellationRequested at the top of the loop raises it.
                var delay = Task.Delay(TimeSpan.FromSeconds(1), token);
                await Task.WhenAny(delay, handoff.Proof.IsCompleted ? delay : handoff.Proof);
            }
            if (registration is null) throw new TimeoutException(
                "Discord login expired. Start a new login.");
            connectionAttempt = connectionAttempt.WithShortId(registration.ShortId);
            // The same connection requires an existing registration with an identical short id.
            // Only then are the write token and the bot preference carried over; otherwise the
            // write token is empty and bot access defaults to enabled.
            bool sameConnection = current.IsRegistered && string.Equals(current.ShortId,
                registration.ShortId, StringComparison.Ordinal);
            string writeToken = sameConnection && current.HasValidWriteToken
                ? current.WriteToken : "";
            var settings = new AgentSettings(serverUrl, registration.Nickname,
                registration.ShortId, registration.PublisherSecret,
                accessToken, writeToken, registration.ViewerUrl, registration.IsPrivate,
                autoStart, hydraPath, true, current.HydraAppPackPath,
                sameConnection ? current.DiscordBotEnabled : true, current.McpEnabled);
            SaveSettings(settings);
        }
        catch
        {
            try
            {
                if (_startup.IsEnabled != previousAutoStart) _startup.SetEnabled(previousAutoStart);
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Accepts only an absolute https URL whose scheme, host and port match the server's (compared
    /// case-insensitively). The path must be exactly /auth/discord/start, the query non-blank, and
    /// there must be no fragment and no user info. Anything else throws, so the browser only ever
    /// opens the registered server's login route.
    /// </summary>
    private static Uri ValidateDiscordAuthorizeUrl(string value, Uri serverUri)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(uri.GetLeftPart(UriPartial.Authority),
                serverUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.Equals("/auth/discord/start", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(uri.Query) || uri.Fragment.Length != 0 ||
            uri.UserInfo.Length != 0)
            throw new InvalidDataException(
                "Server returned an invalid Discord authorization URL.");
        return uri;
    }

    /// <summary>
    /// Makes standard base64 URL-safe: padding is dropped, '+' becomes '-' and '/' becomes '_'. For
    /// example, 32 bytes encode to 44 characters ending in one '=', which leaves 43.
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The new token is sent to the server first and stored only after the server accepts it. If
    /// the registration changed meanwhile, the update returns the current settings unchanged, so
    /// nothing is written and Changed is not raised.
    /// </summary>
    public async Task RotateAccessTokenAsync(CancellationToken token)
    {
        await using var settingsOperation = await EnterSettingsOperationAsync(token);
        EnsureServerOperationsAvailable();
        var settings = EnsureRegistered();
        await EnsureServerOperationsAvailableAsync(settings.ServerUrl, token,
            ConnectionAttempt.Create(settings.ShortId));
        string accessToken = DeviceIdentity.CreateAccessToken();
        var result = await _api.UpdateAccessTokenAsync(settings, accessToken, token);
        UpdateSettings(current =>
        {
            if (!SameRegistration(current, settings)) return current;
            return current with { AccessToken = accessToken, ViewerUrl = result.ViewerUrl,
                IsPrivate = result.IsPrivate };
        });
    }

    /// <summary>
    /// Only the privacy flag is sent; the null nickname leaves the name alone. The server's reply,
    /// including its nickname and viewer URL, is stored only if the same registration is still
    /// current.
    /// </summary>
    public async Task SetProfilePrivacyAsync(bool isPrivate, CancellationToken token)
    {
        await using var settingsOperation = await EnterSettingsOperationAsync(token);
        EnsureServerOperationsAvailable();
        var settings = EnsureRegistered();
        await EnsureServerOperationsAvailableAsync(settings.ServerUrl, token,
            ConnectionAttempt.Create(settings.ShortId));
        var updated = await _api.UpdateConnectionAsync(settings,
            new ConnectionUpdate(null, isPrivate), token,
            ConnectionAttempt.Create(settings.ShortId));
        UpdateSettings(current =>
        {
            if (!SameRegistration(current, settings)) return current;
            return current with { Nickname = updated.Nickname, ViewerUrl = updated.ViewerUrl, IsPrivate = updated.IsPrivate };
        });
    }

    /// <summary>
    /// Requires a Discord link. The server must echo the requested value: a mismatch throws, and
    /// nothing is stored.
    /// </summary>
    public async Task SetDiscordBotEnabledAsync(bool enabled, CancellationToken token)
    {
        await using var settingsOperation = await EnterSettingsOperationAsync(token);
        EnsureServerOperationsAvailable();
        var settings = EnsureRegistered();
        if (!settings.DiscordLinked) throw new InvalidOperationException(
            "Connect Discord before changing bot access.");
        await EnsureServerOperationsAvailableAsync(settings.ServerUrl, token,
            ConnectionAttempt.Create(settings.ShortId));
        var updated = await _api.UpdateConnectionAsync(settings,
            new ConnectionUpdate(null, null, enabled), token,
            ConnectionAttempt.Create(settings.ShortId));
        if (updated.DiscordBotEnabled != enabled)
        {
            throw new InvalidOperationException(
                "The server did not confirm bot access. Update HYDRA Connect and try again.");
        }
        UpdateSettings(current =>
        {
            if (!SameRegistration(current, settings)) return current;
            // This change is signalled, so waiting loops wake and pick up the new bot setting.
            return current with { DiscordBotEnabled = enabled };
        }, signalConfigurationChange: true);
    }

    /// <summary>
    /// Requires a registration but makes no server call and does not take the settings gate.
    /// RecoveryBundle alone produces the password-protected bytes.
    /// </summary>
    public byte[] ExportRecovery(string password)
    {
        var settings = EnsureRegistered();
        return RecoveryBundle.Export(settings, password);
    }

    /// <summary>
    /// A registration with a different short id must be deleted first. An unregistered client, or
    /// one with the same short id, may import. Auto-start, the app-pack path and the tool-server
    /// preference always stay local. An empty restored executable path falls back to the current
    /// one.
    /// </summary>
    public void ImportRecovery(ReadOnlySpan<byte> document, string password)
    {
        var restored = RecoveryBundle.Import(document, password);
        var current = Settings;
        if (current.IsRegistered && !string.Equals(current.ShortId, restored.ShortId,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Delete the current registration before importing a different connection.");
        }
        SaveSettings(restored with
        {
            AutoStart = current.AutoStart,
            HydraExecutablePath = string.IsNullOrEmpty(restored.HydraExecutablePath)
                ? current.HydraExecutablePath : restored.HydraExecutablePath,
            HydraAppPackPath = current.HydraAppPackPath,
            McpEnabled = current.McpEnabled
        });
    }

    /// <summary>
    /// Gated by the build flag and by a Discord-linked registration. The link is checked again
    /// inside the update against the latest settings. No configuration change is signalled, so the
    /// workers keep running undisturbed.
    /// </summary>
    public void SetHydraAppPackPath(string path)
    {
        if (!AgentBuild.AppPackSettingsEnabled) throw new InvalidOperationException(
            "APP PACK selection is not enabled in this client.");
        var settings = Settings;
        if (!settings.IsRegistered || !settings.DiscordLinked)
        {
            throw new InvalidOperationException(
                "Discord login is required before selecting the APP PACK folder.");
        }
        var normalized = HydraAppPackFolder.NormalizeExisting(path);
        UpdateSettings(current =>
        {
            if (!SameRegistration(current, settings) || !current.DiscordLinked) return current;
            return current with { HydraAppPackPath = normalized };
        }, signalConfigurationChange: false);
    }


    /// <summary>
    /// Collects one diagnostics record without throwing for common failures. HTTP, I/O and
    /// invalid-data errors become the detail text, while other exception types still propagate. The
    /// placeholder strings remain when the client is unregistered or the version request fails.
    /// </summary>
    public async Task<AgentDiagnostics> GetDiagnosticsAsync(CancellationToken token)
    {
        var settings = Settings;
        var state = State;
        var mcp = McpState;
        string serverVersion = "UNAVAILABLE";
        string minimumAgentVersion = "UNKNOWN";
        string compatibility = "NOT CHECKED";
        string detail = state.Detail ?? "";
        bool maintenanceMode = state.MaintenanceMode; int viewers = 0; long? latencyMs = null;
        if (settings.IsRegistered)
        {
            var diagnosticsAttempt = ConnectionAttempt.Create(settings.ShortId);
            try
            {
                // The latency covers only the version request, not the viewer request that
                // follows.
                var started = Stopwatch.GetTimestamp();
                var version = await _api.GetSystemVersionAsync(settings.ServerUrl, token,
                    diagnosticsAttempt);
                var latency = Stopwatch.GetElapsedTime(started);
                latencyMs = (long)latency.TotalMilliseconds;
                serverVersion = version.ServerVersion;
                minimumAgentVersion = version.MinimumAgentVersion;
                // The result is COMPATIBLE only when the protocol string matches exactly and the
                // running version is at least the server's minimum agent version. Otherwise it is
                // INCOMPATIBLE.
                compatibility = version.Protocol ==
                    Protocol.Version &&
                    ProductVersion.IsAtLeast(ProductVersion.Current,
                        version.MinimumAgentVersion)
                    ? "COMPATIBLE" : "INCOMPATIBLE";
                maintenanceMode = version.MaintenanceMode;
                if (version.MaintenanceMode)
                {
                    detail = "Server maintenance is active.";
                }
                else
                {
                    // The viewer count is requested only outside maintenance; during maintenance
                    // it stays 0.
                    viewers = (await _api.GetViewerSessionsAsync(settings, token,
                        diagnosticsAttempt)).ActiveViewers;
                }
            }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException)
            {
                detail = error.Message;
            }
        }
        string path = ResolveHydraExecutablePath() ?? "NOT DETECTED";
        int logCount = 0;
        // Counts what _logs.List(500) returns. A file-access failure here replaces any earlier
        // detail text.
        try { logCount = _logs.List(500).Count; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { detail = error.Message; }
        var fault = _connectionLog.LastFault;
        // Joins ACTIVE or RESOLVED, the fault domain and code, the UTC timestamp and the
        // correlation id, separated by middle dots.
        string lastFault = fault is null ? "NONE" :
            $"{(fault.IsActive ? "ACTIVE" : "RESOLVED")} · {fault.Entry.FaultDomain}/{fault.Entry.FailureCode} · {fault.Entry.TimestampUtc:yyyy-MM-dd HH:mm:ss'Z'} · ID {fault.Entry.CorrelationId}";
        return new AgentDiagnostics(ProductVersion.Current, serverVersion, minimumAgentVersion,
            compatibility, Protocol.Version,
            state.HydraAvailable, state.HydraVersion ?? "–", state.PollingPeriodMs, state.SensorCount,
            state.LastSampleUtc, path,
            _logs.RootPath ?? "NOT DETECTED", logCount,
            _connectionLog.CurrentLogPath, lastFault,
            state.ServerConnected, maintenanceMode, latencyMs, viewers,
            mcp.Available, detail);
    }

    /// <summary>
    /// Requires a registration and a reachable server outside maintenance before asking the server
    /// to drop every viewer session.
    /// </summary>
    public async Task DisconnectAllViewersAsync(CancellationToken token)
    {
        EnsureServerOperationsAvailable();
        var settings = EnsureRegistered();
        await EnsureServerOperationsAvailableAsync(settings.ServerUrl, token,
            ConnectionAttempt.Create(settings.ShortId));
        await _api.DisconnectViewersAsync(settings, token);
    }

    /// <summary>
    /// The server deletion comes first. If it throws, the local registration is kept as it is. On
    /// success, only the server URL and the local preferences survive into the empty settings.
    /// </summary>
    public async Task DeleteRegistrationAsync(CancellationToken token)
    {
        await using var settingsOperation = await EnterSettingsOperationAsync(token);
        EnsureServerOperationsAvailable();
        var settings = EnsureRegistered();
        await EnsureServerOperationsAvailableAsync(settings.ServerUrl, token,
            ConnectionAttempt.Create(settings.ShortId));
        await _api.DeleteConnectionAsync(settings, token);
        SaveSettings(AgentSettings.Empty with {
            ServerUrl = settings.ServerUrl, AutoStart = settings.AutoStart,
            HydraExecutablePath = settings.HydraExecutablePath,
            HydraAppPackPath = settings.HydraAppPackPath,
            McpEnabled = settings.McpEnabled
        });
    }

    /// <summary>
    /// Changes the startup entry first, then the saved preference. The saved preference is
    /// signalled as a configuration change. If either step fails, the entry is put back and the
    /// original error is rethrown.
    /// </summary>
    public void SetAutoStart(bool enabled)
    {
        bool previous = _startup.IsEnabled;
        try
        {
            if (previous != enabled) _startup.SetEnabled(enabled);
            UpdateSettings(settings => settings with { AutoStart = enabled });
        }
        catch
        {
            try
            {
                if (_startup.IsEnabled != previous) _startup.SetEnabled(previous);
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Available only in development builds. Privacy is changed in the local settings only; no
    /// server call is made.
    /// </summary>
    public void SaveDevelopmentPreferences(bool isPrivate, bool autoStart)
    {
        if (!AgentBuild.IsDevelopment)
            throw new InvalidOperationException(
                "These preferences are unavailable in this build.");
        bool previous = _startup.IsEnabled;
        try
        {
            if (previous != autoStart) _startup.SetEnabled(autoStart);
            UpdateSettings(settings => settings with { IsPrivate = isPrivate,
                AutoStart = autoStart });
        }
        catch
        {
            try { if (_startup.IsEnabled != previous) _startup.SetEnabled(previous); }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Saves the preference, then starts or stops the server while holding the operation gate. The
    /// finally block always wakes RunMcpAsync so the loop re-applies the saved state. Checking
    /// CurrentCount first keeps Release from exceeding the semaphore's maximum of 1, which would
    /// throw.
    /// </summary>
    public async Task SetMcpEnabledAsync(bool enabled, CancellationToken token)
    {
        await _mcpOperationGate.WaitAsync(token);
        bool preferenceSaved = false;
        try
        {
            UpdateSettings(current => current with { McpEnabled = enabled },
                signalConfigurationChange: false);
            preferenceSaved = true;
            await ApplyMcpPreferenceAsync(_lifetime.Token);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException)
        {
            // A failure is shown as unavailable, with a retrying note, only when the preference
            // was saved. The woken loop then retries it.
            if (preferenceSaved) ReportMcp(new(false, LocalMcpServer.Endpoint,
                error.Message + " · retrying"));
            throw;
        }
        finally
        {
            if (_mcpChanged.CurrentCount == 0) _mcpChanged.Release();
            _mcpOperationGate.Release();
        }
    }

    /// <summary>
    /// Reads the saved preference instead of taking a parameter, so the setter and the loop always
    /// apply the same value.
    /// </summary>
    private async Task ApplyMcpPreferenceAsync(CancellationToken token)
    {
        if (Settings.McpEnabled)
        {
            await _mcp.StartAsync(token);
            ReportMcp(new(true, LocalMcpServer.Endpoint));
        }
        else
        {
            await _mcp.StopAsync();
            ReportMcp(new(false, LocalMcpServer.Endpoint));
        }
    }

    /// <summary>
    /// Applies the preference, then sleeps until a change signal arrives. After an I/O or state
    /// error it waits for a signal or for the backoff, whichever comes first. The backoff doubles
    /// each time and is capped at 30 seconds: 1, 2, 4, 8, 16, 30, 30. A success resets it to 1.
    /// Other exception types leave the loop, and the finally still disposes the server.
    /// </summary>
    private async Task RunMcpAsync()
    {
        var backoff = TimeSpan.FromSeconds(1);
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                try
                {
                    await _mcpOperationGate.WaitAsync(_lifetime.Token);
                    try { await ApplyMcpPreferenceAsync(_lifetime.Token); }
                    finally { _mcpOperationGate.Release(); }
                    backoff = TimeSpan.FromSeconds(1);
                    await _mcpChanged.WaitAsync(_lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception error) when (error is IOException or InvalidOperationException)
                {
                    ReportMcp(new(false, LocalMcpServer.Endpoint,
                        error.Message + " · retrying"));
                    try { await _mcpChanged.WaitAsync(backoff, _lifetime.Token); }
                    catch (OperationCanceledException) { return; }
                    backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
                }
            }
        }
        finally
        {
            await _mcp.DisposeAsync();
        }
    }

    /// <summary>
    /// The publishing worker. Unregistered, it waits for a configuration change; while an update is
    /// being prepared it does not connect. Otherwise it asks the server for its version, waits out
    /// maintenance, checks the registration and runs one publishing session with a token that the
    /// next signalled change cancels. After a session ends or fails it reports the failure state and
    /// waits with a backoff of 1 s doubling to 30 s, reset once a session lasted 30 seconds. A
    /// rejected registration goes through RecoverRegistrationAsync. Nothing but shutdown ends it.
    /// </summary>
    private async Task RunAsync()
    {
        var backoff = TimeSpan.FromSeconds(1);
        while (!_lifetime.IsCancellationRequested)
        {
            var configuration = GetConfigurationToken();
            var settings = Settings;
            var attempt = ConnectionAttempt.Create(settings.ShortId);
            long started = Stopwatch.GetTimestamp();
            bool probingRegistration = false;
            string detail;
            try
            {
                // The configuration token stays cancelled during preparation, so this wait uses
                // the lifetime alone.
                if (IsUpdatePreparationInProgress())
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), _lifetime.Token);
                    continue;
                }
                if (!settings.IsRegistered)
                {
                    Report(new("Not registered", false, false, State.Detail));
                    await DelayOrConfigurationChange(Timeout.InfiniteTimeSpan);
                    continue;
                }
                using var session = CancellationTokenSource.CreateLinkedTokenSource(
                    _lifetime.Token, configuration);
                var version = await _api.GetSystemVersionAsync(settings.ServerUrl, session.Token,
                    attempt);
                SetLatestAgentVersion(version.LatestAgentVersion);
                lock (_sync) _serverVersion = version.ServerVersion;
                if (version.MaintenanceMode)
                {
                    Report(new("Server maintenance", false, false, null, null, 0, null)
                    {
                        MaintenanceMode = true
                    });
                    await DelayOrConfigurationChange(
                        GetMaintenanceRetryDelay(version.MaintenanceRetryAfterSeconds));
                    continue;
                }
                if (State.MaintenanceMode)
                    Report(new("Connecting to server …", false, false, null, null, 0, null));
                probingRegistration = true;
                await _api.GetConnectionAsync(settings, session.Token, attempt);
                probingRegistration = false;
                await _publisher.RunConnectionAsync(settings, Report, session.Token, attempt);
                detail = "The server closed the connection.";
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                break;
            }
            catch (OperationCanceledException) when (configuration.IsCancellationRequested)
            {
                // A signalled change ends the session; the next pass reconnects with the new
                // settings.
                continue;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                detail = error.Message;
                // Only the registration probe speaks for the registration; a rejection of the
                // version check comes from something else on the way.
                if (probingRegistration && ConnectionFaultClassifier.Classify(error,
                    "SERVER_SESSION").FailureCode is "AUTHENTICATION_REJECTED" or "ENDPOINT_NOT_FOUND")
                {
                    try
                    {
                        await RecoverRegistrationAsync(settings, _lifetime.Token, attempt);
                        continue;
                    }
                    catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception recovery) when (recovery is not OutOfMemoryException)
                    {
                        detail = recovery.Message;
                    }
                }
            }
            if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(30))
                backoff = TimeSpan.FromSeconds(1);
            Report(CreateConnectionFailureState(State, backoff, detail));
            await DelayOrConfigurationChange(backoff);
            backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
        }
    }

    /// <summary>
    /// Asks HYDRA once for the monitoring default while it polls at the automatic threshold or
    /// slower. Reading the snapshot or the request may fail in many ways (HYDRA absent, busy or
    /// refusing); none of them may end the status loop, so every failure is dropped and the next
    /// check retries.
    /// </summary>
    private async Task ApplyMonitoringDefaultAsync()
    {
        try
        {
            if (!_monitoringDefaults.ShouldApply(_telemetry.Read().Catalog.Source.PollingPeriodMs))
                return;
            await Task.Run(() => RequestPollingPeriod(HydraMonitoringDefaults.PollingPeriodMs));
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Polls about every 100 ms. While allowed, it applies the monitoring default no more than once
    /// every 30 seconds. It reads the local snapshot only while State shows no server connection,
    /// and reports unavailability at most once per outage.
    /// </summary>
    private async Task RunLocalTelemetryStatusAsync()
    {
        bool unavailableReported = false;
        DateTimeOffset? lastSuccessfulReadUtc = null;
        int lastPollingPeriodMs = 1000;
        var nextMonitoringCheck = DateTimeOffset.MinValue;
        while (!_lifetime.IsCancellationRequested)
        {
            if (CanApplyMonitoringDefault() && DateTimeOffset.UtcNow >= nextMonitoringCheck)
            {
                nextMonitoringCheck = DateTimeOffset.UtcNow.AddSeconds(30);
                await ApplyMonitoringDefaultAsync();
            }
            try
            {
                if (!State.ServerConnected)
                {
                    var snapshot = _localTelemetry.Read();
                    ReportLocalHydra(snapshot);
                    lastSuccessfulReadUtc = DateTimeOffset.UtcNow;
                    lastPollingPeriodMs = snapshot.Catalog.Source.PollingPeriodMs;
                    unavailableReported = false;
                }
            }
            catch (Exception error) when (error is FileNotFoundException or IOException
                or TimeoutException or UnauthorizedAccessException or JsonException)
            {
                // The last sample stays shown until the offline grace period has passed with no
                // fresh snapshot.
                if (!unavailableReported && (lastSuccessfulReadUtc is null ||
                DateTimeOffset.UtcNow - lastSuccessfulReadUtc.Value >=
                    TelemetryPublisher.GetOfflineGracePeriod(lastPollingPeriodMs)))
                {
                    // The connection flag is checked again because the server link may have come
                    // up during the read.
                    if (!State.ServerConnected)
                    {
                        unavailableReported = true;
                        ReportLocalHydraUnavailable(error.Message);
                    }
                }
            }
            try { await Task.Delay(TimeSpan.FromMilliseconds(100), _lifetime.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Requires the tool-server preference and a running tool server, a Discord-linked
    /// registration, no update preparation, and no installation in progress.
    /// </summary>
    private bool CanApplyMonitoringDefault()
    {
        var settings = Settings;
        return settings.McpEnabled && McpState.Available &&
            settings.IsRegistered && settings.DiscordLinked &&
            !IsUpdatePreparationInProgress() && UpdateState.Phase != AgentUpdatePhase.Installing;
    }

    /// <summary>
    /// Checks again at call time, then asks through the control provider only when the running app
    /// version passes the compatibility check. The request is sent with persist set to false.
    /// </summary>
    private void RequestPollingPeriod(int pollingPeriodMs)
    {
        if (!CanApplyMonitoringDefault()) return;
        var native = _telemetry.Read();
        if (!McpHydraCompatibility.IsCompatible(true, native.Catalog.Source.AppVersion))
            return;
        var result = _mcpControls.InvokeHydraControl("set_polling_period",
            JsonSerializer.SerializeToElement(new { pollingPeriodMs, persist = false }));
        if (result.TryGetProperty("ok", out var accepted) && accepted.ValueKind == JsonValueKind.True)
        { _monitoringDefaults.MarkApplied(); }
    }

    /// <summary>
    /// Replaces the whole settings record but always keeps the current McpEnabled, so only
    /// SetMcpEnabledAsync, which goes through UpdateSettings, changes that preference. If
    /// persisting throws, neither _settings nor the configuration token changes.
    /// </summary>
    private void SaveSettings(AgentSettings settings,
        bool signalConfigurationChange = true)
    {
        lock (_sync)
        {
            _settings = PersistSettings(settings with
            {
                McpEnabled = _settings.McpEnabled
            });
            if (signalConfigurationChange)
            {
                // Cancelling before disposing wakes every delay already linked to the old token.
                // The new source serves all later readers.
                _configurationChanged.Cancel();
                _configurationChanged.Dispose();
                _configurationChanged = new();
            }
        }
        // Raised after the lock is released, so handlers run without holding _sync.
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs the update under _sync against the latest settings, which makes the read-modify-write
    /// atomic with respect to other saves. If the update returns the same reference or an equal
    /// record, persistence, the signal and Changed are all skipped.
    /// </summary>
    private void UpdateSettings(Func<AgentSettings, AgentSettings> update,
        bool signalConfigurationChange = true)
    {
        lock (_sync)
        {
            var updated = update(_settings);
            if (ReferenceEquals(updated, _settings) || updated == _settings) return;
            _settings = PersistSettings(updated);
            if (signalConfigurationChange)
            {
                _configurationChanged.Cancel();
                _configurationChanged.Dispose();
                _configurationChanged = new();
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the settings, reads them back and compares them by record equality. A mismatch throws
    /// IOException before the caller assigns anything, so memory keeps the previous settings.
    /// </summary>
    private AgentSettings PersistSettings(AgentSettings settings)
    {
        _store.Save(settings);
        var verified = _store.Load();
        if (verified != settings) throw new IOException(
            "Client settings could not be verified after saving.");
        return verified;
    }

    /// <summary>
    /// The running process's path comes first, then the saved path if it is not blank; otherwise
    /// the result is null.
    /// </summary>
    private string? ResolveHydraExecutablePath() =>
        HydraInstallationLocator.FindRunningExecutablePath()
        ?? (string.IsNullOrWhiteSpace(Settings.HydraExecutablePath)
            ? null : Settings.HydraExecutablePath);

    /// <summary>
    /// In Discord-login builds, it clears the registration, keeps the local preferences, and throws
    /// so the user must log in again. Otherwise it registers again with the existing access token
    /// and the device fingerprint, keeping the write token and local preferences.
    /// </summary>
    private async Task RecoverRegistrationAsync(AgentSettings settings, CancellationToken token,
        ConnectionAttempt connectionAttempt)
    {
        await using var settingsOperation = await EnterSettingsOperationAsync(token);
        if (AgentBuild.DiscordOAuthEnabled)
        {
            SaveSettings(AgentSettings.Empty with {
                ServerUrl = settings.ServerUrl, AutoStart = settings.AutoStart,
                HydraExecutablePath = settings.HydraExecutablePath,
                HydraAppPackPath = settings.HydraAppPackPath,
                McpEnabled = settings.McpEnabled
            });
            throw new InvalidOperationException(
                "Discord authorization is required to restore this profile.");
        }
        string accessToken = GetRegistrationRecoveryAccessToken(settings);
        var registration = await _api.RegisterAsync(settings.ServerUrl, settings.Nickname,
            accessToken, DeviceIdentity.GetFingerprint(), settings.IsPrivate, token,
            connectionAttempt);
        var restored = new AgentSettings(settings.ServerUrl, registration.Nickname,
            registration.ShortId, registration.PublisherSecret, accessToken,
            settings.WriteToken, registration.ViewerUrl, registration.IsPrivate,
            settings.AutoStart, settings.HydraExecutablePath, false,
            settings.HydraAppPackPath, true, settings.McpEnabled);
        SaveSettings(restored);
    }

    /// <summary>
    /// Recovery never creates a new token. The stored one must be exactly 43 characters, otherwise
    /// the method throws.
    /// </summary>
    internal static string GetRegistrationRecoveryAccessToken(AgentSettings settings)
    {
        if (settings.AccessToken.Length != AgentSettings.TokenLength)
            throw new InvalidOperationException(
                "Registration recovery requires the existing access token.");
        return settings.AccessToken;
    }

    /// <summary>
    /// The semaphore is released when the returned lease is disposed. If the wait is cancelled,
    /// nothing is held and no lease is returned.
    /// </summary>
    private async ValueTask<IAsyncDisposable> EnterSettingsOperationAsync(
        CancellationToken token)
    {
        await _settingsOperationGate.WaitAsync(token);
        return new SettingsOperationLease(_settingsOperationGate);
    }

    private sealed class SettingsOperationLease(SemaphoreSlim gate) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            gate.Release();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Both sides must be registered, with the same server URL (compared case-insensitively) and
    /// the same short id and publisher secret (compared ordinally). Callers use this to drop
    /// results when the registration was replaced during a server call.
    /// </summary>
    private static bool SameRegistration(AgentSettings left, AgentSettings right) =>
        left.IsRegistered && right.IsRegistered &&
        string.Equals(left.ServerUrl, right.ServerUrl, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.ShortId, right.ShortId, StringComparison.Ordinal) &&
        string.Equals(left.PublisherSecret, right.PublisherSecret, StringComparison.Ordinal);

    /// <summary>
    /// Returns normally when the delay elapses, on shutdown, or on the next signalled configuration
    /// change. It never throws cancellation to the caller.
    /// </summary>
    private async Task DelayOrConfigurationChange(TimeSpan delay)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, GetConfigurationToken());
        try { await Task.Delay(delay, linked.Token); }
        catch (OperationCanceledException) { }
    }

    private CancellationToken GetConfigurationToken()
    {
        lock (_sync) return _configurationChanged.Token;
    }

    private AgentSettings EnsureRegistered()
    {
        var settings = Settings;
        return settings.IsRegistered ? settings : throw new InvalidOperationException("Server registration is required.");
    }

    /// <summary>
    /// Local checks only, without any network call. The async overload below repeats them and then
    /// asks the server.
    /// </summary>
    private void EnsureServerOperationsAvailable()
    {
        if (IsUpdatePreparationInProgress()) throw new InvalidOperationException(
            "A client update is being installed.");
        if (State.MaintenanceMode) throw new InvalidOperationException(
            "Server maintenance is active.");
    }

    /// <summary>
    /// Records the latest agent version on every call. If the server is out of maintenance but
    /// local state still shows maintenance, it reports a connecting state, which clears the flag.
    /// If the server is in maintenance, it reports the maintenance state and throws a classified
    /// server fault.
    /// </summary>
    private async Task EnsureServerOperationsAvailableAsync(string serverUrl,
        CancellationToken token, ConnectionAttempt connectionAttempt)
    {
        EnsureServerOperationsAvailable();
        var version = await _api.GetSystemVersionAsync(serverUrl, token, connectionAttempt);
        SetLatestAgentVersion(version.LatestAgentVersion);
        if (!version.MaintenanceMode)
        {
            if (State.MaintenanceMode)
                Report(new("Connecting to server …", false, false, null, null, 0, null));
            return;
        }
        Report(new("Server maintenance", false, false, null, null, 0, null)
        {
            MaintenanceMode = true
        });
        throw new ClassifiedConnectionException(ConnectionFaultDomain.ServerResponse,
            "SERVER_MAINTENANCE", "Server maintenance is active.");
    }

    /// <summary>
    /// Clamps the server's hint to 5–60 seconds, then applies a jitter of 0.9–1.1. For example, 2
    /// becomes 5 and yields 4.5–5.5 s, while 120 becomes 60 and yields 54–66 s.
    /// </summary>
    internal static TimeSpan GetMaintenanceRetryDelay(int retryAfterSeconds)
    {
        int bounded = Math.Clamp(retryAfterSeconds, 5, 60);
        double jitter = 0.9 + Random.Shared.NextDouble() * 0.2;
        return TimeSpan.FromMilliseconds(bounded * 1000 * jitter);
    }

    /// <summary>
    /// Keeps the maintenance label and flag while maintenance is active. Otherwise it shows the
    /// backoff in whole seconds truncated, so 2.9 s reads "retrying in 2s".
    /// </summary>
    internal static AgentRuntimeState CreateConnectionFailureState(
        AgentRuntimeState current, TimeSpan backoff, string detail) =>
        current.MaintenanceMode
            ? new("Server maintenance", false, false, detail)
            {
                MaintenanceMode = true
            }
            : new($"Disconnected · retrying in {(int)backoff.TotalSeconds}s",
                false, false, detail);

    /// <summary>
    /// If a new state says the app is unavailable but the previous one had it available, and the
    /// last sighting is within the grace period of the previous polling period, the previous app
    /// fields are kept and marked available. A change in maintenance mode is passed to the update
    /// manager outside the lock.
    /// </summary>
    private void Report(AgentRuntimeState state)
    {
        bool maintenanceChanged;
        lock (_sync)
        {
            maintenanceChanged = _state.MaintenanceMode != state.MaintenanceMode;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (state.HydraAvailable) _lastHydraSeenUtc = now;
            else if (_state.HydraAvailable && _lastHydraSeenUtc is DateTimeOffset lastUtc &&
                now - lastUtc < TelemetryPublisher.GetOfflineGracePeriod(_state.PollingPeriodMs))
                state = state with {
                    HydraAvailable = true, LastSampleUtc = _state.LastSampleUtc,
                    SensorCount = _state.SensorCount, HydraVersion = _state.HydraVersion,
                    PollingPeriodMs = _state.PollingPeriodMs
                };
            _state = state;
        }
        if (maintenanceChanged) _updates.NotifyMaintenanceChanged(state.MaintenanceMode);
        Changed?.Invoke();
    }

    private string GetMcpPublicationStatus()
    {
        lock (_sync) return McpStatusValues.FromState(_settings.McpEnabled,
            _mcpState.Available, _mcpState.Error is not null);
    }

    /// <summary>
    /// The server version is exposed only while connected. The bot flag is null when Discord is not
    /// linked, so it is not reported as disabled.
    /// </summary>
    private HomeAssistantClientStatus GetHomeAssistantClientStatus()
    {
        lock (_sync)
        {
            string? serverVersion = _state.ServerConnected ? _serverVersion : null;
            return new(serverVersion, _state.ServerConnected,
                McpStatusValues.FromState(_settings.McpEnabled, _mcpState.Available,
                    _mcpState.Error is not null), _settings.DiscordLinked ? _settings.DiscordBotEnabled : null);
        }
    }

    private void ReportMcp(LocalMcpRuntimeState state)
    {
        lock (_sync) _mcpState = state;
        Changed?.Invoke();
    }

    private bool IsUpdatePreparationInProgress()
    {
        lock (_sync) return _updatePreparationInProgress;
    }

    private void OnComponentChanged() => Changed?.Invoke();

    /// <summary>
    /// A null version becomes an empty string, and surrounding whitespace is trimmed.
    /// </summary>
    private void SetLatestAgentVersion(string? version)
    {
        lock (_sync) _latestAgentVersion = version?.Trim() ?? "";
    }

    /// <summary>
    /// Replaces only the app-related fields, leaving the connection status and detail as they are,
    /// and records the sighting time used by Report's grace check.
    /// </summary>
    private void ReportLocalHydra(NormalizedSnapshot snapshot)
    {
        lock (_sync)
        {
            _lastHydraSeenUtc = DateTimeOffset.UtcNow;
            _state = _state with
            {
                HydraAvailable = true,
                LastSampleUtc = snapshot.Sample.TimestampUtc,
                SensorCount = snapshot.Catalog.Sensors.Count,
                HydraVersion = snapshot.Catalog.Source.AppVersion,
                PollingPeriodMs = snapshot.Catalog.Source.PollingPeriodMs
            };
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Clears every app-related field and sets the detail text. The connection fields are left
    /// untouched.
    /// </summary>
    private void ReportLocalHydraUnavailable(string detail)
    {
        lock (_sync)
        {
            _state = _state with
            {
                HydraAvailable = false, Detail = detail, LastSampleUtc = null,
                SensorCount = 0, HydraVersion = null, PollingPeriodMs = 0
            };
        }
        Changed?.Invoke();
    }
}
