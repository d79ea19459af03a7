/*
 * Turns telemetry snapshots into anonymous objects and dictionaries for the tool interface, all
 * built from one sensor list. Sensors pairs catalog descriptors with the readings of a frame. The
 * three per-frame builders and the time-series Aggregate all start from that list. Find picks
 * sensors by preferred id order, Usable gates every threshold check, and Metric gives each sensor
 * the same output shape. Core health also counts y-cruncher computation errors from log lines and
 * maps them to cores through the logical processor layout in the state message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.Mcp;

internal static partial class McpTelemetryAnalysis
{
    /// <summary>
    /// Returns sensors in catalog order, keeping only descriptors whose index has a reading in the
    /// sample; readings with no descriptor are dropped.
    /// </summary>
    public static IReadOnlyList<SensorValue> Sensors(McpSnapshotFrame frame)
    {
        // ToDictionary throws if the sample holds two readings with the same index.
        var readings = frame.Sample.Readings.ToDictionary(reading => reading.Index);
        return frame.Catalog.Sensors
            .Where(descriptor => readings.ContainsKey(descriptor.Index))
            .Select(descriptor => new SensorValue(descriptor, readings[descriptor.Index]))
            .ToArray();
    }

    /// <summary>
    /// Severity is tracked as 0 (none), 1 (warning) or 2 (critical). Every issue raises it with
    /// Math.Max, so it never drops back, and the final status comes from the highest level reached.
    /// </summary>
    public static object BuildSystemHealth(McpSnapshotFrame frame)
    {
        var sensors = Sensors(frame);
        var issues = new List<object>();
        var severity = 0;
        // Find returns the first id in argument order that is present, so cpu.thm is preferred
        // over the other CPU temperature ids. The chosen sensor may still be invalid or stale.
        var cpu = Find(sensors, "cpu.thm", "cpu.tctl_tdie", "cpu.die_average", "cpu.temp");
        var cpuUsage = Find(sensors, "cpu.usage");
        var gpu = Find(sensors, "gpu.0.temp", "gpu.temp");
        var gpuUsage = Find(sensors, "gpu.0.usage", "gpu.usage");
        var wireViewPower = Find(sensors, "wireview.total.power");
        var wireViewInput = Find(sensors, "wireview.temperature.input");
        var wireViewOutput = Find(sensors, "wireview.temperature.output");
        var cpuLimit = Find(sensors, "cpu.thm_limit");
        // The configured limit is used only when usable and within 0 (exclusive) to 125; otherwise
        // it is null and the heuristic thresholds apply.
        double? cpuLimitValue = Usable(cpuLimit?.Reading) && cpuLimit.Reading!.Value is > 0 and <= 125
            ? cpuLimit.Reading.Value : null;
        // A null limit makes (cpuLimitValue - 5) null, so the thresholds fall back to 85 and 90.
        // With a limit of 95, a 92 reading is a warning (threshold 90) and 95 or more is critical.
        AddTemperatureIssue(cpu, "cpu_temperature", (cpuLimitValue - 5) ?? 85,
            cpuLimitValue ?? 90, issues, ref severity);
        AddTemperatureIssue(gpu, "gpu_temperature", 80, 90, issues, ref severity);

        // A fault sensor counts as active when its usable value is at least 0.5. Any active fault
        // makes the whole report critical.
        var wireViewFaults = sensors
            .Where(sensor => sensor.Descriptor.Id.StartsWith("wireview.fault.", StringComparison.Ordinal) &&
                             sensor.Descriptor.Id.EndsWith(".active", StringComparison.Ordinal) &&
                             Usable(sensor.Reading) && sensor.Reading!.Value >= 0.5)
            .Select(sensor => sensor.Descriptor.Id)
            .ToArray();
        if (wireViewFaults.Length > 0)
        {
            severity = Math.Max(severity, 2);
            issues.Add(new { code = "wireview_fault", severity = "critical", sensorIds = wireViewFaults });
        }

        // Stays null when memory data is absent or the total is zero, which also avoids dividing
        // by zero.
        double? memoryPressurePercent = null;
        if (frame.Memory is { TotalPhysicalBytes: > 0 } memory)
        {
            // Example: 16 GiB total with 1.2 GiB available gives 92.5% used and 7.5% available,
            // which adds a warning. At 5% available or less the issue is critical.
            memoryPressurePercent = 100.0 *
                (memory.TotalPhysicalBytes - memory.AvailablePhysicalBytes) / memory.TotalPhysicalBytes;
            var availablePercent = 100.0 - memoryPressurePercent.Value;
            if (availablePercent <= 5)
            {
                severity = Math.Max(severity, 2);
                issues.Add(new {
                    code = "physical_memory_low", severity = "critical", availablePercent });
            }
            else if (availablePercent <= 10)
            {
                severity = Math.Max(severity, 1);
                issues.Add(new {
                    code = "physical_memory_low", severity = "warning", availablePercent });
            }
        }

        var invalidCount = sensors.Count(sensor => !sensor.Reading.Valid);
        var staleCount = sensors.Count(sensor => sensor.Reading.Stale);
        var usableCount = sensors.Count(sensor => Usable(sensor.Reading));
        // Primary telemetry needs at least one usable sensor and a usable CPU temperature. A GPU
        // temperature sensor that is present but unusable also fails the check, while a missing
        // GPU sensor does not.
        var hasPrimaryTelemetry = usableCount > 0 && Usable(cpu?.Reading) &&
                                  (gpu is null || Usable(gpu.Reading));
        // The insufficient_data issue does not raise severity. It only turns the status to
        // "unknown" when no warning or critical issue was raised.
        if (!hasPrimaryTelemetry)
        {
            issues.Add(new { code = "insufficient_data", severity = "unknown" });
        }
        // Stale sensors are counted even when invalid, and any stale sensor forces at least a
        // warning status.
        if (staleCount > 0)
        {
            severity = Math.Max(severity, 1);
            issues.Add(new { code = "stale_sensors", severity = "warning", count = staleCount });
        }

        // The cpu and gpu sections call Metric for every id, so sensors that are absent appear as
        // null. The CCD list always has entries for indices 0 and 1, even when their sensors are
        // missing.
        return new Dictionary<string, object?>
        {
            ["status"] = severity switch { 2 => "critical", 1 => "warning", _ => hasPrimaryTelemetry ? "healthy" : "unknown" },
            ["issues"] = issues,
            ["temperatureAssessment"] = new
            {
                cpu = new { warning = (cpuLimitValue - 5) ?? 85, critical = cpuLimitValue ?? 90,
                    source = cpuLimitValue.HasValue ? "hydra_configured_limit" : "heuristic" },
                gpu = new { warning = 80, critical = 90, source = "heuristic" },
                note = "Assessment thresholds are not hardware protection or stability guarantees."
            },
            ["cpu"] = new
            {
                temperature = Metric(cpu),
                utilization = Metric(cpuUsage),
                packagePower = Metric(Find(sensors, "cpu.ppt")),
                packagePowerLimit = Metric(Find(sensors, "cpu.ppt_limit")),
                tdc = Metric(Find(sensors, "cpu.tdc")),
                tdcLimit = Metric(Find(sensors, "cpu.tdc_limit")),
                edc = Metric(Find(sensors, "cpu.edc")),
                edcLimit = Metric(Find(sensors, "cpu.edc_limit")),
                temperatureLimit = Metric(Find(sensors, "cpu.thm_limit")),
                tctlTdie = Metric(Find(sensors, "cpu.tctl_tdie")),
                dieAverage = Metric(Find(sensors, "cpu.die_average")),
                iodHotspot = Metric(Find(sensors, "cpu.iod_hotspot")),
                iodAverage = Metric(Find(sensors, "cpu.iod_average")),
                fit = Metric(Find(sensors, "cpu.fit")),
                maximumFrequencyLimit = Metric(Find(sensors, "cpu.fmax_limit")),
                telemetryVoltage = Metric(Find(sensors, "cpu.telemetry_voltage")),
                voltageDroop = Metric(Find(sensors, "cpu.vdroop")),
                socVoltage = Metric(Find(sensors, "cpu.soc_vddcr")),
                baseClock = Metric(Find(sensors, "cpu.bclk")),
                externalClock = Metric(Find(sensors, "cpu.eclk")),
                ccds = Enumerable.Range(0, 2).Select(index => new
                {
                    index,
                    temperature = Metric(Find(sensors, $"cpu.ccd{index}.temp")),
                    l3Temperature = Metric(Find(sensors, $"cpu.ccd{index}.l3_temp")),
                    utilization = Metric(Find(sensors, $"cpu.ccd{index}.usage")),
                    effectiveClock = Metric(Find(sensors, $"cpu.ccd{index}.eff_clock")),
                    l3Clock = Metric(Find(sensors, $"cpu.ccd{index}.l3_clock"))
                }).ToArray()
            },
            ["gpu"] = new
            {
                temperature = Metric(gpu),
                hotspot = Metric(Find(sensors, "gpu.0.hotspot", "gpu.hotspot")),
                memoryTemperature = Metric(Find(sensors, "gpu.0.mem_temp", "gpu.mem_temp")),
                memoryTemperatureMinimum = Metric(Find(sensors, "gpu.0.mem_temp_min", "gpu.mem_temp_min")),
                memoryTemperatureMaximum = Metric(Find(sensors, "gpu.0.mem_temp_max", "gpu.mem_temp_max")),
                utilization = Metric(gpuUsage),
                power = Metric(Find(sensors, "gpu.0.power", "gpu.power")),
                boardPower = Metric(Find(sensors, "gpu.0.board_power", "gpu.board_power")),
                corePower = Metric(Find(sensors, "gpu.0.core_power", "gpu.core_power")),
                memoryPower = Metric(Find(sensors, "gpu.0.vram_power", "gpu.vram_power")),
                maximumPowerLimit = Metric(Find(sensors, "gpu.0.max_power_limit", "gpu.max_power_limit")),
                coreClock = Metric(Find(sensors, "gpu.0.core_clock", "gpu.core_clock")),
                memoryClock = Metric(Find(sensors, "gpu.0.mem_clock", "gpu.mem_clock")),
                crossbarClock = Metric(Find(sensors, "gpu.0.xbar_clock", "gpu.xbar_clock")),
                systemClock = Metric(Find(sensors, "gpu.0.sys_clock", "gpu.sys_clock")),
                videoClock = Metric(Find(sensors, "gpu.0.video_clock", "gpu.video_clock")),
                coreVoltage = Metric(Find(sensors, "gpu.0.voltage", "gpu.voltage")),
                memoryRailVoltage = Metric(Find(sensors, "gpu.0.msvdd_voltage", "gpu.msvdd_voltage")),
                pcie12VInputVoltage = Metric(Find(sensors, "gpu.0.pcie_12v_input_voltage", "gpu.pcie_12v_input_voltage")),
                connector12VhpwrInputVoltage = Metric(Find(sensors, "gpu.0.12vhpwr_input_voltage", "gpu.12vhpwr_input_voltage")),
                fan = Metric(Find(sensors, "gpu.0.fan", "gpu.fan")),
                fanRpm = Metric(Find(sensors, "gpu.0.fan_rpm", "gpu.fan_rpm")),
                performanceLimitMask = Metric(Find(sensors, "gpu.0.perf_limit_reasons", "gpu.perf_limit_reasons"))
            },
            ["memory"] = frame.Memory is null ? null : new
            {
                frame.Memory.TotalPhysicalBytes,
                frame.Memory.AvailablePhysicalBytes,
                frame.Memory.AvailableCommitBytes,
                usedPercent = memoryPressurePercent
            },
            ["wireView"] = new
            {
                available = frame.WireViewMetadata is not null,
                totalPower = Metric(wireViewPower),
                inputTemperature = Metric(wireViewInput),
                outputTemperature = Metric(wireViewOutput),
                activeFaults = wireViewFaults
            },
            ["dataQuality"] = new
            {
                totalSensors = sensors.Count,
                validSensors = sensors.Count - invalidCount,
                invalidSensors = invalidCount,
                staleSensors = staleCount,
                usableSensors = usableCount,
                sufficientData = hasPrimaryTelemetry,
                frame.SensorsTruncated
            }
        };
    }

    /// <summary>
    /// Separates sensors that signal an active limit from ceilings, measurements and firmware
    /// windows, so a consumer does not read a ceiling or a load value as throttling.
    /// </summary>
    public static object BuildActiveLimits(McpSnapshotFrame frame)
    {
        var sensors = Sensors(frame);
        // Only usable, nonzero readings whose id passes IsActiveLimit count. A zero value from a
        // throttle or fault sensor is treated as inactive.
        object?[] activeLimits = sensors
            .Where(sensor => Usable(sensor.Reading) && sensor.Reading!.Value != 0 &&
                             IsActiveLimit(sensor.Descriptor.Id))
            .Select(Metric)
            .ToArray();
        // Configured WireView limits are listed whatever their validity or staleness; each Metric
        // carries the Valid and Stale flags.
        object?[] configuredCeilings = sensors
            .Where(sensor => sensor.Descriptor.Id.StartsWith("wireview.config.limit.", StringComparison.Ordinal))
            .Select(Metric)
            .ToArray();
        // Ceilings and measurements keep this fixed order and skip ids that are not present.
        object?[] cpuLimitCeilings = new[] {
                Find(sensors, "cpu.thm_limit"),
                Find(sensors, "cpu.ppt_limit"),
                Find(sensors, "cpu.tdc_limit"),
                Find(sensors, "cpu.edc_limit")
            }.Where(sensor => sensor is not null)
            .Select(sensor => Metric(sensor!))
            .ToArray();
        object?[] cpuMeasurements = new[] {
                Find(sensors, "cpu.ppt"), Find(sensors, "cpu.tdc"), Find(sensors, "cpu.edc"),
                Find(sensors, "cpu.fit"), Find(sensors, "cpu.fmax_limit")
            }.Where(sensor => sensor is not null)
            .Select(sensor => Metric(sensor!))
            .ToArray();
        // Any sensor whose id contains the limiter segment is included, without filtering on
        // usability.
        object?[] diagnostics = sensors
            .Where(sensor => sensor.Descriptor.Id.Contains(".amd.metrics.limiter.", StringComparison.Ordinal))
            .Select(Metric)
            .ToArray();
        object?[] gpuPptCeilings = sensors
            .Where(sensor => sensor.Descriptor.Id.StartsWith("gpu.", StringComparison.Ordinal) &&
                             (sensor.Descriptor.Id.EndsWith(".ppt_sustained", StringComparison.Ordinal) ||
                              sensor.Descriptor.Id.EndsWith(".ppt_short", StringComparison.Ordinal)))
            .Select(Metric)
            .ToArray();
        // The note text is part of the output and tells the consumer how to read the groups.
        return new
        {
            hasActiveLimits = activeLimits.Length > 0, activeCount = activeLimits.Length,
            active = activeLimits, pressure = cpuMeasurements, cpuCeilings = cpuLimitCeilings,
            configured = configuredCeilings, firmwareLimiterWindows = diagnostics,
            gpuPptCeilings,
            note = "CPU/GPU ceilings and PPT/TDC/EDC/FIT are not active-limit signals. Radeon firmware limiter percentages describe independent accumulation windows, not an instantaneous active mask; do not sum them. Board and socket power are separate measurements, not additive components."
        };
    }

    /// <summary>
    /// Groups cpu.coreNN.metric sensors by core number and gives each core a status. A y-cruncher
    /// computation error outranks every temperature reading.
    /// </summary>
    public static object BuildCoreHealth(McpSnapshotFrame frame, YCruncherStateMessage? yCruncher)
    {
        var sensors = Sensors(frame);
        // SortedDictionary keeps the records in ascending core order.
        var cores = new SortedDictionary<int, Dictionary<string, SensorValue>>();
        foreach (var sensor in sensors)
        {
            var match = CoreSensorPattern().Match(sensor.Descriptor.Id);
            // NumberStyles.None accepts digits only, so "07" parses to 7. A non-matching id, or a
            // number too large for int, is skipped.
            if (!match.Success ||
                !int.TryParse(match.Groups["core"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var core))
            {
                continue;
            }

            if (!cores.TryGetValue(core, out var values))
            {
                cores.Add(core, values = new Dictionary<string, SensorValue>(StringComparer.Ordinal));
            }
            // Ids that parse to the same core and metric overwrite each other (for example core7
            // and core07), and the last one in catalog order wins.
            values[match.Groups["metric"].Value] = sensor;
        }

        // Errors are keyed by core id. Errors for cores that have no matching sensors are never
        // reported, because records come only from sensor groups.
        var coreErrors = CountCoreErrors(yCruncher);
        var records = cores.Select(pair =>
        {
            var core = pair.Key;
            var values = pair.Value;
            values.TryGetValue("temp", out var temp);
            values.TryGetValue("eff_clock", out var effectiveClock);
            values.TryGetValue("clock", out var clock);
            values.TryGetValue("voltage", out var voltage);
            values.TryGetValue("power", out var power);
            values.TryGetValue("c0", out var c0);
            // The core number is zero-padded to two digits, so core 3 looks up cpu.core03.co, then
            // cpu.co03, then cpu.core03.curve_optimizer.
            var curveOptimizer = Find(sensors, $"cpu.core{core:00}.co", $"cpu.co{core:00}",
                $"cpu.core{core:00}.curve_optimizer");
            var hasCoreError = coreErrors.GetValueOrDefault(core) > 0;
            // Precedence: any error gives critical; then a usable temperature at 90 or above gives
            // critical, at 85 or above gives warning. A missing or unusable temperature gives
            // unknown, and anything else is healthy.
            var status = hasCoreError ? "critical" :
                Usable(temp?.Reading) && temp.Reading!.Value >= 90 ? "critical" :
                Usable(temp?.Reading) && temp.Reading!.Value >= 85 ? "warning" :
                !Usable(temp?.Reading) ? "unknown" : "healthy";
            return new
            {
                coreId = core, status, temperature = Metric(temp), effectiveClock = Metric(effectiveClock), clock = Metric(clock),
                utilization = Metric(c0), voltage = Metric(voltage), power = Metric(power), curveOptimizer = Metric(curveOptimizer),
                curveOptimizerAvailable = curveOptimizer is not null && Usable(curveOptimizer.Reading), yCruncherErrorCount = coreErrors.GetValueOrDefault(core)
            };
        }).ToArray();
        // curveOptimizerSourceAvailable is true when at least one core has a usable curve
        // optimizer reading.
        return new { count = records.Length, curveOptimizerSourceAvailable = records.Any(core => core.curveOptimizerAvailable), cores = records };
    }

    /// <summary>
    /// Computes per-sensor statistics over many frames. Every requested id appears in the output,
    /// even one found in no catalog; such an entry has a null source, unit and accuracy.
    /// </summary>
    public static IReadOnlyList<object> Aggregate(
        IReadOnlyList<McpSnapshotFrame> frames,
        IReadOnlySet<string> sensorIds,
        CancellationToken cancellationToken = default)
    {
        var accumulators = new Dictionary<string, (SensorDescriptor? Descriptor, List<double> Values, int Missing, int Stale)>(StringComparer.Ordinal);
        var descriptorsById = new Dictionary<string, SensorDescriptor>(StringComparer.OrdinalIgnoreCase);
        // Catalogs shared by several frames are scanned once, deduplicated by their default
        // equality. The first descriptor found for an id wins.
        foreach (var catalog in frames.Select(frame => frame.Catalog).Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var descriptor in catalog.Sensors)
            {
                if (sensorIds.Contains(descriptor.Id))
                {
                    descriptorsById.TryAdd(descriptor.Id, descriptor);
                }
            }
        }
        // Every requested id is seeded before the frames are read, so later lookups in
        // accumulators find an entry.
        foreach (var id in sensorIds)
        {
            accumulators[id] = (descriptorsById.GetValueOrDefault(id), [], 0, 0);
        }
        foreach (var frame in frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ToDictionary throws if one frame holds two requested sensors with the same id.
            var sensors = Sensors(frame).Where(sensor => sensorIds.Contains(sensor.Descriptor.Id))
                .ToDictionary(sensor => sensor.Descriptor.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var id in sensorIds)
            {
                // A sample counts when the reading is valid and has a value. Stale readings are
                // still included, unlike Usable, and are tallied separately.
                if (sensors.TryGetValue(id, out var sensor) && sensor.Reading.Valid &&
                    sensor.Reading.Value is { } number)
                {
                    if (!accumulators.TryGetValue(id, out var current))
                    {
                        current = (sensor.Descriptor, [], 0, 0);
                    }
                    else if (current.Descriptor is null)
                    {
                        current = (sensor.Descriptor, current.Values, current.Missing, current.Stale);
                    }
                    // Values is a shared list, so adding to it updates the stored entry directly.
                    current.Values.Add(number);
                    if (sensor.Reading.Stale)
                    {
                        current.Stale++;
                    }
                    // The tuple is a value copy, so the Stale increment only persists once it is
                    // written back.
                    accumulators[id] = current;
                }
                else if (accumulators.TryGetValue(id, out var current))
                {
                    // Frames where the sensor is absent, invalid or has no value count as missing.
                    accumulators[id] = (current.Descriptor, current.Values, current.Missing + 1, current.Stale);
                }
            }
        }
        // Example: across five frames, values 40, 50 and 60 plus two missing frames give samples
        // 3, missingSamples 2, minimum 40, maximum 60 and average 50. With no samples, all three
        // statistics are null.
        return accumulators.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item =>
        {
            var values = item.Value.Values;
            return (object)new {
                id = item.Key, source = item.Value.Descriptor is null ? null : Source(item.Value.Descriptor),
                unit = item.Value.Descriptor?.Unit, accuracy = item.Value.Descriptor is null ? null : Accuracy(item.Value.Descriptor),
                samples = values.Count, missingSamples = item.Value.Missing, staleSamples = item.Value.Stale,
                minimum = values.Count == 0 ? (double?)null : values.Min(), maximum = values.Count == 0 ? (double?)null : values.Max(),
                average = values.Count == 0 ? (double?)null : values.Average()
            };
        }).ToArray();
    }

    /// <summary>
    /// Returns null for a null sensor, so callers can pass Find results straight through without
    /// checking.
    /// </summary>
    public static object? Metric(SensorValue sensor) => sensor is null ? null : new
    {
        sensor.Descriptor.Id,
        source = Source(sensor.Descriptor),
        sensor.Descriptor.Unit,
        accuracy = Accuracy(sensor.Descriptor),
        sensor.Reading.Value,
        sensor.Reading.Valid,
        sensor.Reading.Stale,
        sensor.Reading.AgeMs
    };

    /// <summary>
    /// Ids with the wireview. prefix report "wireview"; every other id reports "hydra".
    /// </summary>
    public static string Source(SensorDescriptor descriptor) =>
        descriptor.Id.StartsWith("wireview.", StringComparison.Ordinal) ? "wireview" : "hydra";

    /// <summary>Accuracy expressed by Hydra's declared display resolution.</summary>
    public static object Accuracy(SensorDescriptor descriptor) => new
    {
        kind = "declared_display_resolution",
        decimals = descriptor.Decimals,
        resolution = Math.Pow(10, -descriptor.Decimals)
    };

    /// <summary>
    /// Tries each id in turn with an ordinal, case-sensitive match and returns the first hit, or
    /// null when none match.
    /// </summary>
    private static SensorValue? Find(IReadOnlyList<SensorValue> sensors, params string[] ids)
    {
        foreach (var id in ids)
        {
            var item = sensors.FirstOrDefault(item => string.Equals(item.Descriptor.Id, id, StringComparison.Ordinal));
            if (item is not null)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// A reading is usable only when it is valid, not stale and has a value. A null reading is
    /// never usable.
    /// </summary>
    private static bool Usable(SensorReading? reading) =>
        reading is { Valid: true, Stale: false, Value: { } };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an id ending in ".active" must also contain "fault".
    /// The other three substrings match on their own, and throttle and limit_active ignore case.
    /// </summary>
    private static bool IsActiveLimit(string id) =>
        id.EndsWith(".active", StringComparison.Ordinal) && id.Contains("fault", StringComparison.Ordinal) ||
        id.Contains("perf_limit_reasons", StringComparison.Ordinal) ||
        id.Contains("throttle", StringComparison.OrdinalIgnoreCase) ||
        id.Contains("limit_active", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds at most one issue per sensor, checking the critical threshold first. An unusable or
    /// missing sensor adds nothing and leaves severity unchanged.
    /// </summary>
    private static void AddTemperatureIssue(
        SensorValue? sensor,
        string code,
        double warning,
        double critical,
        List<object> issues,
        ref int severity)
    {
        if (!Usable(sensor?.Reading))
        {
            return;
        }
        // Usable has already proved the reading and its value are present, so these null-forgiving
        // accesses do not throw.
        var value = sensor!.Reading!.Value!.Value;
        if (value >= critical)
        {
            severity = Math.Max(severity, 2);
            issues.Add(new { code, severity = "critical", value, sensor.Descriptor.Unit, sensorId = sensor.Descriptor.Id });
        }
        else if (value >= warning)
        {
            severity = Math.Max(severity, 1);
            issues.Add(new { code, severity = "warning", value, sensor.Descriptor.Unit, sensorId = sensor.Descriptor.Id });
        }
    }

    /// <summary>
    /// Maps each y-cruncher error line to a core id and counts the lines per core. A null state
    /// gives an empty map.
    /// </summary>
    private static Dictionary<int, int> CountCoreErrors(YCruncherStateMessage? state)
    {
        var result = new Dictionary<int, int>();
        if (state is null)
        {
            return result;
        }
        // The logical index is Group * 64 + Number; for example, group 1, number 3 gives 67.
        // checked makes an overflow throw rather than wrap. When two cores claim the same logical
        // index, the first one listed wins.
        var logicalToCore = state.Cores
            .SelectMany(core => core.Processors.Select(processor =>
                new { Logical = checked(processor.Group * 64 + processor.Number), Core = core.Id }))
            .GroupBy(item => item.Logical)
            .ToDictionary(group => group.Key, group => group.First().Core);
        foreach (var line in state.LogLines)
        {
            // The whole log line must match exactly. Lines whose logical index is unmapped or
            // unparsable are ignored.
            var match = YCruncherCoreErrorPattern().Match(line);
            if (match.Success &&
                int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var logical) &&
                logicalToCore.TryGetValue(logical, out var core))
            {
                result[core] = result.GetValueOrDefault(core) + 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Captures a core number of one to four digits and a lowercase metric name. Ids with any
    /// further dot-separated segment do not match.
    /// </summary>
    [GeneratedRegex(@"^cpu\.core(?<core>[0-9]{1,4})\.(?<metric>[a-z0-9_]+)$", RegexOptions.CultureInvariant)]
    private static partial Regex CoreSensorPattern();

    [GeneratedRegex(@"^COMPUTATION ERROR ON LOGICAL CORE: ([0-9]{1,4})$", RegexOptions.CultureInvariant)]
    private static partial Regex YCruncherCoreErrorPattern();

    /// <summary>
    /// Pairs a catalog descriptor with the reading that has its index in one frame.
    /// </summary>
    internal sealed record SensorValue(SensorDescriptor Descriptor, SensorReading Reading);
}
