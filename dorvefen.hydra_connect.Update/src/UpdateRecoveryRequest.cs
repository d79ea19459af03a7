/*
 * Positional record; its equality compares all six values, and its properties are init-only.
 */
namespace dorvefen.hydra_connect.Update;

public sealed record UpdateRecoveryRequest(
    int SchemaVersion,
    string InstallRoot,
    string CacheRoot,
    string CurrentVersion,
    int ParentProcessId,
    string UpdateMutexName);
