/*
 * Timestamped batch of readings that can also carry a system memory snapshot.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record SampleMessage(string Type, string Protocol, DateTimeOffset TimestampUtc, IReadOnlyList<SensorReading> Readings)
{
    /// <summary>
    /// Create never sets this, so it stays null unless set by an initializer or a with expression.
    /// </summary>
    public SystemMemorySnapshot? SystemMemory { get; init; }

    public static SampleMessage Create(DateTimeOffset timestampUtc, IReadOnlyList<SensorReading> readings)
        => new("sample", Contracts.Protocol.Version, timestampUtc, readings);
}
