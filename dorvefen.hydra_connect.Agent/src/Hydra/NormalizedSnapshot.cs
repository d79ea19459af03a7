/*
 * Immutable result of normalization: catalog, sample and signature plus optional source counters
 * and connector metadata, copied with with-expressions as each stage adds data.
 */
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Hydra;

public sealed record NormalizedSnapshot(
    CatalogMessage Catalog,
    SampleMessage Sample,
    string CatalogSignature,
    HydraSnapshotMetadata? HydraMetadata = null,
    long? SourceWriteCounter = null,
    DateTimeOffset? SourcePublicationUtc = null,
    WireViewSnapshotMetadata? WireViewMetadata = null,
    bool SensorsTruncated = false);
