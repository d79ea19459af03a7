/*
 * Decides when a publication is due and records when one was sent. With a positive interval the
 * decision is time-based, using monotonic timestamps from the given TimeProvider. With a zero or
 * negative interval, the three-argument check reports due only when the write counter or catalog
 * signature changed since the last MarkSent.
 */
namespace dorvefen.hydra_connect.Agent.RemoteDesktop;

internal sealed class TelemetryPublicationCadence
{
    private TimeSpan _interval;
    private readonly TimeProvider _time;
    private long? _lastSent;
    private long? _lastWriteCounter;
    private string? _lastCatalogSignature;

    public TelemetryPublicationCadence(TimeSpan interval, TimeProvider? timeProvider = null)
    {
        _interval = interval;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// A recovered flag forces a report, and before the first MarkSent a report is always due.
    /// </summary>
    internal bool IsDue(bool recovered = false) =>
        recovered || _lastSent is null || _time.GetElapsedTime(_lastSent.Value) >= _interval;

    internal void MarkSent() => _lastSent = _time.GetTimestamp();

    internal bool IsDue(long writeCounter, string? catalogSignature, bool recovered = false)
    {
        if (_interval <= TimeSpan.Zero)
            return recovered || _lastWriteCounter != writeCounter || _lastCatalogSignature != catalogSignature;
        return IsDue(recovered);
    }

    internal void MarkSent(long writeCounter, string? catalogSignature)
    {
        MarkSent();
        _lastWriteCounter = writeCounter;
        _lastCatalogSignature = catalogSignature;
    }
}
