/*
 * Names a model item by its full key: the model key and the item key joined by dots. Equality and
 * ToString rest on that key alone, and JSON holds it as that string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IXDATOR.Data.Model;

[JsonConverter(typeof(ModelItemRefConverter))]
public sealed record ModelItemRef<T>(string Key) where T : class, IModelItem
{
    public static ModelItemRef<T> Create(params ReadOnlySpan<string> parts) => new(string.Join('.', parts));

    public override string ToString() => Key;
}

internal sealed class ModelItemRefConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(ModelItemRef<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert.GetGenericArguments()))!;

    private sealed class Converter<T> : JsonConverter<ModelItemRef<T>> where T : class, IModelItem
    {
        public override ModelItemRef<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetString() ?? throw new JsonException("A model item reference must be a key."));

        public override void Write(Utf8JsonWriter writer, ModelItemRef<T> value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.Key);
    }
}
