using System.Buffers;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;

namespace IXDATOR.Data.DatabaseLayer;

/// <summary>
/// Saving objects as human readable json, and loading them back.
/// </summary>
///
/// <remarks>
/// Values are written with their raw json representation so they will be readable for humans, and they can be
/// edited manually. This also makes it usefull for importing objects from other sources, or to migrate objects between
/// environments, that are on different json schemas. Computed fields are not saved. Fields and references are named
/// by their keys, and references point to the other objects by their ids, to support the edits by hand.
/// </remarks>
///
/// <code>
/// {
///   "version": 1,
///   "objects": {
///     "5481754b-d5e2-45af-ae10-3e211dc25023": {
///       "$type": "domain",
///       "name": "Base Domain",
///       "description": "The root of all domains.",
///       "parent": "5f9c15c1-d0d4-45c9-91b8-21f49c78788e",
///       "authorityType": 1,
///       "readOnly": false,
///       "requiresAuth": false,
///       "targetsGlobal": false,
///       "deriveUsersForOther": true,
///       "allowCrossIndices": false,
///       "agentRestrictions": false,
///       "allowLocalDynamicObjects": false
///     }
///   }
/// }
/// </code>
///
/// <c>$type</c> is the full key of the object's entity. It always resolves to an exact entity.
internal static class JsonDump {

    /// <summary>
    /// The current dump version.
    /// </summary>
    public const int Version = 1;

    private const string VersionProperty = "version";
    private const string ObjectsProperty = "objects";
    private const string TypeProperty = "$type";

    /// <summary>
    /// Exports all objects of the model's database.
    /// </summary>
    public static string ExportAll(DbSession session, JsonDumpExportOptions options = default)
        => Export(session, session.EnumerateObjs().Select(x => x.ObjId), options);

