/*
 * Edits a ModelData without changing it: each method returns a new model with one list changed, or
 * the very same instance when nothing changed. Update and remove methods find an item by Guid
 * through ReplaceById or RemoveById. Those helpers hand back the original ImmutableArray when no
 * item matches or when the update callback returns the same object, and the callers detect that
 * with Equals and keep the old model. WithUpdatedField and WithUpdatedEntity build on this to
 * return the untouched ModelCollection when the edit did nothing, so callers can compare by
 * reference to see whether anything changed.
 */
using System;
using System.Collections.Immutable;

namespace IXDATOR.Data.Model;

internal static class ModelEdits
    {
        /// <summary>
        /// Only the first entity whose Id matches is passed to update. ImmutableArray.Equals
        /// compares the wrapped array by reference, so it is true exactly when ReplaceById returned
        /// its input unchanged.
        /// </summary>
        public static ModelData WithEntity(this ModelData model, Guid entityId, Func<EntityData, EntityData> update)
        {
            var typeDefinitions = ReplaceById(
                model.TypeDefinitions,
                entityId,
                e => e.Id,
                update);

            return typeDefinitions.Equals(model.TypeDefinitions)
                ? model
                : model with { TypeDefinitions = typeDefinitions };
        }

        public static ModelData WithField(this ModelData model, Guid fieldId, Func<FieldData, FieldData> update)
        {
            var fieldDefinitions = ReplaceById(
                model.FieldDefinitions,
                fieldId,
                f => f.Id,
                update);

            return fieldDefinitions.Equals(model.FieldDefinitions)
                ? model
                : model with { FieldDefinitions = fieldDefinitions };
        }

        public static ModelData WithReference(this ModelData model, Guid referenceId, Func<ReferenceData, ReferenceData> update)
        {
            var references = ReplaceById(
                model.References,
                referenceId,
                r => r.Id,
                update);

            return references.Equals(model.References)
                ? model
                : model with { References = references };
        }

        /// <summary>
        /// Keys are matched ordinally and case-sensitively, and only the first match is updated. If
        /// update returns the same instance, or no key matches, the original model is returned.
        /// </summary>
        public static ModelData WithFieldType(this ModelData model, string fieldTypeKey, Func<FieldTypeData, FieldTypeData> update)
        {
            for (var i = 0; i < model.CustomFieldTypes.Length; i++)
            {
                var fieldType = model.CustomFieldTypes[i];
                if (!string.Equals(fieldType.Key, fieldTypeKey, StringComparison.Ordinal))
                    continue;

                var updated = update(fieldType);
                return ReferenceEquals(updated, fieldType)
                    ? model
                    : model with
                    {
                        CustomFieldTypes = model.CustomFieldTypes.SetItem(i, updated)
                    };
            }

            return model;
        }
        
        /// <summary>
        /// Appends unconditionally, even if an entity with the same Id already exists, and always
        /// yields a new model. Afterwards the update and remove methods only reach the first entry
        /// with that Id.
        /// </summary>
        public static ModelData AddEntity(this ModelData model, EntityData entity)
        {
            return model with
            {
                TypeDefinitions = model.TypeDefinitions.Add(entity)
            };
        }
        
        public static ModelData AddReference(this ModelData model, ReferenceData reference)
        {
            return model with
            {
                References = model.References.Add(reference)
            };
        }
        
        public static ModelData AddField(this ModelData model, FieldData field)
        {
            return model with
            {
                FieldDefinitions = model.FieldDefinitions.Add(field)
            };
        }
        
        public static ModelData RemoveEntity(this ModelData model, Guid entityId)
        {
            var typeDefinitions = RemoveById(
                model.TypeDefinitions,
                entityId,
                e => e.Id);

            return typeDefinitions.Equals(model.TypeDefinitions)
                ? model
                : model with { TypeDefinitions = typeDefinitions };
        }
        
        public static ModelData RemoveField(this ModelData model, Guid fieldId)
        {
            var fieldDefinitions = RemoveById(
                model.FieldDefinitions,
                fieldId,
                f => f.Id);

            return fieldDefinitions.Equals(model.FieldDefinitions)
                ? model
                : model with { FieldDefinitions = fieldDefinitions };
        }
        
        public static ModelData RemoveReference(this ModelData model, Guid referenceId)
        {
            var references = RemoveById(
                model.References,
                referenceId,
                r => r.Id);

            return references.Equals(model.References)
                ? model
                : model with { References = references };
        }

        /// <summary>
        /// Removes only the first item whose id matches. With no match the same array comes back,
        /// which the Remove callers rely on to return the original model.
        /// </summary>
        private static ImmutableArray<T> RemoveById<T>(
            ImmutableArray<T> items,
            Guid id,
            Func<T, Guid> idOf)
            where T : class
        {
            for (var i = 0; i < items.Length; i++)
                if (idOf(items[i]) == id)
                    return items.RemoveAt(i);

            return items;
        }
        
        /// <summary>
        /// Applies update to the field inside the model read through field.Model.Data. It calls
        /// collection.WithModel only when WithField produced a new ModelData.
        /// </summary>
        public static ModelCollection WithUpdatedField(
            this ModelCollection collection,
            FieldDefinition field,
            Func<FieldData, FieldData> update)
        {
            var model = field.Model.Data;
            var updated = model.WithField(field.Id, update);

            return ReferenceEquals(updated, model)
                ? collection
                : collection.WithModel(updated);
        }

        public static ModelCollection WithUpdatedEntity(
            this ModelCollection collection,
            EntityDefinition entity,
            Func<EntityData, EntityData> update)
        {
            var model = entity.Model.Data;
            var updated = model.WithEntity(entity.Id, update);

            return ReferenceEquals(updated, model)
                ? collection
                : collection.WithModel(updated);
        }

        // Shared private helper for the Update methods
        private static ImmutableArray<T> ReplaceById<T>(
            ImmutableArray<T> items,
            Guid id,
            Func<T, Guid> idOf,
            Func<T, T> update)
            where T : class
        {
            // Example: with items [A, B, C] and B's id, an update returning B' gives SetItem(1,
            // B'), which is [A, B', C]. An update returning B itself gives back items unchanged,
            // so no new array is allocated.
            for (var i = 0; i < items.Length; i++)
                if (idOf(items[i]) == id)
                {
                    var updated = update(items[i]);
                    return ReferenceEquals(updated, items[i])
                        ? items
                        : items.SetItem(i, updated);
                }

            return items;
        }
    }
