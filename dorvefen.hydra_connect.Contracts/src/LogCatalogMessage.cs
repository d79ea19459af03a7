/*
 * Lists log files by path, size and last write time, wrapped in a catalog message stamped with the
 * current UTC time.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record LogFileDescriptor(
    string Path,
    long SizeBytes,
    DateTimeOffset LastWriteUtc);

public sealed record LogCatalogMessage(
    string Type,
    string Protocol,
    DateTimeOffset TimestampUtc,
    IReadOnlyList<LogFileDescriptor> Files)
{
    /// <summary>
    /// Sets the type to "log_catalog" and stores the files list as given.
    /// </summary>
    public static LogCatalogMessage Create(IReadOnlyList<LogFileDescriptor> files)
        => new("log_catalog", Contracts.Protocol.Version, DateTimeOffset.UtcNow, files);
}
