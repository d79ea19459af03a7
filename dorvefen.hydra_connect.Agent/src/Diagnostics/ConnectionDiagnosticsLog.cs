/*
 * Appends one JSON line per connection event to a capped, age-pruned log file, and tracks failure
 * repeats and the latest fault for callers. Write builds an entry, then, under one lock, either
 * counts a failure against its key (skipping the write while that key's last written copy is under
 * five minutes old) or lets a success clear matching keys and deactivate the last fault.
 * TryWriteEntry then deletes expired files, rotates when the next line would pass the byte cap,
 * and appends. File errors are swallowed, so a write can silently drop a line.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Configuration;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Diagnostics;

public sealed class ConnectionDiagnosticsLog
{
    /// <summary>
    /// 2 MiB (2 × 1024 × 1024) before the current file is rotated.
    /// </summary>
    private const long DefaultMaximumFileBytes = 2_097_152;
    private const int DefaultMaximumFiles = 3;

    private static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(7);
    private static readonly TimeSpan FailureRepeatInterval = TimeSpan.FromMinutes(5);
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly long _maximumFileBytes;
    private readonly int _maximumFiles;
    private readonly TimeSpan _retention;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Guards _failureRepeats, _lastFault and every file operation, so rotation and appends from
    /// concurrent callers never interleave.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// One entry per distinct failure, holding when it was last written and how many occurrences
    /// have arrived since then.
    /// </summary>
    private readonly Dictionary<FailureKey, FailureRepeatState> _failureRepeats = [];
    private ConnectionFaultSnapshot? _lastFault;

    public ConnectionDiagnosticsLog(
        string? directoryPath = null,
        long maximumFileBytes = DefaultMaximumFileBytes,
        int maximumFiles = DefaultMaximumFiles,
        TimeSpan? retention = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        if (maximumFileBytes < 256)
            throw new ArgumentOutOfRangeException(nameof(maximumFileBytes));
        if (maximumFiles is < 1 or > 20)
            throw new ArgumentOutOfRangeException(nameof(maximumFiles));

        DirectoryPath = Path.GetFullPath(directoryPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AgentBuild.DataDirectoryName,
            "diagnostics"));
        _maximumFileBytes = maximumFileBytes;
        _maximumFiles = maximumFiles;
        _retention = retention ?? DefaultRetention;
        // Every timestamp, including the retention cutoff, comes from this clock.
        _utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
    }

    public string DirectoryPath { get; }

    public string CurrentLogPath => Path.Combine(DirectoryPath, "connections.jsonl");

    public ConnectionFaultSnapshot? LastFault
    {
        get
        {
            lock (_sync)
                return _lastFault;
        }
    }

    public void Write(
        ConnectionAttempt attempt,
        string phase,
        string result,
        string transport,
        string serverUrl,
        TimeSpan? duration = null,
        ConnectionFailure? failure = null,
        TimeSpan? retryDelay = null)
    {
        ArgumentNullException.ThrowIfNull(attempt);

        // An invalid correlation id drops the event entirely: nothing is written and no repeat or
        // fault state changes.
        if (!ConnectionAttempt.IsValidCorrelationId(attempt.CorrelationId))
            return;

        failure ??= ConnectionFailure.None;
        var occurredUtc = _utcNow();
        // Negative durations and retry delays are clamped to 0; RepeatCount starts at 1 and is
        // only raised for a repeat that is finally written.
        var entry = new ConnectionLogEntry(
            SchemaVersion: 1,
            TimestampUtc: occurredUtc,
            Component: "CLIENT",
            Channel: GetChannel(phase),
            AgentVersion: ProductVersion.Current,
            CorrelationSource: "CLIENT",
            ShortId: ConnectionAttempt.NormalizeShortId(attempt.ShortId),
            Phase: phase,
            Result: result,
            CorrelationId: attempt.CorrelationId,
            Transport: transport,
            ServerOrigin: GetSafeOrigin(serverUrl),
            FaultDomain: failure.FaultDomain.ToString().ToUpperInvariant(),
            FailureCode: failure.FailureCode,
            DurationMs: duration is null ? null : Math.Max(0, (long)duration.Value.TotalMilliseconds),
            HttpStatus: failure.HttpStatus,
            NativeErrorCode: failure.NativeErrorCode,
            WebSocketCloseStatus: failure.WebSocketCloseStatus,
            AbnormalClose: IsAbnormalClose(failure),
            ExceptionType: failure.ExceptionType,
            RetryDelayMs: retryDelay is null ? null : Math.Max(0, (long)retryDelay.Value.TotalMilliseconds),
            RepeatCount: 1);

        lock (_sync)
        {
            if (failure.FaultDomain != ConnectionFaultDomain.None)
            {
                // Set before the repeat check, so LastFault reflects even a failure whose line is
                // suppressed.
                _lastFault = new ConnectionFaultSnapshot(entry, true, occurredUtc);
                var failureKey = new FailureKey(
                    entry.ShortId,
                    entry.ServerOrigin,
                    phase,
                    entry.FaultDomain,
                    entry.FailureCode,
                    entry.HttpStatus,
                    entry.WebSocketCloseStatus);
                if (_failureRepeats.TryGetValue(failureKey, out var repeat))
                {
                    // Example: the first failure at 0:00 is written with count 1. Calls at 0:01,
                    // 0:02 and 0:03 raise the count to 3 and are dropped. A call at 0:06 raises it
                    // to 4, is written with RepeatCount 4, and resets the count to 0 and the time
                    // to 0:06.
                    repeat.RepeatCount++;
                    if (occurredUtc - repeat.LastPersistedUtc < FailureRepeatInterval)
                        return;

                    entry = entry with { RepeatCount = repeat.RepeatCount };
                    repeat.RepeatCount = 0;
                    repeat.LastPersistedUtc = occurredUtc;
                }
                else
                {
                    _failureRepeats[failureKey] = new FailureRepeatState(occurredUtc);
                }
            }
            else if (ResultResolvesFailure(result))
            {
                // Other non-failure results, such as progress entries, are written without
                // touching any state.
                ResolveFailureState(entry, occurredUtc);
            }

            TryWriteEntry(entry);
        }
    }

    public static string GetSafeOrigin(string? value)
    {
        // Userinfo and paths are intentionally excluded.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Host))
            return "INVALID";

        var builder = new UriBuilder(uri.Scheme, uri.DnsSafeHost, uri.IsDefaultPort ? -1 : uri.Port)
        {
            UserName = string.Empty,
            Password = string.Empty,
            Path = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty,
        };
        return builder.Uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Phases starting with "HTTP_", or client configuration, are tagged MANAGEMENT; every other
    /// phase is PUBLISHER.
    /// </summary>
    private static string GetChannel(string phase) =>
        phase.StartsWith("HTTP_", StringComparison.Ordinal) || phase == "CLIENT_CONFIGURATION"
            ? "MANAGEMENT"
            : "PUBLISHER";

    /// <summary>
    /// True only when no close status arrived and the code is one of these three; a failure with
    /// any close status is never flagged.
    /// </summary>
    private static bool IsAbnormalClose(ConnectionFailure failure) =>
        !failure.WebSocketCloseStatus.HasValue &&
        failure.FailureCode is "WEBSOCKET_ABNORMAL_CLOSE" or "WEBSOCKET_CLOSED_WITHOUT_STATUS" or
            "CONNECTION_ENDED_WITHOUT_STATUS";

    private void TryWriteEntry(ConnectionLogEntry entry)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            DeleteExpiredFiles();
            // The size is measured in UTF-8 bytes including the newline, matching what
            // AppendAllText writes.
            var line = JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine;
            var byteCount = Utf8WithoutBom.GetByteCount(line);
            // Rotating before appending keeps the current file at or under the cap, except that a
            // single line larger than the cap still goes into a fresh file.
            RotateIfRequired(byteCount);
            File.AppendAllText(CurrentLogPath, line, Utf8WithoutBom);
        }
        catch (IOException)
        {
            // Diagnostics must never break a device connection.
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    private void RotateIfRequired(int nextEntryBytes)
    {
        if (!File.Exists(CurrentLogPath) || new FileInfo(CurrentLogPath).Length + nextEntryBytes <= _maximumFileBytes)
            return;

        // With the default of 3 files: connections.2 is deleted, connections.1 becomes
        // connections.2, and the current file becomes connections.1. With 1 file, the current file
        // is simply deleted.
        var oldestPath = GetRotatedPath(_maximumFiles - 1);
        if (_maximumFiles > 1 && File.Exists(oldestPath))
            File.Delete(oldestPath);

        // Moves run from the highest index down, so each target slot has already been vacated.
        for (var index = _maximumFiles - 2; index >= 1; index--)
        {
            var path = GetRotatedPath(index);
            if (File.Exists(path))
                File.Move(path, GetRotatedPath(index + 1), true);
        }

        if (_maximumFiles > 1)
            File.Move(CurrentLogPath, GetRotatedPath(1), true);
        else
            File.Delete(CurrentLogPath);
    }

    private void DeleteExpiredFiles()
    {
        // The "connections*.jsonl" pattern covers both the current and the rotated files. Errors
        // are caught per file, so one locked file does not stop the rest being pruned.
        var cutoffUtc = _utcNow().UtcDateTime - _retention;
        foreach (var path in Directory.EnumerateFiles(DirectoryPath, "connections*.jsonl", SearchOption.TopDirectoryOnly))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                    File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private string GetRotatedPath(int index) =>
        Path.Combine(DirectoryPath, $"connections.{index}.jsonl");

    private void ResolveFailureState(ConnectionLogEntry successfulEntry, DateTimeOffset now)
    {
        // A client configuration success clears matching phases for every device and origin.
        // Otherwise, ShortId and origin must match too. ToArray snapshots the keys so removal does
        // not disturb the enumeration.
        foreach (var key in _failureRepeats.Keys
            .Where(key => (successfulEntry.Phase == "CLIENT_CONFIGURATION" ||
                (key.ShortId == successfulEntry.ShortId && key.ServerOrigin == successfulEntry.ServerOrigin)) &&
                PhaseIsResolved(key.Phase, successfulEntry.Phase))
            .ToArray())
            _failureRepeats.Remove(key);

        // The fault is kept but marked inactive with the resolution time. It is only replaced when
        // a later failure arrives.
        if (_lastFault is { IsActive: true } fault &&
            (successfulEntry.Phase == "CLIENT_CONFIGURATION" ||
                (fault.Entry.ShortId == successfulEntry.ShortId &&
                    fault.Entry.ServerOrigin == successfulEntry.ServerOrigin)) &&
            PhaseIsResolved(fault.Entry.Phase, successfulEntry.Phase))
        {
            _lastFault = fault with { IsActive = false, StateChangedUtc = now };
        }
    }

    private static bool ResultResolvesFailure(string result) =>
        result is "SUCCEEDED" or "RECOVERED";

    /// <summary>
    /// Not transitive: a CONNECTION_ATTEMPT success clears HTTP_* failures, and a WEBSOCKET_CONNECT
    /// success clears CONNECTION_ATTEMPT and WEBSOCKET_SESSION failures, but WEBSOCKET_CONNECT does
    /// not clear HTTP_* failures.
    /// </summary>
    private static bool PhaseIsResolved(string failedPhase, string successfulPhase) =>
        string.Equals(failedPhase, successfulPhase, StringComparison.Ordinal) ||
        (successfulPhase == "CONNECTION_ATTEMPT" && failedPhase.StartsWith("HTTP_", StringComparison.Ordinal)) ||
        (successfulPhase == "WEBSOCKET_CONNECT" &&
            failedPhase is "CONNECTION_ATTEMPT" or "WEBSOCKET_SESSION");

    /// <summary>
    /// Record equality means that failures differing in any field, such as only the HTTP status,
    /// are counted and throttled separately.
    /// </summary>
    private sealed record FailureKey(
        string ShortId,
        string ServerOrigin,
        string Phase,
        string FaultDomain,
        string FailureCode,
        int? HttpStatus,
        int? WebSocketCloseStatus);

    private sealed class FailureRepeatState(DateTimeOffset lastPersistedUtc)
    {
        public DateTimeOffset LastPersistedUtc { get; set; } = lastPersistedUtc;

        /// <summary>
        /// Counts occurrences since the last written line, so it is 0 right after a write.
        /// </summary>
        public int RepeatCount { get; set; }
    }
}
