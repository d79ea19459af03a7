namespace dorvefen.hydra_connect.Update;

/// <summary>JSON-serialized signed artifact; member names and casing are security-critical.</summary>
public sealed record ClientUpdateEnvelope(int SchemaVersion, string KeyId, string Manifest, string Signature);
/// <summary>Client-update manifest describing a published package.</summary>
public sealed record ClientUpdateManifest(
    int SchemaVersion, string Product, string Channel, string Version, string SourceRevision,
    DateTimeOffset PublishedUtc, string PackagePath, long PackageSize, string PackageSha256,
    string KeyId, IReadOnlyList<string> ReleaseNotes);
