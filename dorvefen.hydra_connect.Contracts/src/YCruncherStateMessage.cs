/*
 * Defines one immutable record that System.Text.Json can serialize under fixed wire names, along
 * with a static factory for a placeholder instance. Callers build the record from its constructor,
 * or start from Empty and change fields with a with-expression.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dorvefen.hydra_connect.Contracts;

/// <summary>
/// The JsonPropertyName attributes fix the camelCase keys, so renaming a C# parameter leaves the
/// JSON unchanged. Only AvxCapabilities has a default, which lets callers leave it out.
/// </summary>
public sealed record YCruncherStateMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("runId")] string? RunId,
    [property: JsonPropertyName("startedUtc")] DateTimeOffset? StartedUtc,
    [property: JsonPropertyName("completedUtc")] DateTimeOffset? CompletedUtc,
    [property: JsonPropertyName("currentTest")] string? CurrentTest,
    [property: JsonPropertyName("iterations")] int Iterations,
    [property: JsonPropertyName("errorDetected")] bool ErrorDetected,
    [property: JsonPropertyName("settings")] YCruncherSettings? Settings,
    [property: JsonPropertyName("cores")] IReadOnlyList<YCruncherCore> Cores,
    [property: JsonPropertyName("totalMemoryBytes")] long TotalMemoryBytes,
    [property: JsonPropertyName("maximumMemoryBytes")] long MaximumMemoryBytes,
    [property: JsonPropertyName("logLines")] IReadOnlyList<string> LogLines,
    [property: JsonPropertyName("avxCapabilities")] IReadOnlyList<YCruncherAvxCapability>? AvxCapabilities = null)
{
    [JsonPropertyName("totalPhysicalCores")] public int TotalPhysicalCores { get; init; }
    [JsonPropertyName("totalLogicalProcessors")] public int TotalLogicalProcessors { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("supportedTests")] public IReadOnlyList<string> SupportedTests { get; init; } = [];

    /// <summary>
    /// Builds the state sent before any run exists, with Available false, State "unavailable",
    /// Sequence 0 and zero counters. The code argument is "checking" unless the caller passes
    /// another. Cores and LogLines are empty collections rather than null, so readers can enumerate
    /// them without a null check.
    /// </summary>
    public static YCruncherStateMessage Empty(string code = "checking") =>
        new(
            Type: "ycruncher_state",
            Protocol: Contracts.Protocol.Version,
            Available: false,
            State: "unavailable",
            Code: code,
            Sequence: 0,
            RunId: null,
            StartedUtc: null,
            CompletedUtc: null,
            CurrentTest: null,
            Iterations: 0,
            ErrorDetected: false,
            Settings: null,
            Cores: [],
            TotalMemoryBytes: 0,
            MaximumMemoryBytes: 0,
            LogLines: [],
            AvxCapabilities: null);
}
