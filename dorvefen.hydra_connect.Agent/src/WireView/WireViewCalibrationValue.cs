/*
 * One calibration point of a bank: the two signed 16-bit values stored for it on the device.
 */
namespace dorvefen.hydra_connect.Agent.WireView;

public sealed record WireViewCalibrationValue(short Offset, short GainOffset);
