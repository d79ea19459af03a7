/*
 * Feeds WireViewProtocol hand-built packets and checks the parsed sensor readings, device
 * identity, configuration with its CRC, and statistics. Packet makes a zero-filled buffer of the
 * given length and copies each field in at its offset, so every byte not listed is zero. The two
 * sensor layouts are tested with vendor triples ending in 0x06 and 0x04 and packets of 100 and 104
 * bytes.
 */
using System.IO;
using System.Text;
using dorvefen.hydra_connect.Agent.WireView;
using Xunit;

namespace dorvefen.hydra_connect.Tests.WireView;

public sealed class WireViewProtocolTests
{
    private static readonly byte[] Vendor = [0xEF, 0x05, 0x06];

    private static byte[] Packet(int length, params (int Offset, byte[] Bytes)[] fields)
    {
        var packet = new byte[length];
        foreach (var (offset, bytes) in fields) bytes.CopyTo(packet, offset);
        return packet;
    }

    [Fact]
    public void ParsesBothSensorLayouts()
    {
        var sensor = Packet(100,
            (0, [0xEB, 0x00, 0x18, 0xFC, 0xCC, 0xFF, 0x90, 0x01]), (8, [0x12, 0x2F, 45]),
            (12, [0xE0, 0x2E, 0xAA, 0xAA, 0x40, 0x1F, 0, 0, 0x00, 0x77, 0x01, 0x00]),
            (72, [0xD6, 0x2E, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0x10, 0x27, 0, 0]),
            (84, [0xA0, 0xD9, 0x08, 0x00, 0x80, 0xBB, 0x00, 0x00, 0xEA, 0x2E, 0x01, 0]),
            (96, [0x24, 0x00, 0x03, 0x00]));
        var captured = DateTimeOffset.UnixEpoch;

        var snapshot = WireViewProtocol.Parse("COM3", Vendor, sensor, captured);

        Assert.Equal(6, snapshot.FirmwareVersion);
        // Temperatures are signed 16-bit tenths, low byte first: CC FF is -52, giving -5.2. The
        // word 0xFC18 (-1000) comes back as null.
        Assert.Equal([23.5, null, -5.2, 40.0], snapshot.Temperatures);
        Assert.Equal((12.05, 45), (snapshot.DeviceSupplyVoltage, snapshot.FanDutyPercent));
        Assert.Equal(new WireViewPowerReading(12.0, 8.0, 96.0), snapshot.Rails[0]);
        Assert.Equal(new WireViewPowerReading(11.99, -0.001, 10.0), snapshot.Rails[5]);
        Assert.Equal((580.0, 48.0, 12.01, 450), (snapshot.TotalPower, snapshot.TotalCurrent, snapshot.AverageVoltage, snapshot.PowerCapabilityWatts));
        // In this layout the fault status and fault log are the 16-bit words at 96 and 98.
        Assert.Equal(((ushort?)0x24, (ushort?)3), (snapshot.FaultStatus, snapshot.FaultLog));

        var legacy = WireViewProtocol.Parse("COM3", [0xEF, 0x05, 0x04],
            Packet(104, (96, [0x03, 0, 0, 0, 0x01, 0x00, 0x02, 0x00])), captured);
        // In the 104-byte layout they move to the words at 100 and 102.
        Assert.Equal((150, (ushort?)1, (ushort?)2), (legacy.PowerCapabilityWatts, legacy.FaultStatus, legacy.FaultLog));
        // A vendor triple with 0x06 as its second byte is refused, and so is a packet one byte
        // short of 100.
        Assert.Throws<InvalidDataException>(() => WireViewProtocol.Parse("COM3", [0xEF, 0x06, 0x06], sensor, captured));
        Assert.Throws<InvalidDataException>(() => WireViewProtocol.Parse("COM3", Vendor, new byte[99], captured));
    }

