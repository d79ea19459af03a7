/*
 * Record whose equality compares the version, path and token of a health report.
 */
namespace dorvefen.hydra_connect.Update;

public sealed record UpdateHealthMessage(int SchemaVersion, string Version, string ExecutablePath, string Token);
