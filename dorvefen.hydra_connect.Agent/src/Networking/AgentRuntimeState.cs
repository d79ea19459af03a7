/*
 * Immutable snapshot of the Agent's own server and Hydra status; the sample details default to
 * empty values when they are omitted.
 */
namespace dorvefen.hydra_connect.Agent.Networking;

/// <summary>Durable local Agent status kept separate from Hydra link samples.</summary>
public sealed record AgentRuntimeState(
    string Message,
    bool ServerConnected,
    bool HydraAvailable,
    string? Detail = null,
    DateTimeOffset? LastSampleUtc = null,
    int SensorCount = 0,
    string? HydraVersion = null,
    int PollingPeriodMs = 0)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an initializer or a with expression.
    /// </summary>
    public bool MaintenanceMode { get; init; }
}
