/*
 * The device's statistics: temperatures and a minimum/maximum/average triple for each rail, plus
 * one for the total.
 */
using System.Collections.Generic;

namespace dorvefen.hydra_connect.Agent.WireView;

/// <summary>
/// Individual temperature entries may be null.
/// </summary>
public sealed record WireViewStatistics(
    IReadOnlyList<double?> Temperatures,
    IReadOnlyList<WireViewPowerStatistics> Rails,
    WireViewPowerStatistics Total);

public sealed record WireViewPowerStatistics(
    WireViewPowerReading Minimum,
    WireViewPowerReading Maximum,
    WireViewPowerReading Average);
