/*
 * The monitoring interval the agent asks HYDRA for on its own: 500 ms, the default that the MCP
 * capabilities advertise, applied automatically only while HYDRA polls at 1000 ms or slower and
 * only once, so a slower interval chosen later stands. The request itself keeps HOC/PBO2.
 */
namespace dorvefen.hydra_connect.Agent.Hydra;

internal sealed class HydraMonitoringDefaults
{
    public const int PollingPeriodMs = 500;
    public const int AutomaticFromPollingPeriodMs = 1000;
    private volatile bool _applied;

    public bool ShouldApply(int currentPollingPeriodMs) =>
        !_applied && currentPollingPeriodMs >= AutomaticFromPollingPeriodMs;

    public void MarkApplied() => _applied = true;
}
