/*
 * Describes the measuring machine: schema, app version, CPU and GPU names, and the polling period
 * in milliseconds.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record SourceDescriptor(
    string Schema,
    string AppVersion,
    string CpuName,
    string GpuName,
    int PollingPeriodMs);
