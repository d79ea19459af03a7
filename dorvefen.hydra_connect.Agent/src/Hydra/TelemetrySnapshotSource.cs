/*
 * Builds the agent's merged telemetry snapshot by normalizing the shared-memory map, then adding a
 * throttled power-connector reading, periodic per-core metadata and a fresh system-memory capture.
 * Every entry point takes _sync, so reads, probes and invalidations run one at a time and share
 * the cached result, the last connector reading and their timestamps. A snapshot is rebuilt only
 * when the map's write counter changes or a connector change clears the cache. Each rebuild
 * notifies SnapshotAvailable subscribers while the lock is still held.
 */
using dorvefen.hydra_connect.Agent.WireView;

namespace dorvefen.hydra_connect.Agent.Hydra;

public sealed record TelemetrySnapshotRead(NormalizedSnapshot Snapshot, long WriteCounter);

public sealed class TelemetrySnapshotSource
{
    private readonly object _sync = new();
    private readonly HydraSharedMemoryReader _hydraReader;
    private readonly HydraSnapshotNormalizer _normalizer;
    private readonly IWireViewReader _wireViewReader;
    private readonly WireViewConnectionGate? _wireViewConnection;
    private readonly HydraPerCoreMetadataReader _perCoreMetadataReader;
    private readonly TimeProvider _timeProvider;
    private TelemetrySnapshotRead? _cached;
    private WireViewSnapshot? _lastWireView;
    private HydraPerCoreMetadataSnapshot? _lastPerCoreMetadata;
    private DateTimeOffset _nextPerCoreMetadataReadUtc;
    /// <summary>
    /// Timestamp from _timeProvider.GetTimestamp of the last connector read attempt; null makes the
    /// next ReadCore read the connector immediately.
    /// </summary>
    private long? _lastWireViewRead;
    private bool _wireViewReadFailed;
    /// <summary>
    /// Bumped by every connector invalidation, probe or clear; ReadIfChanged compares it with
    /// _lastChangeReadWireViewRevision to notice changes made since its last successful read.
    /// </summary>
    private long _wireViewRevision;
    private long _lastChangeReadWireViewRevision;

    /// <summary>
    /// A connection gate is created only when the connector reader is built here and the build
    /// enables the connector; an injected reader runs without a gate.
    /// </summary>
    public TelemetrySnapshotSource(
        HydraSharedMemoryReader? hydraReader = null,
        HydraSnapshotNormalizer? normalizer = null,
        IWireViewReader? wireViewReader = null)
        : this(hydraReader, normalizer, wireViewReader, perCoreMetadataReader: null,
               wireViewConnection: wireViewReader is null && Configuration.AgentBuild.WireViewConnectorEnabled
                   ? new WireViewConnectionGate()
                   : null)
    {
    }

    internal TelemetrySnapshotSource(
        HydraSharedMemoryReader? hydraReader,
        HydraSnapshotNormalizer? normalizer,
        IWireViewReader? wireViewReader,
        HydraPerCoreMetadataReader? perCoreMetadataReader = null,
        TimeProvider? timeProvider = null,
        WireViewConnectionGate? wireViewConnection = null)
    {
        _hydraReader = hydraReader ?? new HydraSharedMemoryReader("Local\\HYDRA_TELEMETRY_JSON_V1");
        _normalizer = normalizer ?? new HydraSnapshotNormalizer();
        _perCoreMetadataReader = perCoreMetadataReader ?? new HydraPerCoreMetadataReader(new HydraControlClient());
        _timeProvider = timeProvider ?? TimeProvider.System;
        _wireViewConnection = wireViewConnection;
        if (wireViewReader is null)
        {
            var reader = new WireViewReader();
            _wireViewReader = reader;
            WireViewBinding = reader.Binding;
        }
        else
        {
            _wireViewReader = wireViewReader;
            WireViewBinding = wireViewReader.Binding;
        }
    }

    public IWireViewBindingController WireViewBinding { get; }

