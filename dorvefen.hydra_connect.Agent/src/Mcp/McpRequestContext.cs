/*
 * Immutable record with value equality; all three fields are nullable, so a request value that is
 * absent stays null.
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

public sealed record McpRequestContext(string? ProtocolVersion, string? Method, string? Name);
