/*
 * The phases of the agent's update state. MCP reports and compares a phase by its name in lower
 * case ("installing", "pausedmaintenance", "downloadpaused", ...), so the names are part of its
 * contract and the numeric values are not.
 */
namespace dorvefen.hydra_connect.Agent.Updates;

public enum AgentUpdatePhase
{
    Idle,
    Disabled,
    Failed,
    PausedMaintenance,
    DownloadPaused,
    Downloading,
    Ready,
    Installing
}
