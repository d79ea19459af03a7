/*
 * Positional record the updater leaves in the update cache after a failed installation; the agent
 * reads it at its next start and shows Message as its update state.
 */
namespace dorvefen.hydra_connect.Update;

public sealed record UpdateFailureRecord(int SchemaVersion, string? Version, string Message)
{
    public const string FileName = "update-failure.json";
}
