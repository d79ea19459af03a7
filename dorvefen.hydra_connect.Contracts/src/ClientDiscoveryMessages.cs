/*
 * Defines immutable records that carry access-token updates and results, public profile details,
 * and directory listings of clients. A snapshot wraps a list of directory entries together with a
 * type tag, a protocol string and a UTC timestamp.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record AccessTokenUpdate(string AccessToken);

public sealed record AccessTokenResult(string ViewerUrl, bool IsPrivate);

public sealed record PublicProfileInfo(string ShortId, string Nickname, string Status, bool IsPrivate);

/// <summary>
/// ProfileOrigin is the only positional value with a default, an empty string when omitted.
/// </summary>
public sealed record DirectoryEntry(
    string ShortId,
    string Nickname,
    string HydraVersion,
    string ClientVersion,
    string CpuName,
    string GpuName,
    string Status,
    bool IsPrivate,
    string ProfileOrigin = "")
{
    /// <summary>
    /// Telemetry values are init-only, set through an object initializer, and stay null unless set.
    /// </summary>
    public double? CpuTemperatureCelsius { get; init; }

    public double? CpuUsagePercent { get; init; }

    public double? GpuTemperatureCelsius { get; init; }

    public double? GpuUsagePercent { get; init; }

    public string? McpStatus { get; init; }

    public double? RamTemperatureCelsius { get; init; }

    public long? RamTotalPhysicalBytes { get; init; }

    public double? RamUsagePercent { get; init; }
}

public sealed record DirectorySnapshotMessage(
    string Type,
    string Protocol,
    DateTimeOffset TimestampUtc,
    IReadOnlyList<DirectoryEntry> Connections)
{
    /// <summary>
    /// Always fills Type and Protocol with fixed strings and stamps the current UTC time, so
    /// callers supply only the entries.
    /// </summary>
    public static DirectorySnapshotMessage Create(IReadOnlyList<DirectoryEntry> connections)
    {
        return new DirectorySnapshotMessage(
            "directory_snapshot",
            Contracts.Protocol.Version,
            DateTimeOffset.UtcNow,
            connections);
    }
}
