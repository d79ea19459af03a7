/*
 * Status message saying whether the connector is online and Hydra is available, with an optional
 * code.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record SourceStatusMessage(
    string Type,
    string Protocol,
    bool ConnectorOnline,
    bool HydraAvailable,
    DateTimeOffset TimestampUtc,
    string? Code = null)
{
    /// <summary>
    /// Create never sets this, so it stays null unless set by an initializer.
    /// </summary>
    public string? McpStatus { get; init; }

    /// <summary>
    /// Stamps DateTimeOffset.UtcNow at the moment of the call, so each call gets its own timestamp.
    /// </summary>
    public static SourceStatusMessage Create(bool connectorOnline, bool hydraAvailable, string? code = null)
        => new("status", Contracts.Protocol.Version, connectorOnline, hydraAvailable, DateTimeOffset.UtcNow, code);
}
