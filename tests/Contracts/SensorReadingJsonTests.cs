/*
 * Checks that Protocol.Json writes a SensorReading as a bare four-number array in constructor
 * order, reads it back as an equal value, and rejects an array of three elements with
 * JsonException.
 */
using System.Text.Json;
using dorvefen.hydra_connect.Contracts;
using Xunit;

namespace dorvefen.hydra_connect.Tests.Contracts;

public sealed class SensorReadingJsonTests
{
    [Fact]
    public void WritesTheFourElementArrayAndReadsItBack()
    {
        var reading = new SensorReading(7, 42.5, 3, 120);

        string json = JsonSerializer.Serialize(reading, Protocol.Json);

        Assert.Equal("[7,42.5,3,120]", json);
        Assert.Equal(reading, JsonSerializer.Deserialize<SensorReading>(json, Protocol.Json));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SensorReading>("[7,42.5,3]", Protocol.Json));
    }
}
