/*
 * Immutable records hold the updater's data, none with logic of its own, so any rule on their
 * values belongs to the code that builds or reads them.
 */
namespace dorvefen.hydra_connect.Update;

public sealed record ReleasePackageManifest(
    int SchemaVersion,
    string Product,
    string Version,
    string Environment,
    string ServerOrigin,
    string Executable,
    string UpdaterExecutable,
    string SourceRevision,
    IReadOnlyList<ManagedReleaseFile> ManagedFiles);

/// <summary>
/// Size is a long, so sizes beyond int range fit.
/// </summary>
public sealed record ManagedReleaseFile(string Path, long Size, string Sha256);

/// <summary>
/// Record equality compares ManifestBytes by array reference, not content, so two instances with
/// equal bytes in separate arrays are still unequal.
/// </summary>
public sealed record VerifiedClientUpdate(
    ClientUpdateManifest Manifest,
    byte[] ManifestBytes,
    Uri PackageUri);

public sealed record VerifiedReleasePackage(
    ReleasePackageManifest Manifest,
    string StagingDirectory);

public sealed record UpdateInstallRequest(
    int SchemaVersion,
    string InstallRoot,
    string CacheRoot,
    string EnvelopePath,
    string PackagePath,
    string Channel,
    string ServerOrigin,
    string CurrentVersion,
    int ParentProcessId,
    string ReadyEventName,
    string HealthPipeName,
    string HealthToken,
    string UpdateMutexName);
