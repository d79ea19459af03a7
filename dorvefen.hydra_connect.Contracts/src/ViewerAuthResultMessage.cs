/*
 * Reply to a successful viewer sign-in, carrying short id and nickname.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record ViewerAuthResultMessage(
    string Type,
    string Protocol,
    string ShortId,
    string Nickname
) {
    /// <summary>
    /// Fixes Type and Protocol, so callers supply only the identity fields.
    /// </summary>
    public static ViewerAuthResultMessage Create(string shortId, string nickname)
    {
        return new ViewerAuthResultMessage(
            Type: "viewer_auth_ok",
            Protocol: Contracts.Protocol.Version,
            ShortId: shortId,
            Nickname: nickname
        );
    }
}
