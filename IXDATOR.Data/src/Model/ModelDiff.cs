using System.Collections.Immutable;

namespace IXDATOR.Data.Model;

// Turns two revisions of the same model into the edits that get there from `from`.
//
// Returns a reason rather than edits when the revisions cannot be compared.
internal static class ModelDiff
{
    public static (ImmutableArray<ModelEdit> Edits, string? IncomparableReason) Between(ModelData from, ModelData to)
    {
        if (!string.Equals(from.Key, to.Key, StringComparison.Ordinal))
        {
            return ([], $"Cannot diff model '{from.Key}' against '{to.Key}'.");
        }

        if (!from.CustomFieldTypes.SequenceEqual(to.CustomFieldTypes))
        {
            return ([], $"Model '{from.Key}' changed its custom field types, which no edit can express.");
        }

        if (!from.CustomControls.SequenceEqual(to.CustomControls) || !from.Trees.SequenceEqual(to.Trees))
        {
            return ([], $"Model '{from.Key}' changed its custom controls or trees, which no edit can express.");
        }

        var edits = ImmutableArray.CreateBuilder<ModelEdit>();
        var key = to.Key;

        if (!string.Equals(from.Name, to.Name, StringComparison.Ordinal)
            || from.Version != to.Version
            || !from.ImportedModelKeys.SequenceEqual(to.ImportedModelKeys, StringComparer.Ordinal))
        {
            edits.Add(ModelEditing.UpdateModel(
                key,
                to.Name,
                to.ImportedModelKeys,
                to.Version));
        }

        var fromEntities = from.TypeDefinitions.ToDictionary(x => x.Id);
        var toEntities = to.TypeDefinitions.ToDictionary(x => x.Id);
        var fromFields = from.FieldDefinitions.ToDictionary(x => x.Id);
        var toFields = to.FieldDefinitions.ToDictionary(x => x.Id);
        var fromReferences = from.References.ToDictionary(x => x.Id);
        var toReferences = to.References.ToDictionary(x => x.Id);

        // Add and update in hierarchical order: entities before their fields, fields
        // before the references that connect them, so that a replay in order always
        // finds the parents its children need.
        foreach (var entity in to.TypeDefinitions)
        {
            if (!fromEntities.TryGetValue(entity.Id, out var old))
            {
                edits.Add(ModelEditing.AddEntity(key, entity));
            }
            else if (old != entity)
            {
                edits.Add(ModelEditing.UpdateEntity(key, entity));
            }
        }

        foreach (var field in to.FieldDefinitions)
        {
            if (!fromFields.TryGetValue(field.Id, out var old))
            {
                edits.Add(ModelEditing.AddField(key, field));
            }
            else if (old != field)
            {
                edits.Add(ModelEditing.UpdateField(key, field));
            }
        }

        foreach (var reference in to.References)
        {
            if (!fromReferences.TryGetValue(reference.Id, out var old))
            {
                edits.Add(ModelEditing.AddReference(key, reference));
            }
            else if (old != reference)
            {
                edits.Add(ModelEditing.UpdateReference(key, reference));
            }
        }

        // Remove in reverse order: a reference before the fields it joins, fields
        // before the entities that own them.
        foreach (var reference in from.References)
        {
            if (!toReferences.ContainsKey(reference.Id))
            {
                edits.Add(ModelEditing.RemoveReference(key, reference.Id));
            }
        }

        foreach (var field in from.FieldDefinitions)
        {
            if (!toFields.ContainsKey(field.Id))
            {
                edits.Add(ModelEditing.RemoveField(key, field.Id));
            }
        }

        foreach (var entity in from.TypeDefinitions)
        {
            if (!toEntities.ContainsKey(entity.Id))
            {
                edits.Add(ModelEditing.RemoveEntity(key, entity.Id));
            }
        }

        return (edits.ToImmutable(), null);
    }
}
