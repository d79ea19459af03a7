/*
 * Lists the USB serial ports present on this Windows machine without opening any of them, so it
 * can run while the agent itself holds a port open. The device registry names each USB device's
 * COM port under its "Device Parameters" key; a port counts as present when its device instance is
 * plugged in and the serial-port map lists it too. Each device gets a pseudonymous id, "WV-" and
 * the first 12 hex digits of SHA-256 over its device instance path, so the same device keeps its id
 * across restarts while its physical identity is not shown. Whether the device answers as a WireView is checked when it is
 * read, not here.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace dorvefen.hydra_connect.Agent.WireView;

public sealed record LocatedWireViewDevice(string PortName, string DeviceId);

public static class WireViewDeviceLocator
{
    public static IEnumerable<LocatedWireViewDevice> FindDevices()
    {
        using var serialMap = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        var present = new HashSet<string>(
            serialMap?.GetValueNames().Select(name => serialMap.GetValue(name)).OfType<string>() ?? [],
            StringComparer.OrdinalIgnoreCase);
        var devices = new List<LocatedWireViewDevice>();
        using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        foreach (var hardwareId in usb?.GetSubKeyNames() ?? [])
        {
            using var hardware = usb!.OpenSubKey(hardwareId);
            foreach (var instanceId in hardware?.GetSubKeyNames() ?? [])
            {
                using var parameters = hardware!.OpenSubKey(instanceId + @"\Device Parameters");
                // Only a plugged-in instance has the volatile Control key; an unplugged one keeps its
                // port name and could share it with the present device.
                using var control = hardware.OpenSubKey(instanceId + @"\Control");
                if (control is not null && parameters?.GetValue("PortName") is string port && IsSafePortName(port) && present.Contains(port))
                {
                    var instancePath = $@"USB\{hardwareId}\{instanceId}".ToUpperInvariant();
                    devices.Add(new LocatedWireViewDevice(port.ToUpperInvariant(),
                        "WV-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instancePath)))[..12]));
                }
            }
        }
        return devices;
    }

    /// <summary>
    /// COM1 to COM99999 in any letter case, as in the MCP schema ^COM[1-9][0-9]{0,4}$; callers
    /// upper-case the name afterwards.
    /// </summary>
    public static bool IsSafePortName(string? portName) =>
        portName is { Length: >= 4 and <= 8 } &&
        portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
        portName[3] is >= '1' and <= '9' &&
        portName.Skip(4).All(char.IsAsciiDigit);
}
