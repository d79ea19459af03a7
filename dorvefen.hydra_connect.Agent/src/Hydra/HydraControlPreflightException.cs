/*
 * Raised when the live check before a HYDRA control write refuses it; Code is the stable reason
 * reported to MCP clients.
 */
namespace dorvefen.hydra_connect.Agent.Hydra;

internal sealed class HydraControlPreflightException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
