/*
 * One rail's or one statistic's electrical reading in volts, amperes and watts, as the protocol
 * decodes it from a 12-byte record.
 */
namespace dorvefen.hydra_connect.Agent.WireView;

public sealed record WireViewPowerReading(double Voltage, double Current, double Power);
