/*
 * The MCP-Protocol-Version, Mcp-Method and Mcp-Name headers of one request; an absent header stays
 * null.
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

public sealed record McpRequestContext(string? ProtocolVersion, string? Method, string? Name);
