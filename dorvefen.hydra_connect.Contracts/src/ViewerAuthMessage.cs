/*
 * Carries a viewer's sign-in request: message type, protocol tag and token.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record ViewerAuthMessage(string Type, string Protocol, string Token);
