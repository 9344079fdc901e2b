using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Data.Converters
{
    /// <summary>
    /// Reads an enum from its name in any case or from its number, writes its name.
    /// </summary>
    public class FlexibleEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                return (T)Enum.ToObject(typeof(T), reader.GetInt32());
            }
            return Enum.TryParse(reader.GetString(), true, out T value) ? value : throw new JsonException($"'{reader.GetString()}' is not a {typeof(T).Name}");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
