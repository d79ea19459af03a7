/*
 * Holds the host's reply to a remote login request: the address the secondary machine is
 * redirected to.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record RemoteLoginResult(string RedirectUrl);
