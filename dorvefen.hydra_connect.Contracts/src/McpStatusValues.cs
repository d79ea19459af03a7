/*
 * Maps tool-server state flags to one of five status strings and checks membership.
 */
namespace dorvefen.hydra_connect.Contracts;

public static class McpStatusValues
{
    public static bool IsSupported(string? status)
        => status is "ready" or "disabled" or "starting" or "stopping" or "error";

    /// <summary>
    /// When enabled and unavailable, hasError picks "error" over "starting"; disabled but still
    /// available gives "stopping".
    /// </summary>
    public static string FromState(bool enabled, bool available, bool hasError)
        => enabled
            ? available ? "ready" : hasError ? "error" : "starting"
            : available ? "stopping" : "disabled";
}
