/*
 * Holds whether the user connected the agent to one device (port and pseudonymous id) and admits
 * device operations only while connected and authorized. Each admitted operation holds a lease
 * until it ends, and a new binding is accepted only while disconnected and no operation runs, so
 * the binding never changes under a running read or write. The connector sets and clears the
 * connected device.
 */
namespace dorvefen.hydra_connect.Agent.WireView;

public sealed class WireViewConnectionGate(Func<bool>? authorized = null)
{
    private readonly object _sync = new();
    private string? _portName;
    private string? _deviceId;
    private int _operations;

    /// <summary>
    /// Connected and, when an authorization check was given, authorized right now.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            lock (_sync) return _portName is not null && (authorized?.Invoke() ?? true);
        }
    }

    /// <summary>
    /// Null while disconnected; disposing the lease ends the operation.
    /// </summary>
    public IDisposable? TryEnterOperation()
    {
        lock (_sync)
        {
            if (!IsConnected) return null;
            _operations++;
            return new OperationLease(this);
        }
    }

    /// <summary>
    /// True when the binding's active port and device are the connected ones and that pair is
    /// enumerated now. Ports compare case-insensitively and ids exactly.
    /// </summary>
    public bool Matches(WireViewBindingState? binding)
    {
        lock (_sync)
        {
            return binding is not null && _portName is not null &&
                string.Equals(binding.ActivePort, _portName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(binding.ActiveDeviceId, _deviceId, StringComparison.Ordinal) &&
                binding.AvailableDevices.Any(device =>
                    string.Equals(device.PortName, _portName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(device.DeviceId, _deviceId, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Runs bind under the gate's lock when disconnected and idle; Authorized is false, and bind
    /// does not run, otherwise.
    /// </summary>
    public (bool Authorized, bool Bound) BindWhileDisconnected(Func<bool> bind)
    {
        lock (_sync)
        {
            if (_portName is not null || _operations > 0) return (false, false);
            return (true, bind());
        }
    }

    internal void Connect(string portName, string deviceId)
    {
        lock (_sync) (_portName, _deviceId) = (portName, deviceId);
    }

    internal void Disconnect()
    {
        lock (_sync) (_portName, _deviceId) = (null, null);
    }

    private sealed class OperationLease(WireViewConnectionGate owner) : IDisposable
    {
        private WireViewConnectionGate? _owner = owner;

        public void Dispose()
        {
            var gate = Interlocked.Exchange(ref _owner, null);
            if (gate is null) return;
            lock (gate._sync) gate._operations--;
        }
    }
}
