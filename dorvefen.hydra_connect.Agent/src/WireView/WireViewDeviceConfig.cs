/*
 * The settings decoded from a WireView configuration block.
 */
namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>
/// Each fault mask holds 16 bits, and the averaging code and period are nullable, so either may be
/// absent.
/// </summary>
public sealed record WireViewDeviceConfig(
    ushort Crc,
    int Version,
    string FriendlyName,
    WireViewFanConfig Fan,
    int BacklightPercent,
    ushort FaultDisplayEnableMask,
    ushort FaultBuzzerEnableMask,
    ushort FaultSoftPowerEnableMask,
    ushort FaultHardPowerEnableMask,
    double TemperatureFaultThresholdCelsius,
    double CurrentFaultThresholdAmperes,
    double WireCurrentFaultThresholdAmperes,
    double PowerFaultThresholdWatts,
    double CurrentImbalanceFaultThresholdPercent,
    double CurrentImbalanceMinimumLoadAmperes,
    int ShutdownWaitSeconds,
    int LoggingIntervalSeconds,
    int? AveragingCode,
    int? AveragingPeriodMilliseconds,
    WireViewUiConfig Ui);
