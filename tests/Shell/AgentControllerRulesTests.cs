/*
 * Tests AgentController's static rules for maintenance retry delays, failure state messages,
 * worker readiness and recovery token reuse, without starting a controller.
 */
using dorvefen.hydra_connect.Agent;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Networking;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Shell;

public sealed class AgentControllerRulesTests
{
    [Fact]
    public void MaintenanceRetryDelayStaysWithinTheClampedHintAndItsJitter()
    {
        for (int i = 0; i < 50; i++)
        {
            // A hint of 2 s is raised to 5 s and 120 s is lowered to 60 s, each with up to 10%
            // jitter either way; 50 rounds sample the random jitter.
            Assert.InRange(AgentController.GetMaintenanceRetryDelay(2).TotalMilliseconds, 4_500, 5_500);
            Assert.InRange(AgentController.GetMaintenanceRetryDelay(120).TotalMilliseconds, 54_000, 66_000);
        }
    }

    [Fact]
    public void FailureStateKeepsMaintenanceAndOtherwiseShowsTheBackoff()
    {
        var maintenance = new AgentRuntimeState("Server maintenance", false, false) { MaintenanceMode = true };
        // A maintenance state keeps its flag and message, whatever the backoff.
        var kept = AgentController.CreateConnectionFailureState(maintenance, TimeSpan.FromSeconds(4), "closed");
        Assert.True(kept.MaintenanceMode);
        Assert.Equal("Server maintenance", kept.Message);

        var retry = AgentController.CreateConnectionFailureState(new("Live telemetry active", true, true), TimeSpan.FromSeconds(2.9), "closed");
        Assert.False(retry.MaintenanceMode);
        Assert.False(retry.ServerConnected);
        // 2.9 s is shown as 2s, so the seconds are truncated, not rounded.
        Assert.Equal("Disconnected · retrying in 2s", retry.Message);
        Assert.Equal("closed", retry.Detail);
    }

    [Fact]
    public void WorkersAreReadyOnlyWhileAllRun()
    {
        var running = new TaskCompletionSource().Task;
        // An unfinished task counts as a running worker.
        Assert.True(AgentController.AreLocalWorkersReady(running, running, running));
        Assert.False(AgentController.AreLocalWorkersReady(running, null, running));
        // A missing or faulted worker means not ready, and so does having no workers at all.
        Assert.False(AgentController.AreLocalWorkersReady(running, Task.FromException(new IOException()), running));
        Assert.False(AgentController.AreLocalWorkersReady());
    }

    [Fact]
    public void RecoveryReusesOnlyAStoredFullLengthAccessToken()
    {
        string token = DeviceIdentity.CreateAccessToken();
        // A stored full-length token is returned as it is, while one cut to 42 characters makes
        // recovery throw.
        Assert.Equal(token, AgentController.GetRegistrationRecoveryAccessToken(AgentSettings.Empty with { AccessToken = token }));
        Assert.Throws<InvalidOperationException>(() =>
            AgentController.GetRegistrationRecoveryAccessToken(AgentSettings.Empty with { AccessToken = token[..42] }));
    }
}
