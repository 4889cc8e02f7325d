/*
 * Keeps a JSON value as its raw text: reading takes the value's JSON as written, writing puts the
 * text back as JSON. Settings a plugin reads itself pass through a model document unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IXDATOR.Data.Information;

internal sealed class RawJsonConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return document.RootElement.GetRawText();
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteRawValue(value);
}
