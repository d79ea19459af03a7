/*
 * Turns agent settings, runtime state and listener flags into fixed display strings for the main
 * window; Create derives every field in one pass and sends both version strings through
 * VersionText, so any unusable version shows as UNKNOWN.
 */
using System.Globalization;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Networking;


namespace dorvefen.hydra_connect.Agent;


internal sealed record MainSummaryPresentation(
    string Profile,
    string McpStatus,
    string McpAccess,
    string Changes,
    string HydraVersion,
    string ServerVersion,
    string LastData)
{
    public static MainSummaryPresentation Create(AgentSettings settings, AgentRuntimeState state, bool listenerAvailable, bool listenerFailed, string serverVersion)
    {
        string profile = !settings.IsRegistered ? "NOT CONNECTED" : settings.IsPrivate ? "PRIVATE PROFILE" : "PUBLIC PROFILE";
        // The listener can lag the setting: disabled but still listening reads STOPPING, and
        // enabled but not yet listening reads ERROR once the listener has failed, otherwise
        // STARTING.
        string mcpStatus = !settings.McpEnabled ? listenerAvailable ? "STOPPING" : "OFF" : listenerAvailable ? "ON" : listenerFailed ? "ERROR" : "STARTING";
        string mcpAccess = settings.McpEnabled && listenerAvailable ? "READ / WRITE" : "UNAVAILABLE";
        string changes = settings.IsRegistered && settings.DiscordLinked ? "AUTHORIZED" : "LOGIN REQUIRED";
        string hydraVersion = state.HydraAvailable ? VersionText(state.HydraVersion) : "UNKNOWN";
        string serverVersionValue = settings.IsRegistered && (state.ServerConnected || state.MaintenanceMode) ? VersionText(serverVersion) : "UNKNOWN";
        string lastData = state.HydraAvailable ? state.LastSampleUtc?.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? "--:--:--" : "--:--:--";
        return new MainSummaryPresentation(profile, mcpStatus, mcpAccess, changes, hydraVersion, serverVersionValue, lastData);
    }

    public static string VersionText(string? value)
    {
        string text = value?.Trim() ?? string.Empty;
        // Only versions of three or four parts and at most 32 characters pass, so "1.2" and
        // "1.2.3-beta" both give UNKNOWN, even though Version.TryParse accepts "1.2".
        bool supported = text.Length is > 0 and <= 32 && text.Split('.').Length is 3 or 4;
        return supported && Version.TryParse(text, out _) ? text : "UNKNOWN";
    }
}
