/*
 * Holds the limits, header names and error codes for fetching an agent's daily log, and checks
 * that an export request is well formed and still valid. IsValid checks the message type, the
 * protocol, a 32-digit GUID request id, a 64-character hex upload token and a byte cap, then
 * leaves the timing check to HasValidWindow.
 */
using System.Globalization;

namespace dorvefen.hydra_connect.Contracts;

public static class HydraLogExport
{
    public const string Capability = "hydra-log-export-v1";
    public const string ZipCapability = "hydra-log-export-zip-v1";
    public const string CapabilityHeader = "X-Hydra-Capabilities";
    public const int MaximumBytes = 10 * 1_048_576;
    public const int MaximumArchiveBytes = 64 * 1_048_576;
    public const int MaximumSourceBytes = 64 * 1_048_576;
    public const int TimeoutSeconds = 90;
    public const int MaximumClockSkewSeconds = 300;
    public const string FileNameHeader = "X-Hydra-Log-File";
    public const string FormatHeader = "X-Hydra-Log-Format";
    public const string LastWriteHeader = "X-Hydra-Log-Modified";
    public const string CapturedHeader = "X-Hydra-Log-Captured";
    public const string ErrorHeader = "X-Hydra-Log-Error";

    /// <summary>
    /// Accepts only yyyy_MM_dd.txt names: 14 characters, an ordinal .txt suffix, and a first ten
    /// characters that form a real calendar day.
    /// </summary>
    public static bool IsDailyFile(string name) => name.Length == 14
        && name.EndsWith(".txt", StringComparison.Ordinal)
        && DateOnly.TryParseExact(name[..10], "yyyy_MM_dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);

    public static bool IsError(string code) => code is "offline" or "timeout" or "unsupported_client"
        or "no_daily_log" or "bot_disabled" or "log_unavailable" or "session_changed" or "not_text"
        or "too_large" or "source_too_large" or "compressed_too_large" or "read_failed" or "busy";
}

public sealed record LogExportRequestMessage(
    string Type,
    string Protocol,
    string RequestId,
    string UploadToken,
    int MaximumBytes,
    DateTimeOffset ExpiresUtc,
    bool RequireZip = false,
    DateTimeOffset? IssuedUtc = null)
{
    /// <summary>
    /// A zip request may ask for up to MaximumArchiveBytes (64 MiB) and a plain one up to
    /// MaximumBytes (10 MiB); a cap of zero or below is refused.
    /// </summary>
    public bool IsValid(DateTimeOffset now) =>
        Type == "log_export" && Protocol == Contracts.Protocol.Version &&
        Guid.TryParseExact(RequestId, "N", out _) &&
        UploadToken is { Length: 64 } && UploadToken.All(char.IsAsciiHexDigit) &&
        MaximumBytes > 0 && MaximumBytes <= (RequireZip ? HydraLogExport.MaximumArchiveBytes
            : HydraLogExport.MaximumBytes) && HasValidWindow(now);

    private bool HasValidWindow(DateTimeOffset now)
    {
        // Without an issue time, the expiry must be in the future and at most 100 seconds ahead.
        if (IssuedUtc is not { } issued)
        {
            return ExpiresUtc > now && ExpiresUtc <= now.AddSeconds(100);
        }

        if (issued.Offset != TimeSpan.Zero)
        {
            return false;
        }

        // Both stamps need a zero offset, the expiry must be exactly 90 seconds after the issue
        // time, and the issue time may differ from now by at most 300 seconds either way.
        return ExpiresUtc.Offset == TimeSpan.Zero &&
            ExpiresUtc - issued == TimeSpan.FromSeconds(HydraLogExport.TimeoutSeconds) &&
            issued >= now.AddSeconds(-HydraLogExport.MaximumClockSkewSeconds) &&
            issued <= now.AddSeconds(HydraLogExport.MaximumClockSkewSeconds);
    }
}
