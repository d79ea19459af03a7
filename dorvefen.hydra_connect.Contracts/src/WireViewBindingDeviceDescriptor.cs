namespace dorvefen.hydra_connect.Contracts;

/// <summary>
/// One wire.view-bound device as advertised over Connect
/// (<c>port_name</c> + <c>device_id</c>).
/// </summary>
public sealed record WireViewBindingDeviceDescriptor(
    string PortName,
    string DeviceId
);
