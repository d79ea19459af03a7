using System;
using System.Collections.Generic;

namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>
/// Represents one complete power snapshot polled from a WireView device.
/// </summary>
public sealed record WireViewSnapshot(
    string PortName,
    int FirmwareVersion,
    IReadOnlyList<double?> Temperatures,
    double DeviceSupplyVoltage,
    int FanDutyPercent,
    IReadOnlyList<WireViewPowerReading> Rails,
    double TotalPower,
    double TotalCurrent,
    double AverageVoltage,
    int PowerCapabilityWatts,
    ushort? FaultStatus,
    ushort? FaultLog,
    WireViewCalibrationSnapshot? Calibration,
    DateTimeOffset CapturedUtc,
    WireViewDeviceIdentity? Identity = null,
    WireViewDeviceConfig? Configuration = null,
    WireViewStatistics? Statistics = null,
    bool ConfigurationStale = false);
