/*
 * A port's device identity and firmware, and which configuration, statistics and calibration data
 * were present at capture.
 */
namespace dorvefen.hydra_connect.Agent.Hydra
{
    public sealed record WireViewSnapshotMetadata(
        string PortName,
        DateTimeOffset CapturedUtc,
        int FirmwareVersion,
        int? VendorId,
        int? ProductId,
        string ProductName,
        string BuildInfo,
        bool ConfigurationAvailable,
        bool ConfigurationStale,
        bool StatisticsAvailable,
        bool VolatileCalibrationAvailable,
        bool StoredCalibrationAvailable,
        bool FactoryCalibrationAvailable);
}
