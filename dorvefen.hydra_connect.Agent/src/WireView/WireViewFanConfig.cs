namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>The six user-settable fan config fields.</summary>
public sealed record WireViewFanConfig(
    int Mode,
    int TemperatureSource,
    int DutyMinimumPercent,
    int DutyMaximumPercent,
    double TemperatureMinimumCelsius,
    double TemperatureMaximumCelsius);
