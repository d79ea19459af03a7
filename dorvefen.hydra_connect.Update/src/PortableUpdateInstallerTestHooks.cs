/*
 * Holds optional callbacks for named checkpoints and retries; Checkpoint does nothing when no
 * callback is set.
 */
namespace dorvefen.hydra_connect.Update;

internal sealed record PortableUpdateInstallerTestHooks(Action<string>? OnCheckpoint = null, Action<string>? StartPreviousClient = null, Action<int>? BeforeReplacementRetry = null, Action<int>? BeforeAccessRetry = null)
{
    public void Checkpoint(string name) => OnCheckpoint?.Invoke(name);
}
