/*
 * Command sent to start or control a run, pairing an action with an id that a result can carry
 * back.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record Cb23CommandMessage(
    string Type,
    string Protocol,
    string CommandId,
    string Action)
{
    /// <summary>
    /// Only the id and action vary; the type and protocol tag are fixed.
    /// </summary>
    public static Cb23CommandMessage Create(string commandId, string action) =>
        new(
            Type: "cb23_command",
            Protocol: Contracts.Protocol.Version,
            CommandId: commandId,
            Action: action);
}
