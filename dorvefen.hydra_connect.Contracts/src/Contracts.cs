/*
 * Defines the protocol identity, wire headers, size ceilings and shared JSON settings, plus small
 * records for server version and maintenance status, viewer counts and agent registration.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dorvefen.hydra_connect.Contracts;

/// <summary>Protocol constants shared by the server, agent, and Blazor client.</summary>
public static class Protocol
{
    public const string Version = "dorvefen.hydra_connect/2";
    public const string AgentVersionHeader = "X-Dorvefen-Agent-Version";
    public const string CorrelationIdHeader = "X-Hydra-Correlation-Id";

    // These bounds are protocol invariants, not tuning knobs: a message or a
    // newly invented sensor can only consume a fixed amount of memory across a
    // fixed-capacity ownership generation.
    public const int MaximumMessageBytes = 1_048_576;
    public const int MaximumSensors = 5_000;
    public const int MaximumLogFiles = 100;
    public const int MaximumLogPathLength = 512;
    /// <summary>
    /// Counted in characters, not bytes, unlike MaximumMessageBytes.
    /// </summary>
    public const int MaximumLogCharacters = 100_000;
    /// <summary>
    /// Web defaults give camelCase names, but case-insensitive matching is turned off, so property
    /// names must match exactly; null properties are left out on write, and sensor readings go
    /// through the custom converter.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false,
        Converters = { new SensorReadingJsonConverter() }
    };
}

public sealed record SystemVersionInfo(
    string Protocol,
    string ServerVersion,
    string MinimumAgentVersion)
{
    /// <summary>
    /// Starts empty when the sender does not supply it.
    /// </summary>
    public string LatestAgentVersion { get; init; } = "";

    /// <summary>Orthogonal to Ready and independent of agent version requirements.</summary>
    public bool MaintenanceMode { get; init; }
    public string MaintenanceUrl { get; init; } = "";
    /// <summary>
    /// Falls back to 15 seconds when the sender does not supply it.
    /// </summary>
    public int MaintenanceRetryAfterSeconds { get; init; } = 15;
}

public sealed record MaintenanceUnavailableInfo(
    string Code,
    string MaintenanceUrl,
    int RetryAfterSeconds);

public sealed record ViewerSessionsInfo(int ActiveViewers);
public sealed record RegistrationRequest(
    string Nickname, string AccessToken, string DeviceFingerprint, bool IsPrivate);
