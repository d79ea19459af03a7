/*
 * Appends the power-connector monitor's values to an existing snapshot as extra sensors, then
 * rebuilds the catalog, the sample and the catalog signature. Every value goes through the local
 * Update. Update assigns the next descriptor index, pairs it with a reading that carries
 * availability and staleness flags, and stops adding once 5000 sensors exist. Faults,
 * configuration, statistics and calibration banks are local functions that call Update in a fixed
 * order, so that order decides each sensor's index and therefore the signature. Metadata about
 * which optional sections were present is attached even when no sensor could be added.
 */
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.WireView;

public static class WireViewSnapshotAugmenter
{
    /// <summary>
    /// The stale argument marks every added reading stale, and ageMs is passed into every added
    /// reading. The incoming catalog and readings are copied into lists before anything is added,
    /// so the input snapshot's lists are left as they were.
    /// </summary>
    public static NormalizedSnapshot Augment(NormalizedSnapshot hydra, WireViewSnapshot wireView, bool stale, long? ageMs = null)
    {
        var descriptors = hydra.Catalog.Sensors.ToList();
        var readings = hydra.Sample.Readings.ToList();
        // 5000 is a cap on the total sensor count, shared with the existing sensors. With 4990
        // existing descriptors, remaining is 10: only the first ten Update calls below add
        // sensors, and the rest set truncated.
        var remaining = Protocol.MaximumSensors - descriptors.Count;
        // Starts from the incoming flag, so a snapshot that was already truncated stays marked
        // truncated.
        var truncated = hydra.SensorsTruncated;
        var metadata = new WireViewSnapshotMetadata(
            wireView.PortName, wireView.CapturedUtc, wireView.FirmwareVersion, wireView.Identity?.VendorId,
            wireView.Identity?.ProductId, wireView.Identity?.ProductName, wireView.Identity?.BuildInfo,
            wireView.Configuration is not null, wireView.ConfigurationStale, wireView.Statistics is not null,
            wireView.Calibration?.Volatile is not null, wireView.Calibration?.Stored is not null, wireView.Calibration?.Factory is not null);
        // When the existing sensors already fill the cap, the catalog, sample and signature are
        // returned unchanged; only the metadata and the truncation flag are set.
        if (remaining <= 0)
            return hydra with { WireViewMetadata = metadata, SensorsTruncated = true };
        Update("wireview.device.firmware_version", "Firmware Version", "", 0, wireView.FirmwareVersion);
        Update("wireview.total.power", "Total Power", "W", 3, wireView.TotalPower);
        Update("wireview.total.current", "Total Current", "A", 3, wireView.TotalCurrent);
        Update("wireview.average.voltage", "Average Voltage", "V", 3, wireView.AverageVoltage);
        // Temperatures are taken by position. ElementAtOrDefault returns the element type's
        // default instead of throwing when the list has fewer than four entries.
        Update("wireview.temperature.input", "Input Temperature", "°C", 1, wireView.Temperatures.ElementAtOrDefault(0));
        Update("wireview.temperature.output", "Output Temperature", "°C", 1, wireView.Temperatures.ElementAtOrDefault(1));
        Update("wireview.temperature.3", "Temperature 3", "°C", 1, wireView.Temperatures.ElementAtOrDefault(2));
        Update("wireview.temperature.4", "Temperature 4", "°C", 1, wireView.Temperatures.ElementAtOrDefault(3));
        Update("wireview.device.supply_voltage", "Device Supply Voltage", "V", 3, wireView.DeviceSupplyVoltage);
        Update("wireview.fan.duty", "Fan Duty", "%", 0, wireView.FanDutyPercent);
        // A capability of zero or below is reported as unavailable rather than as 0 W.
        Update("wireview.power.capability", "Power Capability", "W", 0, wireView.PowerCapabilityWatts <= 0 ? null : wireView.PowerCapabilityWatts);
        // An empty rail list gives null here, so Average and Max are never called on an empty
        // sequence.
        Update("wireview.wire.current.average", "Average Wire Current", "A", 3, wireView.Rails.Count == 0 ? null : wireView.Rails.Average(rail => rail.Current));
        Update("wireview.wire.current.maximum", "Maximum Wire Current", "A", 3, wireView.Rails.Count == 0 ? null : wireView.Rails.Max(rail => rail.Current));
        // Rail sensor ids are numbered from 1, and their count follows the device. A change in
        // rail count shifts the index of every later sensor and changes the signature.
        for (var index = 0; index < wireView.Rails.Count; index++)
        {
            var number = index + 1;
            Update($"wireview.rail{number}.voltage", $"Rail {number} Voltage", "V", 3, wireView.Rails[index].Voltage);
            Update($"wireview.rail{number}.current", $"Rail {number} Current", "A", 3, wireView.Rails[index].Current);
            Update($"wireview.rail{number}.power", $"Rail {number} Power", "W", 3, wireView.Rails[index].Power);
        }
        UpdateFaults();
        UpdateConfiguration(wireView.Configuration, wireView.ConfigurationStale);
        UpdateStatistics(wireView.Statistics);
        // Calibration sensors are added only when calibration data exists; a missing bank inside
        // it is skipped by UpdateBank.
        if (wireView.Calibration is { } calibration)
        {
            UpdateBank("volatile", "Volatile", calibration.Volatile);
            UpdateBank("stored", "Stored CAL0", calibration.Stored);
            UpdateBank("factory", "Factory CAL1", calibration.Factory);
        }
        // The signature is the uppercase hex SHA-256 of the catalog serialized with Protocol.Json.
        // It changes whenever the source or any descriptor's id, name, unit, decimals or order
        // changes, but not when only readings change.
        var catalog = CatalogMessage.Create(hydra.Catalog.Source, descriptors);
        var sample = SampleMessage.Create(hydra.Sample.TimestampUtc, readings);
        var signature = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(catalog, Protocol.Json))));
        // truncated now also reflects any cap hit by Update during this call.
        return hydra with { Catalog = catalog, Sample = sample, CatalogSignature = signature, WireViewMetadata = metadata, SensorsTruncated = truncated };

        // The new index equals the descriptor's position and is shared with its reading, which
        // keeps the two lists aligned. The status is 1 for a finite value and 2 for stale,
        // combined by OR. For example, 12.5 with nothing stale gives 1, 12.5 with stale set gives
        // 3, and NaN with valueStale set gives a null value and 2.
        void Update(string id, string name, string unit, int decimals, double? value, bool valueStale = false)
        {
            // Once the cap is reached, each further call only records truncation. Sensors already
            // added stay, and later ones are dropped.
            if (descriptors.Count >= Protocol.MaximumSensors)
            {
                truncated = true;
                return;
            }
            var index = descriptors.Count;
            descriptors.Add(new SensorDescriptor(index, id, "WireView", name, unit, decimals));
            // NaN and infinities are stored as null and flagged unavailable.
            var available = value.HasValue && double.IsFinite(value.Value);
            readings.Add(new SensorReading(index, available ? value : null, (available ? 1 : 0) | ((stale || valueStale) ? 2 : 0), ageMs));
        }

        // Each bank adds a version and a CRC, then an offset and a gain-offset sensor for each
        // calibration value of each kind. The bank id in the prefix keeps the three banks' ids
        // apart.
        void UpdateBank(string bankId, string bankName, WireViewCalibrationBank? bank)
        {
            if (bank is null) return;
            var prefix = $"wireview.calibration.{bankId}";
            Update($"{prefix}.version", $"{bankName} Version", "", 0, bank.Version);
            Update($"{prefix}.crc", $"{bankName} CRC", "", 0, bank.Crc);
            UpdateCalibrationValues(prefix, bankName, "voltage", "Voltage", bank.Voltage);
            UpdateCalibrationValues(prefix, bankName, "current", "Current", bank.Current);
            UpdateCalibrationValues(prefix, bankName, "temperature", "Temperature", bank.Temperature);
        }

        // A category's position in the array is its fault bit number, from bit 0 (chip
        // over-temperature) to bit 5 (current imbalance). Each bit yields an active sensor from
        // FaultStatus and a logged sensor from FaultLog. For example, FaultStatus 0x0005 sets chip
        // over-temperature and over-current active to 1 and the other four to 0.
        void UpdateFaults()
        {
            (string IdPart, string Name)[] categories =
            [
                ("chip_over_temperature", "Chip Over-Temperature"), ("sensor_over_temperature", "Sensor Over-Temperature"),
                ("over_current", "Over-Current"), ("wire_over_current", "Wire Over-Current"),
                ("over_power", "Over-Power"), ("current_imbalance", "Current Imbalance")
            ];
            for (var bit = 0; bit < categories.Length; bit++)
            {
                var category = categories[bit];
                Update($"wireview.fault.{category.IdPart}.active", $"{category.Name} Active", "", 0, FaultBitValue(wireView.FaultStatus, bit));
                Update($"wireview.fault.{category.IdPart}.logged", $"{category.Name} Logged", "", 0, FaultBitValue(wireView.FaultLog, bit));
            }
        }

        // Every configuration reading is also marked stale when configStale is set, on top of the
        // snapshot-wide stale flag.
        void UpdateConfiguration(WireViewDeviceConfig? config, bool configStale)
        {
            if (config is null) return;
            UpdateConfig("wireview.config.crc", "Configuration CRC", "", 0, config.Crc);
            UpdateConfig("wireview.config.version", "Configuration Version", "", 0, config.Version);
            UpdateConfig("wireview.config.backlight", "Backlight", "%", 0, config.BacklightPercent);
            UpdateConfig("wireview.config.fan.mode", "Fan Mode", "", 0, config.Fan.Mode);
            UpdateConfig("wireview.config.fan.temperature_source", "Fan Temperature Source", "", 0, config.Fan.TemperatureSource);
            UpdateConfig("wireview.config.fan.duty_minimum", "Fan Duty Minimum", "%", 0, config.Fan.DutyMinimumPercent);
            UpdateConfig("wireview.config.fan.duty_maximum", "Fan Duty Maximum", "%", 0, config.Fan.DutyMaximumPercent);
            UpdateConfig("wireview.config.fan.temperature_minimum", "Fan Temperature Minimum", "°C", 1, config.Fan.TemperatureMinimumCelsius);
            UpdateConfig("wireview.config.fan.temperature_maximum", "Fan Temperature Maximum", "°C", 1, config.Fan.TemperatureMaximumCelsius);
            UpdateConfig("wireview.config.limit.temperature", "Temperature Limit", "°C", 1, config.TemperatureFaultThresholdCelsius);
            UpdateConfig("wireview.config.limit.current", "Current Limit", "A", 1, config.CurrentFaultThresholdAmperes);
            UpdateConfig("wireview.config.limit.wire_current", "Wire Current Limit", "A", 1, config.WireCurrentFaultThresholdAmperes);
            UpdateConfig("wireview.config.limit.power", "Power Limit", "W", 0, config.PowerFaultThresholdWatts);
            UpdateConfig("wireview.config.limit.current_imbalance", "Current Imbalance Limit", "%", 0, config.CurrentImbalanceFaultThresholdPercent);
            UpdateConfig("wireview.config.limit.current_imbalance_minimum_load", "Current Imbalance Minimum Load", "A", 1, config.CurrentImbalanceMinimumLoadAmperes);
            UpdateConfig("wireview.config.shutdown_wait", "Shutdown Wait", "s", 0, config.ShutdownWaitSeconds);
            UpdateConfig("wireview.config.logging_interval", "Logging Interval", "s", 0, config.LoggingIntervalSeconds);
            UpdateConfig("wireview.config.averaging.code", "Averaging Code", "", 0, config.AveragingCode);
            UpdateConfig("wireview.config.averaging.period", "Averaging Period", "ms", 0, config.AveragingPeriodMilliseconds);
            UpdateConfig("wireview.config.ui.default_screen", "Default Screen", "", 0, config.Ui.DefaultScreen);
            UpdateConfig("wireview.config.ui.current_scale", "Current Scale", "", 0, config.Ui.CurrentScale);
            UpdateConfig("wireview.config.ui.power_scale", "Power Scale", "", 0, config.Ui.PowerScale);
            UpdateConfig("wireview.config.ui.legacy_theme", "Legacy Theme", "", 0, config.Ui.LegacyTheme);
            UpdateConfig("wireview.config.ui.rotation", "Display Rotation", "", 0, config.Ui.DisplayRotation);
            UpdateConfig("wireview.config.ui.timeout_mode", "Timeout Mode", "", 0, config.Ui.TimeoutMode);
            UpdateConfig("wireview.config.ui.cycle_screens", "Cycle Screens", "", 0, config.Ui.CycleScreensMask);
            UpdateConfig("wireview.config.ui.cycle_time", "Cycle Time", "s", 0, config.Ui.CycleTimeSeconds);
            UpdateConfig("wireview.config.ui.timeout", "Display Timeout", "s", 0, config.Ui.TimeoutSeconds);
            UpdateConfig("wireview.config.ui.primary_color", "Primary Color", "ARGB", 0, config.Ui.PrimaryColor);
            UpdateConfig("wireview.config.ui.secondary_color", "Secondary Color", "ARGB", 0, config.Ui.SecondaryColor);
            UpdateConfig("wireview.config.ui.highlight_color", "Highlight Color", "ARGB", 0, config.Ui.HighlightColor);
            UpdateConfig("wireview.config.ui.background_color", "Background Color", "ARGB", 0, config.Ui.BackgroundColor);
            UpdateConfig("wireview.config.ui.background_bitmap", "Background Bitmap", "", 0, config.Ui.BackgroundBitmapId);
            UpdateConfig("wireview.config.ui.fan_bitmap", "Fan Bitmap", "", 0, config.Ui.FanBitmapId);
            UpdateConfig("wireview.config.ui.inversion", "Display Inversion", "", 0, config.Ui.DisplayInversion);
            (string Id, string Name)[] categories =
            [
                ("chip_over_temperature", "Chip Over-Temperature"), ("sensor_over_temperature", "Sensor Over-Temperature"),
                ("over_current", "Over-Current"), ("wire_over_current", "Wire Over-Current"),
                ("over_power", "Over-Power"), ("current_imbalance", "Current Imbalance")
            ];
            // Uses the same bit order as UpdateFaults. The four masks are not nullable, so these
            // readings are always 0 or 1.
            for (var bit = 0; bit < categories.Length; bit++)
            {
                var category = categories[bit];
                UpdateConfig($"wireview.config.fault.{category.Id}.display_enabled", $"{category.Name} Display Enabled", "", 0, FaultMaskBit(config.FaultDisplayEnableMask, bit));
                UpdateConfig($"wireview.config.fault.{category.Id}.buzzer_enabled", $"{category.Name} Buzzer Enabled", "", 0, FaultMaskBit(config.FaultBuzzerEnableMask, bit));
                UpdateConfig($"wireview.config.fault.{category.Id}.soft_power_enabled", $"{category.Name} Soft Power Enabled", "", 0, FaultMaskBit(config.FaultSoftPowerEnableMask, bit));
                UpdateConfig($"wireview.config.fault.{category.Id}.hard_power_enabled", $"{category.Name} Hard Power Enabled", "", 0, FaultMaskBit(config.FaultHardPowerEnableMask, bit));
            }

            // Passes configStale as valueStale so every configuration sensor shares it.
            void UpdateConfig(string id, string name, string unit, int decimals, double? value) =>
                Update(id, name, unit, decimals, value, configStale);
        }

        void UpdateStatistics(WireViewStatistics? statistics)
        {
            if (statistics is null) return;
            // For firmware version 5 or below, the four temperature statistics and the total group
            // are still added, but with null values. The sensor ids and indices stay the same
            // while reading as unavailable; rail groups are not affected.
            var temperatureUnavailable = wireView.FirmwareVersion <= 5;
            string[] temperatureNames = ["input", "output", "3", "4"];
            for (var index = 0; index < temperatureNames.Length; index++)
                Update($"wireview.statistics.temperature.{temperatureNames[index]}", $"Temperature {temperatureNames[index]} Statistic", "°C", 1,
                    temperatureUnavailable ? null : statistics.Temperatures.ElementAtOrDefault(index));
            // Uses the statistics' own rail count, which need not equal the live rail count above.
            for (var index = 0; index < statistics.Rails.Count; index++)
                UpdateStatisticsGroup($"wireview.statistics.rail{index + 1}", $"Rail {index + 1}", statistics.Rails[index]);
            UpdateStatisticsGroup("wireview.statistics.total", "Total", statistics.Total, temperatureUnavailable);
        }

        // Each group adds nine sensors: minimum, maximum and average, each with voltage, current
        // and power.
        void UpdateStatisticsGroup(string prefix, string name, WireViewPowerStatistics statistics, bool unavailable = false)
        {
            UpdateReading($"{prefix}.minimum", $"{name} Minimum", statistics.Minimum, unavailable);
            UpdateReading($"{prefix}.maximum", $"{name} Maximum", statistics.Maximum, unavailable);
            UpdateReading($"{prefix}.average", $"{name} Average", statistics.Average, unavailable);
        }

        // unavailable keeps the sensor in the catalog but nulls its value.
        void UpdateReading(string prefix, string name, WireViewPowerReading reading, bool unavailable = false)
        {
            Update($"{prefix}.voltage", $"{name} Voltage", "V", 3, unavailable ? null : reading.Voltage);
            Update($"{prefix}.current", $"{name} Current", "A", 3, unavailable ? null : reading.Current);
            Update($"{prefix}.power", $"{name} Power", "W", 3, unavailable ? null : reading.Power);
        }

        // Values are numbered from 1 in list order; an empty list adds nothing.
        void UpdateCalibrationValues(
            string prefix, string bankName, string kindId, string kindName,
            IReadOnlyList<WireViewCalibrationValue> values)
        {
            for (var index = 0; index < values.Count; index++)
            {
                var number = index + 1;
                var value = values[index];
                Update($"{prefix}.{kindId}.{number}.offset", $"{bankName} {kindName} {number} Offset", "", 0, value.Offset);
                Update($"{prefix}.{kindId}.{number}.gain_offset", $"{bankName} {kindName} {number} Gain Offset", "", 0, value.GainOffset);
            }
        }
    }

    /// <summary>
    /// A missing mask yields null, so the sensor reads as unavailable. Otherwise the result is 1
    /// when the bit is set: mask 0x0010 with bit 4 gives 1, and with bit 3 gives 0.
    /// </summary>
    internal static double? FaultBitValue(ushort? mask, int bit) => mask is null ? null : ((mask.Value & (1 << bit)) != 0 ? 1 : 0);
    /// <summary>
    /// A non-nullable variant, used for the configuration masks.
    /// </summary>
    internal static double FaultMaskBit(ushort mask, int bit) => (mask & (1 << bit)) == 0 ? 0 : 1;
}
