/*
 * Holds fixed constants and switches for the agent to read, plus computed members built on them.
 * LocalMcpEndpoint comes from LocalMcpPort. IsAllowedServer checks against DefaultServerUrl.
 * WebsitePublicationInterval follows WebsiteFollowsHydraMonitoring, and ScopeDeviceFingerprint
 * follows IsDevelopment.
 */
using System.Security.Cryptography;
using System.Text;

namespace dorvefen.hydra_connect.Agent.Configuration;

internal static class AgentBuild
{
    public const string DisplayName = "Hydra Connect";
    public const string DefaultServerUrl = "https://hydra-connect.example";
    public const string DataDirectoryName = "dorvefen.hydra_connect";
    public const string SettingsEntropy = "dorvefen.hydra_connect/settings/v1";
    /// <summary>
    /// The Local\\ prefix puts this mutex, like the event and update mutex below, in the current
    /// session's namespace, so instances in other sessions do not clash.
    /// </summary>
    public const string InstanceMutexName =
        "Local\\dorvefen.hydra_connect.Agent.SingleInstance";
    public const string ActivationEventName =
        "Local\\dorvefen.hydra_connect.Agent.Activate";
    public const string ActivationPipeName = "dorvefen.hydra_connect.Agent.Activate";
    public const string UpdateMutexName =
        "Local\\dorvefen.hydra_connect.Agent.Update";
    public const string StartupTaskName = "TorbeRel HYDRA Connect";
    public const string LegacyShortcutName = "dorvefen.hydra_connect.lnk";
    public const int LocalMcpPort = 3000;
    public const string DiscordCallbackScheme = "hydra-connect";

    public static bool IsDevelopment => false;

    public static bool DiscordOAuthEnabled => true;

    public static bool UsesCompactConnector => true;

    public static bool WireViewWritesEnabled => true;
    public static bool WireViewConnectorEnabled => true;

    public static bool AppPackSettingsEnabled => true;

    public static bool Cb23ControlEnabled => true;
    public static bool YCruncherControlEnabled => true;

    public static bool HydraControlEnabled => true;

    public static bool WebsiteFollowsHydraMonitoring => true;

    /// <summary>
    /// While WebsiteFollowsHydraMonitoring is true this is always TimeSpan.Zero; the one-second
    /// interval applies only when that switch is false.
    /// </summary>
    public static TimeSpan WebsitePublicationInterval =>
        WebsiteFollowsHydraMonitoring
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(1);

    public static string LocalMcpEndpoint =>
        $"http://127.0.0.1:{LocalMcpPort}/mcp";

    public static bool IsAllowedServer(Uri uri) =>
        string.Equals(
            uri.GetLeftPart(UriPartial.Authority),
            DefaultServerUrl,
            StringComparison.OrdinalIgnoreCase);

    // The unprefixed hash remains the production identity; development
    // gets a disjoint binding.
    public static string ScopeDeviceFingerprint(string fingerprint) =>
        IsDevelopment
            ? Convert.ToHexString(SHA256.HashData(
                Encoding.ASCII.GetBytes("dev:" + fingerprint)))
            : fingerprint;
}
