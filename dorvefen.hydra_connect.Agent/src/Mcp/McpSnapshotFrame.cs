/*
 * Keeps a bounded, thread-safe history of normalized sensor snapshots, each paired with a memory
 * reading taken when it was first recorded. Record derives an id from the snapshot's content and
 * returns the stored frame when that id is already held. Otherwise it appends a frame to a linked
 * list indexed by id, with one shared catalog instance per catalog signature. Every read and write
 * first prunes under the same lock, dropping the oldest frames by sample time, receive age or
 * count, and discarding catalogs that no frame still uses. ReadWindow and ReadAll return copies
 * taken under the lock, so callers never see the live list.
 */
namespace dorvefen.hydra_connect.Agent.Mcp;

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using dorvefen.hydra_connect.Agent.Benchmarks;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;

internal sealed record McpSnapshotFrame
{
    public McpSnapshotFrame(
        string SnapshotId,
        CatalogMessage Catalog,
        SampleMessage Sample,
        string CatalogSignature,
        HydraSnapshotMetadata HydraMetadata,
        long? SourceWriteCounter,
        DateTimeOffset? SourcePublicationUtc,
        WireViewSnapshotMetadata WireViewMetadata,
        bool SensorsTruncated,
        McpMemorySnapshot Memory)
    {
        this.SnapshotId = SnapshotId;
        this.Catalog = Catalog;
        this.Sample = Sample;
        this.CatalogSignature = CatalogSignature;
        this.HydraMetadata = HydraMetadata;
        this.SourceWriteCounter = SourceWriteCounter;
        this.SourcePublicationUtc = SourcePublicationUtc;
        this.WireViewMetadata = WireViewMetadata;
        this.SensorsTruncated = SensorsTruncated;
        this.Memory = Memory;
    }

    public string SnapshotId { get; init; }
    public CatalogMessage Catalog { get; init; }
    public SampleMessage Sample { get; init; }
    public string CatalogSignature { get; init; }
    public HydraSnapshotMetadata HydraMetadata { get; init; }
    public long? SourceWriteCounter { get; init; }
    public DateTimeOffset? SourcePublicationUtc { get; init; }
    public WireViewSnapshotMetadata WireViewMetadata { get; init; }
    public bool SensorsTruncated { get; init; }
    public McpMemorySnapshot Memory { get; init; }

    /// <summary>
    /// Rebuilds the normalized snapshot from the stored fields, leaving out the memory reading.
    /// </summary>
    public NormalizedSnapshot Snapshot => new(
        Catalog,
        Sample,
        CatalogSignature,
        HydraMetadata,
        SourceWriteCounter,
        SourcePublicationUtc,
        WireViewMetadata,
        SensorsTruncated);
}

