/*
 * Checks one allow-listed write action and applies it to a copy of the 96-byte configuration
 * block. Each action names its byte offset, its field width (one byte, or a little-endian 16-bit
 * field) and a scale, and each of its values has a range; values given in tenths are stored
 * multiplied by ten. Fault routing sets or clears one fault's bit in the four routing masks. The
 * CRC in bytes 0–1 is recomputed over bytes 2–95 after the edit, so a persisted read-back passes
 * its CRC check. The ranges follow the MCP values description, which must stay in step with them.
 */
using System.Buffers.Binary;

namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>
/// One action and its values, for example set_backlight with [80].
/// </summary>
public sealed record WireViewWriteOperation(string Action, IReadOnlyList<double> Values);

public static class WireViewConfigurationEditor
{
    private sealed record Rule(int Offset, int Width, int Scale, params (double Minimum, double Maximum)[] Values);

    /// <summary>
    /// set_theme has no field in the 96-byte layout (its theme exists only in the legacy layouts),
    /// so its offset is -1 and Apply refuses it as unsupported.
    /// </summary>
    private static readonly Dictionary<string, Rule> Rules = new(StringComparer.Ordinal)
    {
        ["go_to_screen"] = new(68, 1, 1, (0, 4)),
        ["set_default_screen"] = new(68, 1, 1, (0, 4)),
        ["set_backlight"] = new(44, 1, 1, (10, 100)),
        ["set_fan_mode"] = new(36, 1, 1, (0, 1)),
        ["set_fan_temperature_source"] = new(37, 1, 1, (0, 4)),
        ["set_fan_duty_minimum"] = new(38, 1, 1, (0, 100)),
        ["set_fan_duty_maximum"] = new(39, 1, 1, (0, 100)),
        ["set_fan_temperature_range"] = new(40, 2, 10, (0, 125), (0, 125)),
        ["set_temperature_limit"] = new(54, 2, 10, (40, 100)),
        ["set_current_limit"] = new(56, 1, 1, (10, 100)),
        ["set_wire_current_limit"] = new(57, 1, 10, (2, 20)),
        ["set_power_limit"] = new(58, 2, 1, (100, 1200)),
        ["set_imbalance_limit"] = new(60, 1, 1, (5, 100)),
        ["set_imbalance_current_limit"] = new(61, 1, 1, (1, 20)),
        ["set_shutdown_wait"] = new(62, 1, 1, (0, 60)),
        ["set_logging_interval"] = new(63, 1, 1, (5, 255)),
        ["set_fault_routing"] = new(46, 2, 1, (0, 5), (0, 1), (0, 1), (0, 1), (0, 1)),
        ["set_current_scale"] = new(69, 1, 1, (0, 3)),
        ["set_power_scale"] = new(70, 1, 1, (0, 2)),
        ["set_rotation"] = new(71, 1, 1, (0, 1)),
        ["set_timeout_mode"] = new(72, 1, 1, (0, 2)),
        ["set_cycle_timeout"] = new(74, 1, 1, (1, 255), (1, 255)),
        ["set_theme"] = new(-1, 1, 1, (0, 5))
    };

    /// <summary>
    /// Throws ArgumentException for an unknown action or a wrong number of values, and
    /// ArgumentOutOfRangeException for a value that is out of range or not a whole number of its
    /// unit (whole, or whole tenths for scaled actions).
    /// </summary>
    public static void Validate(WireViewWriteOperation operation)
    {
        if (operation?.Action is null || !Rules.TryGetValue(operation.Action, out var rule))
            throw new ArgumentException("Unsupported WireView action.", nameof(operation));
        if (operation.Values is null || operation.Values.Count != rule.Values.Length)
            throw new ArgumentException($"{operation.Action} takes {rule.Values.Length} value(s).", nameof(operation));
        for (var index = 0; index < rule.Values.Length; index++)
        {
            var value = operation.Values[index];
            var scaled = value * rule.Scale;
            if (!double.IsFinite(value) || Math.Abs(scaled - Math.Round(scaled)) > 1e-6 ||
                value < rule.Values[index].Minimum || value > rule.Values[index].Maximum)
                throw new ArgumentOutOfRangeException(nameof(operation), $"{operation.Action} value {index + 1} is out of range.");
        }
        if (operation.Action == "set_fan_temperature_range" && operation.Values[0] >= operation.Values[1])
            throw new ArgumentOutOfRangeException(nameof(operation), "The fan temperature minimum must be below the maximum.");
    }

    /// <summary>
    /// Returns a new block; the given one is left untouched, because the writer compares against it
    /// and rewrites it for a rollback.
    /// </summary>
    public static byte[] Apply(byte[] configuration, WireViewWriteOperation operation)
    {
        Validate(operation);
        if (configuration.Length != WireViewProtocol.CurrentConfigPacketLength)
            throw new InvalidDataException("Only the current 96-byte WireView configuration is writable.");
        var rule = Rules[operation.Action];
        if (rule.Offset < 0)
            throw new NotSupportedException($"{operation.Action} has no field in this WireView configuration layout.");

        var result = configuration.ToArray();
        var values = operation.Values.Select(value => (int)Math.Round(value * rule.Scale)).ToArray();
        if (operation.Action == "set_fault_routing")
        {
            // Values 2–5 switch the fault's bit in the display, buzzer, soft-power and hard-power
            // masks at 46, 48, 50 and 52.
            for (var mask = 0; mask < 4; mask++)
            {
                var field = result.AsSpan(rule.Offset + mask * 2, 2);
                var bits = BinaryPrimitives.ReadUInt16LittleEndian(field);
                bits = values[mask + 1] == 1 ? (ushort)(bits | 1 << values[0]) : (ushort)(bits & ~(1 << values[0]));
                BinaryPrimitives.WriteUInt16LittleEndian(field, bits);
            }
        }
        else
        {
            for (var index = 0; index < values.Length; index++)
            {
                var offset = rule.Offset + index * rule.Width;
                if (rule.Width == 2) BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(offset, 2), checked((short)values[index]));
                else result[offset] = checked((byte)values[index]);
            }
        }

        BinaryPrimitives.WriteUInt16LittleEndian(result, WireViewProtocol.CalculateConfigCrc(result));
        return result;
    }
}
