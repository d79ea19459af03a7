/*
 * Drives the diagnostics log with a clock the test moves by hand. Repeated identical failures must
 * be folded into repeat counts instead of one line each, and a later success must mark the last
 * fault as no longer active. The test also checks the JSON fields written on each line.
 */
using System.Net.Sockets;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Diagnostics;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Diagnostics;

public sealed class ConnectionDiagnosticsLogTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("hc-log-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void WritesARepeatedFailureOnceInFiveMinutesAndASuccessClearsTheLastFault()
    {
        var now = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var log = new ConnectionDiagnosticsLog(_root, utcNow: () => now);
        var attempt = ConnectionAttempt.Create("Ab12Cd");
        var refused = ConnectionFaultClassifier.Classify(new SocketException((int)SocketError.ConnectionRefused), "WEBSOCKET_CONNECT");
        // Every failure uses the same attempt, stage and refused-connection fault, so the log
        // treats them as repeats of one failure.
        void Fail() => log.Write(attempt, "WEBSOCKET_CONNECT", "FAILED", "WSS", "https://hydra-connect.example/x", failure: refused);

        Fail();
        now += TimeSpan.FromMinutes(1);
        Fail();
        now += TimeSpan.FromMinutes(5);
        Fail();
        Assert.True(log.LastFault!.IsActive);
        log.Write(attempt, "WEBSOCKET_CONNECT", "SUCCEEDED", "WSS", "https://hydra-connect.example");

        // The four writes produce three lines with repeat counts 1, 2 and 1. So one of the repeats
        // was folded into a count instead of getting its own line.
        var lines = File.ReadAllLines(log.CurrentLogPath).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal([1, 2, 1], lines.Select(line => line.GetProperty("repeatCount").GetInt32()));
        Assert.Equal("CONNECTORNETWORKORSERVER", lines[0].GetProperty("faultDomain").GetString());
        // The logged origin drops the "/x" path of the failing URL.
        Assert.Equal("https://hydra-connect.example", lines[0].GetProperty("serverOrigin").GetString());
        Assert.Equal(now, lines[2].GetProperty("timestampUtc").GetDateTimeOffset());
        // After the success the last fault stays on record, with its failure code, but it is
        // inactive and stamped with the success's time.
        Assert.Equal((false, now, "CONNECTION_REFUSED"), (log.LastFault!.IsActive, log.LastFault.StateChangedUtc, log.LastFault.Entry.FailureCode));
    }
}
