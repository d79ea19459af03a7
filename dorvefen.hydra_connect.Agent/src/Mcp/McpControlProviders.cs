/*
 * Exposes the assistant-facing control surface: each call reads fresh settings, runtime and update
 * snapshots through delegates, and sends changes to injected controllers. Every mutating entry
 * point first calls RequireWriteAuthorization, which throws unless settings show a registered
 * account with DiscordLinked set. Benchmark "stop" actions skip that check. Setters apply their
 * change through a delegate, then re-read client state and throw IOException if the change cannot
 * be seen. WireView reads and binds work with an optional connection gate and report failures as
 * string codes instead of throwing.
 */
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Benchmarks;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.WireView;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Mcp;

/// <summary>
/// Code carries the outcome, such as ready, discord_login_required or a failure reason like
/// device_mismatch. When Available is false, FirmwareVersion, Revision and Configuration are null
/// and WritesAvailable is false.
/// </summary>
public sealed record McpWireViewState(
    bool Available,
    string Code,
    string? ActivePort,
    string? ActiveDeviceId,
    IReadOnlyList<WireViewBindingDeviceDescriptor> Devices,
    bool WritesEnabled,
    bool WritesAvailable,
    int? FirmwareVersion,
    string? Revision,
    WireViewDeviceConfig? Configuration);

/// <summary>
/// Success is true only when the binding ends on the requested port with a device id. Code is
/// bound, disconnect_required, device_unavailable or device_mismatch.
/// </summary>
public sealed record McpWireViewBindingResult(
    bool Success,
    string Code,
    string? ActivePort,
    string? ActiveDeviceId);

