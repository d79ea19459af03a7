/*
 * Raised when a HYDRA control call arrives while another one is still running; the gateway sends
 * one call at a time.
 */
namespace dorvefen.hydra_connect.Agent.Hydra;

internal sealed class HydraControlBusyException()
    : Exception("Another HYDRA control call is still running; try again shortly.");
