using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FendaNo.Model
{
    /// <summary>Reads a JSON null as 0 so a missing server number does not fail the whole reply.</summary>
    public class NullAsZeroIntConverter : JsonConverter<int>
    {
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.Null ? 0 : reader.GetInt32();

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value);
    }

    /// <summary>Reads a JSON null as 0 so a missing server number does not fail the whole reply.</summary>
    public class NullAsZeroDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.Null ? 0 : reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value);
    }
}
