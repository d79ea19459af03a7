/*
 * Immutable records for one snapshot: HydraSnapshotMetadata holds the source, sensor counts and
 * GPU entries, and nests a HydraRuntimeMetadata record as its State.
 */
using System.Collections.Generic;

namespace dorvefen.hydra_connect.Agent.Hydra
{
    /// <summary>
    /// Every field is nullable, so any tuning flag, mode string or poll result code may be absent.
    /// </summary>
    public sealed record HydraRuntimeMetadata(
        bool? HybridOc,
        bool? AmdPbo2,
        bool? GpuControl,
        bool? ThreadControl,
        string? GpuProfile,
        string? PresentMonApi,
        string? PmuMode,
        int? DramTemperaturePollResultCode,
        bool? DramTemperatureUsesHeldSamples,
        int? DramPmicPollResultCode,
        bool? DramPmicUsesHeldSamples);

    /// <summary>
    /// DeclaredSensorCount may be null, while ActualSensorCount always holds a value.
    /// </summary>
    public sealed record HydraSnapshotMetadata(
        string Source,
        bool? AllGpus,
        int? DeclaredSensorCount,
        int ActualSensorCount,
        IReadOnlyList<HydraGpuMetadata> Gpus,
        HydraRuntimeMetadata State);
}
