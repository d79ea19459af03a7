namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>Identity of one WireView.</summary>
/// <param name="BuildInfo">Firmware build string.</param>
public sealed record WireViewDeviceIdentity(
    int VendorId,
    int ProductId,
    string UniqueId,
    string ProductName,
    string BuildInfo);
