/*
 * Lists the recognised job actions and checks an action string against them.
 */
namespace dorvefen.hydra_connect.Contracts;

/// <summary>
/// Canonical CB-23 command actions.
/// </summary>
public static class Cb23Actions
{
    public const string StartMultiCore = "start_multi_core";
    public const string StartSingleCore = "start_single_core";
    public const string Stop = "stop";

    /// <summary>
    /// Ordinal, case-sensitive match, so null or "Stop" returns false.
    /// </summary>
    public static bool IsSupported(string action) =>
        action == StartMultiCore || action == StartSingleCore || action == Stop;
}
