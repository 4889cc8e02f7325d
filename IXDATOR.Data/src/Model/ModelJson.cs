/*
 * Converts model data to and from JSON with System.Text.Json and loads whole ModelCollections from
 * JSON strings or files. All reads share one options set with string enums, a ModelDataConverter,
 * case-sensitive names and strict nullable and required-parameter checks, so malformed input
 * throws JsonException. The collection loaders deserialize every document first, and only then
 * pass the finished array to ModelCollection.Create together with a field type resolver or an
 * assembly.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IXDATOR.Data.Model;

internal static class ModelJson
{
    private static readonly JsonSerializerOptions Options = CreateOptions(false);
    private static readonly JsonSerializerOptions IndentedOptions = CreateOptions(true);
    /// <summary>
    /// Null properties are left out when writing. The two cached instances differ only in
    /// indentation, and caching them avoids rebuilding serializer metadata on each call.
    /// </summary>
    private static JsonSerializerOptions CreateOptions(bool writeIndented) => new()
    {
        WriteIndented = writeIndented,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        PropertyNameCaseInsensitive = false,
        Converters =
        {
            new JsonStringEnumConverter(),
            new ModelDataConverter()
        }
    };
    
    public static string Serialize<T>(T node) => JsonSerializer.Serialize(node, Options);

    /// <summary>
    /// A literal JSON null would otherwise come back as null, so it is turned into a JsonException
    /// naming the target type.
    /// </summary>
    public static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options) is { } value
            ? value
            : throw new JsonException($"JSON deserialized to null {typeof(T).Name}.");
    
    public static string SerializeModel(ModelData model, bool writeIndented = true) =>
        JsonSerializer.Serialize(model, writeIndented ? IndentedOptions : Options);

    public static ModelData DeserializeModel(string json) =>
        JsonSerializer.Deserialize<ModelData>(json, Options)
        ?? throw new JsonException("JSON deserialized to null ModelData.");

    public static ModelCollection DeserializeCollection(
        IEnumerable<string> modelJsonDocuments,
        Assembly modelAssembly) =>
        DeserializeCollection(modelJsonDocuments, new AssemblyFieldTypeResolver(modelAssembly));

    public static ModelCollection DeserializeCollection(
        IEnumerable<string> modelJsonDocuments,
        IFieldTypeResolver fieldTypeResolver)
    {
        var models = modelJsonDocuments
            .Select(DeserializeModel)
            .ToImmutableArray();

        return ModelCollection.Create(models, fieldTypeResolver);
    }

    public static ModelCollection LoadCollectionFromMemory(
        IEnumerable<string> modelJsons,
        Assembly modelAssembly)
    {
        var builder = ImmutableArray.CreateBuilder<ModelData>();

        foreach (var json in modelJsons)
        {
            builder.Add(DeserializeModel(json));
        }

        return ModelCollection.Create(builder.ToImmutable(), modelAssembly);
    }

    /// <summary>
    /// Files are checked and read in order. A missing file throws FileNotFoundException and any
    /// models already read are discarded, so no collection is built from a partial set.
    /// </summary>
    public static ModelCollection LoadCollection(
        IEnumerable<string> modelFilePaths,
        IFieldTypeResolver fieldTypeResolver)
    {
        var builder = ImmutableArray.CreateBuilder<ModelData>();

        foreach (var path in modelFilePaths)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(
                    $"Model file '{path}' does not exist.",
                    path);

            var json = File.ReadAllText(path);
            builder.Add(DeserializeModel(json));
        }

        return ModelCollection.Create(
            builder.ToImmutable(),
            fieldTypeResolver);
    }
    
    /// <summary>
    /// Writes indented JSON, which is the SerializeModel default, replacing any existing file at
    /// path.
    /// </summary>
    public static void SaveModel(ModelData model, string path) =>
        File.WriteAllText(path, SerializeModel(model));
}
