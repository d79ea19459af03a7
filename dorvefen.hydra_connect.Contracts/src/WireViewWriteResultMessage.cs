/*
 * Reports the outcome of a device write: a success flag, a code and the device's current revision,
 * keyed by command and device ids. Create fixes the type and protocol tags.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record WireViewWriteResultMessage(
    string Type,
    string Protocol,
    string CommandId,
    string DeviceId,
    bool Success,
    string Code,
    string? CurrentRevision
) {
    /// <summary>
    /// Arguments are stored unchecked, so any code string is accepted.
    /// </summary>
    public static WireViewWriteResultMessage Create(
        string commandId,
        string deviceId,
        bool success,
        string code,
        string? currentRevision = null
    )
    {
        return new WireViewWriteResultMessage(
            Type: "wireview_write_result",
            Protocol: Contracts.Protocol.Version,
            CommandId: commandId,
            DeviceId: deviceId,
            Success: success,
            Code: code,
            CurrentRevision: currentRevision
        );
    }
}