    /// <summary>
    /// Exports the given objects.
    /// </summary>
    public static string Export(DbSession session, IEnumerable<Guid> objIds, JsonDumpExportOptions options = default) {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = options.Indented })) {
            writer.WriteStartObject();
            writer.WriteNumber(VersionProperty, Version);
            writer.WriteStartObject(ObjectsProperty);

            foreach (var objId in objIds) {
                if (!session.ModelCollection.TryGetById(session.GetTypId(objId), out Model.EntityDefinition? entity))
                    continue;

                writer.WriteStartObject(objId.ToString());
                writer.WriteString(TypeProperty, entity.FullKey);

                foreach (var field in entity.GetAllFieldDefinitions()) {
                    if (field.IsComputed || IsExcluded(options, field.Id))
                        continue;

                    using var lease = session.Arena.Scope();
                    var raw = session.GetFldValue(objId, field.Id, lease.Arena);
                    if (raw.Length == 0)
                        continue;

                    writer.WritePropertyName(field.FullKey);
                    field.FieldTypeInstance.WriteJson(writer, raw);
                }

                foreach (var reference in entity.GetAllReferenceFields()) {
                    if (IsExcluded(options, reference.Id))
                        continue;

                    WriteReference(writer, session, objId, reference);
                }

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static bool IsExcluded(JsonDumpExportOptions options, Guid fieldId)
        => options.ExcludedFields is { } excluded && Array.IndexOf(excluded, fieldId) >= 0;

    private static void WriteReference(Utf8JsonWriter writer, DbSession session, Guid objId, Model.ReferenceField reference) {
        var any = false;
        foreach (var aso in session.EnumerateAso(objId, reference.Id)) {
            if (!any) {
                writer.WritePropertyName(reference.FullKey);
                if (reference.RefType == RefType.Multiple)
                    writer.WriteStartArray();
                any = true;
            }

            writer.WriteStringValue(aso.ObjId.ToString());

            if (reference.RefType != RefType.Multiple)
                break;
        }

        if (any && reference.RefType == RefType.Multiple)
            writer.WriteEndArray();
    }

    /// <summary>
    /// Imports objects from a json dump.
    /// </summary>
    /// <returns>
    /// What was created, overwritten, or skipped, along with all issues.
    /// <para>
    /// Objects are <see cref="DbSession.CreateObj(Guid, Guid)">Created</see> first, and filled in afterwards, so
    /// references between the objects in the dump may reference any object in it, as well as existing ones.
    /// References are <see cref="DbSession.ClearAso(Guid, Guid)">cleared</see> first, then linked.
    /// </para>
    /// </returns>
    public static JsonDumpImportResult Import(DbSession session, string json, JsonDumpImportOptions options = default) {
        var result = new JsonDumpImportResult();
        if (session.IsReadOnly) {
            result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, default, null, "The session is read only."));
            return result;
        }

        JsonDocument document;
        try {
            document = JsonDocument.Parse(json);
        } catch (JsonException ex) {
            result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, default, null, $"Invalid JSON: {ex.Message}"));
            return result;
        }

        using (document) {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(ObjectsProperty, out var objects) || objects.ValueKind != JsonValueKind.Object) {
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, default, null, $"Expected an object with an '{ObjectsProperty}' property."));
                return result;
            }

            if (root.TryGetProperty(VersionProperty, out var version)) {
                if (!version.TryGetInt32(out var v) || v != Version) {
                    result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, default, null, $"Unsupported dump version {version}, expected {Version}."));
                    return result;
                }
            }

            var created = CreateObjects(session, objects, options, result);

            // clearing first, so single references are replaced, not stacked
            foreach (var (objId, _, entity) in created)
                foreach (var reference in entity.GetAllReferenceFields())
                    session.ClearAso(objId, reference.Id);

            foreach (var (objId, objJson, entity) in created)
                FillObject(session, objId, objJson, entity, result);
        }

        return result;
    }

    /// <summary>
    /// Reads the ids and types of the objects of the dump, and creates them.
    /// </summary>
    private static List<(Guid ObjId, JsonElement Object, Model.EntityDefinition Entity)> CreateObjects(
        DbSession session,
        JsonElement objects,
        JsonDumpImportOptions options,
        JsonDumpImportResult result
    ) {
        var created = new List<(Guid, JsonElement, Model.EntityDefinition)>();
        foreach (var property in objects.EnumerateObject()) {
            if (!Guid.TryParse(property.Name, out var objId)) {
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, default, property.Name, "Expected an object id."));
                continue;
            }

            var objJson = property.Value;
            if (objJson.ValueKind != JsonValueKind.Object) {
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, null, $"Expected an object, but was {objJson.ValueKind}."));
                continue;
            }

            if (!objJson.TryGetProperty(TypeProperty, out var typeJson) || typeJson.ValueKind != JsonValueKind.String) {
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, TypeProperty, $"Missing type."));
                continue;
            }

            var fullKey = typeJson.GetString()!;
            var entity = session.ModelCollection.GetByKey<Model.EntityDefinition>(fullKey);
            if (entity is null) {
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, TypeProperty, $"Unknown type '{fullKey}'."));
                continue;
            }

            var knownTypeId = session.GetTypId(objId);
            if (knownTypeId == Guid.Empty) {
                session.CreateObj(entity.Id, objId);
                result.Created.Add(objId);
                created.Add((objId, objJson, entity));
            } else if (knownTypeId != entity.Id) {
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, TypeProperty, $"The object already exists with a different type."));
            } else if (options.ExistingObjects == ExistingObjectBehavior.Overwrite) {
                result.Updated.Add(objId);
                created.Add((objId, objJson, entity));
            } else {
                result.Skipped.Add(objId);
            }
        }

        return created;
    }

    private static void FillObject(
        DbSession session,
        Guid objId,
        JsonElement objJson,
        Model.EntityDefinition entity,
        JsonDumpImportResult result
    ) {
        var fields = entity.GetAllFieldDefinitions();
        var references = entity.GetAllReferenceFields();

        foreach (var property in objJson.EnumerateObject()) {
            if (property.NameEquals(TypeProperty))
                continue;

            var item = session.ModelCollection.GetByKey<Model.IModelItem>(property.Name);
            if (item is not Model.FieldDefinition field || !fields.Contains(field))
                if (item is not Model.ReferenceField reference || !references.Contains(reference))
                    result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Warning, objId, property.Name, $"'{entity.FullKey}' has no field with this key."));
        }

        foreach (var field in fields) {
            if (field.IsComputed)
                continue;

            // unmentioned or null values become empty, so optional fields are just left out of the json
            if (!objJson.TryGetProperty(field.FullKey, out var valueJson) || valueJson.ValueKind == JsonValueKind.Null) {
                session.SetFldValue(objId, field.Id, []);
                continue;
            }

            try {
                session.SetFldValue(objId, field.Id, field.FieldTypeInstance.ReadJson(valueJson));
            } catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or OverflowException or ArgumentException) {
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, field.FullKey, $"Could not read the value: {ex.Message}"));
            }
        }

        foreach (var reference in references) {
            if (!objJson.TryGetProperty(reference.FullKey, out var value) || value.ValueKind == JsonValueKind.Null)
                continue;

            if (value.ValueKind == JsonValueKind.Array && reference.RefType == RefType.Multiple) {
                foreach (var item in value.EnumerateArray())
                    LinkReference(session, objId, reference, item, result);
            } else if (value.ValueKind == JsonValueKind.String && reference.RefType != RefType.Multiple) {
                LinkReference(session, objId, reference, value, result);
            } else {
                var expected = reference.RefType == RefType.Multiple ? "an array of object ids" : "an object id";
                result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, reference.FullKey, $"Expected {expected}, but was {value.ValueKind}."));
            }
        }
    }

    private static void LinkReference(DbSession session, Guid objId, Model.ReferenceField reference, JsonElement target, JsonDumpImportResult result) {
        if (target.ValueKind != JsonValueKind.String || !Guid.TryParse(target.GetString(), out var otherId)) {
            result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, reference.FullKey, $"Expected an object id, but was '{target}'."));
            return;
        }

        if (!session.ModelCollection.TryGetById(session.GetTypId(otherId), out Model.EntityDefinition? otherType)) {
            result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, reference.FullKey, $"The referenced object {otherId} does not exist."));
            return;
        }

        if (!otherType.IsSubtypeOf(reference.OtherEntity)) {
            result.Issues.Add(new JsonDumpIssue(JsonDumpIssueSeverity.Error, objId, reference.FullKey, $"The referenced object {otherId} is a '{otherType.FullKey}', not a '{reference.OtherEntity.FullKey}'."));
            return;
        }

        session.LinkAso(objId, reference.Id, otherId, reference.OtherId);
    }
}

/// <summary>
/// What came out of an import.
/// </summary>
internal sealed class JsonDumpImportResult {

    public List<Guid> Created { get; } = [];

    /// <summary>
    /// Existed before, and was <see cref="ExistingObjectBehavior.Overwrite">overwritten</see>.
    /// </summary>
    public List<Guid> Updated { get; } = [];

    /// <summary>
    /// Existed before, and was skipped.
    /// </summary>
    public List<Guid> Skipped { get; } = [];

    public List<JsonDumpIssue> Issues { get; } = [];

    /// <summary>
    /// If there is any <see cref="JsonDumpIssueSeverity.Error"/>, this refers to an incomplete result,
    /// as anything could already be written by the time it is discovered.
    /// </summary>
    public bool HasErrors => Issues.Any(x => x.Severity is JsonDumpIssueSeverity.Error);
}
