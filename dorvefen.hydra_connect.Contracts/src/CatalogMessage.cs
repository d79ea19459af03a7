/*
 * Catalog message pairing a source with its sensor list, tagged with a fixed type and protocol
 * string.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record CatalogMessage(string Type, string Protocol, SourceDescriptor Source, IReadOnlyList<SensorDescriptor> Sensors)
{
    /// <summary>
    /// Sets Type to "catalog" and the shared protocol tag, so callers supply only the source and
    /// sensors.
    /// </summary>
    public static CatalogMessage Create(SourceDescriptor source, IReadOnlyList<SensorDescriptor> sensors)
        => new("catalog", Contracts.Protocol.Version, source, sensors);
}
