/*
 * Holds an immutable snapshot of device, link, Hydra and update state shared with MCP, and derives
 * from it whether writes are allowed and whether Hydra is compatible, with string codes for tools.
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

/// <summary>Device-local state shared by the GUI and MCP.</summary>
public sealed record McpClientState(
    string AgentVersion,
    string Environment,
    string ServerOrigin,
    bool Registered,
    bool DiscordLinked,
    string Nickname,
    string ShortId,
    bool? ProfilePrivate,
    bool ServerConnected,
    bool MaintenanceMode,
    bool HydraAvailable,
    string? HydraVersion,
    bool StartWithWindows,
    bool AppPackConfigured,
    string? HydraAppPackFolder,
    McpClientUpdateState Update)
{
    /// <summary>A local registration alone is not enough; a confirmed Discord login is required as well.</summary>
    public bool WritesAuthorized => Registered && DiscordLinked;

    /// <summary>
    /// Yields "authorized" only when both flags are true, so a registered but unlinked device gets
    /// "discord_login_required".
    /// </summary>
    public string WriteAuthorizationCode => WritesAuthorized
        ? "authorized"
        : "discord_login_required";

    /// <summary>
    /// This and the code below pass the same two inputs to McpHydraCompatibility, so the flag and
    /// the code come from one check.
    /// </summary>
    public bool McpHydraCompatible => McpHydraCompatibility.IsCompatible(HydraAvailable, HydraVersion);

    public string McpHydraCompatibilityCode => McpHydraCompatibility.Code(HydraAvailable, HydraVersion);

    public string McpRequiredHydraVersion => McpHydraCompatibility.RequiredVersion;
}

public sealed record McpClientUpdateState(
    string Phase,
    string? Version,
    int? ProgressPercent,
    bool CanInstall);
