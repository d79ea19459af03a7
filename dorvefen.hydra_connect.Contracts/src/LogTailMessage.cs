/*
 * Returns the tail of one log file with its size and last write time; Create fills the fixed type
 * and protocol strings.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record LogTailMessage(
    string Type,
    string Protocol,
    string Path,
    long SizeBytes,
    DateTimeOffset LastWriteUtc,
    int ReturnedLines,
    bool Truncated,
    string Content)
{
    /// <summary>
    /// Uses the same protocol string as LogCatalogMessage.Create; returnedLines and truncated are
    /// stored as given, not derived from content.
    /// </summary>
    public static LogTailMessage Create(
        string path,
        long sizeBytes,
        DateTimeOffset lastWriteUtc,
        int returnedLines,
        bool truncated,
        string content)
        => new(
            "log_tail",
            Contracts.Protocol.Version,
            path,
            sizeBytes,
            lastWriteUtc,
            returnedLines,
            truncated,
            content);
}
