/*
 * Reader contract covering snapshot reads, configuration invalidation, and an optional binding
 * that defaults to null.
 */
namespace dorvefen.hydra_connect.Agent.WireView;

public interface IWireViewReader
{
    WireViewSnapshot? TryRead();

    void InvalidateConfiguration();

    IWireViewBindingController? Binding => null;
}
