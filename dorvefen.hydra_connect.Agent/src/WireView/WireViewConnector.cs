/*
 * Connects and disconnects the agent from the bound WireView on the user's request. Connecting
 * binds the chosen port when one is given (only while disconnected), marks the bound device
 * connected in the gate and probes it once through the telemetry source; a device that does not
 * answer is disconnected again and the connect fails. Disconnecting clears the gate and the
 * telemetry source's last reading. Whether a connection was requested is stored, so Start
 * reconnects in the background at the next launch, and a failed reconnect leaves the request in
 * place for the launch after. Connects and disconnects run one at a time; both raise Changed.
 */
using dorvefen.hydra_connect.Agent.Hydra;

namespace dorvefen.hydra_connect.Agent.WireView;

internal sealed class WireViewConnector(
    TelemetrySnapshotSource telemetry,
    WireViewConnectionGate gate,
    WireViewConnectorSettingsStore store,
    Func<bool> mayAct) : IAsyncDisposable
{
    private readonly SemaphoreSlim _operations = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _reconnect;
    private volatile bool _requested = store.LoadRequested();

    public event Action? Changed;

    public bool Requested => _requested;

    public void Start()
    {
        if (!_requested || _reconnect is not null) return;
        _reconnect = Task.Run(async () =>
        {
            try { await ConnectAsync(null, _lifetime.Token); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
        });
    }

    /// <summary>
    /// A null port reconnects the device already bound.
    /// </summary>
    public async Task ConnectAsync(string? portName, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken);
        try
        {
            if (!mayAct()) throw new InvalidOperationException("WireView cannot be connected now.");
            await Task.Run(() => Connect(portName), cancellationToken);
            _requested = true;
            store.SaveRequested(true);
        }
        finally { _operations.Release(); }
        Changed?.Invoke();
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken);
        try
        {
            gate.Disconnect();
            telemetry.ClearWireView();
            _requested = false;
            store.SaveRequested(false);
        }
        finally { _operations.Release(); }
        Changed?.Invoke();
    }

    private void Connect(string? portName)
    {
        var binding = telemetry.WireViewBinding ?? throw new InvalidOperationException("WireView binding is unavailable.");
        gate.Disconnect();
        telemetry.ClearWireView();
        if (portName is not null && !gate.BindWhileDisconnected(() => binding.TryBind(portName)).Bound)
            throw new InvalidOperationException("The WireView device is not available.");
        var state = binding.GetState();
        var device = state.AvailableDevices.FirstOrDefault(candidate =>
            string.Equals(candidate.PortName, state.ActivePort, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(candidate.DeviceId, state.ActiveDeviceId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The WireView device is not available.");
        gate.Connect(device.PortName, device.DeviceId);
        if (telemetry.ProbeWireView() is not null) return;
        gate.Disconnect();
        telemetry.ClearWireView();
        throw new IOException("The WireView device did not answer.");
    }

    /// <summary>
    /// Ends a running reconnect and leaves the stored request as it is, so the next launch
    /// reconnects; the gate is cleared so no device access follows shutdown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _lifetime.Cancel();
        if (_reconnect is not null) await _reconnect;
        await _operations.WaitAsync();
        gate.Disconnect();
        _operations.Dispose();
        _lifetime.Dispose();
    }
}
