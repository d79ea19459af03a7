/*
 * Positional record pairing an updater executable path with its request file path.
 */
namespace dorvefen.hydra_connect.Update;

public sealed record PreparedUpdateRecovery(string UpdaterPath, string RequestPath);
