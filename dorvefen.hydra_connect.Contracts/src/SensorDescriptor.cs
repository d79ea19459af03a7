/*
 * Immutable record describing one catalog sensor, including its display unit and decimal count.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record SensorDescriptor(int Index, string Id, string Group, string Name, string Unit, int Decimals);
