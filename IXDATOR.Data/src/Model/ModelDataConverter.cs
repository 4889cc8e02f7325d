/*
 * Converts one model between ModelData, where all fields sit in one flat list and each carries its
 * owning-entity reference, and a JSON document where fields are nested. Read parses the whole
 * object into nodes, strips each entity's nested field array before deserializing the entity, and
 * rebuilds each field with the owner reference taken from where it was nested. Write groups fields
 * by owner key, nests those of declared entities back inside them, places the rest under
 * ExtendedEntities, and drops the owner property from each field. Default or empty values are left
 * out on write and restored to the same defaults on read.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using JsonException = System.Text.Json.JsonException;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using Utf8JsonWriter = System.Text.Json.Utf8JsonWriter;

namespace IXDATOR.Data.Model;

/// <summary>
/// One model, one file, in the shape humans want to read.
/// </summary>
/// <remarks>
/// Fields are nested under the entity that owns them. The serializer wants a flat array and
/// the eye wants a tree, so the two are translated here — in both directions, with the same
/// rules, in one place.
/// <para><c>ExtendedEntities</c> holds the fields this model adds to entities it does not
/// declare itself, grouped under the key of the entity that owns them.</para>
/// </remarks>
internal sealed class ModelDataConverter : JsonConverter<ModelData>
{
    private const String ExtendedEntitiesProperty = "ExtendedEntities";
    private const String FieldsProperty = "FieldDefinitions";
    /// <summary>
    /// The name under which the owner reference is added to a field node before it is deserialized
    /// and removed after it is serialized.
    /// </summary>
    private const String OwningEntityProperty = "OwningEntityRef";

    public override
    ModelData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var document = JsonNode.Parse(ref reader) as JsonObject
                    ?? throw new JsonException("A model document must be an object.");

        // The key is required because the owner reference of every nested field is built from it.
        var modelKey = document["Key"]?.GetValue<String>()
                    ?? throw new JsonException("A model document must have a Key.");

        var entities = ImmutableArray.CreateBuilder<EntityData>();
        var fields = ImmutableArray.CreateBuilder<FieldData>();

        if (document["TypeDefinitions"] is JsonArray declarations)
        {
            foreach (var declaration in declarations.OfType<JsonObject>())
            {
                // Removing the nested array first keeps the field list out of the entity's own
                // deserialization; the removed node is kept for reading the fields.
                declaration.Remove(FieldsProperty, out var extracted);

                var entity = declaration.Deserialize<EntityData>(options)
                          ?? throw new JsonException("An entity deserialized to null.");
                entities.Add(entity);

                // Built with the same Create call that Write uses, so a field read here groups
                // under the same key on the way back out.
                var owner = ModelItemRef<EntityDefinition>.Create(modelKey, entity.Key);

                // A missing or non-array field list reads as no fields, and items that are not
                // objects are ignored.
                foreach (var node in (extracted as JsonArray ?? new())
                    .OfType<JsonObject>())
                {
                    fields.Add(ReadField(node, owner, options));
                }
            }
        }

        if (document[ExtendedEntitiesProperty] is JsonObject extendedEntities)
        {
            foreach (var (entityKey, nodes) in extendedEntities)
            {
                // Keys under ExtendedEntities are used as written, not combined with this model's
                // key, since they name entities this model does not declare.
                var owner = new ModelItemRef<EntityDefinition>(entityKey);

                foreach (var node in (nodes as JsonArray ?? new())
                    .OfType<JsonObject>())
                {
                    fields.Add(ReadField(node, owner, options));
                }
            }
        }

        // A missing Name falls back to the key and a missing Version to 0, the value Write omits;
        // missing arrays become empty, and a null entry in ImportedModelKeys throws.
        return new()
        {
            Name                = document["Name"]?.GetValue<String>() ?? modelKey,
            Key                 = modelKey,
            Version             = document["Version"]?.GetValue<Int32>() ?? 0,
            TypeDefinitions     = entities.ToImmutable(),
            FieldDefinitions    = fields.ToImmutable(),
            CustomFieldTypes    = Deserialize<FieldTypeData>(document["CustomFieldTypes"],  options),
            CustomControls      = Deserialize<ControlData>(document["CustomControls"],      options),
            Trees               = Deserialize<TreeData>(document["Trees"],                  options),
            ImportedModelKeys   = (document["ImportedModelKeys"] as JsonArray is {} imports)
                                ? [.. imports.Select(
                                     x => (x?.GetValue<String>()
                                       ?? throw new JsonException(
                                            $"Model '{modelKey}' has a null import."))) ]
                                : [],
            References          = Deserialize<ReferenceData>(document["References"],        options),
        };
    }

    public override
    void Write(Utf8JsonWriter writer, ModelData value, JsonSerializerOptions options)
    {
        // Every entity must be somewhere before its fields are judged, because a field that
        // says where it lives and a field whose owner was never declared must not look the same.
        var byEntity  = new Dictionary <String, List<FieldData>>(StringComparer.Ordinal);
        // Sorted by ordinal key, so the ExtendedEntities section comes out in the same order
        // whatever order the fields are in.
        var extended  = new SortedDictionary<String, List<FieldData>>(StringComparer.Ordinal);

        foreach (var entity in value.TypeDefinitions)
        {
            var owner = ModelItemRef<EntityDefinition>.Create(value.Key, entity.Key);
            // Duplicate entity keys throw, since fields nested under them could not be told apart.
            if (!byEntity.TryAdd(owner.Key, []))
            {
                throw new JsonException(
                    $"Model '{value.Key}' has more than one entity called '{entity.Key}'.");
            }
        }

        foreach (var field in value.FieldDefinitions)
        {
            var owner = field.OwningEntityRef;
            // A field whose owner key matches a declared entity goes under it; any other owner key
            // gets its own list, created on first use, in the extended section.
            if (!byEntity.TryGetValue(owner.Key, out var under)
             && !extended.TryGetValue(owner.Key, out under))
            {
                extended[owner.Key] = under = [];
            }

            under.Add(field);
        }

        writer.WriteStartObject();

        writer.WriteString("Name", value.Name);
        writer.WriteString("Key",  value.Key);

        // Version 0 is omitted, and Read turns a missing Version back into 0.
        if (value.Version != 0)
        {
            writer.WriteNumber("Version", value.Version);
        }

        writer.WritePropertyName("TypeDefinitions");
        writer.WriteStartArray();
        // Every declared entity gets a field array, written empty if it owns no fields.
        foreach (var entity in value.TypeDefinitions)
        {
            var node = JsonSerializer.SerializeToNode(entity, options)!.AsObject();

            var owner = ModelItemRef<EntityDefinition>.Create(value.Key, entity.Key);
            // The entity is serialized to a node first so that its fields can be added to it
            // before it is written.
            node[FieldsProperty] = new JsonArray(
                [.. byEntity[owner.Key].Select(f => WriteField(f, options))]!);

            node.WriteTo(writer, options);
        }
        writer.WriteEndArray();

        // ExtendedEntities is written only when some field belongs to an entity this model does
        // not declare.
        if (extended.Count > 0)
        {
            writer.WritePropertyName(ExtendedEntitiesProperty);
            writer.WriteStartObject();
            foreach (var (entityKey, fields) in extended)
            {
                writer.WritePropertyName(entityKey);
                new JsonArray(
                    [.. fields.Select(f => WriteField(f, options))]!
                ).WriteTo(writer, options);
            }
            writer.WriteEndObject();
        }

        WriteArray<FieldTypeData>( writer, "CustomFieldTypes", value.CustomFieldTypes, options);
        WriteArray<ControlData>(   writer, "CustomControls",   value.CustomControls,   options);
        WriteArray<TreeData>(      writer, "Trees",            value.Trees,            options);

        // Default and empty import lists are both left out; Read maps absence to an empty list.
        if (!value.ImportedModelKeys.IsDefaultOrEmpty)
        {
            writer.WritePropertyName("ImportedModelKeys");
            writer.WriteStartArray();
            foreach (var key in value.ImportedModelKeys)
            {
                writer.WriteStringValue(key);
            }
            writer.WriteEndArray();
        }

        WriteArray<ReferenceData>(writer, "References", value.References, options);

        writer.WriteEndObject();
    }

    private static
    FieldData ReadField(
                   JsonObject node,
               ModelItemRef<EntityDefinition> owner,
       JsonSerializerOptions options)
    {
        // The file says where a field lives by nesting it, so the genuine property is filled in
        // from where it was found before the field is read.
        node[OwningEntityProperty] = JsonSerializer.SerializeToNode(owner, options);

        // Any owner value already in the node is overwritten, so the nesting always decides the
        // owner.
        return node.Deserialize<FieldData>(options)
            ?? throw new JsonException("A field deserialized to null.");
    }

    private static
    JsonNode WriteField(FieldData field, JsonSerializerOptions options)
    {
        var node = JsonSerializer.SerializeToNode(field, options)!.AsObject();
        // The owner is dropped because the nesting already expresses it, and ReadField restores
        // it.
        node.Remove(OwningEntityProperty);
        return node;
    }

    /// <summary>
    /// Anything other than a JSON array, including a missing property, yields an empty array.
    /// </summary>
    private static
    ImmutableArray<T> Deserialize<T>(JsonNode? node, JsonSerializerOptions options)
        => node is JsonArray array
         ? [.. array.Select(x => x.Deserialize<T>(options)!)]
         : ImmutableArray<T>.Empty;

    private static
    void WriteArray<T>(
                 Utf8JsonWriter writer,
                     String propertyName,
       ImmutableArray<T> items,
       JsonSerializerOptions options)
    {
        // Default and empty arrays write nothing at all, which Deserialize reads back as an empty
        // array.
        if (items.IsDefaultOrEmpty) return;

        writer.WritePropertyName(propertyName);
        writer.WriteStartArray();
        foreach (var item in items)
        {
            JsonSerializer.SerializeToNode(item, options)!.WriteTo(writer, options);
        }
        writer.WriteEndArray();
    }
}
