/*
 * Tests four parts of the y-cruncher support: readiness checking of installed binaries, parsing of
 * output lines into run state, the run watchdog's lease, and the memory policy. Each test instance
 * works in its own temporary folder, which Dispose deletes.
 */
using dorvefen.hydra_connect.Agent.Benchmarks;
using dorvefen.hydra_connect.Contracts;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Benchmarks;

public sealed class YCruncherControllerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("hc-ycruncher-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task ReadinessReportsABinaryOfTheWrongDigest()
    {
        var binaries = Directory.CreateDirectory(Path.Combine(_root, "Ycruncher", "Binaries")).FullName;
        // All six expected files exist, but their contents are text. Only the digest check can
        // fail, not a missing-file check.
        foreach (var name in new[] { "24-ZN5-Komari.exe", "04-P4P.exe", "cilkrts20.dll", "CilkWrapper.dll", "tbb12.dll", "TbbWrapper.dll" })
            File.WriteAllText(Path.Combine(binaries, name), "stand-in");
        await using var controller = new YCruncherController(new Cb23Controller());
        controller.Refresh(_root);
        // Refresh does its checking in the background. The test polls for up to 10 000 ms until
        // the code leaves "checking"; on timeout SpinUntil returns false and the assert fails.
        Assert.True(SpinWait.SpinUntil(() => controller.GetState().Code != "checking", 10_000));
        var state = controller.GetReadinessState();
        Assert.False(state.Available);
        Assert.Equal("installation_hash_mismatch", state.Code);
    }

    [Fact]
    public async Task OutputLinesBecomeStateAndAnErrorStopsTheRun()
    {
        var runId = Guid.NewGuid().ToString("N");
        // The second argument seeds a state that is already running under this run id. AcceptLine
        // then treats the lines as output of a live run, without starting any process.
        await using var controller = new YCruncherController(new Cb23Controller(),
            YCruncherStateMessage.Empty() with { Available = true, State = "running", Code = "running", RunId = runId });
        // The bare "Running BBP:" line only sets the current test and adds no log line. The
        // "Passed" line logs a PASS with its speed. The "Iteration" line sets Iterations to 3 and
        // logs the pass count.
        controller.AcceptLine("Running BBP:");
        controller.AcceptLine("Running BBP: Passed  Test Speed: 1.23 * 10^9 bits / sec");
        controller.AcceptLine("Iteration: 3  Total Elapsed Time: 120.5 seconds  ( 2.008 minutes )");
        var state = controller.GetState();
        Assert.Equal(("BBP", 3, "running"), (state.CurrentTest, state.Iterations, state.State));
        Assert.Equal(["BBP: PASS - 1.23 * 10^9 bits / sec", "COMPLETED PASSES: 3"], state.LogLines);
        // An error line switches the run to "stopping" with code "computation_error", sets
        // ErrorDetected, and appends "COMPUTATION ERROR" to the log.
        controller.AcceptLine("ERROR: Computation error.");
        state = controller.GetState();
        Assert.True(state.ErrorDetected);
        Assert.Equal(("stopping", "computation_error"), (state.State, state.Code));
        Assert.Equal("COMPUTATION ERROR", state.LogLines[^1]);
    }

    [Fact]
    public void WatchdogEndsARunWhoseLeaseWasNotRenewed()
    {
        // Times are raw timestamps in ticks of TimestampFrequency, so N * second is N seconds.
        // With a renewal at 10 s, a check at 24 s passes and one at 26 s returns "lease_expired".
        // Each check passes 8 GiB.
        var second = TimeProvider.System.TimestampFrequency;
        var watchdog = new YCruncherWatchdog(0, 0, 16L << 30, TimeProvider.System);
        Assert.Null(watchdog.Check(10 * second, 8L << 30));
        watchdog.Renew(10 * second);
        Assert.Null(watchdog.Check(24 * second, 8L << 30));
        Assert.Equal("lease_expired", watchdog.Check(26 * second, 8L << 30));
    }

    [Fact]
    public void PolicyRefusesTooLittleMemory()
    {
        // Here x << 30 is x GiB. The three calls expect 0, 0 and 6 GiB; a result of 0 is the
        // refusal.
        Assert.Equal(0, YCruncherPolicy.MaximumMemory(16L << 30, 1L << 30, 8L << 30));
        Assert.Equal(0, YCruncherPolicy.MaximumMemory(16L << 30, 8L << 30, 2L << 30));
        Assert.Equal(6L << 30, YCruncherPolicy.MaximumMemory(16L << 30, 8L << 30, 12L << 30));
    }
}
