/*
 * Drives TelemetrySnapshotSource with a Hydra shared-memory fixture, a settable clock and a
 * scripted WireView reader. It checks which WireView sensors and metadata join each snapshot, and
 * when the source reads the device again. It also checks how long a reading outlives failed reads.
 */
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Agent.WireView;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.Stubs;
using Xunit;

namespace dorvefen.hydra_connect.Tests.WireView;

public sealed class TelemetrySnapshotSourceWireViewTests
{
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
        /// <summary>
        /// Timestamps are the clock's ticks at a frequency of one second's worth of ticks, so
        /// elapsed time measured from them equals how far Now was moved.
        /// </summary>
        public override long GetTimestamp() => Now.UtcTicks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }

    /// <summary>Returns a reading captured now, or null while Failing; counts reads and invalidations.</summary>
    private sealed class Reader(Clock clock) : IWireViewReader
    {
        public bool Failing;
        public int Reads, Invalidations;

        public WireViewSnapshot? TryRead()
        {
            Reads++;
            // The capture time is the clock's current time, so a reading ages only as the test
            // advances the clock.
            return Failing ? null : new WireViewSnapshot("COM3", 6, [30.5, null, null, null], 5.0, 40,
                Enumerable.Repeat(new WireViewPowerReading(12.0, 8.0, 96.0), 6).ToArray(), 580.0, 48.0, 12.0, 600,
                0x0004, 0, null, clock.Now, new WireViewDeviceIdentity(0xEF, 0x05, "000102030405060708090A0B", "WireView Pro II", "build 42"));
        }

        public void InvalidateConfiguration() => Invalidations++;
    }

    [Fact]
    public void AddsWireViewSensorsAndMetadataToTheHydraSnapshot()
    {
        using var hydra = HydraStandIn.CreateTemporary();
        var clock = new Clock();
        var wireView = new Reader(clock);
        var source = new TelemetrySnapshotSource(new HydraSharedMemoryReader(hydra.Map), null, wireView, timeProvider: clock);
        StandInSensor[] sensors = [new("cpu.package.power", "CPU", "Package Power", "W", 65.5)];
        // Finds the reading by the descriptor's index rather than by position. It returns null
        // once the sensor has left the catalog.
        SensorReading? Sensor(NormalizedSnapshot snapshot, string id) =>
            snapshot.Catalog.Sensors.FirstOrDefault(sensor => sensor.Id == id) is { } descriptor
                ? snapshot.Sample.Readings.Single(reading => reading.Index == descriptor.Index)
                : null;
        // Each frame moves the clock first, then writes a new Hydra frame, so every Read sees
        // fresh Hydra data.
        NormalizedSnapshot NextFrame(double seconds)
        {
            clock.Now += TimeSpan.FromSeconds(seconds);
            hydra.WriteFrame(sensors);
            return source.Read();
        }

        var snapshot = NextFrame(0);
        Assert.Equal("cpu.package.power", snapshot.Catalog.Sensors[0].Id);
        var total = Sensor(snapshot, "wireview.total.power")!;
        Assert.Equal((580.0, 1, 0L), (total.Value, total.Flags, total.AgeMs));
        Assert.Equal((12.0, 96.0), (Sensor(snapshot, "wireview.rail6.voltage")!.Value, Sensor(snapshot, "wireview.rail6.power")!.Value));
        // The reader's status 0x0004 appears as an active over-current fault and an inactive
        // over-power fault.
        Assert.Equal((1.0, 0.0), (Sensor(snapshot, "wireview.fault.over_current.active")!.Value, Sensor(snapshot, "wireview.fault.over_power.active")!.Value));
        Assert.Equal(("COM3", 6, "WireView Pro II", false), (snapshot.WireViewMetadata!.PortName, snapshot.WireViewMetadata.FirmwareVersion,
            snapshot.WireViewMetadata.ProductName, snapshot.WireViewMetadata.ConfigurationAvailable));

        // Within a second the kept reading is reused; an invalidation reads the device at once.
        snapshot = NextFrame(0.5);
        Assert.Equal((1, 500L), (wireView.Reads, Sensor(snapshot, "wireview.total.power")!.AgeMs));
        source.InvalidateWireViewConfiguration();
        NextFrame(0.1);
        // Only 0.1 s after the previous read, the invalidation forced a second read and was passed
        // on to the reader.
        Assert.Equal((2, 1), (wireView.Reads, wireView.Invalidations));

        // A failed read keeps the last reading, marked stale, until it is older than five seconds.
        wireView.Failing = true;
        snapshot = NextFrame(1.5);
        // At 2.1 s the failed third read leaves the reading taken at 0.6 s in place, now with
        // flags 3.
        Assert.Equal((3, 3), (wireView.Reads, Sensor(snapshot, "wireview.total.power")!.Flags));
        snapshot = NextFrame(4);
        // Four more seconds make that reading 5.5 s old, so its sensors and the metadata are
        // dropped.
        Assert.Null(Sensor(snapshot, "wireview.total.power"));
        Assert.Null(snapshot.WireViewMetadata);
    }
}
