/*
 * Collects per-core processor metadata from two sources and appends it as extra sensors to a
 * normalized snapshot. The reader takes core numbers from the snapshot's "cpu.coreNN." sensor IDs.
 * It then reads performance-capability events from the system event log and asks the control
 * transport for curve-optimizer and curve-shaper values, packing the results into a timestamped
 * metadata record. The event-log reader folds logical-processor entries into one value per
 * physical core. The augmenter copies the catalog and readings, adds a descriptor and reading for
 * each new sensor with validity and staleness bits, and recomputes the catalog signature so
 * consumers can detect the changed catalog.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace dorvefen.hydra_connect.Agent.Hydra;

/// <summary>
/// Both dictionaries are keyed by core number; CurveShaper, when present, holds 15 values in
/// preset-major order, five presets of three temperature points each.
/// </summary>
internal sealed record HydraPerCoreMetadataSnapshot(
    IReadOnlyDictionary<int, double> Cppc,
    IReadOnlyDictionary<int, double> CurveOptimizer,
    DateTimeOffset CapturedUtc,
    IReadOnlyList<int>? CurveShaper = null);

internal sealed partial class HydraPerCoreMetadataReader
{
    /// <summary>
    /// Parsed once and reused as the empty parameter object for both control requests.
    /// </summary>
    private static readonly JsonElement EmptyParameters = JsonSerializer.Deserialize<JsonElement>("{}");
    /// <summary>
    /// Shared empty result returned when a source fails or has nothing; callers only read it.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, double> EmptyValues = new Dictionary<int, double>();
    private readonly IHydraControlTransport? _control;
    private readonly Func<IReadOnlyList<int>, IReadOnlyDictionary<int, double>> _readCppc;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Every dependency is optional: with no transport only event-log data can be produced, and the
    /// event-log reader and clock can be replaced, for example with fixed data.
    /// </summary>
    internal HydraPerCoreMetadataReader(
        IHydraControlTransport? control = null,
        Func<IReadOnlyList<int>, IReadOnlyDictionary<int, double>>? readCppc = null,
        TimeProvider? timeProvider = null)
    {
        _control = control;
        _readCppc = readCppc ?? WindowsCppcEventLogReader.ReadLatest;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Core numbers come from the snapshot's own sensor IDs, so a snapshot without per-core sensors
    /// yields null before the event log or transport is touched.
    /// </summary>
    internal HydraPerCoreMetadataSnapshot? TryRead(NormalizedSnapshot hydra)
    {
        var coreIds = CoreIds(hydra);
        if (coreIds.Count == 0)
        {
            return null;
        }

        // Each source is read in its own try block so that one failing source still leaves the
        // others usable; out-of-memory still propagates.
        IReadOnlyDictionary<int, double> cppc;
        try
        {
            cppc = _readCppc(coreIds);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            cppc = EmptyValues;
        }

        IReadOnlyDictionary<int, double> curveOptimizer;
        try
        {
            curveOptimizer = ReadCurveOptimizer(coreIds);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            curveOptimizer = EmptyValues;
        }

        IReadOnlyList<int>? shaper;
        try
        {
            shaper = _control is null ? null : ParseCurveShaper(_control.Invoke("cpu.curveShaper.get", EmptyParameters, 1000));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            shaper = null;
        }

        // Null only when all three sources came back empty, so a returned record always has
        // something to add.
        return cppc.Count == 0 && curveOptimizer.Count == 0 && shaper is null
            ? null
            : new HydraPerCoreMetadataSnapshot(cppc, curveOptimizer, _timeProvider.GetUtcNow(), shaper);
    }

    /// <summary>
    /// Accepts only an ok response whose result.values is exactly five arrays of three integers,
    /// each within -30..30, and flattens them in order; for example, the second preset's first
    /// value lands at index 3. A single bad entry rejects the whole curve.
    /// </summary>
    internal static IReadOnlyList<int>? ParseCurveShaper(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("ok", out var ok)
            || ok.ValueKind != JsonValueKind.True
            || !response.TryGetProperty("result", out var result)
            || result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("values", out var presets)
            || presets.ValueKind != JsonValueKind.Array
            || presets.GetArrayLength() != 5)
        {
            return null;
        }

        var values = new List<int>(15);
        foreach (var preset in presets.EnumerateArray())
        {
            if (preset.ValueKind != JsonValueKind.Array || preset.GetArrayLength() != 3)
            {
                return null;
            }
            foreach (var member in preset.EnumerateArray())
            {
                if (member.ValueKind != JsonValueKind.Number
                    || !member.TryGetInt32(out var value)
                    || value is < -30 or > 30)
                {
                    return null;
                }
                values.Add(value);
            }
        }
        return values;
    }

    private IReadOnlyDictionary<int, double> ReadCurveOptimizer(IReadOnlyList<int> coreIds)
        => _control is null
            ? EmptyValues
            : ParseCurveOptimizer(_control.Invoke("cpu.co.get", EmptyParameters, 1000), coreIds);

    /// <summary>
    /// Filtering is per core: entries that are malformed, not marked valid, outside the requested
    /// IDs or non-finite are skipped and the rest kept; a malformed envelope gives an empty
    /// dictionary.
    /// </summary>
    internal static IReadOnlyDictionary<int, double> ParseCurveOptimizer(JsonElement response, IReadOnlyList<int> coreIds)
    {
        var expected = coreIds.ToHashSet();
        var values = new Dictionary<int, double>();
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("ok", out var ok)
            || ok.ValueKind != JsonValueKind.True
            || !response.TryGetProperty("result", out var result)
            || result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("cores", out var cores)
            || cores.ValueKind != JsonValueKind.Array)
        {
            return values;
        }

        foreach (var core in cores.EnumerateArray())
        {
            if (core.ValueKind != JsonValueKind.Object
                || !core.TryGetProperty("coreId", out var coreId)
                || !coreId.TryGetInt32(out var id)
                || !expected.Contains(id)
                || !core.TryGetProperty("valid", out var valid)
                || valid.ValueKind != JsonValueKind.True
                || !core.TryGetProperty("value", out var value)
                || value.ValueKind != JsonValueKind.Number)
            {
                continue;
            }

            var number = value.GetDouble();
            if (double.IsFinite(number))
            {
                // A repeated coreId overwrites the earlier one, so the last entry for a core wins.
                values[id] = number;
            }
        }
        return values;
    }

    /// <summary>
    /// Extracts the two digits after "cpu.core" from each sensor ID, so "cpu.core07.temp" gives 7;
    /// several sensors per core collapse to one number, and the ascending order is what pairs cores
    /// with processor slices in order.
    /// </summary>
    internal static IReadOnlyList<int> CoreIds(NormalizedSnapshot hydra)
        => hydra.Catalog.Sensors
            .Select(sensor => CoreSensorId().Match(sensor.Id))
            .Where(match => match.Success)
            .Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
            .Distinct()
            .Order()
            .ToArray();

    [GeneratedRegex("^cpu\\.core(\\d{2})\\.", RegexOptions.CultureInvariant)]
    private static partial Regex CoreSensorId();
}

internal static class WindowsCppcEventLogReader
{
    private const string ProviderName = "Microsoft-Windows-Kernel-Processor-Power";
    private const int ProcessorPowerCapabilitiesEventId = 55;

    /// <summary>
    /// Returns an empty result on non-Windows systems or when no cores are requested, without
    /// querying the log.
    /// </summary>
    public static IReadOnlyDictionary<int, double> ReadLatest(IReadOnlyList<int> coreIds)
    {
        if (!OperatingSystem.IsWindows() || coreIds.Count == 0)
        {
            return new Dictionary<int, double>();
        }

        // Reverse direction makes the reader return the newest matching events first, which the
        // time window and first-wins logic below depend on.
        var query = new EventLogQuery(
            "System",
            PathType.LogName,
            $"*[System[Provider[@Name='{ProviderName}'] and (EventID={ProcessorPowerCapabilitiesEventId})]]")
        {
            ReverseDirection = true,
            TolerateQueryErrors = true
        };

        using var reader = new EventLogReader(query);
        var first = new Dictionary<(int Group, int Number), CppcLogicalProcessor>();
        DateTime? latestTime = null;
        // Scanning is capped at 512 records so a large log cannot make this call unbounded.
        for (var scanned = 0; scanned < 512; scanned++)
        {
            using var record = reader.ReadEvent();
            if (record is null)
            {
                break;
            }

            // The first record with a creation time anchors the window; any later record more than
            // one minute older ends the scan, so only the newest burst of events is used.
            latestTime ??= record.TimeCreated?.ToUniversalTime();
            if (latestTime is not null
                && record.TimeCreated is { } createdLocal
                && latestTime.Value - createdLocal.ToUniversalTime() > TimeSpan.FromMinutes(1))
            {
                break;
            }
            // The indexes read below go up to 8, so records with fewer than nine properties are
            // skipped.
            if (record.Properties.Count < 9)
            {
                continue;
            }

            var group = Convert.ToInt32(record.Properties[0].Value, CultureInfo.InvariantCulture);
            var number = Convert.ToInt32(record.Properties[1].Value, CultureInfo.InvariantCulture);
            var percent = Convert.ToDouble(record.Properties[5].Value, CultureInfo.InvariantCulture);
            var capabilityFlags = Convert.ToInt32(record.Properties[8].Value, CultureInfo.InvariantCulture);
            // Only records whose flags field equals 3 and whose percentage is finite contribute.
            if (capabilityFlags != 3 || !double.IsFinite(percent))
            {
                continue;
            }
            // TryAdd keeps the first, and therefore newest, record for each group and number pair.
            first.TryAdd((group, number), new CppcLogicalProcessor(group, number, percent));
        }

        return MapToPhysicalCores(first.Values, coreIds);
    }

    /// <summary>
    /// Logical processors are sorted by group and number and split into equal consecutive slices,
    /// one per core in coreIds order, and each core gets the largest percentage in its slice. With
    /// 32 processors and 16 cores the width is 2, so the core at index 3 takes processors 6 and 7.
    /// With 20 and 16 the width is 1 and the last four are ignored; fewer processors than cores
    /// gives an empty result.
    /// </summary>
    internal static IReadOnlyDictionary<int, double> MapToPhysicalCores(
        IEnumerable<CppcLogicalProcessor> logicalProcessors,
        IReadOnlyList<int> coreIds)
    {
        // Windows can emit duplicate logical CPPC ranges. Bind one full physical slice per HYDRA core.
        var logical = logicalProcessors
            .GroupBy(item => (item.Group, item.Number))
            .Select(group => group.First())
            .OrderBy(item => item.Group)
            .ThenBy(item => item.Number)
            .ToArray();
        if (coreIds.Count == 0 || logical.Length < coreIds.Count)
        {
            return new Dictionary<int, double>();
        }

        var width = Math.Max(1, logical.Length / coreIds.Count);
        var values = new Dictionary<int, double>();
        for (var index = 0; index < coreIds.Count; index++)
        {
            var slice = logical.Skip(index * width).Take(width).ToArray();
            if (slice.Length == 0)
            {
                break;
            }
            values[coreIds[index]] = slice.Max(item => item.MaximumPerformancePercent);
        }
        return values;
    }
}

internal sealed record CppcLogicalProcessor(int Group, int Number, double MaximumPerformancePercent);

internal static class HydraPerCoreMetadataAugmenter
{
    /// <summary>
    /// Sensors are added for every core even when the metadata lacks a value, carrying null marked
    /// invalid, so the set of sensor IDs does not depend on which sources answered.
    /// </summary>
    public static NormalizedSnapshot Augment(
        NormalizedSnapshot hydra,
        HydraPerCoreMetadataSnapshot metadata,
        bool stale,
        long ageMs)
    {
        // Works on copies so the input snapshot's lists are untouched; truncated starts from the
        // existing flag and is only ever raised.
        var descriptors = hydra.Catalog.Sensors.ToList();
        var readings = hydra.Sample.Readings.ToList();
        var existingIds = descriptors.Select(sensor => sensor.Id).ToHashSet(StringComparer.Ordinal);
        var truncated = hydra.SensorsTruncated;

        foreach (var core in HydraPerCoreMetadataReader.CoreIds(hydra))
        {
            var group = $"CPU Core {core:00}";
            metadata.Cppc.TryGetValue(core, out var cppc);
            metadata.CurveOptimizer.TryGetValue(core, out var curveOptimizer);
            Add($"cpu.core{core:00}.cppc", group, "CPPC Maximum Performance", "%",
                metadata.Cppc.ContainsKey(core) ? cppc : null);
            Add($"cpu.core{core:00}.co", group, "AMD Curve Optimizer", "",
                metadata.CurveOptimizer.ContainsKey(core) ? curveOptimizer : null);
        }
        // Fifteen shaper sensors map to index presetIndex * 3 + temperatureIndex, so "high" at 50
        // is 3 * 3 + 1 = 10. The values are used only when exactly 15 are present; otherwise all
        // fifteen sensors are added without a value.
        var presets = new[] { "min", "low", "med", "high", "max" };
        var temperatures = new[] { 0, 50, 100 };
        for (var presetIndex = 0; presetIndex < presets.Length; presetIndex++)
        {
            for (var temperatureIndex = 0; temperatureIndex < temperatures.Length; temperatureIndex++)
            {
                Add(
                    $"cpu.curve_shaper.{presets[presetIndex]}.{temperatures[temperatureIndex]}",
                    "CPU Curve Shaper",
                    $"Curve Shaper {presets[presetIndex]} / {temperatures[temperatureIndex]} C",
                    "",
                    metadata.CurveShaper is { Count: 15 } shaper
                        ? shaper[presetIndex * 3 + temperatureIndex]
                        : null);
            }
        }

        var catalog = Contracts.CatalogMessage.Create(hydra.Catalog.Source, descriptors);
        var sample = Contracts.SampleMessage.Create(hydra.Sample.TimestampUtc, readings);

        // The signature is the uppercase hex SHA-256 of the catalog serialized with the protocol's
        // JSON options, so it changes whenever a sensor is added.
        var signaturePayload = JsonSerializer.Serialize(catalog, Contracts.Protocol.Json);
        var signature = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signaturePayload)));
        return hydra with
        {
            Catalog = catalog,
            Sample = sample,
            CatalogSignature = signature,
            SensorsTruncated = truncated
        };

        // An ID that already exists is left alone so that existing sensors keep their readings;
        // once 5000 descriptors exist, further sensors are dropped and truncation is flagged. The
        // descriptor index is its list position, and the reading reuses it to pair the two.
        void Add(string id, string group, string name, string unit, double? value)
        {
            if (existingIds.Contains(id))
            {
                return;
            }
            if (descriptors.Count >= Contracts.Protocol.MaximumSensors)
            {
                truncated = true;
                return;
            }

            var index = descriptors.Count;
            descriptors.Add(new Contracts.SensorDescriptor(index, id, group, name, unit, 0));
            // Quality bit 1 marks a finite value and bit 2 marks staleness, so a stale missing
            // value gets 2 alone; ageMs is passed through unchanged.
            var valid = value is { } number && double.IsFinite(number);
            readings.Add(new Contracts.SensorReading(
                index,
                valid ? value : null,
                (valid ? 1 : 0)
                | (stale ? 2 : 0),
                ageMs));
            existingIds.Add(id);
        }
    }

}
