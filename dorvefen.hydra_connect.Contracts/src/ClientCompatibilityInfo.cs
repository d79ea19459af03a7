/*
 * Compatibility verdict that compares the client's current version string with the required one.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record ClientCompatibilityInfo(
    string Assessment,
    string CurrentVersion,
    string RequiredVersion);
