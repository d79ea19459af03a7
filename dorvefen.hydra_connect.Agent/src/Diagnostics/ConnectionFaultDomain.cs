/*
 * Names the side of a connection a fault is filed under. None marks an event that is no fault;
 * the diagnostics log writes the name in upper case as the entry's faultDomain.
 */
namespace dorvefen.hydra_connect.Agent.Diagnostics;

public enum ConnectionFaultDomain
{
    None,
    ConnectorNetworkOrServer,
    ServerResponse,
    ServerRuntimeOrPolicy,
    LocalAgentOrUser,
    /// <summary>A session that ended without saying why.</summary>
    Unknown,
}
