/*
 * Drives HydraSharedMemoryReader and HydraSnapshotNormalizer against a temporary HydraStandIn map.
 * The reader returns a frame only when the write counter moves, and the normalizer turns the
 * frame's JSON into a catalog, a sample and HYDRA metadata. The single test walks through an empty
 * map, a normal frame, an unchanged counter, a frame with a bad value, an oversize sensor list and
 * a counter left odd.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;
using dorvefen.hydra_connect.Stubs;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Hydra;

public sealed class HydraTelemetryMapTests
{
    [Fact]
    public void ReadsAndNormalizesTheFrameTheStandInWrote()
    {
        using var hydra = HydraStandIn.CreateTemporary();
        var reader = new HydraSharedMemoryReader(hydra.Map);
        // Nothing has been written yet, so there is no frame to return.
        Assert.Null(reader.ReadIfChanged());

        var sensors = hydra.MachineSensors();
        var published = new DateTimeOffset(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);
        var counter = hydra.WriteFrame(sensors);
        var map = reader.ReadIfChanged()!;
        var snapshot = new HydraSnapshotNormalizer().Normalize(map.Json);

        Assert.Equal(counter, map.WriteCounter);
        Assert.Equal(sensors.Select(sensor => sensor.Id), snapshot.Catalog.Sensors.Select(sensor => sensor.Id));
        Assert.Equal(Enumerable.Range(0, sensors.Count), snapshot.Sample.Readings.Select(reading => reading.Index));
        Assert.Equal(sensors.Select(sensor => sensor.Value), snapshot.Sample.Readings.Select(reading => reading.Value));
        // Flags are 0 for a sensor without a value and 1 for one that has a value.
        Assert.Equal(sensors.Select(sensor => sensor.Value is null ? 0 : 1), snapshot.Sample.Readings.Select(reading => reading.Flags));
        Assert.Equal(("HYDRA", HydraStandIn.AppVersion, 1000), (snapshot.Catalog.Source.Schema,
            snapshot.Catalog.Source.AppVersion, snapshot.Catalog.Source.PollingPeriodMs));
        // The signature is the uppercase hex SHA-256 of the catalog serialized with Protocol.Json,
        // so any change to the catalog changes it.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(snapshot.Catalog, Protocol.Json)))), snapshot.CatalogSignature);
        Assert.Equal((sensors.Count, sensors.Count), (snapshot.HydraMetadata!.DeclaredSensorCount, snapshot.HydraMetadata.ActualSensorCount));

        // An unchanged counter gives null; the next frame is read with its publication time.
        Assert.Null(reader.ReadIfChanged(counter));
        // A string where a number is expected: the reader still returns the frame, and only
        // normalizing it throws.
        var next = hydra.WriteFrame("{\"sensors\":[{\"id\":\"cpu.temp\",\"value\":\"hot\"}]}", published);
        map = reader.ReadIfChanged(counter)!;
        Assert.Equal((next, published.UtcTicks), (map.WriteCounter, map.PublicationUtcTicks));
        Assert.ThrowsAny<JsonException>(() => new HydraSnapshotNormalizer().Normalize(map.Json));
        Assert.ThrowsAny<JsonException>(() => new HydraSnapshotNormalizer().Normalize("{\"sensors\":[{}]}"));

        // One sensor more than Protocol.MaximumSensors, so the normalizer keeps exactly
        // MaximumSensors of them and sets SensorsTruncated.
        var many = Enumerable.Range(0, Protocol.MaximumSensors + 1).Select(index => new StandInSensor($"s.{index}", "", "", "", index));
        hydra.WriteFrame(many);
        snapshot = new HydraSnapshotNormalizer().Normalize(reader.ReadIfChanged()!.Json);
        Assert.Equal((Protocol.MaximumSensors, true), (snapshot.Catalog.Sensors.Count, snapshot.SensorsTruncated));

        // A frame that stays half-written (odd counter) makes the reader give up.
        using var view = hydra.Map.CreateViewAccessor();
        // Writing 7 at offset 0 leaves the counter odd. Nothing ever completes that write, so the
        // reader times out instead of returning a frame.
        view.Write(0, 7L);
        Assert.Throws<TimeoutException>(() => reader.ReadIfChanged());
    }
}
