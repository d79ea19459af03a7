/*
 * Reads the bound device over its Windows COM port under the machine-wide access mutex that every
 * program reading these USB sensors shares. One read sends the vendor, sensor, UID and build-info
 * commands and, from firmware 4, the statistics command; the configuration is read once per device
 * and again after InvalidateConfiguration, and the three calibration banks once per device. When a
 * configuration re-read fails, the previous copy of the same device is kept and marked stale. Any
 * other failure, a busy mutex or no binding gives null. The port helpers are shared with
 * WireViewWriter: a command is one byte, a reply is read until its full length arrived, and each
 * port is opened exclusively as 115200 8N1 with DTR and RTS on.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace dorvefen.hydra_connect.Agent.WireView;

public sealed class WireViewReader : IWireViewReader
{
    internal const string AccessMutexName = "Global\\Access_USB_Sensors";
    public static readonly TimeSpan AccessMutexTimeout = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// The longest wait for a complete reply, and for a write to be taken by the driver.
    /// </summary>
    internal static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(1);

    private readonly WireViewDeviceBinding _binding;
    private string? _uniqueId;
    private WireViewDeviceConfig? _configuration;
    private bool _configurationCurrent;
    private WireViewCalibrationSnapshot? _calibration;

    public WireViewReader() => _binding = new WireViewDeviceBinding();

    public IWireViewBindingController Binding => _binding;

    public void InvalidateConfiguration() => _configurationCurrent = false;

    public WireViewSnapshot? TryRead()
    {
        var portName = _binding.ActivePort;
        if (portName is null) return null;
        try
        {
            using var access = TryAcquireAccess(AccessMutexName, AccessMutexTimeout);
            if (access is null) return null;
            using var port = OpenPort(portName);
            var vendor = Exchange(port, WireViewProtocol.ReadVendorDataCommand, WireViewProtocol.VendorDataLength);
            var firmware = vendor[2];
            var snapshot = WireViewProtocol.Parse(portName, vendor,
                Exchange(port, WireViewProtocol.ReadSensorValuesCommand, WireViewProtocol.GetSensorPacketLength(firmware)),
                DateTimeOffset.UtcNow);
            var identity = WireViewProtocol.ParseIdentity(vendor,
                Exchange(port, WireViewProtocol.ReadUidCommand, WireViewProtocol.UidLength),
                Exchange(port, WireViewProtocol.ReadBuildInfoCommand, WireViewProtocol.BuildInfoPacketLength));
            var statistics = WireViewProtocol.SupportsStatistics(firmware)
                ? WireViewProtocol.ParseStatistics(Exchange(port, WireViewProtocol.ReadStatisticsCommand, WireViewProtocol.StatisticsPacketLength))
                : null;
            if (_uniqueId != identity.UniqueId)
            {
                // Another device on the bound port: nothing cached for the previous one is kept.
                _uniqueId = identity.UniqueId;
                _configuration = null;
                _configurationCurrent = false;
                _calibration = ReadCalibration(port);
            }
            if (!_configurationCurrent)
            {
                try
                {
                    _configuration = WireViewProtocol.ParseConfig(
                        Exchange(port, WireViewProtocol.ReadConfigCommand, WireViewProtocol.GetConfigPacketLength(firmware)));
                    _configurationCurrent = true;
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or Win32Exception) { }
            }
            return snapshot with
            {
                Identity = identity,
                Configuration = _configuration,
                ConfigurationStale = _configuration is not null && !_configurationCurrent,
                Statistics = statistics,
                Calibration = _calibration
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or TimeoutException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when the mutex stays owned for the whole timeout. A mutex abandoned by a process that
    /// ended without releasing it counts as acquired.
    /// </summary>
    public static IDisposable? TryAcquireAccess(string mutexName, TimeSpan timeout)
    {
        var mutex = new Mutex(false, mutexName);
        try
        {
            if (mutex.WaitOne(timeout)) return new AccessLease(mutex);
        }
        catch (AbandonedMutexException)
        {
            return new AccessLease(mutex);
        }
        mutex.Dispose();
        return null;
    }

    public static SafeFileHandle OpenPort(string portName)
    {
        var port = CreateFile(@"\\.\" + portName, GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (port.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            var dcb = new Dcb { Length = Marshal.SizeOf<Dcb>() };
            var timeouts = new CommTimeouts
            {
                ReadInterval = uint.MaxValue,
                ReadTotalMultiplier = uint.MaxValue,
                ReadTotalConstant = (uint)ReplyTimeout.TotalMilliseconds,
                WriteTotalConstant = (uint)ReplyTimeout.TotalMilliseconds
            };
            if (!GetCommState(port, ref dcb)) throw new Win32Exception(Marshal.GetLastPInvokeError());
            // Binary mode with DTR and RTS enabled; 8 data bits, no parity, one stop bit.
            dcb.BaudRate = 115200;
            dcb.Flags = 0x1011;
            dcb.ByteSize = 8;
            dcb.Parity = 0;
            dcb.StopBits = 0;
            if (!SetCommState(port, ref dcb) || !SetCommTimeouts(port, ref timeouts) || !PurgeComm(port, PurgeRxClear | PurgeTxClear))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            return port;
        }
        catch
        {
            port.Dispose();
            throw;
        }
    }

    public static void Send(SafeFileHandle port, ReadOnlySpan<byte> bytes)
    {
        if (!WriteFile(port, ref MemoryMarshal.GetReference(bytes), bytes.Length, out var written, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        if (written != bytes.Length) throw new IOException("WireView did not accept the whole command.");
    }

    /// <summary>
    /// Sends the one-byte command, then reads until length bytes arrived; a reply still short after
    /// ReplyTimeout is an IOException.
    /// </summary>
    public static byte[] Exchange(SafeFileHandle port, byte command, int length)
    {
        Send(port, [command]);
        return Receive(port, length);
    }

    private static byte[] Receive(SafeFileHandle port, int length)
    {
        var reply = new byte[length];
        var received = 0;
        var started = Stopwatch.GetTimestamp();
        while (received < length)
        {
            if (Stopwatch.GetElapsedTime(started) > ReplyTimeout)
                throw new IOException($"WireView answered {received} of {length} bytes in time.");
            if (!ReadFile(port, ref reply[received], length - received, out var read, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            received += read;
        }
        return reply;
    }

    /// <summary>
    /// Each bank is selected by a byte after the calibration command. A device that does not answer
    /// for all three banks gives no calibration.
    /// </summary>
    private static WireViewCalibrationSnapshot? ReadCalibration(SafeFileHandle port)
    {
        try
        {
            return new WireViewCalibrationSnapshot(
                ReadBank(WireViewProtocol.CalibrationBank.Volatile),
                ReadBank(WireViewProtocol.CalibrationBank.Stored),
                ReadBank(WireViewProtocol.CalibrationBank.Factory));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or Win32Exception)
        {
            return null;
        }

        WireViewCalibrationBank ReadBank(WireViewProtocol.CalibrationBank bank)
        {
            Send(port, [WireViewProtocol.ReadCalibrationCommand, (byte)bank]);
            return WireViewProtocol.ParseCalibration(Receive(port, WireViewProtocol.CalibrationPacketLength));
        }
    }

    /// <summary>
    /// Released on the thread that acquired it, which the writer's and this reader's using blocks
    /// guarantee.
    /// </summary>
    private sealed class AccessLease(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint OpenExisting = 3;
    private const uint PurgeTxClear = 0x0004;
    private const uint PurgeRxClear = 0x0008;

    [StructLayout(LayoutKind.Sequential)]
    private struct Dcb
    {
        public int Length;
        public uint BaudRate;
        public uint Flags;
        public ushort Reserved;
        public ushort XonLimit;
        public ushort XoffLimit;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public sbyte XonChar;
        public sbyte XoffChar;
        public sbyte ErrorChar;
        public sbyte EofChar;
        public sbyte EventChar;
        public ushort Reserved1;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CommTimeouts
    {
        public uint ReadInterval;
        public uint ReadTotalMultiplier;
        public uint ReadTotalConstant;
        public uint WriteTotalMultiplier;
        public uint WriteTotalConstant;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetCommState(SafeFileHandle file, ref Dcb dcb);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommState(SafeFileHandle file, ref Dcb dcb);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommTimeouts(SafeFileHandle file, ref CommTimeouts timeouts);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PurgeComm(SafeFileHandle file, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle file, ref byte buffer, int count, out int read, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle file, ref byte buffer, int count, out int written, IntPtr overlapped);
}
