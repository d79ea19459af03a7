/*
 * The limits a stress run must keep: how much memory it may take, and which physical cores it is
 * offered, numbered in order with their logical processors and thread counts.
 */
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

internal static class YCruncherPolicy
{
    /// <summary>
    /// The smallest amount a run accepts (YCruncherTests.IsValid).
    /// </summary>
    private const long MinimumRunMemory = 268_435_456;

    /// <summary>
    /// Leaves an eighth of physical memory, at least 1 GiB, to the system out of both the available
    /// physical memory and the commit still available. Returns 0 when less than a run's minimum
    /// remains.
    /// </summary>
    public static long MaximumMemory(long total, long available, long commitAvailable)
    {
        var limit = Math.Min(available, commitAvailable) - Math.Max(1L << 30, total / 8);
        return limit < MinimumRunMemory ? 0 : limit;
    }

    /// <summary>
    /// Processors sharing a core become one core, numbered from firstId in group and processor
    /// order; its recommended thread count is its processor count.
    /// </summary>
    public static IReadOnlyList<YCruncherCore> Schedule(IReadOnlyList<IEnumerable<YCruncherProcessor>> groups, int firstId) =>
        groups.SelectMany(g => g).GroupBy(p => (p.Group, p.Core)).OrderBy(c => c.Key)
            .Select((c, i) => new YCruncherCore(firstId + i, $"Core {firstId + i}",
                c.OrderBy(p => p.Number).Select(p => new YCruncherLogicalProcessor(p.Group, p.Number) { CpuSetId = p.CpuSetId }).ToArray())
            { RecommendedThreads = c.Count() })
            .ToArray();
}
