/*
 * The agent's persisted settings: the server registration (short id, publisher secret, tokens and
 * viewer URL), the profile switches and the local preferences. Empty is the unregistered state;
 * a registration rests on the short id and the publisher secret, so Empty with only a server URL
 * is still unregistered.
 */
namespace dorvefen.hydra_connect.Agent.Configuration;

public sealed record AgentSettings(
    string ServerUrl,
    string Nickname,
    string ShortId,
    string PublisherSecret,
    string AccessToken,
    string WriteToken,
    string ViewerUrl,
    bool IsPrivate,
    bool AutoStart,
    string? HydraExecutablePath,
    bool DiscordLinked,
    string HydraAppPackPath,
    bool DiscordBotEnabled,
    bool McpEnabled)
{
    /// <summary>The unpadded base64url length of a 32-byte token.</summary>
    internal const int TokenLength = 43;

    public static AgentSettings Empty { get; } = new(
        AgentBuild.DefaultServerUrl, "", "", "", "", "", "", false, false, null, false, "", false, false);

    public bool IsRegistered =>
        !string.IsNullOrWhiteSpace(ShortId) && !string.IsNullOrWhiteSpace(PublisherSecret);

    public bool HasValidAccessToken => AccessToken.Length == TokenLength;

    public bool HasValidWriteToken => WriteToken.Length == TokenLength;
}
