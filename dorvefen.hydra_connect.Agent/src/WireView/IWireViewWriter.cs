/*
 * Writer contract for the configuration block: a standalone state read, one guarded edit with
 * read-back, and the screen change that persists the default screen first.
 */
namespace dorvefen.hydra_connect.Agent.WireView;

public interface IWireViewWriter
{
    WireViewWritableState ReadState(string portName);

    WireViewWriteReceipt Apply(
        string portName,
        string expectedUniqueId,
        string expectedRevision,
        WireViewWriteOperation operation,
        bool persist);

    WireViewWriteReceipt GoToScreen(string portName, string expectedUniqueId, string expectedRevision, int screen);
}