    internal event Action<NormalizedSnapshot>? SnapshotAvailable;

    public NormalizedSnapshot Read()
    {
        lock (_sync)
        {
            // No previous counter is passed; a null result means telemetry is unavailable and is
            // reported as FileNotFoundException.
            var raw = _hydraReader.ReadIfChanged() ??
                      throw new FileNotFoundException("HYDRA telemetry is unavailable.");
            return ReadCore(raw).Snapshot;
        }
    }

    public TelemetrySnapshotRead? ReadIfChanged(long? previousWriteCounter)
    {
        lock (_sync)
        {
            // After a connector change, null replaces the caller's counter so the read is not
            // judged against a counter from before the change. The revision is recorded only after
            // ReadCore returns, so a null or failed read retries this next time.
            var hydraPreviousWriteCounter = _wireViewRevision == _lastChangeReadWireViewRevision
                ? previousWriteCounter
                : null;
            var raw = _hydraReader.ReadIfChanged(hydraPreviousWriteCounter);
            if (raw is null)
            {
                return null;
            }

            var read = ReadCore(raw);
            _lastChangeReadWireViewRevision = _wireViewRevision;
            return read;
        }
    }

    public void InvalidateWireViewConfiguration()
    {
        lock (_sync)
        {
            _wireViewReader.InvalidateConfiguration();
            _lastWireViewRead = null;
            _cached = null;
            _wireViewRevision++;
        }
    }

    /// <summary>
    /// Read without the lock; a gate that reports disconnected hides the last reading.
    /// </summary>
    internal WireViewSnapshot? LastWireView =>
        _wireViewConnection?.IsConnected == false ? null : Volatile.Read(ref _lastWireView);

    /// <summary>
    /// Forces a connector read outside the one-second throttle and drops the cached snapshot, so
    /// the next ReadCore rebuilds with this result.
    /// </summary>
    internal WireViewSnapshot? ProbeWireView()
    {
        lock (_sync)
        {
            _lastWireView = ReadWireView();
            _lastWireViewRead = _timeProvider.GetTimestamp();
            _wireViewReadFailed = _lastWireView is null;
            _cached = null;
            _wireViewRevision++;
            return _lastWireView;
        }
    }

    internal void ClearWireView()
    {
        lock (_sync)
        {
            // Returns every connector field to its initial state, so the next ReadCore reads the
            // connector at once.
            _lastWireView = null;
            _lastWireViewRead = null;
            _wireViewReadFailed = false;
            _cached = null;
            _wireViewRevision++;
            _wireViewReader.InvalidateConfiguration();
        }
    }

    private WireViewSnapshot? ReadWireView() =>
        TryReadOptional(() =>
        {
            // With a gate, a null operation skips the read; the using disposes the operation
            // afterwards and does nothing when there is no gate.
            using var operation = _wireViewConnection?.TryEnterOperation();
            if (_wireViewConnection is not null && operation is null)
            {
                return null;
            }

            // A gate whose Matches returns false for the current binding state also skips the
            // read; without a gate the reader is always tried.
            return _wireViewConnection?.Matches(WireViewBinding?.GetState()) == false
                ? null
                : _wireViewReader.TryRead();
        });

