/*
 * JSON form of a packed colour: the "#RRGGBBAA" text that PgColor4B's ToString writes and its
 * string constructor reads ("#RRGGBB" is read as opaque).
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalnoNia;

public static partial class Theme
{
    public sealed class ColorJsonConverter : JsonConverter<PgColor4B>
    {
        public override PgColor4B Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new PgColor4B(reader.GetString() ?? throw new JsonException("A colour must be a hex string."));

        public override void Write(Utf8JsonWriter writer, PgColor4B value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
