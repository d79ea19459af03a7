/*
 * Status snapshot sent to the viewer, with connection and availability flags, timestamps, an
 * optional code, and optional tool-server and client version details.
 */
namespace dorvefen.hydra_connect.Contracts;

using System.Text.Json.Serialization;

public sealed record ViewerStatusMessage(
    string Type,
    string Protocol,
    bool ConnectorOnline,
    bool HydraAvailable,
    bool Live,
    DateTimeOffset TimestampUtc,
    DateTimeOffset? LastReceivedUtc,
    string? Code = null)
{
    public string? McpStatus { get; init; }

    /// <summary>
    /// Left out of the JSON when null; McpStatus has no such attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ClientCompatibilityInfo? ClientCompatibility { get; init; }
}
