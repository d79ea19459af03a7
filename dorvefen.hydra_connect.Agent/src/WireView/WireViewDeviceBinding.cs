/*
 * The persisted binding: which COM port and pseudonymous device id the agent reads and writes. It
 * is stored as JSON in the agent's data folder under %LOCALAPPDATA% and loaded at construction; an
 * unreadable or invalid file leaves the agent unbound. GetState pairs the binding with the devices
 * enumerated now, and TryBind accepts only a port that is enumerated now, storing it together with
 * that device's id.
 */
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Configuration;

namespace dorvefen.hydra_connect.Agent.WireView;

public sealed class WireViewDeviceBinding : IWireViewBindingController
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _sync = new();
    private readonly string _path;
    private Stored? _binding;

    public WireViewDeviceBinding(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AgentBuild.DataDirectoryName, "wireview-binding.json");
        try
        {
            var stored = File.Exists(_path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json) : null;
            if (stored is not null && WireViewDeviceLocator.IsSafePortName(stored.PortName) && IsSafeDeviceId(stored.DeviceId))
                _binding = stored with { PortName = stored.PortName.ToUpperInvariant() };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// The bound port without enumerating devices; null while unbound.
    /// </summary>
    internal string? ActivePort { get { lock (_sync) return _binding?.PortName; } }

    /// <summary>
    /// The pseudonymous form the locator gives: "WV-" and 12 upper-case hex digits.
    /// </summary>
    public static bool IsSafeDeviceId(string? deviceId) =>
        deviceId is { Length: 15 } && deviceId.StartsWith("WV-", StringComparison.Ordinal) &&
        deviceId.Skip(3).All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F');

    public WireViewBindingState GetState()
    {
        var devices = WireViewDeviceLocator.FindDevices().ToArray();
        lock (_sync) return new WireViewBindingState(_binding?.PortName, _binding?.DeviceId, devices);
    }

    public bool TryBind(string portName)
    {
        if (!WireViewDeviceLocator.IsSafePortName(portName)) return false;
        var device = WireViewDeviceLocator.FindDevices().FirstOrDefault(candidate =>
            string.Equals(candidate.PortName, portName, StringComparison.OrdinalIgnoreCase));
        if (device is null) return false;
        var binding = new Stored(device.PortName, device.DeviceId);
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(binding, Json));
            File.Move(temporary, _path, true);
            _binding = binding;
        }
        return true;
    }

    private sealed record Stored(string PortName, string DeviceId);
}