    [Fact]
    public void ParsesIdentity()
    {
        byte[] uid = [0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B];
        var buildInfo = Packet(68, (0, [0xEF, 0x05, 0x06]), (3, Encoding.ASCII.GetBytes("WireView Pro II")),
            (35, Encoding.ASCII.GetBytes("build 42  ")));

        var identity = WireViewProtocol.ParseIdentity(Vendor, uid, buildInfo);

        // The 12 UID bytes become an uppercase hex string, and the trailing spaces after the build
        // text are trimmed.
        Assert.Equal(new WireViewDeviceIdentity(0xEF, 0x05, "000102030405060708090A0B", "WireView Pro II", "build 42"), identity);
        buildInfo[1] = 0x06;
        // Changing the second byte of the build info so it no longer matches the vendor triple
        // makes identity parsing fail.
        Assert.Throws<InvalidDataException>(() => WireViewProtocol.ParseIdentity(Vendor, uid, buildInfo));
    }

    [Fact]
    public void ParsesConfigurationAndChecksItsCrc()
    {
        // CRC-16/CCITT-FALSE over bytes 2-95, computed independently: 0x38A0.
        var config = Packet(96, (0, [0xA0, 0x38, 0x03]), (3, Encoding.ASCII.GetBytes("WV Test")),
            (36, [1, 2, 20, 90, 0xFA, 0x00, 0xBC, 0x02, 80]), (46, [0x05, 0, 0x03, 0, 0x20, 0, 0x01, 0]),
            (54, [0x57, 0x03, 50, 95, 0x58, 0x02, 25, 5, 10, 30, 3]), (68, [2, 1, 2, 1, 1, 0x1F, 10, 120]),
            (76, [0x33, 0x22, 0x11, 0xFF]), (92, [4, 5, 1]));

        // The CRC stored at bytes 0 and 1 is returned as the first field. FA 00 and BC 02 give the
        // fan range 25.0 to 70.0 in tenths, and 33 22 11 FF gives 0xFF112233.
        Assert.Equal(
            new WireViewDeviceConfig(0x38A0, 3, "WV Test", new WireViewFanConfig(1, 2, 20, 90, 25.0, 70.0), 80,
                0x05, 0x03, 0x20, 0x01, 85.5, 50, 9.5, 600, 25, 5, 10, 30, 3, 177,
                new WireViewUiConfig(2, 1, 2, null, 1, 1, 0x1F, 10, 120, 0xFF112233, 0, 0, 0, 4, 5, 1)),
            WireViewProtocol.ParseConfig(config));
        Assert.True(WireViewProtocol.HasValidConfigCrc(config));
        config[50] ^= 0x01;
        Assert.False(WireViewProtocol.HasValidConfigCrc(config));

        // A 72-byte block is read with its UI fields starting at 64, and the fields it lacks are
        // null.
        var legacy = WireViewProtocol.ParseConfig(Packet(72, (64, [1, 2, 3, 1, 2, 0x0F, 5, 60])));
        Assert.Equal(new WireViewUiConfig(null, 1, 2, 3, 1, 2, 0x0F, 5, 60, null, null, null, null, null, null, null), legacy.Ui);
        Assert.Equal((null, null), (legacy.AveragingCode, legacy.AveragingPeriodMilliseconds));
        // A 72-byte block is not reported as having a valid CRC.
        Assert.False(WireViewProtocol.HasValidConfigCrc(new byte[72]));
    }

    [Fact]
    public void ParsesStatistics()
    {
        var statistics = WireViewProtocol.ParseStatistics(Packet(260, (0, [0x2C, 0x01, 0x18, 0xFC]),
            (200, [0xE0, 0x2E, 0, 0, 0x10, 0x27, 0, 0, 0xC0, 0xD4, 0x01, 0x00]),
            (248, [0xEA, 0x2E, 0, 0, 0x80, 0xBB, 0, 0, 0xA0, 0xD9, 0x08, 0x00])));

        // Statistics use the same temperature words: 2C 01 is 30.0, 0xFC18 reads as null, and the
        // unset words give 0.0.
        Assert.Equal([30.0, null, 0.0, 0.0], statistics.Temperatures);
        Assert.Equal(6, statistics.Rails.Count);
        Assert.Equal(new WireViewPowerReading(12.0, 10.0, 120.0), statistics.Rails[5].Maximum);
        Assert.Equal(new WireViewPowerReading(12.01, 48.0, 580.0), statistics.Total.Average);
    }
}
