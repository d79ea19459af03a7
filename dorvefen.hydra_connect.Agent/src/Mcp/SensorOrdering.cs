/*
 * Orders sensors by a fixed rank of their group, then by group, name and id. Ties are broken with
 * a case-insensitive natural comparison that treats runs of digits as numbers, so "CPU Core 2"
 * sorts before "CPU Core 10".
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

using System.Globalization;

internal static class SensorOrdering
{
    private static readonly IComparer<string> NaturalComparer = Comparer<string>.Create(
        static (left, right) => CultureInfo.InvariantCulture.CompareInfo.Compare(
            left,
            right,
            CompareOptions.IgnoreCase | CompareOptions.NumericOrdering));

    public static IOrderedEnumerable<T> Apply<T>(
        IEnumerable<T> source,
        Func<T, string> group,
        Func<T, string> name,
        Func<T, string> id)
    {
        return source
            .OrderBy(item => GroupRank(group(item)))
            .ThenBy(group, NaturalComparer)
            .ThenBy(name, NaturalComparer)
            .ThenBy(id, NaturalComparer);
    }

    private static int GroupRank(string group)
    {
        // Exact group names match case-sensitively while prefixes ignore case, so "cpu" ranks 9
        // but "cpu core 1" ranks 1. Unmatched groups all rank last and fall back to natural order.
        return group switch
        {
            "CPU" => 0,
            _ when group.StartsWith("CPU Core ", StringComparison.OrdinalIgnoreCase) => 1,
            "DRAM" => 2,
            _ when group.StartsWith("DRAM Module ", StringComparison.OrdinalIgnoreCase) => 3,
            "GPU" => 4,
            _ when group.StartsWith("NVIDIA ", StringComparison.OrdinalIgnoreCase) => 5,
            "PMU" => 6,
            _ when group.StartsWith("PMU Core ", StringComparison.OrdinalIgnoreCase) => 7,
            _ when group.StartsWith("PMU CCD ", StringComparison.OrdinalIgnoreCase) => 8,
            _ => 9
        };
    }
}
