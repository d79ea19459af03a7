/*
 * Encodes a SensorReading as a four-element JSON array [index, value, flags, ageMs] instead of an
 * object, and reads the same shape back. Index and flags must be integers, while value and ageMs
 * may be JSON null. Read walks the array one token at a time and rejects any other element count
 * or order, so Write and Read must keep the same positional order.
 */
namespace dorvefen.hydra_connect.Contracts;

public sealed record LogSubscribeMessage(
    string Type,
    string Protocol,
    string Path);

public sealed class SensorReadingJsonConverter
    : System.Text.Json.Serialization.JsonConverter<SensorReading>
{
    /// <summary>
    /// The serializer calls this with the reader on StartArray and expects it to end on EndArray.
    /// For example, [3, 41.5, 0, null] yields SensorReading(3, 41.5, 0, null).
    /// </summary>
    public override SensorReading Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType != System.Text.Json.JsonTokenType.StartArray)
            throw new System.Text.Json.JsonException("Sensor reading must be an array.");

        // TryGetInt32 fails for 2.5 or for values outside the int range, so those are rejected
        // rather than truncated.
        if (!reader.Read()
            || reader.TokenType != System.Text.Json.JsonTokenType.Number
            || !reader.TryGetInt32(out var index))
            throw new System.Text.Json.JsonException(
                "Sensor reading index must be a 32-bit integer.");

        if (!reader.Read())
            throw new System.Text.Json.JsonException("Sensor reading is incomplete.");

        double? value = null;
        if (reader.TokenType != System.Text.Json.JsonTokenType.Null)
        {
            if (reader.TokenType != System.Text.Json.JsonTokenType.Number
                || !reader.TryGetDouble(out var number))
                throw new System.Text.Json.JsonException(
                    "Sensor reading value must be a number or null.");

            value = number;
        }

        if (!reader.Read()
            || reader.TokenType != System.Text.Json.JsonTokenType.Number
            || !reader.TryGetInt32(out var flags))
            throw new System.Text.Json.JsonException(
                "Sensor reading flags must be a 32-bit integer.");

        if (!reader.Read())
            throw new System.Text.Json.JsonException("Sensor reading is incomplete.");

        // A null age is kept as null rather than 0, so an unknown age stays distinct from a zero
        // age.
        long? ageMs = null;
        if (reader.TokenType != System.Text.Json.JsonTokenType.Null)
        {
            if (reader.TokenType != System.Text.Json.JsonTokenType.Number
                || !reader.TryGetInt64(out var age))
                throw new System.Text.Json.JsonException(
                    "Sensor reading age must be a 64-bit integer or null.");

            ageMs = age;
        }

        if (!reader.Read())
            throw new System.Text.Json.JsonException("Sensor reading is incomplete.");

        // Here a fifth element, as in [1, 2, 3, 4, 5], is rejected.
        if (reader.TokenType != System.Text.Json.JsonTokenType.EndArray)
            throw new System.Text.Json.JsonException(
                "Sensor reading must contain exactly four values.");

        return new SensorReading(index, value, flags, ageMs);
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        SensorReading value,
        System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Index);
        // A null Value or AgeMs is written as JSON null, so the array always keeps all four
        // positions for Read.
        if (value.Value is { } number)
            writer.WriteNumberValue(number);
        else
            writer.WriteNullValue();
        writer.WriteNumberValue(value.Flags);
        if (value.AgeMs is { } age)
            writer.WriteNumberValue(age);
        else
            writer.WriteNullValue();
        writer.WriteEndArray();
    }
}
