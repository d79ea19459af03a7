/*
 * The status records the controller hands to the windows: the local MCP server's runtime state and
 * the diagnostics snapshot the diagnostics window shows.
 */

namespace dorvefen.hydra_connect.Agent;

/// <summary>
/// Whether the local MCP server is serving, its endpoint, and its last failure message, if any.
/// </summary>
public sealed record LocalMcpRuntimeState(bool Available, string Endpoint, string? Error = null);

/// <summary>
/// LastSampleUtc and ServerLatencyMs are nullable, so a snapshot can carry no sample time or
/// latency instead of a zero.
/// </summary>
public sealed record AgentDiagnostics(
    string AgentVersion,
    string ServerVersion,
    string MinimumAgentVersion,
    string Compatibility,
    string Protocol,
    bool HydraAvailable,
    string HydraVersion,
    int PollingPeriodMs,
    int SensorCount,
    DateTimeOffset? LastSampleUtc,
    string HydraExecutablePath,
    string LogRoot,
    int LogCount,
    string ConnectionLogPath,
    string LastConnectionFault,
    bool ServerConnected,
    bool MaintenanceMode,
    long? ServerLatencyMs,
    int ActiveViewers,
    bool McpAvailable,
    string Detail);