internal sealed record McpMemorySnapshot(
    long TotalPhysicalBytes,
    long AvailablePhysicalBytes,
    long AvailableCommitBytes)
{
    /// <summary>
    /// Returns null instead of throwing when the memory read fails for any reason other than
    /// running out of memory, so a frame's Memory may be null.
    /// </summary>
    public static McpMemorySnapshot? Capture()
    {
        try
        {
            var memory = YCruncherWindows.ReadMemory();
            return new McpMemorySnapshot(
                memory.Total,
                memory.Available,
                memory.CommitAvailable);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }
}

public sealed class McpTelemetryHistory
{
    /// <summary>
    /// By default the history covers fifteen minutes and at most 900 frames; MaximumFrames also
    /// caps maximumSamples in ReadWindow.
    /// </summary>
    internal const int MaximumHistorySeconds = 15 * 60;
    internal const int MaximumFrames = 15 * 60;

    private readonly object _sync = new();
    /// <summary>
    /// Monotonic TimeProvider timestamps of when each id was stored, used for age pruning whatever
    /// the sample clock says.
    /// </summary>
    private readonly Dictionary<string, long> _receivedAt = new(StringComparer.Ordinal);
    private readonly LinkedList<McpSnapshotFrame> _frames = [];
    private readonly Dictionary<string, LinkedListNode<McpSnapshotFrame>> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// The first catalog seen for each signature, so frames with equal signatures share one
    /// CatalogMessage instance.
    /// </summary>
    private readonly Dictionary<string, CatalogMessage> _catalogs = new(StringComparer.Ordinal);
    private readonly TimeSpan _retention;
    private readonly int _capacity;
    private readonly TimeProvider _time;
    /// <summary>
    /// The last stored frame and its receive time, kept even after pruning removes that frame from
    /// the list.
    /// </summary>
    private McpSnapshotFrame _lastRecorded;
    private long _lastRecordedAt;

    internal McpTelemetryHistory()
        : this(TimeSpan.FromSeconds(MaximumHistorySeconds), MaximumFrames, null)
    {
    }

    internal McpTelemetryHistory(TimeSpan retention, int capacity, TimeProvider timeProvider = null)
    {
        if (retention <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(retention));
        if (capacity < 2) throw new ArgumentOutOfRangeException(nameof(capacity));
        _retention = retention;
        _capacity = capacity;
        _time = timeProvider ?? TimeProvider.System;
    }

    internal McpSnapshotFrame Record(NormalizedSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var id = CreateSnapshotId(snapshot);
        // Checking first means no memory reading is taken for a duplicate; the other overload
        // checks again under the lock, because another thread may record the same id in between.
        if (TryGet(id, out var existing)) return existing;
        return Record(snapshot, McpMemorySnapshot.Capture());
    }

    internal McpSnapshotFrame Record(NormalizedSnapshot snapshot, McpMemorySnapshot memory)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var id = CreateSnapshotId(snapshot);
        lock (_sync)
        {
            // Pruning before the lookup keeps an expired frame from being returned as an existing
            // one.
            PruneLocked();
            if (_byId.TryGetValue(id, out var existing)) return existing.Value;
            // A frame with this id that was the last one stored but has since aged out is returned
            // as it is, not appended again.
            if (_lastRecorded?.SnapshotId == id && _time.GetElapsedTime(_lastRecordedAt) >= _retention)
            {
                return _lastRecorded;
            }

            // Later snapshots with the same signature reuse the stored catalog even when their own
            // Catalog object differs.
            if (!_catalogs.TryGetValue(snapshot.CatalogSignature, out var catalog))
            {
                catalog = snapshot.Catalog;
                _catalogs.Add(snapshot.CatalogSignature, catalog);
            }

            var frame = new McpSnapshotFrame(
                id,
                catalog,
                snapshot.Sample,
                snapshot.CatalogSignature,
                snapshot.HydraMetadata,
                snapshot.SourceWriteCounter,
                snapshot.SourcePublicationUtc,
                snapshot.WireViewMetadata,
                snapshot.SensorsTruncated,
                memory);
            var node = _frames.AddLast(frame);
            _byId.Add(id, node);
            _receivedAt.Add(id, _time.GetTimestamp());
            _lastRecorded = frame;
            _lastRecordedAt = _receivedAt[id];
            // Pruning after the append enforces capacity: with a capacity of 900, the 901st frame
            // pushes the count over it and the oldest frame is removed.
            PruneLocked();
            return frame;
        }
    }

    internal bool TryGet(string snapshotId, out McpSnapshotFrame frame)
    {
        lock (_sync)
        {
            PruneLocked();
            if (_byId.TryGetValue(snapshotId, out var node))
            {
                frame = node.Value;
                return true;
            }
        }
        frame = null;
        return false;
    }

    internal IReadOnlyList<McpSnapshotFrame> ReadWindow(
        DateTimeOffset fromUtc,
        DateTimeOffset throughUtc,
        int maximumSamples)
    {
        if (maximumSamples is < 1 or > MaximumFrames) throw new ArgumentOutOfRangeException(nameof(maximumSamples));
        McpSnapshotFrame[] frames;
        lock (_sync)
        {
            PruneLocked();
            // Both bounds are inclusive and apply to the sample's own timestamp, not its receive
            // time; frames keep their insertion order.
            frames = _frames.Where(frame =>
                    frame.Sample.TimestampUtc >= fromUtc && frame.Sample.TimestampUtc <= throughUtc)
                .ToArray();
        }
        if (frames.Length <= maximumSamples) return frames;
        var reduced = new McpSnapshotFrame[maximumSamples];
        for (var index = 0; index < maximumSamples; index++)
        {
            // Picks evenly spaced indices that include the first and last frames, rounding
            // midpoints to even. For example, 10 frames thinned to 4 give indices 0, 3, 6 and 9,
            // and 6 frames thinned to 3 give 0, 2 (2.5 rounds down) and 5. A single sample takes
            // the newest frame.
            var source = maximumSamples == 1
                ? frames.Length - 1
                : (int)Math.Round(index * (frames.Length - 1d) / (maximumSamples - 1));
            reduced[index] = frames[source];
        }
        return reduced;
    }

    internal IReadOnlyList<McpSnapshotFrame> ReadAll()
    {
        lock (_sync)
        {
            PruneLocked();
            return [.. _frames];
        }
    }

    /// <summary>
    /// The id is the first 24 hex characters of a SHA-256 hash over the catalog signature, the
    /// source write counter ("-" when absent) and the sample's UTC ticks. Equal inputs always give
    /// the same id, and neither the memory reading nor the sensor values affect it.
    /// </summary>
    internal static string CreateSnapshotId(NormalizedSnapshot snapshot)
    {
        var material = string.Create(
            CultureInfo.InvariantCulture,
            $"{snapshot.CatalogSignature}|{snapshot.SourceWriteCounter?.ToString(CultureInfo.InvariantCulture) ?? "-"}|{snapshot.Sample.TimestampUtc.UtcTicks}");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..24];
    }

    private void PruneLocked()
    {
        // This is null when the list is empty, which turns off the timestamp test.
        var retentionStart = _frames.Last?.Value.Sample.TimestampUtc - _retention;
        while (_frames.First is { } first)
        {
            var timestampExpired = retentionStart is { } minimumTimestamp
                                   && first.Value.Sample.TimestampUtc < minimumTimestamp;
            var monotonicExpired = _time.GetElapsedTime(_receivedAt[first.Value.SnapshotId]) >= _retention;
            var countExceeded = _frames.Count > _capacity;
            // The head is removed when its sample is older than the newest sample minus the
            // retention, when it was received at least the retention ago, or while the count
            // exceeds capacity. Only the head is tested, so a frame deeper in the list with an
            // older sample time stays until it reaches the front.
            if (!timestampExpired && !monotonicExpired && !countExceeded) break;
            _frames.RemoveFirst();
            _byId.Remove(first.Value.SnapshotId);
            _receivedAt.Remove(first.Value.SnapshotId);
        }

        // Catalogs that no remaining frame references are dropped, so the catalog map never holds
        // more signatures than the frames use.
        var usedCatalogs = _frames.Select(frame => frame.CatalogSignature).ToHashSet(StringComparer.Ordinal);
        foreach (var signature in _catalogs.Keys.Where(signature => !usedCatalogs.Contains(signature)).ToArray())
        {
            _catalogs.Remove(signature);
        }
    }
}
