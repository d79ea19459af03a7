/*
 * Reply to one command, carrying the command's id back with a success flag and a code.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record Cb23CommandResultMessage(
    string Type,
    string Protocol,
    string CommandId,
    bool Success,
    string Code)
{
    /// <summary>
    /// Fills in the fixed type and protocol tag, so callers supply only the fields that differ per
    /// reply.
    /// </summary>
    public static Cb23CommandResultMessage Create(
        string commandId,
        bool success,
        string code) =>
        new(
            Type: "cb23_command_result",
            Protocol: Contracts.Protocol.Version,
            CommandId: commandId,
            Success: success,
            Code: code);
}
