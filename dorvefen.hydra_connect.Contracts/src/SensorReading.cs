/*
 * One sensor's value with a flags bitmask and age, read and written through a custom JSON
 * converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dorvefen.hydra_connect.Contracts;

[JsonConverter(typeof(SensorReadingJsonConverter))]
public sealed record SensorReading(int Index, double? Value, int Flags, long? AgeMs)
{
    /// <summary>
    /// Bit 0 means valid and bit 1 stale, so Flags 3 is both.
    /// </summary>
    public bool Valid => (Flags & 1) != 0;

    public bool Stale => (Flags & 2) != 0;
}
