/*
 * Binding contract: which enumerated device the agent reads and writes, and the request to bind
 * another port. The state pairs the persisted binding with the devices enumerated right now, so a
 * caller can tell whether the bound device is still present on its port.
 */
namespace dorvefen.hydra_connect.Agent.WireView;

public interface IWireViewBindingController
{
    WireViewBindingState GetState();

    /// <summary>
    /// False when the port is not among the enumerated devices; the binding then stays as it was.
    /// </summary>
    bool TryBind(string portName);
}

/// <summary>
/// ActivePort and ActiveDeviceId are null while nothing is bound.
/// </summary>
public sealed record WireViewBindingState(
    string? ActivePort,
    string? ActiveDeviceId,
    IReadOnlyList<LocatedWireViewDevice> AvailableDevices);
