/*
 * Builds the main summary texts from settings, runtime state, two flags and a server version, and
 * checks how each text follows them. The cases are a linked private profile with MCP enabled,
 * empty settings, a state without server, Hydra or listener, and the version formatting helper.
 */
using dorvefen.hydra_connect.Agent;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Agent.Networking;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Shell;

public sealed class MainSummaryPresentationTests
{
    [Fact]
    public void SummaryFollowsRegistrationConnectionAndListener()
    {
        var live = new AgentRuntimeState("Live telemetry active", true, true, "", DateTimeOffset.UnixEpoch, 8, "2.3.2.5", 500);
        var linked = AgentSettings.Empty with
        {
            ShortId = "abc123", PublisherSecret = "secret", IsPrivate = true, DiscordLinked = true, McpEnabled = true
        };

        // With the flags (true, false) the linked profile shows MCP as ON. The Hydra version comes
        // from the runtime state and the server version from the last argument.
        var summary = MainSummaryPresentation.Create(linked, live, true, false, "1.4.0");
        Assert.Equal(("PRIVATE PROFILE", "ON", "READ / WRITE", "AUTHORIZED", "2.3.2.5", "1.4.0"),
            (summary.Profile, summary.McpStatus, summary.McpAccess, summary.Changes, summary.HydraVersion, summary.ServerVersion));

        // Empty settings turn the same flags into STOPPING and show UNKNOWN as the server version
        // even though "1.4.0" is passed.
        var unregistered = MainSummaryPresentation.Create(AgentSettings.Empty, live, true, false, "1.4.0");
        Assert.Equal(("NOT CONNECTED", "STOPPING", "UNAVAILABLE", "LOGIN REQUIRED", "UNKNOWN"),
            (unregistered.Profile, unregistered.McpStatus, unregistered.McpAccess, unregistered.Changes, unregistered.ServerVersion));

        var maintenance = live with { ServerConnected = false, HydraAvailable = false, MaintenanceMode = true };
        // Losing the server connection keeps the passed server version. An unavailable Hydra gives
        // an UNKNOWN Hydra version and a blank last-data time.
        var waiting = MainSummaryPresentation.Create(linked, maintenance, false, true, "1.4.0");
        Assert.Equal(("ERROR", "1.4.0", "UNKNOWN", "--:--:--"),
            (waiting.McpStatus, waiting.ServerVersion, waiting.HydraVersion, waiting.LastData));
        Assert.Equal("STARTING", MainSummaryPresentation.Create(linked, live, false, false, "1.4.0").McpStatus);
        // Two-part and suffixed versions give UNKNOWN, while spaces around a four-part version are
        // trimmed.
        Assert.Equal(("UNKNOWN", "UNKNOWN", "1.2.3.4"), (MainSummaryPresentation.VersionText("1.2"),
            MainSummaryPresentation.VersionText("1.2.3-beta"), MainSummaryPresentation.VersionText(" 1.2.3.4 ")));
    }
}
