/*
 * Reads mainboard, storage and network sensors from the hardware-monitoring Computer. Each device
 * tree is flattened into readings with stable ids, units and decimal counts, sorted by id. The
 * augmenter then appends those readings after an existing catalog and sample, and hashes the
 * merged catalog. TryRead opens the Computer lazily on its first call, and Dispose closes it. An
 * empty result, or any exception other than out-of-memory, makes TryRead return null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OpenHardwareMonitor.Hardware;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.LibreHardware;

public sealed class LibreHardwareReader : ILibreHardwareReader, IDisposable
{
    /// <summary>
    /// Only the mainboard, storage and network groups are enabled, so other hardware is never
    /// polled.
    /// </summary>
    private readonly Computer _computer = new()
    {
        IsMotherboardEnabled = true, IsStorageEnabled = true, IsNetworkEnabled = true,
        IsCpuEnabled = false, IsGpuEnabled = false, IsMemoryEnabled = false, IsControllerEnabled = false, IsBatteryEnabled = false, IsPsuEnabled = false,
    };
    private bool _open;

    public LibreHardwareSnapshot? TryRead()
    {
        try
        {
            // Open runs once; the flag also tells Dispose whether Close is needed.
            if (!_open) { _computer.Open(); _open = true; }
            List<LibreHardwareReading> readings = [];
            // Shared across all hardware, so an id seen a second time is skipped and only the
            // first sensor with it is kept.
            HashSet<string> ids = new(StringComparer.Ordinal);
            foreach (IHardware hardware in _computer.Hardware)
            {
                string? category = hardware.HardwareType is HardwareType.Motherboard ? "Mainboard" : hardware.HardwareType is HardwareType.Storage ? "Storage" : hardware.HardwareType is HardwareType.Network ? "Network" : null;
                if (category is not null) ReadHardware(hardware, hardware, category, readings, ids);
            }
            // Sorting by id ordinally keeps the order stable between reads, so the augmented
            // catalog and its hash stay the same while the sensor set is unchanged.
            return readings.Count == 0 ? null : new LibreHardwareSnapshot(readings.OrderBy(reading => reading.Id, StringComparer.Ordinal).ToArray(), DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Recurses into sub-hardware but always passes the top-level root, so every nested sensor
    /// shares the root's group name.
    /// </summary>
    private static void ReadHardware(IHardware root, IHardware hardware, string category, ICollection<LibreHardwareReading> readings, ISet<string> ids)
    {
        hardware.Update();
        string group = Limit($"{category} · {NormalizeHardwareName(category, root.Name)}", 120);
        foreach (ISensor sensor in hardware.Sensors)
        {
            string id = SensorId(sensor.Identifier.ToString());
            if (!ids.Add(id)) continue;
            (string unit, int decimals) = Format(sensor.SensorType);
            // A nested sensor gets its sub-hardware name prefixed: sub-hardware "X" with sensor
            // "Y" gives "X · Y".
            string name = ReferenceEquals(root, hardware) ? sensor.Name : $"{hardware.Name} · {sensor.Name}";
            // NaN and infinite values become null.
            double? value = sensor.Value is { } raw && float.IsFinite(raw) ? raw : null;
            readings.Add(new LibreHardwareReading(id, group, Limit(name, 160), unit, decimals, value));
        }
        foreach (IHardware subhardware in hardware.SubHardware) ReadHardware(root, subhardware, category, readings, ids);
    }
    private static string SensorId(string identifier)
    {
        StringBuilder builder = new("lhm.");
        string trimmed = identifier.Trim('/').ToLowerInvariant();
        // Example: "/a b/temp/0" is trimmed to "a b/temp/0" and becomes "lhm.a_b.temp.0", with the
        // space mapped to '_' and each '/' mapped to '.'.
        foreach (char character in trimmed) builder.Append(char.IsLetterOrDigit(character) || character is '-' or '.' or '_' ? character : character == '/' ? '.' : '_');
        // The 160-character cap includes the "lhm." prefix.
        return Limit(builder.ToString(), 160);
    }
    internal static string NormalizeHardwareName(string category, string name)
    {
        string trimmed = name.Trim();
        // Only network adapter names are rewritten, replacing German Windows adapter names with
        // English ones case-insensitively.
        if (!string.Equals(category, "Network", StringComparison.Ordinal)) return trimmed;
        return trimmed
            .Replace("Bluetooth-Netzwerkverbindung", "Bluetooth Network Connection", StringComparison.OrdinalIgnoreCase)
            .Replace("Drahtlosnetzwerkverbindung", "Wireless Network Connection", StringComparison.OrdinalIgnoreCase)
            .Replace("LAN-Verbindung", "Local Area Connection", StringComparison.OrdinalIgnoreCase)
            .Replace("Netzwerkbrücke", "Network Bridge", StringComparison.OrdinalIgnoreCase)
            .Replace("Kerneldebugger", "Kernel Debugger", StringComparison.OrdinalIgnoreCase)
            .Replace("Loopbackadapter", "Loopback Adapter", StringComparison.OrdinalIgnoreCase)
            .Replace("Teredo-Tunneling-Pseudo-Schnittstelle", "Teredo Tunneling Pseudo-Interface", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Unmapped sensor types get an empty unit and two decimals.
    /// </summary>
    private static (string Unit, int Decimals) Format(SensorType type) => type switch
    {
        SensorType.Voltage => ("V", 3), SensorType.Current => ("A", 3), SensorType.Power => ("W", 2), SensorType.Clock => ("MHz", 0), SensorType.Temperature => ("°C", 1),
        SensorType.Load => ("%", 1), SensorType.Frequency => ("Hz", 0), SensorType.Fan => ("RPM", 0), SensorType.Flow => ("L/h", 1), SensorType.Control => ("%", 1),
        SensorType.Level => ("%", 1), SensorType.Data => ("GB", 3), SensorType.SmallData => ("MB", 1), SensorType.Throughput => ("B/s", 0), SensorType.TimeSpan => ("s", 1),
        SensorType.Timing => ("ns", 0), SensorType.Energy => ("mWh", 1), SensorType.Noise => ("dBA", 1), SensorType.Conductivity => ("µS/cm", 1), SensorType.Humidity => ("%", 1),
        _ => (string.Empty, 2),
    };
    private static string Limit(string value, int maximumLength) => value.Length <= maximumLength ? value : value[..maximumLength];
    /// <summary>
    /// Errors from Close are swallowed, and resetting the flag makes a second Dispose a no-op.
    /// </summary>
    public void Dispose() { if (_open) { try { _computer.Close(); } catch { } _open = false; } }
}

public sealed record LibreHardwareReading(string Id, string Group, string Name, string Unit, int Decimals, double? Value);
public sealed record LibreHardwareSnapshot(IReadOnlyList<LibreHardwareReading> Readings, DateTimeOffset CapturedUtc);

public static class LibreHardwareSnapshotAugmenter
{
    /// <summary>
    /// Works on copies, so the input snapshot is left unchanged. Each appended descriptor's index
    /// equals its list position, continuing after the existing sensors.
    /// </summary>
    public static NormalizedSnapshot Augment(NormalizedSnapshot hydra, LibreHardwareSnapshot snapshot, bool stale)
    {
        List<SensorDescriptor> sensors = hydra.Catalog.Sensors.ToList();
        List<SensorReading> readings = hydra.Sample.Readings.ToList();
        foreach (LibreHardwareReading reading in snapshot.Readings)
        {
            // The limit counts existing sensors too, so a catalog that already holds 5000 gets
            // nothing appended.
            if (sensors.Count >= 5000) break;
            int index = sensors.Count;
            sensors.Add(new SensorDescriptor(index, reading.Id, reading.Group, reading.Name, reading.Unit, reading.Decimals));
            bool valid = reading.Value is { } value && double.IsFinite(value);
            // Valid is set only for a finite value. Stale is added whenever the flag is true, so a
            // missing stale value carries Stale alone, and a missing fresh one carries 0.
            readings.Add(new SensorReading(index, valid ? reading.Value : null, (valid ? SensorReadingFlags.Valid : 0) | (stale ? SensorReadingFlags.Stale : 0), null));
        }
        CatalogMessage catalog = CatalogMessage.Create(hydra.Catalog.Source, sensors);
        SampleMessage sample = SampleMessage.Create(hydra.Sample.TimestampUtc, readings);
        // The signature is the uppercase hex SHA-256 of the catalog's JSON, so it changes with any
        // descriptor change but never with sample values.
        string signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(catalog, Protocol.Json))));
        return new NormalizedSnapshot(catalog, sample, signature);
    }
}
