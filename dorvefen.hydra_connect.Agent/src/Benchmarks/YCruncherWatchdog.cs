/*
 * Decides when a running stress test must be ended: when its total time is used up, when its lease
 * has not been renewed for 15 seconds, or when the system's available memory falls below a
 * sixteenth of its total memory. Timestamps come from the controller's TimeProvider.
 */
namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal sealed class YCruncherWatchdog(long startTimestamp, int secondsTotal, long memoryBytes, TimeProvider timeProvider)
{
    private static readonly TimeSpan Lease = TimeSpan.FromSeconds(15);
    private long _renewed = startTimestamp;

    public void Renew(long timestamp) => _renewed = Math.Max(_renewed, timestamp);

    /// <summary>
    /// Returns the stop reason, or null while the run may go on. A secondsTotal of 0 sets no time
    /// limit; memoryBytes is the system's total physical memory.
    /// </summary>
    public string? Check(long timestamp, long availableMemory) =>
        secondsTotal > 0 && timeProvider.GetElapsedTime(startTimestamp, timestamp) >= TimeSpan.FromSeconds(secondsTotal) ? "time_limit"
        : timeProvider.GetElapsedTime(_renewed, timestamp) > Lease ? "lease_expired"
        : availableMemory < memoryBytes / 16 ? "memory_pressure"
        : null;
}
