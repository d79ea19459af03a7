/*
 * Turns the system's CPU sets into the processor map the stress runs are scheduled on: every CPU
 * set becomes a logical processor with its group, number and CPU set id, processors sharing a core
 * index form a physical core, and the processors are also listed per processor group. The group
 * lists are offered for scheduling only when the cores found match the system's physical core
 * count; otherwise the controller falls back to one list of all processors.
 */
using System.Runtime.InteropServices;

namespace dorvefen.hydra_connect.Agent.Benchmarks;

/// <summary>
/// Core is the group-relative index of the core's first processor.
/// </summary>
internal sealed record YCruncherProcessor(ushort Group, byte Number, byte Core)
{
    public ushort CpuSetId { get; init; }
}

internal sealed record YCruncherPhysicalCore(IReadOnlyList<YCruncherProcessor> Processors);

internal sealed record YCruncherMapping(IReadOnlyList<IReadOnlyList<YCruncherProcessor>> Groups, IReadOnlyList<YCruncherPhysicalCore> Cores);

internal static class YCruncherTopology
{
    public static YCruncherMapping Build(YCruncherCpuSets topology, int physicalCoreCount)
    {
        var processors = Read(topology).OrderBy(p => p.Group).ThenBy(p => p.Number).ToArray();
        var cores = processors.GroupBy(p => (p.Group, p.Core)).Select(c => new YCruncherPhysicalCore(c.ToArray())).ToArray();
        IReadOnlyList<IReadOnlyList<YCruncherProcessor>> groups = cores.Length == physicalCoreCount
            ? processors.GroupBy(p => p.Group).Select(g => (IReadOnlyList<YCruncherProcessor>)g.ToArray()).ToArray()
            : [];
        return new YCruncherMapping(groups, cores);
    }

    /// <summary>
    /// Keeps for scheduling only the group with the most processors (the first of equals); the
    /// cores stay complete for the totals.
    /// </summary>
    public static YCruncherMapping WithinGroup(YCruncherMapping mapping) =>
        mapping with { Groups = [mapping.Groups.MaxBy(g => g.Count)!] };

    /// <summary>
    /// Walks the entries by their Size field; entries of another type than CpuSetInformation (0)
    /// are skipped. Offsets follow SYSTEM_CPU_SET_INFORMATION: Id 8, Group 12, LogicalProcessorIndex
    /// 14, CoreIndex 15.
    /// </summary>
    internal static IEnumerable<YCruncherProcessor> Read(YCruncherCpuSets topology)
    {
        var list = new List<YCruncherProcessor>();
        for (var offset = 0; offset + 16 <= topology.Length;)
        {
            var size = Marshal.ReadInt32(topology.Buffer, offset);
            if (size < 16) break;
            if (Marshal.ReadInt32(topology.Buffer, offset + 4) == 0)
                list.Add(new YCruncherProcessor((ushort)Marshal.ReadInt16(topology.Buffer, offset + 12),
                    Marshal.ReadByte(topology.Buffer, offset + 14), Marshal.ReadByte(topology.Buffer, offset + 15))
                {
                    CpuSetId = checked((ushort)Marshal.ReadInt32(topology.Buffer, offset + 8))
                });
            offset += size;
        }
        return list;
    }
}
