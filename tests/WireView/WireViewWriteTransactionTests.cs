/*
 * Runs WireViewWriteTransaction.Execute with a binding that always reports the same device on COM3
 * and a scripted writer. It checks the result code for a successful write, for each refusal made
 * before writing, and for each exception family the writer throws. It also checks the write gate,
 * which only the rollback failure disarms among these cases.
 */
using System.ComponentModel;
using System.IO;
using dorvefen.hydra_connect.Agent.WireView;
using dorvefen.hydra_connect.Contracts;
using Xunit;

namespace dorvefen.hydra_connect.Tests.WireView;

public sealed class WireViewWriteTransactionTests
{
    private const string DeviceId = "WV-0123456789AB";

    private sealed class Binding : IWireViewBindingController
    {
        public WireViewBindingState GetState() => new("COM3", DeviceId, [new LocatedWireViewDevice("COM3", DeviceId)]);
        public bool TryBind(string portName) => false;
    }

    /// <summary>Answers with one fixed device state; a write throws Failure when one is set.</summary>
    private sealed class Writer : IWireViewWriter
    {
        /// <summary>
        /// Commands default to this state's Revision, so they are current unless a test passes
        /// another.
        /// </summary>
        public readonly WireViewWritableState State =
            new("COM3", 6, "000102030405060708090A0B", new byte[96]) { DeviceId = DeviceId };
        public Exception? Failure;
        public List<string> Calls = [];

        public WireViewWritableState ReadState(string portName) => State;

        public WireViewWriteReceipt Apply(string portName, string uid, string revision, WireViewWriteOperation operation, bool persist)
        {
            Calls.Add($"{operation.Action} {persist}");
            // A successful Apply reports revision ...AA, which the result returns as
            // CurrentRevision.
            return Failure is null ? new(portName, uid, revision, "00000000000000AA", persist, 80) : throw Failure;
        }

        /// <summary>
        /// go_to_screen is routed here instead of Apply, so it records "screen 2" rather than an
        /// action line.
        /// </summary>
        public WireViewWriteReceipt GoToScreen(string portName, string uid, string revision, int screen)
        {
            Calls.Add($"screen {screen}");
            return new(portName, uid, revision, "00000000000000BB", true, 80);
        }
    }

    /// <summary>
    /// Builds a one-value command with id c1 for the given device and revision, and executes it
    /// with a fresh binding.
    /// </summary>
    private static WireViewWriteResultMessage Write(Writer writer, WireViewWriteGate gate, string action, double value,
        string? revision = null, string deviceId = DeviceId) =>
        WireViewWriteTransaction.Execute(
            WireViewWriteCommandMessage.Create("c1", deviceId, revision ?? writer.State.Revision, action, [value]),
            new Binding(), writer, gate);

    [Fact]
    public void WritesAndMapsEachFailureFamilyToItsCode()
    {
        var writer = new Writer();
        var gate = new WireViewWriteGate();

        var written = Write(writer, gate, "set_backlight", 80);
        Assert.Equal((true, "verified", "00000000000000AA"), (written.Success, written.Code, written.CurrentRevision));
        Assert.Equal("verified", Write(writer, gate, "go_to_screen", 2).Code);
        // The backlight write used persist true, and the screen change went through GoToScreen.
        Assert.Equal(["set_backlight True", "screen 2"], writer.Calls);
        var stale = Write(writer, gate, "set_backlight", 80, revision: "FFFFFFFFFFFFFFFF");
        // A stale revision is answered with the revision read from the device.
        Assert.Equal(("stale_revision", writer.State.Revision), (stale.Code, stale.CurrentRevision));
        Assert.Equal("device_mismatch", Write(writer, gate, "set_backlight", 80, deviceId: "WV-000000000000").Code);
        Assert.Equal("invalid_value", Write(writer, gate, "set_backlight", 5).Code);
        // The stale revision, the other device id and the out-of-range value were all answered
        // without calling the writer, so there are still two calls.
        Assert.Equal(2, writer.Calls.Count);

        (Exception Failure, string Code)[] families =
        [
            (new ArgumentOutOfRangeException("screen"), "invalid_value"),
            (new NotSupportedException(), "unsupported_firmware"),
            (new TimeoutException(), "device_busy"),
            (new InvalidOperationException(), "state_changed"),
            (new IOException(), "write_failed"),
            (new InvalidDataException(), "write_failed"),
            (new UnauthorizedAccessException(), "write_failed"),
            (new Win32Exception(5), "write_failed")
        ];
        foreach (var (failure, code) in families)
        {
            writer.Failure = failure;
            var result = Write(writer, gate, "set_backlight", 80);
            Assert.Equal((false, code), (result.Success, result.Code));
            // Each of these failures leaves the gate armed for the next write.
            Assert.True(gate.IsArmed, code);
        }

        writer.Failure = new WireViewRollbackException("rollback", new IOException(), new IOException());
        Assert.Equal("rollback_failed", Write(writer, gate, "set_backlight", 80).Code);
        // The rollback failure disarms the gate. From then on even a write the writer would accept
        // returns not_armed.
        Assert.False(gate.IsArmed);
        writer.Failure = null;
        Assert.Equal("not_armed", Write(writer, gate, "set_backlight", 80).Code);
    }
}
