/*
 * Applies each write action to a 96-byte configuration block and checks the exact bytes it lands
 * on, the block's CRC, and that the input is left alone. A second test checks which requests
 * Validate and Apply refuse.
 */
using System.IO;
using dorvefen.hydra_connect.Agent.WireView;
using Xunit;

namespace dorvefen.hydra_connect.Tests.WireView;

public sealed class WireViewConfigurationEditorTests
{
    [Fact]
    public void WritesEachActionToItsBytesWithAValidCrc()
    {
        var input = new byte[96];
        // Routing masks at 46/48/50/52 start with bit 2 clear, set, clear, set.
        input[48] = 0x04;
        input[52] = 0x04;
        // Each case is compared against this copy, and the loop asserts that the input is
        // unchanged after every Apply.
        var original = input.ToArray();
        (string Action, double[] Values, int Offset, byte[] Expected)[] cases =
        [
            ("go_to_screen", [3], 68, [3]), ("set_default_screen", [4], 68, [4]),
            ("set_backlight", [80], 44, [80]), ("set_fan_mode", [1], 36, [1]),
            ("set_fan_temperature_source", [4], 37, [4]), ("set_fan_duty_minimum", [20], 38, [20]),
            ("set_fan_duty_maximum", [90], 39, [90]), ("set_fan_temperature_range", [25.5, 70], 40, [0xFF, 0x00, 0xBC, 0x02]),
            ("set_temperature_limit", [85.5], 54, [0x57, 0x03]), ("set_current_limit", [50], 56, [50]),
            ("set_wire_current_limit", [9.5], 57, [95]), ("set_power_limit", [1200], 58, [0xB0, 0x04]),
            ("set_imbalance_limit", [25], 60, [25]), ("set_imbalance_current_limit", [5], 61, [5]),
            ("set_shutdown_wait", [60], 62, [60]), ("set_logging_interval", [255], 63, [255]),
            ("set_fault_routing", [2, 1, 0, 1, 0], 46, [0x04, 0, 0x00, 0, 0x04, 0, 0x00, 0]),
            ("set_current_scale", [3], 69, [3]), ("set_power_scale", [2], 70, [2]),
            ("set_rotation", [1], 71, [1]), ("set_timeout_mode", [2], 72, [2]),
            ("set_cycle_timeout", [10, 120], 74, [10, 120])
        ];

        // Multi-byte fields are little-endian: 1200 is 0x04B0, stored as B0 04. Temperatures and
        // the wire current are stored in tenths, so 85.5 becomes 855 = 0x0357 and the range 25.5
        // to 70 becomes 255 and 700.
        foreach (var (action, values, offset, expected) in cases)
        {
            // For set_fault_routing the expected bytes show bit 2 set in the masks at 46 and 50
            // and cleared at 48 and 52, following the values 1, 0, 1, 0 after the leading 2.
            var result = WireViewConfigurationEditor.Apply(input, new WireViewWriteOperation(action, values));

            var expectedBlock = original.ToArray();
            expected.CopyTo(expectedBlock, offset);
            // Bytes 0 and 1 hold the CRC, which Apply recomputes, so they are left out here and
            // the CRC is checked on the next line instead.
            Assert.Equal(expectedBlock[2..], result[2..]);
            Assert.True(WireViewProtocol.HasValidConfigCrc(result), action);
            Assert.Equal(original, input);
        }
    }

    [Fact]
    public void RefusesUnknownActionsWrongArityAndOutOfRangeValues()
    {
        static void Validate(string action, params double[] values) =>
            WireViewConfigurationEditor.Validate(new WireViewWriteOperation(action, values));

        Assert.Throws<ArgumentException>(() => Validate("set_brightness", 50));
        Assert.Throws<ArgumentException>(() => Validate("set_backlight"));
        Assert.Throws<ArgumentException>(() => Validate("set_cycle_timeout", 10));
        // Values below a field's range, non-whole values and NaN are refused as out of range. 9.55
        // fails because the wire current limit holds only tenths.
        Assert.Throws<ArgumentOutOfRangeException>(() => Validate("set_backlight", 9));
        Assert.Throws<ArgumentOutOfRangeException>(() => Validate("set_backlight", 50.5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Validate("set_backlight", double.NaN));
        Assert.Throws<ArgumentOutOfRangeException>(() => Validate("set_wire_current_limit", 9.55));
        // A temperature range whose lower and upper ends are equal is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => Validate("set_fan_temperature_range", 70, 70));
        Assert.Throws<ArgumentOutOfRangeException>(() => Validate("set_fault_routing", 6, 1, 1, 1, 1));
        // The theme is a valid request but has no field in the 96-byte layout.
        Validate("set_theme", 5);
        Assert.Throws<NotSupportedException>(() =>
            WireViewConfigurationEditor.Apply(new byte[96], new WireViewWriteOperation("set_theme", [5])));
        // A 74-byte block is refused as invalid data, even though the backlight byte at 44 would
        // fit inside it.
        Assert.Throws<InvalidDataException>(() =>
            WireViewConfigurationEditor.Apply(new byte[74], new WireViewWriteOperation("set_backlight", [50])));
    }
}
