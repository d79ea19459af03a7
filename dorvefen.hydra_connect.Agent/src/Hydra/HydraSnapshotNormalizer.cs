/*
 * Turns the JSON payload of HYDRA's telemetry map into a NormalizedSnapshot. The payload is one
 * object (camelCase names):
 *   schema, appVersion, cpuName, gpuName, pollingPeriodMs, timestampUtc (ISO 8601),
 *   source, allGpus, sensorCount (declared), gpus: [{index, name, vendor}],
 *   state: {hybridOc, amdPbo2, gpuControl, threadControl, gpuProfile, presentMonApi, pmuMode,
 *           dramTemperaturePollResultCode, dramTemperatureUsesHeldSamples,
 *           dramPmicPollResultCode, dramPmicUsesHeldSamples},
 *   sensors: [{id, group, name, unit, decimals, value, valid, stale, ageMs}]
 * Each sensor becomes a descriptor and a reading at its list position; at most Protocol.MaximumSensors
 * are kept and SensorsTruncated tells when more came. A reading is valid when its value is finite
 * and valid is not false. The catalog signature is the uppercase hex SHA-256 of the catalog
 * serialized with the protocol's JSON options, as the augmenters compute it. Malformed JSON throws
 * JsonException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Hydra;

/// <summary>
/// One GPU as HYDRA names it; only safe descriptive fields.
/// </summary>
public sealed record HydraGpuMetadata(int Index, string Name, string? Vendor);

public sealed class HydraSnapshotNormalizer
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public NormalizedSnapshot Normalize(string json)
    {
        var payload = JsonSerializer.Deserialize<Payload>(json, Options) ??
                      throw new JsonException("HYDRA telemetry payload is empty.");
        var sensors = payload.Sensors ?? [];
        var kept = sensors.Take(Protocol.MaximumSensors).ToArray();
        var descriptors = kept.Select((sensor, index) => new SensorDescriptor(
            index, sensor.Id ?? throw new JsonException("A HYDRA sensor has no id."), sensor.Group ?? "",
            sensor.Name ?? sensor.Id, sensor.Unit ?? "", sensor.Decimals)).ToArray();
        var readings = kept.Select((sensor, index) =>
        {
            var valid = sensor.Valid != false && sensor.Value is { } value && double.IsFinite(value);
            return new SensorReading(index, valid ? sensor.Value : null,
                (valid ? 1 : 0) | (sensor.Stale ? 2 : 0), sensor.AgeMs);
        }).ToArray();

        var schema = payload.Schema ?? "HYDRA";
        var catalog = CatalogMessage.Create(
            new SourceDescriptor(schema, payload.AppVersion ?? "", payload.CpuName ?? "",
                payload.GpuName ?? "", payload.PollingPeriodMs),
            descriptors);
        var sample = SampleMessage.Create(payload.TimestampUtc ?? DateTimeOffset.UtcNow, readings);
        var signature = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(catalog, Protocol.Json))));
        var state = payload.State ?? new HydraRuntimeMetadata(null, null, null, null, null, null, null,
            null, null, null, null);
        return new NormalizedSnapshot(catalog, sample, signature,
            new HydraSnapshotMetadata(payload.Source ?? schema, payload.AllGpus, payload.SensorCount,
                sensors.Length, payload.Gpus ?? [], state),
            SensorsTruncated: sensors.Length > kept.Length);
    }

    private sealed record Payload(
        string? Schema,
        string? AppVersion,
        string? CpuName,
        string? GpuName,
        int PollingPeriodMs,
        DateTimeOffset? TimestampUtc,
        string? Source,
        bool? AllGpus,
        int? SensorCount,
        HydraGpuMetadata[]? Gpus,
        HydraRuntimeMetadata? State,
        PayloadSensor[]? Sensors);

    private sealed record PayloadSensor(
        string? Id,
        string? Group,
        string? Name,
        string? Unit,
        int Decimals,
        double? Value,
        bool? Valid,
        bool Stale,
        long? AgeMs);
}
