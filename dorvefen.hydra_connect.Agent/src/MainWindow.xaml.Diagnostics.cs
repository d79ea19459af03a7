/*
 * Declares two immutable positional records whose value equality compares every field, so equal
 * snapshots compare equal.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;

namespace dorvefen.hydra_connect.Agent;

/// <summary>
/// Availability, endpoint and error are held side by side with nothing tying them together.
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
