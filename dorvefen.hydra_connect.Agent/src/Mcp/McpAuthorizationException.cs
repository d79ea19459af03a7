/*
 * Carries a fixed message that states the registration and Discord login needed for changes.
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

internal sealed class McpAuthorizationException : Exception
{
    public McpAuthorizationException()
        : base("A registered client with a confirmed Discord login is required for changes.")
    { }
}
