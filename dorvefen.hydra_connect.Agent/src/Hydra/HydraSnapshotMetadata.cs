/*
 * HYDRA's metadata for one snapshot: HydraSnapshotMetadata holds the source, sensor counts and
 * GPU entries, and nests a HydraRuntimeMetadata record as its State.
 */
namespace dorvefen.hydra_connect.Agent.Hydra
{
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
    /// DeclaredSensorCount is the count HYDRA states, ActualSensorCount the number of sensors it sent.
    /// </summary>
    public sealed record HydraSnapshotMetadata(
        string Source,
        bool? AllGpus,
        int? DeclaredSensorCount,
        int ActualSensorCount,
        IReadOnlyList<HydraGpuMetadata> Gpus,
        HydraRuntimeMetadata State);
}