/// <summary>
/// Writer, write gate and cb23 are nullable, but several members dereference them with the
/// null-forgiving operator, so those calls need them supplied.
/// </summary>
internal sealed class LocalMcpControlProvider(
    Func<AgentSettings> settings,
    Func<Networking.AgentRuntimeState> runtime,
    Func<Updates.AgentUpdateState> update,
    Action<bool> setStartWithWindows,
    Action<string> setHydraAppPackFolder,
    IWireViewBindingController? wireViewBinding,
    IWireViewWriter? wireViewWriter,
    WireViewWriteGate? wireViewWriteGate,
    ICb23Controller? cb23,
    Action invalidateWireViewConfiguration,
    YCruncherController? yCruncher = null,
    HydraControlGateway? hydraControl = null,
    WireViewConnectionGate? wireViewConnection = null) : IMcpControlProvider
{
    /// <summary>
    /// Nickname, ShortId and IsPrivate are reported only for registered accounts and are null
    /// otherwise.
    /// </summary>
    public McpClientState GetClientState()
    {
        var agentSettings = settings();
        var runtimeState = runtime();
        var updateState = update();
        // A blank or whitespace-only path counts as not configured: the folder is reported as null
        // and AppPackConfigured as false.
        string? appPack = string.IsNullOrWhiteSpace(agentSettings.HydraAppPackPath) ? null : agentSettings.HydraAppPackPath;
        // The update phase is sent as its enum name in lower case.
        return new McpClientState(
            ProductVersion.Current,
            AgentBuild.IsDevelopment ? "development" : "production",
            agentSettings.ServerUrl,
            agentSettings.IsRegistered,
            agentSettings.DiscordLinked,
            agentSettings.IsRegistered ? agentSettings.Nickname : null,
            agentSettings.IsRegistered ? agentSettings.ShortId : null,
            agentSettings.IsRegistered ? agentSettings.IsPrivate : null,
            runtimeState.ServerConnected,
            runtimeState.MaintenanceMode,
            runtimeState.HydraAvailable,
            runtimeState.HydraVersion,
            agentSettings.AutoStart,
            appPack is not null,
            appPack,
            new McpClientUpdateState(updateState.Phase.ToString().ToLowerInvariant(), updateState.Version, updateState.ProgressPercent, updateState.CanInstall)
        );
    }

    public McpClientState SetStartWithWindows(bool enabled)
    {
        RequireWriteAuthorization();
        setStartWithWindows(enabled);
        var state = GetClientState();
        // Re-reads state after the delegate so that a change that did not persist surfaces as an
        // error instead of a silent false result.
        if (state.StartWithWindows != enabled) throw new IOException("The Windows startup setting could not be verified.");
        return state;
    }

    public McpClientState SetHydraAppPackFolder(string path)
    {
        RequireWriteAuthorization();
        setHydraAppPackFolder(path);
        var state = GetClientState();
        // Both sides are normalised before the case-insensitive comparison. For example, the input
        // ` "C:\Packs\" ` is trimmed to C:\Packs\, made full and stripped of its trailing
        // separator to C:\Packs, which matches a stored C:\Packs\.
        if (!state.AppPackConfigured ||
            !string.Equals(Path.TrimEndingDirectorySeparator(state.HydraAppPackFolder!),
                           Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim().Trim('"'))),
                           StringComparison.OrdinalIgnoreCase))
            throw new IOException("The APP PACK folder could not be verified after saving.");
        return state;
    }

    public McpWireViewState GetWireViewState()
    {
        // The device list is empty when there is no binding controller or no binding state.
        var binding = wireViewBinding?.GetState();
        WireViewBindingDeviceDescriptor[] devices =
            binding?.AvailableDevices.Select(device => new WireViewBindingDeviceDescriptor(device.PortName, device.DeviceId)).ToArray()
            ?? [];

        // The operation stays entered until the method returns, so it also covers ReadState below.
        // A null result while a gate exists means the connector is disconnected.
        using var connection = wireViewConnection?.TryEnterOperation();
        if (wireViewConnection is not null && connection is null)
            return EmptyWireViewState("connector_disconnected", binding, devices);
        // With no gate, Matches is never called and the comparison sees null, so this check is
        // skipped.
        if (wireViewConnection?.Matches(binding) == false)
            return EmptyWireViewState("device_mismatch", binding, devices);
        if (binding?.ActivePort is null || binding.ActiveDeviceId is null)
            return EmptyWireViewState("device_unavailable", binding, devices);

        try
        {
            // Reads the device on the bound port; the writer must be supplied whenever a binding
            // reports an active port.
            var writable = wireViewWriter!.ReadState(binding.ActivePort);
            // Confirms that the device answering on the port is the one the binding records before
            // any of its data is reported.
            if (!Matches(binding, writable))
                return EmptyWireViewState("device_mismatch", binding, devices);
            return new McpWireViewState(
                true,
                WritesAuthorized ? "ready" : "discord_login_required",
                binding.ActivePort,
                binding.ActiveDeviceId,
                devices,
                AgentBuild.WireViewWritesEnabled,
                WritesAuthorized && wireViewWriteGate!.IsArmed,
                writable.FirmwareVersion,
                writable.Revision,
                WireViewProtocol.ParseConfig(writable.Configuration));
        }
        catch (NotSupportedException) { return EmptyWireViewState("unsupported_firmware", binding, devices); }
        catch (TimeoutException) { return EmptyWireViewState("device_busy", binding, devices); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.ComponentModel.Win32Exception)
        {
            return EmptyWireViewState("read_failed", binding, devices);
        }
    }

    public McpWireViewBindingResult BindWireViewDevice(string portName)
    {
        RequireWriteAuthorization();
        // With a gate, the bind runs inside BindWhileDisconnected, which reports whether binding
        // was allowed. Without a gate, the bind is always allowed.
        var (authorized, bound) = wireViewConnection is { } gate
            ? gate.BindWhileDisconnected(() => wireViewBinding?.TryBind(portName) == true)
            : (true, wireViewBinding?.TryBind(portName) == true);
        if (!authorized) return new McpWireViewBindingResult(false, "disconnect_required", null, null);
        if (!bound || wireViewBinding is null)
            return new McpWireViewBindingResult(false, "device_unavailable", null, null);
        // Re-reads the binding to confirm that it landed on the requested port (ignoring case)
        // with a known device id.
        var state = wireViewBinding.GetState();
        var confirmed = string.Equals(state.ActivePort, portName, StringComparison.OrdinalIgnoreCase) && state.ActiveDeviceId is not null;
        return new McpWireViewBindingResult(
            confirmed,
            confirmed ? "bound" : "device_mismatch",
            state.ActivePort,
            state.ActiveDeviceId);
    }

    public WireViewWriteResultMessage WriteWireView(
        string deviceId, string expectedRevision, string action, IReadOnlyList<double> values)
    {
        RequireWriteAuthorization();
        // Each request gets a fresh 32-hex-digit id from the "N" GUID format.
        var request = WireViewWriteCommandMessage.Create(
            Guid.NewGuid().ToString("N"), deviceId, expectedRevision, action, values);
        var result = WireViewWriteTransaction.Execute(request, wireViewBinding, wireViewWriter!, wireViewWriteGate!);
        // Only a successful write invalidates the cached configuration, so later reads pick up the
        // new values.
        if (result.Success) invalidateWireViewConfiguration();
        return result;
    }

    public Cb23StateMessage GetCb23State() => cb23!.GetState(settings().HydraAppPackPath);

    public YCruncherStateMessage GetYCruncherState()
    {
        var controller = RequireYCruncher();
        // Refreshes against the current app pack path only when the controller is not yet
        // available, then returns readiness.
        if (!controller.GetState().Available) controller.Refresh(settings().HydraAppPackPath);
        return controller.GetReadinessState();
    }

    public YCruncherResultMessage ControlYCruncher(
        string action, string? runId, YCruncherSettings? parameters)
    {
        // "stop" is exempt from the authorization check, so a run can be halted without a linked
        // account.
        if (action != "stop") RequireWriteAuthorization();
        return RequireYCruncher().Execute(
            YCruncherCommandMessage.Create(Guid.NewGuid().ToString("N"), action, runId, parameters),
            settings().HydraAppPackPath);
    }

    public JsonElement InvokeHydraControl(string method, JsonElement parameters)
    {
        // The lookup is an exact ordinal match; SingleOrDefault throws if two descriptors share a
        // method name.
        var descriptor = HydraControlApi.Methods.SingleOrDefault(
            item => string.Equals(item.Method, method, StringComparison.Ordinal))
            ?? throw new ArgumentException("Unsupported HYDRA control method.", nameof(method));
        // Write methods are checked here, and RequireWriteAuthorization is also handed to the
        // gateway so it can check again. Read methods pass null.
        if (descriptor.IsWrite) RequireWriteAuthorization();
        return (hydraControl ?? throw new InvalidOperationException("HYDRA control is unavailable in this client.")).Invoke(
            descriptor,
            parameters,
            descriptor.IsWrite ? RequireWriteAuthorization : null);
    }

    public JsonElement ValidateHydraControl(string method, JsonElement parameters)
    {
        // Only write methods can be validated, and no authorization is required for validation.
        var descriptor = HydraControlApi.Methods.SingleOrDefault(
            item => item.Method == method && item.IsWrite)
            ?? throw new ArgumentException("Unsupported HYDRA write method.", nameof(method));
        return (hydraControl ?? throw new InvalidOperationException("HYDRA control is unavailable in this client.")).ValidateWrite(descriptor, parameters);
    }

    private YCruncherController RequireYCruncher()
    {
        // The build flag and the injected controller must both be present.
        if (!AgentBuild.YCruncherControlEnabled || yCruncher is null)
            throw new InvalidOperationException("y-cruncher control is unavailable in this client.");
        return yCruncher;
    }

    public Cb23CommandResultMessage ControlCb23(string action)
    {
        if (action != "stop") RequireWriteAuthorization();
        return cb23!.Execute(Cb23CommandMessage.Create(Guid.NewGuid().ToString("N"), action), settings().HydraAppPackPath);
    }

    /// <summary>
    /// Both conditions must be true; an unregistered account with DiscordLinked set is still
    /// refused.
    /// </summary>
    private bool WritesAuthorized => settings() is { IsRegistered: true, DiscordLinked: true };

    private void RequireWriteAuthorization()
    {
        if (!WritesAuthorized) throw new McpAuthorizationException();
    }

    /// <summary>
    /// Echoes the bound port and device from the binding so callers can see what was attempted,
    /// while every device-derived field stays empty.
    /// </summary>
    private McpWireViewState EmptyWireViewState(
        string code, WireViewBindingState? binding, IReadOnlyList<WireViewBindingDeviceDescriptor> devices) =>
        new(false, code, binding?.ActivePort, binding?.ActiveDeviceId, devices,
            AgentBuild.WireViewWritesEnabled, false, null, null, null);

    /// <summary>
    /// Requires that the writer report a device id equal to the bound id (ordinal), and a port
    /// equal to the bound port ignoring case. That pair must also appear among the available
    /// devices. For example, bound COM3/abc with writer com3/abc and list entry COM3/abc gives
    /// true.
    /// </summary>
    private static bool Matches(WireViewBindingState binding, WireViewWritableState writable) =>
        writable.DeviceId is not null &&
        string.Equals(binding.ActiveDeviceId, writable.DeviceId, StringComparison.Ordinal) &&
        string.Equals(binding.ActivePort, writable.PortName, StringComparison.OrdinalIgnoreCase) &&
        binding.AvailableDevices.Any(device =>
            string.Equals(device.DeviceId, writable.DeviceId, StringComparison.Ordinal) &&
            string.Equals(device.PortName, writable.PortName, StringComparison.OrdinalIgnoreCase));
}
