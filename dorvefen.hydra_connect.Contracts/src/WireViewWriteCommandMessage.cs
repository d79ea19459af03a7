/*
 * Describes a write to one device: Create fills in the fixed type and protocol tags, and every
 * other field is stored as given. The same CommandId and DeviceId fields appear in
 * WireViewWriteResultMessage, so a result can be paired with its command.
 */
using System.Collections.Generic;

namespace dorvefen.hydra_connect.Contracts;

public sealed record WireViewWriteCommandMessage(
    string Type,
    string Protocol,
    string CommandId,
    string DeviceId,
    string ExpectedRevision,
    string Action,
    IReadOnlyList<double> Values
) {
    /// <summary>
    /// Values keeps the given list reference, so record equality on Values compares list
    /// references, not elements.
    /// </summary>
    public static WireViewWriteCommandMessage Create(
        string commandId,
        string deviceId,
        string expectedRevision,
        string action,
        IReadOnlyList<double> values
    )
    {
        return new WireViewWriteCommandMessage(
            Type: "wireview_write",
            Protocol: Contracts.Protocol.Version,
            CommandId: commandId,
            DeviceId: deviceId,
            ExpectedRevision: expectedRevision,
            Action: action,
            Values: values
        );
    }
}
