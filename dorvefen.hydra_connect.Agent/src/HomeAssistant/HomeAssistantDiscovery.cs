/*
 * Turns a snapshot of sensor catalog and sample data into MQTT discovery and state messages for
 * Home Assistant. A PublicationPlan is built once per settings. It hashes each standard
 * sensor id into a stable key, sorts the keys and groups them into numbered state topics, then
 * builds one discovery document whose components point at those topics. Frames is called per
 * publish. It resolves each key to a value, a status string or null, using only readings that are
 * fresh, unambiguous, in the expected unit and within range, and it serializes one size-capped
 * JSON payload per topic.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.HomeAssistant;

internal static class HomeAssistantDiscovery
{
    /// <summary>
    /// Both caps are in UTF-8 bytes. The discovery limit is checked in Bounded and the per-shard
    /// limit in Frames; going over either throws rather than truncating.
    /// </summary>
    internal const int MaximumPayloadBytes = 65_536;
    internal const int MaximumSensorsPerState = 14;
    internal const int MaximumStatePayloadBytes = 4_096;

    /// <summary>
    /// Entries act as templates. Values are looked up in the snapshot catalog by Id, and Unit,
    /// Decimals, Group and Name drive the discovery component. Entries with an empty unit carry
    /// text and get no unit or precision.
    /// </summary>
    private static readonly SensorDescriptor[] StandardSensors =
    [
        new(-1, "cpu.temp", "CPU", "Temperature", "C", 1),
        new(-1, "cpu.usage", "CPU", "Usage", "%", 1),
        new(-1, "cpu.ppt", "CPU", "Package power / PPT", "W", 1),
        new(-1, "cpu.tdc", "CPU", "TDC", "A", 1),
        new(-1, "cpu.edc", "CPU", "EDC", "A", 1),
        new(-1, "gpu.0.temp", "GPU", "Temperature", "C", 1),
        new(-1, "gpu.0.hotspot", "GPU", "Hotspot", "C", 1),
        new(-1, "gpu.0.mem_temp", "GPU", "Memory temperature", "C", 1),
        new(-1, "gpu.0.usage", "GPU", "Usage", "%", 1),
        new(-1, "gpu.0.power", "GPU", "Power", "W", 1),
        new(-1, "gpu.0.mem_usage", "GPU", "Memory usage", "%", 1),
        new(-1, "system.memory.capacity_gib", "Memory", "Usable physical capacity", "GiB", 1),
        new(-2, "system.memory.usage_percent", "Memory", "Physical memory usage", "%", 1),
        new(-1, "system.memory.temperature", "Memory", "Mean module temperature", "C", 1),
        new(-1, "software.client", "Software", "HYDRA Connect version", "", 0),
        new(-1, "software.hydra", "Software", "HYDRA version", "", 0),
        new(-1, "software.server", "Software", "Server version", "", 0),
        new(-1, "status.connection", "Status", "Server connection", "", 0),
        new(-1, "status.mcp", "Status", "MCP", "", 0),
        new(-1, "status.bot", "Status", "BOT permission", "", 0)
    ];

    /// <summary>
    /// Always gives "s_" plus 64 lowercase hex characters, so the same id maps to the same key on
    /// every run. The key contains no dots, so it can be used directly in value_json.get templates
    /// and unique ids.
    /// </summary>
    internal static string SensorKey(string id) =>
        "s_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();

    public static PublicationPlan CreatePlan(HomeAssistantSettings settings, NormalizedSnapshot snapshot) =>
        new(settings, snapshot);

    /// <summary>
    /// Builds a whole plan only to return its discovery JSON, so shard topics here match what
    /// Frames would publish for the same settings.
    /// </summary>
    public static string Config(HomeAssistantSettings settings, NormalizedSnapshot snapshot)
    {
        return CreatePlan(settings, snapshot).Configuration;
    }

    /// <summary>
    /// With no catalog sensors and no readings, every catalog-based value resolves to null. Its
    /// polling period of 100 clamps the maximum reading age up to 5000 ms.
    /// </summary>
    internal static NormalizedSnapshot EmptySnapshot() =>
        new(
            CatalogMessage.Create(
                new SourceDescriptor("HYDRA", string.Empty, string.Empty, string.Empty, 100),
                []),
            SampleMessage.Create(DateTimeOffset.UtcNow, []),
            "ha-empty");

    internal sealed class PublicationPlan
    {
        private readonly StateShard[] _shards;

        public string Configuration { get; }
        public int SensorCount { get; }

        internal PublicationPlan(HomeAssistantSettings settings, NormalizedSnapshot snapshot)
        {
            // Sorting by hashed key, not by array order, fixes which shard each sensor lands in.
            // The 20 standard sensors split into chunks of 14, giving topics ".../0000" with 14
            // sensors and ".../0001" with 6.
            SensorBinding[] bindings = StandardSensors
                .Select(sensor => new SensorBinding(sensor, SensorKey(sensor.Id)))
                .OrderBy(binding => binding.Key, StringComparer.Ordinal)
                .ToArray();
            SensorCount = bindings.Length;
            _shards = bindings
                .Chunk(MaximumSensorsPerState)
                .Select((chunk, index) => new StateShard(
                    $"{settings.StateTopic}/{index.ToString("D4", CultureInfo.InvariantCulture)}",
                    chunk))
                .ToArray();
            // Discovery is built from the same shard objects that Frames iterates, so every
            // state_topic matches a published payload.
            Configuration = Config(settings, _shards);
        }

        /// <summary>
        /// When fresh is false, all catalog readings, memory and the catalog version become null.
        /// Status-based fields depend only on status; a null status leaves them null.
        /// </summary>
        public IReadOnlyList<StateFrame> Frames(NormalizedSnapshot snapshot, bool fresh,
            HomeAssistantClientStatus? status = null)
        {
            // A reading index that appears more than once is dropped entirely instead of choosing
            // one.
            Dictionary<int, SensorReading> readings = snapshot.Sample.Readings
                .GroupBy(r => r.Index)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single());
            // Includes ids that are duplicated, so ResolveValue can see that a candidate exists
            // even when it is too ambiguous to read.
            HashSet<string> catalogIds = snapshot.Catalog.Sensors
                .Select(s => s.Id)
                .ToHashSet(StringComparer.Ordinal);
            HashSet<int> uniqueIndexes = snapshot.Catalog.Sensors
                .GroupBy(s => s.Index)
                .Where(g => g.Count() == 1)
                .Select(g => g.Key)
                .ToHashSet();
            // Keeps only sensors whose id and index are both unique; readings are then matched to
            // them by index.
            Dictionary<string, SensorDescriptor> sensors = snapshot.Catalog.Sensors
                .GroupBy(s => s.Id, StringComparer.Ordinal)
                .Where(g => g.Count() == 1 && uniqueIndexes.Contains(g.Single().Index))
                .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
            SystemMemorySnapshot? memory = fresh ? snapshot.Sample.SystemMemory : null;
            if (memory is { IsValid: false })
                memory = null;

            // The first candidate present in the catalog decides the result. If that sensor is
            // ambiguous or its reading is rejected, the result is null and later candidates are
            // not tried.
            double? ResolveValue(string unit, params string[] ids)
            {
                foreach (string id in ids.Distinct(StringComparer.Ordinal))
                {
                    if (!catalogIds.Contains(id)) continue;
                    return sensors.TryGetValue(id, out SensorDescriptor? descriptor) && ReadingValue(descriptor, unit) is { } raw
                        ? Round(raw, 1) : null;
                }
                return null;
            }

            double? ReadingValue(SensorDescriptor descriptor, string unit)
            {
                SensorReading? reading = readings.GetValueOrDefault(descriptor.Index);
                // Because && binds tighter than ||, the unit test rejects a mismatch unless "C"
                // was requested and the catalog says "°C". A missing AgeMs passes. With a 2000 ms
                // polling period, ages from 0 to 6000 ms are accepted.
                if (!fresh || descriptor.Unit != unit && (unit != "C" || descriptor.Unit != "°C") ||
                    reading is null || !reading.Valid || reading.Stale ||
                    reading.Value is not { } value || !double.IsFinite(value) ||
                    !Plausible(value, unit) ||
                    reading.AgeMs is { } age && (age < 0 || age > MaximumReadingAge(snapshot)))
                {
                    return null;
                }
                return value;
            }
            // Matches ids such as "dram.module03.temp" with exactly two digits. Each value still
            // passes ReadingValue's checks and is then limited to 0–150 °C, a stricter lower bound
            // than Plausible's -50.
            double? AverageDramTemperature()
            {
                double[] values = sensors.Values
                    .Where(s => Regex.IsMatch(s.Id, "^dram\\.module[0-9]{2}\\.temp$",
                        RegexOptions.CultureInvariant))
                    .Select(s => ReadingValue(s, "C"))
                    .Where(v => v is >= 0 and <= 150)
                    .Select(v => v!.Value)
                    .ToArray();
                return values.Length == 0 ? null : Round(values.Average(), 1);
            }

            List<StateFrame> frames = new(_shards.Length);
            foreach (StateShard shard in _shards)
            {
                Dictionary<string, object?> values = new(shard.Bindings.Length);
                foreach (SensorBinding binding in shard.Bindings)
                {
                    SensorDescriptor sensor = binding.Sensor;
                    values.Add(binding.Key, sensor.Id switch
                    {
                        "system.memory.capacity_gib" => memory is null ? null
                            : Round(memory.TotalPhysicalBytes / 1_073_741_824d, sensor.Decimals),
                        "system.memory.usage_percent" => memory is null ? null
                            : Round(100d * (memory.TotalPhysicalBytes - memory.AvailablePhysicalBytes)
                                / memory.TotalPhysicalBytes, sensor.Decimals),
                        "system.memory.temperature" => AverageDramTemperature(),
                        "software.client" => Version(ProductVersion.Current),
                        "software.hydra" => fresh ? Version(snapshot.Catalog.Source.AppVersion) : null,
                        "software.server" => status is { ServerConnected: true }
                            ? Version(status.ServerVersion)
                            : null,
                        "status.connection" => status is null ? null
                            : status.ServerConnected ? "ONLINE" : "OFFLINE",
                        "status.mcp" => status?.McpStatus switch
                        {
                            "ready" => "ON",
                            "disabled" => "OFF",
                            "starting" => "STARTING",
                            "stopping" => "STOPPING",
                            "error" => "ERROR",
                            _ => null
                        },
                        "status.bot" => status?.BotEnabled is { } enabled ? enabled ? "ON" : "OFF" : null,
                        "cpu.temp" => ResolveValue(sensor.Unit, "cpu.thm", "cpu.tctl_tdie", "cpu.die_average", "cpu.temp"),
                        "gpu.0.power" => ResolveValue(sensor.Unit, "gpu.0.power", "gpu.0.board_power", "gpu.power", "gpu.board_power"),
                        _ => ResolveValue(sensor.Unit, sensor.Id, sensor.Id.Replace("gpu.0.", "gpu.", StringComparison.Ordinal))
                    });
                    // The extra "_limit" key is read by the discovery attribute template, so these
                    // shards can carry more than 14 keys.
                    if (sensor.Id is "cpu.ppt" or "cpu.tdc" or "cpu.edc")
                        values.Add(binding.Key + "_limit", ResolveValue(sensor.Unit, sensor.Id + "_limit"));
                }
                string payload = JsonSerializer.Serialize(values);
                // A single oversized shard aborts the whole call, so no frames are returned for
                // this snapshot.
                if (Encoding.UTF8.GetByteCount(payload) > MaximumStatePayloadBytes)
                    throw new InvalidOperationException("MQTT state shard exceeds the supported size.");
                frames.Add(new StateFrame(shard.Topic, payload));
            }
            return frames;
        }
    }

    internal sealed record StateFrame(string Topic, string Payload);
    private sealed record SensorBinding(SensorDescriptor Sensor, string Key);
    private sealed record StateShard(string Topic, SensorBinding[] Bindings);

    private static string Config(HomeAssistantSettings settings, IReadOnlyList<StateShard> shards)
    {
        Dictionary<string, object?> components = new();
        foreach (StateShard shard in shards)
        foreach (SensorBinding binding in shard.Bindings)
        {
            SensorDescriptor sensor = binding.Sensor;
            string key = binding.Key;
            Dictionary<string, object?> component = new()
            {
                ["platform"] = "sensor",
                ["unique_id"] = $"{settings.NodeId}_{key}",
                ["name"] = $"{sensor.Group} · {sensor.Name}",
                ["value_template"] = $"{{{{ value_json.get('{key}') }}}}",
                ["state_topic"] = shard.Topic,
                ["expire_after"] = 10,
                ["availability_mode"] = "all",
                ["availability"] = new object[]
                {
                    new { topic = settings.AvailabilityTopic },
                    new
                    {
                        topic = shard.Topic,
                        value_template = $"{{{{ 'online' if value_json.get('{key}') is not none else 'offline' }}}}"
                    }
                }
            };
            // Catalog and template units use "C", but Home Assistant is sent the "°C" symbol. That
            // symbol also selects the temperature device class below.
            string? unit = sensor.Unit == "C" ? "°C" : sensor.Unit;
            if (!string.IsNullOrWhiteSpace(unit))
            {
                component["unit_of_measurement"] = unit;
                // Math.Clamp keeps the suggested precision within 0–6 even if a descriptor carries
                // an out-of-range Decimals value.
                component["suggested_display_precision"] = Math.Clamp(sensor.Decimals, 0, 6);
            }
            switch (unit)
            {
                case "°C":
                    component["device_class"] = "temperature";
                    break;
                case "V":
                    component["device_class"] = "voltage";
                    break;
                case "A":
                    component["device_class"] = "current";
                    break;
                case "W":
                    component["device_class"] = "power";
                    break;
                case "Hz" or "MHz" or "GHz":
                    component["device_class"] = "frequency";
                    break;
            }
            switch (sensor.Id)
            {
                case "cpu.ppt" or "cpu.tdc" or "cpu.edc":
                    component["json_attributes_topic"] = shard.Topic;
                    // Exposes the sibling "_limit" value from the same shard payload as a "limit"
                    // attribute.
                    component["json_attributes_template"] = $"{{{{ {{'limit': value_json.get('{key}_limit')}} | tojson }}}}";
                    break;
            }
            // Software and Status entities are marked diagnostic, not primary measurements.
            if (sensor.Group == "Software" || sensor.Group == "Status")
                component["entity_category"] = "diagnostic";
            components.Add(key, component);
        }
        return Bounded(JsonSerializer.Serialize(new
        {
            device = new
            {
                identifiers = new[] { settings.NodeId },
                name = settings.DeviceName,
                manufacturer = "TorbeRel",
                model = HomeAssistantSettings.DefaultDeviceName,
                sw_version = ProductVersion.Current
            },
            origin = new
            {
                name = "HYDRA Connect",
                sw_version = ProductVersion.Current,
                support_url = "https://torberel.example"
            },
            components,
            qos = 0
        }));
    }

    /// <summary>
    /// Three polling periods, clamped to 5–30 s. For example, 1000 ms gives 5000, 4000 ms gives
    /// 12000 and 20000 ms gives 30000.
    /// </summary>
    private static long MaximumReadingAge(NormalizedSnapshot snapshot) =>
        Math.Clamp(3L * snapshot.Catalog.Source.PollingPeriodMs, 5_000, 30_000);

    /// <summary>
    /// AwayFromZero rounds an exact midpoint up in magnitude: 2.25 becomes 2.3 rather than 2.2.
    /// </summary>
    private static double Round(double value, int decimals) =>
        Math.Round(value, decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Any unit not listed, such as "GiB", is never plausible, so such sensors can only get values
    /// through their own switch branches.
    /// </summary>
    private static bool Plausible(double value, string unit) => unit switch
    {
        "%" => value is >= 0 and <= 100,
        "C" => value is >= -50 and <= 150,
        "W" or "A" => value is >= 0 and <= 5000,
        _ => false
    };

    /// <summary>
    /// Accepts three or four dot-separated numeric parts of up to four digits each. "1.2.3" passes,
    /// but "1.2.3-beta" or "v1.2.3" becomes null.
    /// </summary>
    private static string? Version(string? value) =>
        value is not null && Regex.IsMatch(value, @"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}(\.[0-9]{1,4})?$",
            RegexOptions.CultureInvariant)
            ? value : null;

    private static string Bounded(string payload)
    {
        if (Encoding.UTF8.GetByteCount(payload) > MaximumPayloadBytes)
            throw new InvalidOperationException("MQTT discovery payload exceeds the supported size.");
        return payload;
    }
}
