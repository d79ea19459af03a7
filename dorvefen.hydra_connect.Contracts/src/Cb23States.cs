/*
 * Lists the recognised job states and checks a state string against them.
 */
namespace dorvefen.hydra_connect.Contracts;

/// <summary>
/// Canonical CB-23 job states.
/// </summary>
public static class Cb23States
{
    public const string Unavailable = "unavailable";
    public const string Idle = "idle";
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Stopping = "stopping";
    public const string Completed = "completed";
    public const string Failed = "failed";

    /// <summary>
    /// Constant patterns compare strings ordinally and case-sensitively, so "Running" and null both
    /// fall to the discard arm and return false.
    /// </summary>
    public static bool IsSupported(string state) =>
        state switch
        {
            Unavailable or Idle or Starting or Stopping or Running or Completed or Failed => true,
            _ => false
        };
}
