/*
 * A remote write command is turned into a status code, with the whole flow running while a lease
 * from WireViewWriteGate is held. The code checks that the gate is armed and that the bound device
 * and port match the command, then reads the current state to confirm identity and revision. It
 * then calls the writer, which repeats those checks under the device mutex before writing. Each
 * exception family the writer raises maps to one fixed code, and only an unverified rollback
 * disarms the gate.
 */
using System.ComponentModel;
using System.IO;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>
/// Coordinates a local WireView write.
/// The operation gate remains held until the complete transaction finishes.
/// </summary>
internal static class WireViewWriteTransaction
{
    /// <summary>
    /// This is true only when the read state carries a device ID, that ID and its port equal the
    /// active binding, and the same ID–port pair is in the available list. Ports compare
    /// case-insensitively and IDs compare exactly.
    /// </summary>
    private static bool MatchesWireViewBinding(
        WireViewBindingState binding,
        WireViewWritableState writable)
        => writable.DeviceId is not null &&
            string.Equals(binding.ActiveDeviceId, writable.DeviceId, StringComparison.Ordinal) &&
            string.Equals(binding.ActivePort, writable.PortName, StringComparison.OrdinalIgnoreCase) &&
            binding.AvailableDevices.Any(device =>
                string.Equals(device.DeviceId, writable.DeviceId, StringComparison.Ordinal) &&
                string.Equals(device.PortName, writable.PortName, StringComparison.OrdinalIgnoreCase));

    internal static WireViewWriteResultMessage Execute(
        WireViewWriteCommandMessage message,
        IWireViewBindingController bindingController,
        IWireViewWriter writer,
        WireViewWriteGate gate)
    {
        using IDisposable? lease = gate.TryEnterOperation();
        // A null lease means the gate refused entry, which is reported as not_armed without
        // touching the device.
        if (lease is null)
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "not_armed");

        // A null controller, an unbound port or a command aimed at a device other than the active
        // one all yield device_mismatch.
        WireViewBindingState? binding = bindingController?.GetState();
        if (binding?.ActivePort is null || !gate.MatchesConnection(binding) ||
            !string.Equals(binding.ActiveDeviceId, message.DeviceId, StringComparison.Ordinal))
        {
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "device_mismatch");
        }

        try
        {
            var operation = new WireViewWriteOperation(message.Action, message.Values);
            // Validation runs before any port is opened, so an invalid action or value returns
            // invalid_value without reading the device.
            WireViewConfigurationEditor.Validate(operation);
            // The mutex is released between this read and the write. Changes that happen in
            // between surface from the writer's own recheck as InvalidOperationException, which is
            // reported as state_changed.
            WireViewWritableState state = writer.ReadState(binding.ActivePort);
            if (!MatchesWireViewBinding(binding, state))
                return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "device_mismatch");
            // A stale revision is answered with the device's current revision.
            if (!string.Equals(state.Revision, message.ExpectedRevision, StringComparison.Ordinal))
                return WireViewWriteResultMessage.Create(
                    message.CommandId,
                    message.DeviceId,
                    false,
                    "stale_revision",
                    state.Revision);

            // The first value is taken as the screen index, and the writer range-checks it to 0–4.
            if (operation.Action == "go_to_screen")
            {
                WireViewWriteReceipt screenReceipt = writer.GoToScreen(
                    binding.ActivePort,
                    state.UniqueId,
                    state.Revision,
                    checked((int)operation.Values[0]));
                return WireViewWriteResultMessage.Create(
                    message.CommandId,
                    message.DeviceId,
                    true,
                    "verified",
                    screenReceipt.CurrentRevision);
            }

            // Every other action is always persisted.
            WireViewWriteReceipt receipt = writer.Apply(
                binding.ActivePort,
                state.UniqueId,
                state.Revision,
                operation,
                persist: true);
            return WireViewWriteResultMessage.Create(
                message.CommandId,
                message.DeviceId,
                true,
                "verified",
                receipt.CurrentRevision);
        }
        catch (ArgumentException)
        {
            // ArgumentOutOfRangeException from the screen check also lands here, because it
            // derives from ArgumentException.
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "invalid_value");
        }
        catch (NotSupportedException)
        {
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "unsupported_firmware");
        }
        catch (TimeoutException)
        {
            // A TimeoutException means the access mutex could not be acquired.
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "device_busy");
        }
        catch (InvalidOperationException)
        {
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "state_changed");
        }
        catch (WireViewRollbackException)
        {
            // This handler must stay ahead of the IOException filter below, because
            // WireViewRollbackException derives from IOException.
            gate.Disarm();
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "rollback_failed");
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or
            InvalidDataException or Win32Exception)
        {
            // I/O and access failures, including an original error rethrown after a verified
            // rollback, become write_failed; exceptions of any other type propagate to the caller.
            return WireViewWriteResultMessage.Create(message.CommandId, message.DeviceId, false, "write_failed");
        }
    }
}
