/*
 * Reads HYDRA's telemetry map. Layout, little-endian:
 *   offset 0   int64  write counter: 0 before the first frame, odd while HYDRA writes a frame,
 *                     even and larger when the frame is complete
 *   offset 8   int64  publication time in UTC DateTime ticks
 *   offset 16  int32  payload length in bytes
 *   offset 20         the payload: one UTF-8 JSON document (read by HydraSnapshotNormalizer)
 * A frame is taken only when the counter is even and the same before and after the copy; a reader
 * that keeps seeing it odd or changing for 200 ms gives up with TimeoutException. The named map
 * (Windows only) is opened for each read, so a HYDRA that is not running, or has exited, gives
 * FileNotFoundException. The internal constructor takes a map that is already open, such as a
 * file-backed one, and keeps it.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace dorvefen.hydra_connect.Agent.Hydra;

/// <summary>
/// Json is the payload text; PublicationUtcTicks is the header's UTC tick count.
/// </summary>
public sealed record HydraTelemetryMapSnapshot(string Json, long WriteCounter, long PublicationUtcTicks);

public sealed class HydraSharedMemoryReader
{
    internal const int HeaderBytes = 20;
    private readonly string? _mapName;
    private readonly MemoryMappedViewAccessor? _view;

    public HydraSharedMemoryReader(string mapName) => _mapName = mapName;

    internal HydraSharedMemoryReader(MemoryMappedFile map) =>
        _view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

    /// <summary>
    /// Null when the counter still equals previousWriteCounter or no frame was written yet.
    /// </summary>
    public HydraTelemetryMapSnapshot? ReadIfChanged(long? previousWriteCounter = null)
    {
        if (_view is not null) return Read(_view, previousWriteCounter);
        using var map = MemoryMappedFile.OpenExisting(_mapName!, MemoryMappedFileRights.Read);
        using var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        return Read(view, previousWriteCounter);
    }

    private static HydraTelemetryMapSnapshot? Read(MemoryMappedViewAccessor view, long? previousWriteCounter)
    {
        var deadline = Environment.TickCount64 + 200;
        while (true)
        {
            var counter = view.ReadInt64(0);
            Thread.MemoryBarrier();
            if (counter == 0 || counter == previousWriteCounter) return null;
            if ((counter & 1) == 0)
            {
                var ticks = view.ReadInt64(8);
                var length = view.ReadInt32(16);
                if (length < 0 || length > view.Capacity - HeaderBytes)
                    throw new InvalidDataException("HYDRA telemetry map holds an invalid payload length.");
                var payload = new byte[length];
                view.ReadArray(HeaderBytes, payload, 0, length);
                Thread.MemoryBarrier();
                if (view.ReadInt64(0) == counter)
                    return new HydraTelemetryMapSnapshot(Encoding.UTF8.GetString(payload), counter, ticks);
            }
            if (Environment.TickCount64 > deadline)
                throw new TimeoutException("HYDRA telemetry kept changing while it was read.");
            Thread.Yield();
        }
    }
}
