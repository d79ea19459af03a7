/*
 * Turns raw device packets into snapshot, identity, configuration, calibration and statistics
 * records, reading little-endian fields at fixed offsets. The firmware version byte, which Parse
 * takes from vendor byte 2, picks the expected sensor and configuration packet lengths through the
 * length helpers, and also decides whether statistics exist. Each parser first checks the exact
 * packet length and throws InvalidDataException on any other size, so the fixed-offset reads that
 * follow stay inside the span. Snapshot and identity parsing also check the vendor and product
 * bytes, and a configuration CRC can be checked separately.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace dorvefen.hydra_connect.Agent.WireView;

public static class WireViewProtocol
{
    public const byte VendorId = 0xEF;
    public const byte ProductId = 0x05;
    public const byte ReadVendorDataCommand = 0x01;
    public const byte ReadUidCommand = 0x02;
    public const byte ReadSensorValuesCommand = 0x04;
    public const byte ReadConfigCommand = 0x05;
    public const byte ReadCalibrationCommand = 0x07;
    public const byte ReadBuildInfoCommand = 0x0D;
    public const byte ReadStatisticsCommand = 0x0F;
    public const int VendorDataLength = 3;
    public const int UidLength = 12;
    public const int CurrentSensorPacketLength = 100;
    public const int LegacySensorPacketLength = 104;
    public const int CalibrationPacketLength = 68;
    public const int BuildInfoPacketLength = 68;
    public const int LegacyConfigV0PacketLength = 72;
    public const int LegacyConfigV1PacketLength = 74;
    public const int CurrentConfigPacketLength = 96;
    public const int StatisticsPacketLength = 260;
    public const int FaultCount = 6;

    public enum CalibrationBank : byte
    {
        Volatile = 0,
        Stored = 1,
        Factory = 2
    }

    /// <summary>
    /// Maps firmware below 5 to the 104-byte legacy sensor layout, and 5 or later to 100 bytes.
    /// </summary>
    public static int GetSensorPacketLength(byte firmwareVersion) =>
        firmwareVersion < 5 ? LegacySensorPacketLength : CurrentSensorPacketLength;

    /// <summary>
    /// Firmware 0–2 maps to 72 bytes, 3 maps to 74, and 4 or later maps to the 96-byte layout,
    /// which is the only one whose CRC can be checked.
    /// </summary>
    public static int GetConfigPacketLength(byte firmwareVersion) => firmwareVersion switch
    {
        <= 2 => LegacyConfigV0PacketLength,
        3 => LegacyConfigV1PacketLength,
        _ => CurrentConfigPacketLength
    };

    public static bool SupportsStatistics(byte firmwareVersion) => firmwareVersion >= 4;

    /// <summary>
    /// Builds one snapshot from a vendor packet and a sensor packet, and throws before reading any
    /// field unless the sensor packet is 100 or 104 bytes. The firmware version stored in the
    /// snapshot is vendor byte 2, and its calibration is always null here.
    /// </summary>
    public static WireViewSnapshot Parse(
        string portName,
        ReadOnlySpan<byte> vendorData,
        ReadOnlySpan<byte> sensorData,
        DateTimeOffset capturedUtc)
    {
        ValidateVendor(vendorData);

        int channelOffset;
        switch (sensorData.Length)
        {
            case CurrentSensorPacketLength:
            case LegacySensorPacketLength:
                channelOffset = 12;
                break;
            default:
                throw new InvalidDataException(
                    $"Unsupported WireView sensor packet length: {sensorData.Length}.");
        }

        // Temperatures are signed tenths in bytes 0–7, and a raw value of -1000 or lower means no
        // reading. For example, 235 gives 23.5 and -1000 gives null.
        var temperatures = new double?[4];
        for (var i = 0; i < temperatures.Length; i++)
        {
            var raw = BinaryPrimitives.ReadInt16LittleEndian(sensorData.Slice(i * 2, 2));
            temperatures[i] = raw <= -1000 ? null : raw / 10.0;
        }

        var powerReadings = new WireViewPowerReading[6];
        for (var i = 0; i < powerReadings.Length; i++)
        {
            // Channel i takes 12 bytes starting at 12 + 12·i, so channel 5 ends at byte 83. Bytes
            // 2–3 of each record are skipped, and all three values are divided by 1000.
            var offset = channelOffset + i * 12;
            powerReadings[i] = new WireViewPowerReading(
                BinaryPrimitives.ReadInt16LittleEndian(sensorData.Slice(offset, 2)) / 1000.0,
                BinaryPrimitives.ReadInt32LittleEndian(sensorData.Slice(offset + 4, 4)) / 1000.0,
                BinaryPrimitives.ReadInt32LittleEndian(sensorData.Slice(offset + 8, 4)) / 1000.0);
        }

        // The layouts diverge in the tail: the 100-byte packet keeps the power capability code as
        // one byte at 94, while the 104-byte packet keeps it as a 32-bit value at 96.
        var currentLayout = sensorData.Length == CurrentSensorPacketLength;
        var powerCapabilityCode = currentLayout
            ? sensorData[94]
            : BinaryPrimitives.ReadInt32LittleEndian(
                sensorData.Slice(96, 4));
        // Codes 0–3 map to 600, 450, 300 and 150 W, and any other code, including large 32-bit
        // legacy values, yields 0.
        var powerCapabilityWatts = powerCapabilityCode switch
        {
            0 => 600,
            1 => 450,
            2 => 300,
            3 => 150,
            _ => 0
        };
        // Fault status and fault log sit at 96 and 98 in the 100-byte packet and at 100 and 102 in
        // the 104-byte one, and both end inside the packet.
        var faultStatusOffset = currentLayout
            ? 96
            : 100;
        var faultLogOffset = currentLayout
            ? 98
            : 102;

        return new WireViewSnapshot(
            portName,
            vendorData[2],
            temperatures,
            BinaryPrimitives.ReadUInt16LittleEndian(sensorData.Slice(8, 2)) / 1000.0,
            sensorData[10],
            powerReadings,
            BinaryPrimitives.ReadUInt32LittleEndian(sensorData.Slice(84, 4)) / 1000.0,
            BinaryPrimitives.ReadUInt32LittleEndian(sensorData.Slice(88, 4)) / 1000.0,
            BinaryPrimitives.ReadUInt16LittleEndian(sensorData.Slice(92, 2)) / 1000.0,
            powerCapabilityWatts,
            BinaryPrimitives.ReadUInt16LittleEndian(
                sensorData.Slice(faultStatusOffset, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(
                sensorData.Slice(faultLogOffset, 2)),
            null,
            capturedUtc);
    }

    /// <summary>
    /// A 68-byte calibration packet holds a 16-bit value at 0 and a byte at 2, leaves byte 3
    /// unread, then has 16 four-byte pairs filling bytes 4–67 exactly.
    /// </summary>
    public static WireViewCalibrationBank ParseCalibration(ReadOnlySpan<byte> data)
    {
        if (data.Length != CalibrationPacketLength)
        {
            throw new InvalidDataException(
                $"Unsupported WireView calibration packet length: {data.Length}.");
        }

        // The shared offset advances 24, 24 and 16 bytes across the three reads, so their order
        // decides which group becomes the six voltages, the six currents and the four temperatures.
        var offset = 4;
        var voltages = ReadCalibrationValues(data, ref offset, 6);
        var currents = ReadCalibrationValues(data, ref offset, 6);
        var temperatures = ReadCalibrationValues(data, ref offset, 4);

        return new WireViewCalibrationBank(
            BinaryPrimitives.ReadUInt16LittleEndian(data),
            data[2],
            voltages,
            currents,
            temperatures);
    }

    /// <summary>
    /// The vendor packet and the first three bytes of the 68-byte build-info packet must both pass
    /// the vendor check. The 12-byte UID becomes 24 hex characters, and two 32-byte strings come
    /// from bytes 3–34 and 35–66.
    /// </summary>
    public static WireViewDeviceIdentity ParseIdentity(
        ReadOnlySpan<byte> vendorData,
        ReadOnlySpan<byte> uid,
        ReadOnlySpan<byte> buildInfo)
    {
        ValidateVendor(vendorData);
        if (uid.Length != UidLength)
        {
            throw new InvalidDataException(
                $"Unsupported WireView UID length: {uid.Length}.");
        }
        if (buildInfo.Length != BuildInfoPacketLength)
        {
            throw new InvalidDataException(
                $"Unsupported WireView build-info packet length: {buildInfo.Length}.");
        }

        ValidateVendor(buildInfo[..VendorDataLength]);
        return new WireViewDeviceIdentity(
            vendorData[0],
            vendorData[1],
            Convert.ToHexString(uid),
            DecodeDeviceString(buildInfo.Slice(3, 32)),
            DecodeDeviceString(buildInfo.Slice(35, 32)));
    }

    /// <summary>
    /// Accepts the 72-, 74- and 96-byte layouts, which share fields up to byte 63. The CRC value in
    /// bytes 0–1 is passed through but not verified here.
    /// </summary>
    public static WireViewDeviceConfig ParseConfig(ReadOnlySpan<byte> data)
    {
        if (data.Length is not (LegacyConfigV0PacketLength
            or LegacyConfigV1PacketLength
            or CurrentConfigPacketLength))
        {
            throw new InvalidDataException(
                $"Unsupported WireView configuration packet length: {data.Length}.");
        }

        var version = data[2];
        var fan = new WireViewFanConfig(
            data[36],
            data[37],
            data[38],
            data[39],
            BinaryPrimitives.ReadInt16LittleEndian(data.Slice(40, 2)) / 10.0,
            BinaryPrimitives.ReadInt16LittleEndian(data.Slice(42, 2)) / 10.0);

        // Only the 74- and 96-byte layouts carry an averaging code at byte 64. For 72 bytes the
        // code is null, and the -1 passed to the lookup then also yields a null period.
        int? averagingCode = data.Length switch
        {
            LegacyConfigV1PacketLength => data[64],
            CurrentConfigPacketLength => data[64],
            _ => null
        };

        WireViewUiConfig ui;
        if (data.Length == CurrentConfigPacketLength)
        {
            // The current layout reads bytes 68–94. It leaves the fourth slot null, while legacy
            // layouts leave the first slot null and supply only nine values.
            ui = new WireViewUiConfig(
                data[68],
                data[69],
                data[70],
                null,
                data[71],
                data[72],
                data[73],
                data[74],
                data[75],
                BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(76, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(80, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(84, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(88, 4)),
                data[92],
                data[93],
                data[94]);
        }
        else
        {
            // The legacy UI block is eight bytes. It starts at 64 in the 72-byte layout and at 65
            // in the 74-byte one, because byte 64 there holds the averaging code.
            var offset = data.Length == LegacyConfigV0PacketLength
                ? 64
                : 65;
            ui = new WireViewUiConfig(
                null,
                data[offset],
                data[offset + 1],
                data[offset + 2],
                data[offset + 3],
                data[offset + 4],
                data[offset + 5],
                data[offset + 6],
                data[offset + 7], null, null, null, null, null, null, null);
        }

        return new WireViewDeviceConfig(
            BinaryPrimitives.ReadUInt16LittleEndian(data),
            version,
            DecodeDeviceString(data.Slice(3, 32)),
            fan,
            data[44],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(46, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(48, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(50, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(52, 2)),
            BinaryPrimitives.ReadInt16LittleEndian(data.Slice(54, 2)) / 10.0,
            data[56],
            data[57] / 10.0,
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(58, 2)),
            data[60],
            data[61],
            data[62],
            data[63],
            averagingCode,
            GetAveragingPeriodMilliseconds(averagingCode ?? -1),
            ui);
    }

    /// <summary>
    /// Computes a 16-bit CRC starting from 0xFFFF over bytes 2–95, leaving out the stored value in
    /// bytes 0–1. Each byte is mixed in through shifts instead of a lookup table.
    /// </summary>
    internal static ushort CalculateConfigCrc(ReadOnlySpan<byte> data)
    {
        if (data.Length != CurrentConfigPacketLength)
        {
            throw new InvalidDataException(
                "Only the current 96-byte WireView configuration has a verifiable CRC.");
        }

        ushort crc = 0xFFFF;
        for (var index = 2; index < data.Length; index++)
        {
            var value = (byte)(crc >> 8 ^ data[index]);
            value ^= (byte)(value >> 4);
            // Shift binds tighter than XOR here, and the ushort cast drops any bits shifted above
            // 16.
            crc = (ushort)(crc << 8 ^ value << 12 ^ value << 5 ^ value);
        }
        return crc;
    }

    /// <summary>
    /// Returns false for legacy lengths instead of throwing, because the length test short-circuits
    /// before CalculateConfigCrc runs.
    /// </summary>
    internal static bool HasValidConfigCrc(ReadOnlySpan<byte> data) =>
        data.Length == CurrentConfigPacketLength &&
        BinaryPrimitives.ReadUInt16LittleEndian(data) == CalculateConfigCrc(data);

    /// <summary>
    /// The 260 bytes hold four temperatures in 0–7, six 36-byte channel blocks from 8 to 223, and
    /// one more 36-byte block at 224–259.
    /// </summary>
    public static WireViewStatistics ParseStatistics(ReadOnlySpan<byte> data)
    {
        if (data.Length != StatisticsPacketLength)
        {
            throw new InvalidDataException(
                $"Unsupported WireView statistics packet length: {data.Length}.");
        }

        var temperatures = new double?[4];
        for (var i = 0; i < temperatures.Length; i++)
        {
            var raw = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i * 2, 2));
            temperatures[i] = raw <= -1000 ? null : raw / 10.0;
        }

        var channels = new WireViewPowerStatistics[6];
        for (var i = 0; i < channels.Length; i++)
        {
            // Channel 5 starts at 8 + 5·36 = 188 and ends at byte 223.
            channels[i] = ReadPowerStatistics(data, 8 + i * 36);
        }

        return new WireViewStatistics(
            temperatures,
            channels,
            ReadPowerStatistics(data, 224));
    }

    /// <summary>
    /// Each step roughly doubles the period, and codes outside 0–8 give null.
    /// </summary>
    public static int? GetAveragingPeriodMilliseconds(int code) => code switch
    {
        0 => 22,
        1 => 44,
        2 => 89,
        3 => 177,
        4 => 354,
        5 => 709,
        6 => 1417,
        7 => 2834,
        8 => 5668,
        _ => null
    };

    /// <summary>
    /// Reads count pairs of signed 16-bit values and moves the caller's offset forward by four
    /// bytes per pair.
    /// </summary>
    private static IReadOnlyList<WireViewCalibrationValue> ReadCalibrationValues(
        ReadOnlySpan<byte> data,
        ref int offset,
        int count)
    {
        var values = new WireViewCalibrationValue[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = new WireViewCalibrationValue(
                BinaryPrimitives.ReadInt16LittleEndian(data.Slice(offset, 2)),
                BinaryPrimitives.ReadInt16LittleEndian(data.Slice(offset + 2, 2)));
            offset += 4;
        }

        return values;
    }

    /// <summary>
    /// A block is three 12-byte readings at relative offsets 0, 12 and 24.
    /// </summary>
    private static WireViewPowerStatistics ReadPowerStatistics(
        ReadOnlySpan<byte> data,
        int offset) =>
        new(
            ReadPowerReading(data, offset),
            ReadPowerReading(data, offset + 12),
            ReadPowerReading(data, offset + 24));

    /// <summary>
    /// Uses the same 12-byte record as Parse: int16 at 0, bytes 2–3 skipped, int32 at 4 and 8, all
    /// divided by 1000.
    /// </summary>
    private static WireViewPowerReading ReadPowerReading(ReadOnlySpan<byte> data, int offset) =>
        new(
            BinaryPrimitives.ReadInt16LittleEndian(data.Slice(offset, 2)) / 1000.0,
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 4, 4)) / 1000.0,
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 8, 4)) / 1000.0);

    /// <summary>
    /// Stops at the first zero byte, or uses the whole span when there is none, then decodes as
    /// ASCII and trims surrounding whitespace.
    /// </summary>
    private static string DecodeDeviceString(ReadOnlySpan<byte> data)
    {
        var terminator = data.IndexOf((byte)0);
        var length = terminator >= 0 ? terminator : data.Length;
        return Encoding.ASCII.GetString(data[..length]).Trim();
    }

    /// <summary>
    /// The length is tested first so the index reads cannot run past the span. Byte 2, the firmware
    /// version, is not checked.
    /// </summary>
    internal static void ValidateVendor(ReadOnlySpan<byte> vendorData)
    {
        if (vendorData.Length != VendorDataLength ||
            vendorData[0] != VendorId ||
            vendorData[1] != ProductId)
        {
            throw new InvalidDataException("The serial device is not a supported WireView Pro II.");
        }
    }
}
