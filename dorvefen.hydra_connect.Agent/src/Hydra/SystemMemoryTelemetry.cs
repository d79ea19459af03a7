/*
 * Replaces a snapshot's sample memory with current total and available system memory, storing null
 * whenever the read throws or yields an invalid pair.
 */
using dorvefen.hydra_connect.Agent.Benchmarks;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Hydra;

internal static class SystemMemoryTelemetry
{
    internal static NormalizedSnapshot Attach(
        NormalizedSnapshot snapshot, bool enabled, Func<YCruncherMemory>? read = null)
    {
        if (!enabled)
        {
            return snapshot;
        }

        return snapshot with { Sample = snapshot.Sample with { SystemMemory = Capture(read) } };
    }

    internal static SystemMemorySnapshot? Capture(Func<YCruncherMemory>? read = null)
    {
        try
        {
            Func<YCruncherMemory> reader = read ?? YCruncherWindows.ReadMemory;
            var memory = reader();
            var snapshot = new SystemMemorySnapshot(memory.Total, memory.Available);
            // IsValid decides the result, so an invalid reading attaches null rather than bad
            // values; the reader is injectable and defaults to YCruncherWindows.ReadMemory.
            return snapshot.IsValid ? snapshot : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }
}
