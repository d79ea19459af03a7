using System.Text.Json;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Stubs;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Hydra;

public sealed class HydraControlTests
{
    private static JsonElement Json(string text) => JsonSerializer.Deserialize<JsonElement>(text);

    [Fact]
    public void ControlClientGetsResultsAndRefusalsAndTimesOutWithoutHydra()
    {
        using var hydra = HydraStandIn.CreateTemporary();
        hydra.StartControl();
        var client = new HydraControlClient(hydra.PipeName);

        var set = client.Invoke("set_polling_period", Json("{\"pollingPeriodMs\":500,\"persist\":false}"), 5000);
        Assert.True(set.GetProperty("ok").GetBoolean());
        Assert.Equal(500, set.GetProperty("result").GetProperty("pollingPeriodMs").GetInt32());
        Assert.Equal(500, hydra.PollingPeriodMs);

        var refused = client.Invoke("set_polling_period", Json("{\"pollingPeriodMs\":50}"), 5000);
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("invalid_parameters", refused.GetProperty("code").GetString());
        Assert.Equal(500, hydra.PollingPeriodMs);

        // No server listens on a freshly made pipe name, so the call gives up after its 300 ms
        // allowance.
        Assert.Throws<TimeoutException>(() =>
            new HydraControlClient($"HYDRA_NOBODY_{Guid.NewGuid():N}").Invoke("cpu.co.get", Json("{}"), 300));
    }

    [Fact]
    public void PerCoreMetadataAddsCurveSensorsFromTheControlAnswers()
    {
        using var hydra = HydraStandIn.CreateTemporary();
        hydra.StartControl();
        // The values are set before WriteFrame, so both the shared-memory frame and the control
        // answers reflect them.
        hydra.CurveOptimizer[0] = -12;
        hydra.CurveShaper[3][1] = 7;
        hydra.WriteFrame();
        // ReadIfChanged must return a frame here because WriteFrame has just written one.
        var snapshot = new HydraSnapshotNormalizer().Normalize(new HydraSharedMemoryReader(hydra.Map).ReadIfChanged()!.Json);

        var client = new HydraControlClient(hydra.PipeName);
        // The reader allows each call 1000 ms; a first call warms both ends up on a loaded machine.
        client.Invoke("get_status", Json("{}"), 10_000);
        var metadata = new HydraPerCoreMetadataReader(client).TryRead(snapshot)!;
        var augmented = HydraPerCoreMetadataAugmenter.Augment(snapshot, metadata, false, 0);

        // Finds the sensor's index in the catalog and reads the sample reading at that index.
        double? Value(string id) => augmented.Sample.Readings[augmented.Catalog.Sensors.Single(sensor => sensor.Id == id).Index].Value;
        Assert.Equal(-12, Value("cpu.core00.co"));
        // Curve shaper entry [3][1] is exposed as the sensor "cpu.curve_shaper.high.50".
        Assert.Equal(7, Value("cpu.curve_shaper.high.50"));
        // The augmented catalog holds one ".co" sensor per logical processor.
        Assert.Equal(Environment.ProcessorCount, augmented.Catalog.Sensors.Count(sensor => sensor.Id.EndsWith(".co")));
        // Adding sensors changes the catalog, so its signature must differ from the plain
        // snapshot's.
        Assert.NotEqual(snapshot.CatalogSignature, augmented.CatalogSignature);
    }
}
