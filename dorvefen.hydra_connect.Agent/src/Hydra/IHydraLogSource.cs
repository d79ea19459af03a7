/*
 * What the MCP tools, the publisher and the diagnostics window see of HYDRA's log folder: the root,
 * whether it exists, a listing and a tail preview. The limits default here because callers go
 * through the interface: 100 files (Protocol.MaximumLogFiles), 200 lines and 50000 characters. A
 * source that also implements IHydraDailyLogExporter serves the server's daily log export.
 */
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Hydra;

/// <summary>Path is relative to the log root, with forward slashes.</summary>
public sealed record HydraLogFile(string Path, long SizeBytes, DateTimeOffset LastWriteUtc);

public sealed record HydraLogContent(
    string Path,
    long SizeBytes,
    DateTimeOffset LastWriteUtc,
    int ReturnedLines,
    bool Truncated,
    string Content);

public interface IHydraLogSource
{
    string? RootPath { get; }
    bool IsAvailable { get; }
    IReadOnlyList<HydraLogFile> List(int limit = Protocol.MaximumLogFiles);
    HydraLogContent Read(string relativePath, int tailLines = 200, int maximumCharacters = 50_000);
}

public interface IHydraDailyLogExporter
{
    HydraDailyLog ReadLatestDaily(int maximumBytes, CancellationToken token);
}
