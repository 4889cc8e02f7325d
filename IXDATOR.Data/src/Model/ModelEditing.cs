/*
 * Builds ModelEdit values and replays them against models. The factory methods store an entity,
 * field or reference as ModelJson text in Payload and give remove edits an empty payload.
 * Model-level edits carry a ModelData with only the name, key, version and imported keys set.
 * ApplyEdits walks a batch in order, keeping staged ModelData per key and a set of removed keys,
 * so each edit sees the effects of the ones before it; it builds a new ModelCollection only after
 * the whole batch has passed. Apply performs one entity, field or reference edit on a single
 * ModelData, and Changed turns an unchanged result into a missing-target error.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace IXDATOR.Data.Model;

internal static class ModelEditing
{
    public static ModelEdit UpdateField(string modelKey, FieldData field) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.UpdateField,
        TargetId = field.Id,
        Payload = ModelJson.Serialize(field),
    };

    public static ModelEdit AddField(string modelKey, FieldData field) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.AddField,
        TargetId = field.Id,
        Payload = ModelJson.Serialize(field),
    };

    /// <summary>
    /// Remove edits name their target only by TargetId; Apply never reads their empty payload.
    /// </summary>
    public static ModelEdit RemoveField(string modelKey, Guid fieldId) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.RemoveField,
        TargetId = fieldId,
        Payload = "",
    };

    public static ModelEdit UpdateEntity(string modelKey, EntityData entity) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.UpdateEntity,
        TargetId = entity.Id,
        Payload = ModelJson.Serialize(entity),
    };

    public static ModelEdit AddEntity(string modelKey, EntityData entity) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.AddEntity,
        TargetId = entity.Id,
        Payload = ModelJson.Serialize(entity),
    };

    public static ModelEdit RemoveEntity(string modelKey, Guid entityId) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.RemoveEntity,
        TargetId = entityId,
        Payload = "",
    };

    public static ModelEdit UpdateReference(string modelKey, ReferenceData reference) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.UpdateReference,
        TargetId = reference.Id,
        Payload = ModelJson.Serialize(reference),
    };

    public static ModelEdit AddReference(string modelKey, ReferenceData reference) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.AddReference,
        TargetId = reference.Id,
        Payload = ModelJson.Serialize(reference),
    };

    public static ModelEdit RemoveReference(string modelKey, Guid referenceId) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.RemoveReference,
        TargetId = referenceId,
        Payload = "",
    };

    /// <summary>
    /// TargetId stays at its default here, since a model edit is addressed by ModelKey alone.
    /// ToArray makes a fresh array, so wrapping it with AsImmutableArray without a copy leaves no
    /// other holder that could change it.
    /// </summary>
    public static ModelEdit AddModel(
        string modelKey,
        string name,
        IEnumerable<string>? importedModelKeys = null,
        int version = 0)
        => new ModelEdit
        {
            ModelKey = modelKey,
            Kind = ModelEditKind.AddModel,
            Payload = ModelJson.Serialize(new ModelData
            {
                Name = name,
                Key = modelKey,
                Version = version,
                ImportedModelKeys = ImmutableCollectionsMarshal.AsImmutableArray(
                    (importedModelKeys ?? Array.Empty<string>()).ToArray()),
            }),
        };

    public static ModelEdit RemoveModel(string modelKey) => new ModelEdit
    {
        ModelKey = modelKey,
        Kind = ModelEditKind.RemoveModel,
        Payload = "",
    };

    /// <summary>
    /// ApplyEdits copies only Name, Version and ImportedModelKeys from this payload, so the
    /// target's entities, fields and references survive an update. Unlike AddModel,
    /// importedModelKeys must not be null.
    /// </summary>
    public static ModelEdit UpdateModel(
        string modelKey,
        string name,
        IEnumerable<string> importedModelKeys,
        int version)
        => new ModelEdit
        {
            ModelKey = modelKey,
            Kind = ModelEditKind.UpdateModel,
            Payload = ModelJson.Serialize(new ModelData
            {
                Name = name,
                Key = modelKey,
                Version = version,
                ImportedModelKeys = ImmutableCollectionsMarshal.AsImmutableArray(importedModelKeys.ToArray()),
            }),
        };

    /// <summary>
    /// Edits apply in list order, and a failing edit throws InvalidDataException before any new
    /// collection is built, so a batch yields either a whole new collection or none. The result
    /// keeps the input's surviving models in their original order, with staged data replacing
    /// theirs. Models new to the collection are appended after them.
    /// </summary>
    public static ModelCollection ApplyEdits(this ModelCollection collection, IReadOnlyList<ModelEdit> edits)
    {
        // New data for existing models, and models that the collection does not know.
        var updatedByKey = new Dictionary<string, ModelData>(StringComparer.Ordinal);
        // Keys removed in this batch; they hide models still present in the collection.
        var removedKeys = new HashSet<string>(StringComparer.Ordinal);

        foreach (var edit in edits)
        {
            switch (edit.Kind)
            {
                case ModelEditKind.AddModel:
                {
                    var data = ModelJson.Deserialize<ModelData>(edit.Payload);

                    if (ExistsByKey(edit.ModelKey))
                    {
                        throw new InvalidDataException($"There is already a model '{edit.ModelKey}'.");
                    }

                    // Re-adding a key removed earlier in the batch must clear it from removedKeys.
                    // Example: RemoveModel "a" then AddModel "a" leaves removedKeys empty and
                    // updatedByKey["a"] holding the new data, so the rebuild below puts the new
                    // "a" at the old model's position.
                    removedKeys.Remove(edit.ModelKey);
                    updatedByKey[edit.ModelKey] = data;

                    break;
                }

                case ModelEditKind.RemoveModel:
                {
                    if (!ExistsByKey(edit.ModelKey))
                    {
                        throw new InvalidDataException($"There is no model '{edit.ModelKey}'.");
                    }

                    // Dropping staged data means a model added and then removed in one batch
                    // leaves no trace, while removedKeys keeps a collection model out of the
                    // result.
                    updatedByKey.Remove(edit.ModelKey);
                    removedKeys.Add(edit.ModelKey);

                    break;
                }

                case ModelEditKind.UpdateModel:
                {
                    var data = ModelJson.Deserialize<ModelData>(edit.Payload);
                    // The with-expression starts from the current staged or stored data, so
                    // earlier edits in the batch and the model's entities, fields and references
                    // are kept.
                    updatedByKey[edit.ModelKey] = DataFor(edit.ModelKey) with
                    {
                        Name = data.Name,
                        Version = data.Version,
                        ImportedModelKeys = data.ImportedModelKeys,
                    };

                    break;
                }

                default:

                    // Every other kind is an item edit, which Apply performs on the model's
                    // current data; unknown kinds throw there.
                    updatedByKey[edit.ModelKey] = DataFor(edit.ModelKey).Apply(edit);

                    break;
            }
        }

        // The capacity is an upper bound: the sources plus every staged key.
        var updatedModels = ImmutableArray.CreateBuilder<ModelData>(collection.Sources.Length + updatedByKey.Count);

        foreach (var model in collection.Sources)
        {
            if (!removedKeys.Contains(model.Key))
            {
                updatedModels.Add(updatedByKey.TryGetValue(model.Key, out var updated)
                    ? updated
                    : model);
            }
        }

        // Staged keys the collection lacks are new models; sorting them ordinally makes their
        // order independent of dictionary enumeration.
        foreach (var key in updatedByKey.Keys
                     .Where(x => !collection.TryGetModel(x, out _))
                     .OrderBy(x => x, StringComparer.Ordinal))
        {
            updatedModels.Add(updatedByKey[key]);
        }

        return ModelCollection.Create(updatedModels.ToImmutable(), collection.FieldTypeResolver);

        // Removal in this batch wins over both staged data and the collection.
        bool ExistsByKey(string key)
        {
            return !removedKeys.Contains(key)
                   && (updatedByKey.ContainsKey(key) || collection.TryGetModel(key, out _));
        }

        // There may already be data here, because of model updates.
        ModelData DataFor(string key)
        {
            // Editing a removed model is an error rather than a silent revival; only AddModel
            // brings the key back.
            if (removedKeys.Contains(key))
            {
                throw new InvalidDataException($"Model '{key}' was removed earlier in this batch.");
            }

            if (updatedByKey.TryGetValue(key, out var updated))
            {
                return updated;
            }

            return collection.TryGetModel(key, out var model)
                ? model.Data
                : throw new InvalidDataException($"There is no model '{key}'.");
        }
    }

    // Produces the model of one edit, given its current model.
    //
    // Add fails when the id is already there; update and remove fail when the id
    // is missing.
    public static ModelData Apply(this ModelData model, ModelEdit edit)
    {
        switch (edit.Kind)
        {
            case ModelEditKind.UpdateEntity:
            {
                var payload = ModelJson.Deserialize<EntityData>(edit.Payload);
                // The payload replaces the stored entity wholesale; Changed treats an unchanged
                // model instance as a missing TargetId.
                return Changed(model, model.WithEntity(edit.TargetId, _ => payload), edit, "entity");
            }

            case ModelEditKind.AddEntity:
            {
                var payload = ModelJson.Deserialize<EntityData>(edit.Payload);

                // The duplicate check uses the id inside the payload, which the factory methods
                // also copy to TargetId.
                if (model.TypeDefinitions.Any(e => e.Id == payload.Id))
                {
                    throw new InvalidDataException($"Model '{edit.ModelKey}' already has entity {payload.Id}.");
                }

                return model.AddEntity(payload);
            }

            case ModelEditKind.RemoveEntity:
                return Changed(model, model.RemoveEntity(edit.TargetId), edit, "entity");

            case ModelEditKind.UpdateField:
            {
                var payload = ModelJson.Deserialize<FieldData>(edit.Payload);
                return Changed(model, model.WithField(edit.TargetId, _ => payload), edit, "field");
            }

            case ModelEditKind.AddField:
            {
                var payload = ModelJson.Deserialize<FieldData>(edit.Payload);

                if (model.FieldDefinitions.Any(f => f.Id == payload.Id))
                {
                    throw new InvalidDataException($"Model '{edit.ModelKey}' already has field {payload.Id}.");
                }

                return model.AddField(payload);
            }

            case ModelEditKind.RemoveField:
                return Changed(model, model.RemoveField(edit.TargetId), edit, "field");

            case ModelEditKind.UpdateReference:
            {
                var payload = ModelJson.Deserialize<ReferenceData>(edit.Payload);
                return Changed(model, model.WithReference(edit.TargetId, _ => payload), edit, "reference");
            }

            case ModelEditKind.AddReference:
            {
                var payload = ModelJson.Deserialize<ReferenceData>(edit.Payload);

                if (model.References.Any(r => r.Id == payload.Id))
                {
                    throw new InvalidDataException($"Model '{edit.ModelKey}' already has reference {payload.Id}.");
                }

                return model.AddReference(payload);
            }

            case ModelEditKind.RemoveReference:
                return Changed(model, model.RemoveReference(edit.TargetId), edit, "reference");

            default:
                // AddModel, RemoveModel and UpdateModel also land here, since ApplyEdits handles
                // them before it calls Apply.
                throw new InvalidDataException($"Unknown model edit kind '{edit.Kind}'.");
        }
    }

    /// <summary>
    /// Reference identity, not content, decides the outcome: a result that is the same instance as
    /// before is reported as a missing id, and any other instance is accepted.
    /// </summary>
    private static ModelData Changed(ModelData before, ModelData after, ModelEdit edit, string what)
        => ReferenceEquals(after, before)
            ? throw new InvalidDataException($"Model '{edit.ModelKey}' has no {what} {edit.TargetId}.")
            : after;
}
