/*
 * Source of the normalized HYDRA snapshot that the MCP handler reads for every telemetry tool and
 * for the host version check.
 */
using dorvefen.hydra_connect.Agent.Hydra;

namespace dorvefen.hydra_connect.Agent.Mcp;

public interface IMcpTelemetryProvider
{
    NormalizedSnapshot Read();
}
