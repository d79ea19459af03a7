/*
 * Immutable record with value equality, where a null Body means the reply has no payload.
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

public sealed record McpHttpResponse(int StatusCode, object? Body)
{
    /// <summary>
    /// Created once and reused for every caller: status 202 with a null Body.
    /// </summary>
    public static McpHttpResponse Accepted { get; } = new(202, null);
}
