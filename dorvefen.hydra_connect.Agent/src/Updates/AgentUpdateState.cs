/*
 * Immutable update records: PreparedAgentUpdate holds the updater's process start info, a ready
 * event name, a version and release notes, and AgentUpdateState pairs a phase and status message
 * with an optional version, progress and notes.
 */
using System.Diagnostics;

namespace dorvefen.hydra_connect.Agent.Updates;

public sealed record PreparedAgentUpdate(
    ProcessStartInfo UpdaterProcess,
    string ReadyEventName,
    string? Version,
    IReadOnlyList<string> ReleaseNotes);

public sealed record AgentUpdateState(
    AgentUpdatePhase Phase,
    string Message,
    string? Version = null,
    int? ProgressPercent = null,
    IReadOnlyList<string>? ReleaseNotes = null)
{
    public static AgentUpdateState Idle { get; } = new(AgentUpdatePhase.Idle, "UPDATE STATUS · STARTING");

    public static AgentUpdateState NoUpdate { get; } = new(
        AgentUpdatePhase.Idle,
        "NO UPDATE AVAILABLE");

    /// <summary>
    /// Both preset states use the Idle phase, so neither is visible.
    /// </summary>
    public bool Visible => Phase != AgentUpdatePhase.Idle;

    public bool CanInstall => Phase == AgentUpdatePhase.Ready;
}
