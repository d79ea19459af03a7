/*
 * The HTTP status and JSON body of one MCP reply; a null Body means the reply has no payload.
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

public sealed record McpHttpResponse(int StatusCode, object? Body)
{
    /// <summary>
    /// Status 202 with no body.
    /// </summary>
    public static McpHttpResponse Accepted { get; } = new(202, null);
}
