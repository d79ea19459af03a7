using System;
using System.Collections.Generic;

namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>
/// One decoded calibration bank. <see cref="Crc"/> and <see cref="Version"/> identify the
/// bank; <see cref="Voltage"/>, <see cref="Current"/> and <see cref="Temperature"/> hold the
/// calibration points per sensor type.
/// </summary>
public sealed record WireViewCalibrationBank(
    ushort Crc,
    int Version,
    IReadOnlyList<WireViewCalibrationValue> Voltage,
    IReadOnlyList<WireViewCalibrationValue> Current,
    IReadOnlyList<WireViewCalibrationValue> Temperature);

/// <summary>
/// All three banks at once: volatile, stored and factory.
/// </summary>
public sealed record WireViewCalibrationSnapshot(
    WireViewCalibrationBank Volatile,
    WireViewCalibrationBank Stored,
    WireViewCalibrationBank Factory);