    private TelemetrySnapshotRead ReadCore(HydraTelemetryMapSnapshot map)
    {
        var cached = _cached;
        // The cache is reused for an unchanged write counter unless a gate now reports
        // disconnected and the cached snapshot still carries connector metadata.
        if (cached is not null && cached.WriteCounter == map.WriteCounter &&
            (_wireViewConnection?.IsConnected != false || cached.Snapshot.WireViewMetadata is null))
        {
            return cached;
        }

        var hydra = _normalizer.Normalize(map.Json) with
        {
            SourceWriteCounter = map.WriteCounter,
            SourcePublicationUtc = PublicationUtc(map.PublicationUtcTicks)
        };
        // The connector is read at most once per second while connected or ungated. The timestamp
        // is set before the read, so a failed read still counts toward the throttle.
        var wireViewReadDue = _wireViewConnection?.IsConnected != false &&
            (_lastWireViewRead is null ||
             _timeProvider.GetElapsedTime(_lastWireViewRead.Value) >= TimeSpan.FromSeconds(1));
        WireViewSnapshot? wire = null;
        if (wireViewReadDue)
        {
            _lastWireViewRead = _timeProvider.GetTimestamp();
            wire = ReadWireView();
            _wireViewReadFailed = wire is null;
        }
        if (wire is not null)
        {
            _lastWireView = wire;
        }

        var latestWire = _wireViewConnection?.IsConnected != false ? wire ?? _lastWireView : null;
        if (latestWire is not null)
        {
            var age = Math.Max(0, (long)(_timeProvider.GetUtcNow() - latestWire.CapturedUtc).TotalMilliseconds);
            // A fresh reading is always applied, but a kept one only while its age is within
            // max(5000, 3 × polling period) ms. For example, the limit is 5000 ms at a 1000 ms
            // period or 7500 ms at 2500 ms; past it, the reading is discarded.
            var limit = Math.Max(5_000L, 3L * hydra.Catalog.Source.PollingPeriodMs);
            if (wire is not null || age <= limit)
            {
                hydra = WireViewSnapshotAugmenter.Augment(hydra, latestWire, _wireViewReadFailed, age);
            }
            else
            {
                _lastWireView = null;
            }
        }

        var currentTime = _timeProvider.GetUtcNow();
        // Per-core metadata is fetched at most every 10 seconds, starting with the first build
        // because the field starts at its default minimum; a null or failed fetch keeps the
        // previous metadata.
        if (currentTime >= _nextPerCoreMetadataReadUtc)
        {
            _nextPerCoreMetadataReadUtc = currentTime.AddSeconds(10);
            var metadata = TryReadOptional(() => _perCoreMetadataReader.TryRead(hydra));
            if (metadata is not null)
            {
                _lastPerCoreMetadata = metadata;
            }
        }

        if (_lastPerCoreMetadata is { } lastMetadata)
        {
            var age = Math.Max(0, (long)(currentTime - lastMetadata.CapturedUtc).TotalMilliseconds);
            // Metadata older than 30 seconds is still applied but flagged; for example, an age of
            // 31000 ms passes true.
            hydra = HydraPerCoreMetadataAugmenter.Augment(hydra, lastMetadata, age > 30_000, age);
        }

        // Memory is captured on every rebuild without throttling. The cache is stored before
        // notifying, so handlers run under _sync with the new snapshot already current.
        hydra = SystemMemoryTelemetry.Attach(hydra, true);
        _cached = new TelemetrySnapshotRead(hydra, map.WriteCounter);
        NotifySnapshotAvailable(hydra);
        return _cached;
    }

    private void NotifySnapshotAvailable(NormalizedSnapshot snapshot)
    {
        var handlers = SnapshotAvailable?.GetInvocationList();
        if (handlers is null)
        {
            return;
        }

        // Each handler is invoked separately, so one throwing subscriber neither stops the rest
        // nor aborts the rebuild.
        foreach (var handler in handlers)
        {
            try
            {
                ((Action<NormalizedSnapshot>)handler)(snapshot);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // An observer failure must not poison the shared snapshot cache.
            }
        }
    }

    /// <summary>
    /// Ticks outside 1 through DateTime.MaxValue.Ticks, including zero, yield null instead of
    /// throwing.
    /// </summary>
    private static DateTimeOffset? PublicationUtc(long ticks) =>
        ticks > 0 && ticks <= DateTime.MaxValue.Ticks
            ? new DateTimeOffset(ticks, TimeSpan.Zero)
            : null;

    /// <summary>
    /// Turns any failure except OutOfMemoryException into null, so an optional source never fails
    /// the whole snapshot.
    /// </summary>
    private static T? TryReadOptional<T>(Func<T?> read) where T : class
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }
}
