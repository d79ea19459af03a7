/*
 * Reads and writes the 96-byte configuration block of a WireView device over a serial port,
 * holding a machine-wide mutex for each whole exchange. Every write is guarded by an optimistic
 * check: the caller passes the unique ID and revision it last saw, and the write goes ahead only
 * if both still match when the state is re-read on the same open port. After writing, the block is
 * read back and compared. Any failure after bytes were sent triggers a rollback that rewrites the
 * original block and verifies it. If that rollback cannot be verified, the result is a
 * WireViewRollbackException that carries both failures.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>
/// One read's snapshot holds the upper-cased port name, the firmware byte, the 12-byte identity as
/// 24 uppercase hex characters, and the configuration array that ReadState received, held by
/// reference.
/// </summary>
public sealed record WireViewWritableState(string PortName, int FirmwareVersion, string UniqueId, byte[] Configuration)
{
    public string? DeviceId { get; init; }
    /// <summary>
    /// Returns byte 44 of the configuration as 0–255 with no range check, and throws if the array
    /// is shorter than 45 bytes.
    /// </summary>
    public int BacklightPercent => Configuration[44];

    /// <summary>
    /// The revision is the first 16 hex characters (8 bytes) of SHA-256 over the decoded identity
    /// bytes followed by the whole configuration. Any change to either one gives a new revision,
    /// including changes in bytes 0 and 1, which write verification ignores.
    /// </summary>
    public string Revision
    {
        get
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(Convert.FromHexString(UniqueId));
            hash.AppendData(Configuration);
            return Convert.ToHexString(hash.GetHashAndReset())[..16];
        }
    }
}

/// <summary>
/// PreviousRevision comes from the pre-write read and CurrentRevision from the read-back; both are
/// equal when nothing was written.
/// </summary>
public sealed record WireViewWriteReceipt(
    string PortName,
    string UniqueId,
    string PreviousRevision,
    string CurrentRevision,
    bool Persisted,
    int BacklightPercent);

/// <summary>
/// Both failures become the two inner exceptions of an AggregateException. Because this type
/// derives from IOException, handlers must catch it before any general IOException handler.
/// </summary>
public sealed class WireViewRollbackException(string message, Exception writeFailure, Exception rollbackFailure)
    : IOException(message, new AggregateException(writeFailure, rollbackFailure));

public sealed class WireViewWriter : IWireViewWriter
{
    /// <summary>
    /// These are the command bytes sent to the device. ScreenCommandBase plus an index 0–4 forms a
    /// screen command, and the NVM commands carry a fixed four-byte sequence before the load or
    /// store selector.
    /// </summary>
    internal const byte WriteConfigCommand = 0x06;
    internal const byte DeviceCommand = 0x0c;
    internal const byte ScreenCommandBase = 0xe0;
    internal const byte ScreenCommandSame = 0xef;
    internal const byte NvmCommand = 0xf2;
    internal const byte NvmLoad = 0x01;
    internal const byte NvmStore = 0x02;
    /// <summary>
    /// This is the largest configuration slice per write packet, so with the two-byte header a full
    /// packet is 64 bytes.
    /// </summary>
    internal const int MaximumConfigPayload = 62;
    /// <summary>
    /// WriteAndPersistConfiguration takes these fixed pauses after a store, after a load and after
    /// each volatile apply.
    /// </summary>
    internal static readonly TimeSpan PersistSettleTime = TimeSpan.FromMilliseconds(1500);
    internal static readonly TimeSpan LoadSettleTime = TimeSpan.FromMilliseconds(150);
    internal static readonly TimeSpan VolatileSettleTime = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// This standalone read releases the port and the mutex on return, so the revision it returns
    /// can be stale by the time a later write starts.
    /// </summary>
    public WireViewWritableState ReadState(string portName)
    {
        ValidatePort(portName);
        // The Global\ prefix puts the mutex in the machine-wide namespace so processes in every
        // session serialize on it. A null result means the wait failed and becomes a
        // TimeoutException.
        using var access = WireViewReader.TryAcquireAccess(WireViewReader.AccessMutexName, WireViewReader.AccessMutexTimeout)
            ?? throw new TimeoutException("WireView access is busy.");
        using SafeFileHandle port = WireViewReader.OpenPort(portName);
        return ReadState(port, portName);
    }

    /// <summary>
    /// This goes through Apply, so a value equal to the current backlight still causes a write when
    /// persist is true.
    /// </summary>
    public WireViewWriteReceipt SetBacklight(string portName, string expectedUniqueId, string expectedRevision, int percent, bool persist)
        => Apply(portName, expectedUniqueId, expectedRevision,
            new WireViewWriteOperation("set_backlight", [percent]), persist);

    /// <summary>
    /// The screen index is range-checked before anything is opened. Persist is forced to true, so a
    /// write and an NVM store always run, and the screen command is sent only after read-back
    /// verification succeeds.
    /// </summary>
    public WireViewWriteReceipt GoToScreen(string portName, string expectedUniqueId, string expectedRevision, int screen)
    {
        byte[] command = CreateScreenCommand(screen);
        return ApplyInternal(portName, expectedUniqueId, expectedRevision,
            new WireViewWriteOperation("set_default_screen", [screen]), persist: true, postVerificationCommand: command);
    }

    public WireViewWriteReceipt Apply(
        string portName,
        string expectedUniqueId,
        string expectedRevision,
        WireViewWriteOperation operation,
        bool persist)
    {
        return ApplyInternal(portName, expectedUniqueId, expectedRevision, operation, persist, postVerificationCommand: null);
    }

    private static WireViewWriteReceipt ApplyInternal(
        string portName,
        string expectedUniqueId,
        string expectedRevision,
        WireViewWriteOperation operation,
        bool persist,
        byte[]? postVerificationCommand)
    {
        // All inputs are checked before the mutex is taken, so malformed requests fail with
        // ArgumentException without touching the device.
        ValidatePort(portName);
        if (!IsSafeUniqueId(expectedUniqueId)) throw new ArgumentException("Invalid WireView unique ID.", nameof(expectedUniqueId));
        if (!IsSafeRevision(expectedRevision)) throw new ArgumentException("Invalid WireView configuration revision.", nameof(expectedRevision));
        WireViewConfigurationEditor.Validate(operation);

        using var access = WireViewReader.TryAcquireAccess(WireViewReader.AccessMutexName, WireViewReader.AccessMutexTimeout)
            ?? throw new TimeoutException("WireView access is busy.");
        SafeFileHandle? port = null;
        try
        {
            port = WireViewReader.OpenPort(portName);
            // The state is re-read on the same handle that will be written, under the mutex, so
            // the identity and revision checks cover exactly the state being replaced.
            WireViewWritableState initial = ReadState(port, portName);
            if (!string.Equals(initial.UniqueId, expectedUniqueId, StringComparison.Ordinal))
                throw new InvalidOperationException("The WireView device identity changed before the write.");
            if (!string.Equals(initial.Revision, expectedRevision, StringComparison.Ordinal))
                throw new InvalidOperationException("The WireView configuration changed before the write.");

            byte[] desired = WireViewConfigurationEditor.Apply(initial.Configuration, operation);
            // A write happens when the edit changes any byte or when persistence is requested. For
            // example, setting the backlight to its current value with persist false sends nothing
            // and returns a receipt whose two revisions are equal.
            bool mutationRequired = !desired.AsSpan().SequenceEqual(initial.Configuration) || persist;
            try
            {
                WireViewWritableState final = initial;
                if (mutationRequired)
                {
                    WriteAndPersistConfiguration(port, desired, persist);
                    // The read-back requires a valid configuration CRC only when the block was
                    // persisted.
                    final = ReadState(port, portName, persist);
                    if (!string.Equals(final.UniqueId, initial.UniqueId, StringComparison.Ordinal))
                        throw new InvalidOperationException("The WireView device identity changed during the write.");
                    // The comparison starts at byte 2, so differences in the first two bytes never
                    // fail the write.
                    if (!final.Configuration.AsSpan(2)
                        .SequenceEqual(desired.AsSpan(2)))
                        throw new IOException("WireView rejected or incompletely applied the configuration write.");
                }

                // This is sent inside the try, so a failure here also rolls back the write that
                // was already verified.
                if (postVerificationCommand is not null)
                    WireViewReader.Send(port, postVerificationCommand);

                return new WireViewWriteReceipt(
                    portName.ToUpperInvariant(),
                    final.UniqueId,
                    initial.Revision,
                    final.Revision,
                    persist,
                    final.BacklightPercent);
            }
            catch (Exception failure)
            {
                // Nothing was sent to the device in this case, so the original exception
                // propagates with no rollback.
                if (!mutationRequired) throw;
                try
                {
                    // The rollback runs on a freshly opened handle. The finally block disposes
                    // whichever handle port refers to at the end.
                    port.Dispose();
                    port = WireViewReader.OpenPort(portName);
                    if (!string.Equals(ReadState(port, portName).UniqueId, initial.UniqueId, StringComparison.Ordinal))
                        throw new IOException("WireView device identity changed; rollback was refused.");
                    // The original block is rewritten with the same persist choice, so a persisted
                    // bad write is overwritten in NVM as well.
                    WriteAndPersistConfiguration(port, initial.Configuration, persist);
                    WireViewWritableState rollback = ReadState(port, portName, persist);
                    if (!string.Equals(rollback.UniqueId, initial.UniqueId, StringComparison.Ordinal) ||
                        !rollback.Configuration.AsSpan(2)
                            .SequenceEqual(initial.Configuration.AsSpan(2)))
                        throw new IOException("WireView rollback readback did not match the original configuration.");
                }
                catch (Exception rollbackFailure)
                {
                    // Any rollback problem, including the identity refusal, is wrapped together
                    // with the original failure.
                    throw new WireViewRollbackException(
                        "WireView configuration write failed and the automatic rollback could not be verified.",
                        failure,
                        rollbackFailure);
                }
                // This line is reached only after a verified rollback, so the original exception
                // is rethrown unchanged.
                throw;
            }
        }
        finally
        {
            port?.Dispose();
        }
    }

    /// <summary>
    /// The block is written and then the same-screen device command is sent; without persist the
    /// method only waits briefly. With persist it stores to NVM, waits, reloads from NVM, waits,
    /// then sends the device command again before a final short wait.
    /// </summary>
    private static void WriteAndPersistConfiguration(
        SafeFileHandle port,
        ReadOnlySpan<byte> configuration,
        bool persist)
    {
        WriteConfiguration(port, configuration);
        WireViewReader.Send(port, [DeviceCommand, ScreenCommandSame]);
        if (!persist)
        {
            Thread.Sleep(VolatileSettleTime);
            return;
        }

        WireViewReader.Send(port, [NvmCommand, 0x55, 0xaa, 0x55, 0xaa, NvmStore]);
        Thread.Sleep(PersistSettleTime);
        WireViewReader.Send(port, [NvmCommand, 0x55, 0xaa, 0x55, 0xaa, NvmLoad]);
        Thread.Sleep(LoadSettleTime);
        WireViewReader.Send(port, [DeviceCommand, ScreenCommandSame]);
        Thread.Sleep(VolatileSettleTime);
    }

    /// <summary>
    /// The block is split into packets made of a command byte, a start-offset byte and up to 62
    /// data bytes. Offset 0 carries bytes 0–61 in a 64-byte packet, and offset 62 carries bytes
    /// 62–95 in a 36-byte packet. Any other length is refused before anything is sent.
    /// </summary>
    internal static void WriteConfiguration(SafeFileHandle port, ReadOnlySpan<byte> configuration)
    {
        if (configuration.Length != WireViewProtocol.CurrentConfigPacketLength)
            throw new InvalidDataException("Only the current 96-byte WireView configuration is writable.");
        for (int offset = 0; offset < configuration.Length; offset += MaximumConfigPayload)
        {
            int length = Math.Min(MaximumConfigPayload, configuration.Length - offset);
            var packet = new byte[length + 2];
            packet[0] = WriteConfigCommand;
            // The checked cast throws if an offset ever exceeds 255; for 96 bytes the offsets are
            // only 0 and 62.
            packet[1] = checked((byte)offset);
            configuration.Slice(offset, length).CopyTo(packet.AsSpan(2));
            WireViewReader.Send(port, packet);
        }
    }

    /// <summary>
    /// The index is added to the base byte; for example, screen 2 gives DeviceCommand followed by
    /// 0xE2.
    /// </summary>
    internal static byte[] CreateScreenCommand(int screen)
    {
        if (screen is < 0 or > 4) throw new ArgumentOutOfRangeException(nameof(screen));
        return [DeviceCommand, checked((byte)(ScreenCommandBase + screen))];
    }

    /// <summary>
    /// Three exchanges run in order: a 3-byte vendor reply whose first two bytes must match fixed
    /// values and whose third is the firmware version, then a 12-byte identity, then the 96-byte
    /// configuration.
    /// </summary>
    private static WireViewWritableState ReadState(SafeFileHandle port, string portName, bool requireValidConfigCrc = false)
    {
        byte[] vendor = WireViewReader.Exchange(port, WireViewProtocol.ReadVendorDataCommand, WireViewProtocol.VendorDataLength);
        if (vendor[0] != WireViewProtocol.VendorId || vendor[1] != WireViewProtocol.ProductId)
            throw new InvalidDataException("The serial device is not a supported WireView Pro II.");
        // Firmware whose configuration packet length is not 96 raises NotSupportedException, which
        // the transaction maps to unsupported_firmware.
        if (WireViewProtocol.GetConfigPacketLength(vendor[2]) != WireViewProtocol.CurrentConfigPacketLength)
            throw new NotSupportedException($"WireView firmware {vendor[2]} is not enabled for configuration writes.");

        byte[] identity = WireViewReader.Exchange(port, WireViewProtocol.ReadUidCommand, WireViewProtocol.UidLength);
        byte[] configuration = WireViewReader.Exchange(port, WireViewProtocol.ReadConfigCommand, WireViewProtocol.CurrentConfigPacketLength);
        WireViewProtocol.ParseConfig(configuration);
        if (requireValidConfigCrc && !WireViewProtocol.HasValidConfigCrc(configuration))
            throw new InvalidDataException("WireView configuration CRC validation failed.");

        // The port must still map to exactly one located device. No match throws here, and more
        // than one makes SingleOrDefault throw; both are InvalidOperationException.
        LocatedWireViewDevice? located = WireViewDeviceLocator.FindDevices()
            .SingleOrDefault(candidate => string.Equals(candidate.PortName, portName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("The WireView device binding changed during the read.");
        return new WireViewWritableState(portName.ToUpperInvariant(), vendor[2], Convert.ToHexString(identity), configuration)
        {
            DeviceId = located.DeviceId
        };
    }

    private static void ValidatePort(string portName)
    {
        if (!WireViewDeviceLocator.IsSafePortName(portName))
            throw new ArgumentException("Invalid WireView COM port.", nameof(portName));
    }

    /// <summary>
    /// This matches what Convert.ToHexString produces for the 12-byte identity: exactly 24
    /// characters of 0–9 or uppercase A–F, so lowercase input is rejected.
    /// </summary>
    private static bool IsSafeUniqueId(string? value)
        => value is { Length: 24 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// The same rule applies to the 16-character revision, and null fails the pattern.
    /// </summary>
    private static bool IsSafeRevision(string? value)
        => value is { Length: 16 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'A' and <= 'F');
}
