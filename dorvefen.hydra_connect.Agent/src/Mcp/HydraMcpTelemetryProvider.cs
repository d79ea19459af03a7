/*
 * Adapts a telemetry snapshot source to the MCP telemetry interface, so MCP tools read the same
 * normalized snapshot that source produces.
 */
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.WireView;

namespace dorvefen.hydra_connect.Agent.Mcp;

/// <summary>Reads read-only Hydra telemetry through the same complete Wire View path.</summary>
public sealed class HydraMcpTelemetryProvider(TelemetrySnapshotSource? telemetry = null) : IMcpTelemetryProvider
{
    /// <summary>
    /// When no source is injected, one is built with its own Wire View reader.
    /// </summary>
    private readonly TelemetrySnapshotSource _telemetry = telemetry
        ?? new TelemetrySnapshotSource(wireViewReader: null);

    public NormalizedSnapshot Read() => _telemetry.Read();
}
