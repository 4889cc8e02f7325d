/*
 * The helpers the entity structs call for their single references and casts, usable as static
 * methods or as extensions on DbSession. A reference is read as a handle on the same session, and
 * written through the session together with the field on the other side of the link.
 */
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.BaseModel.Entities;

public static class GeneratedCodeHelper
{
    /// <summary>
    /// The target of a single reference. With no target the handle keeps the session and an empty
    /// id, so reading its fields gives empty values.
    /// </summary>
    public static T GetAssoc<T>(this DbSession session, Guid objId, Guid fldId)
        where T : struct, ITransactionObject
    {
        return new T { DbSession = session, ObjId = session.GetSingleAsoValue(objId, fldId) ?? Guid.Empty };
    }

    public static T? GetNullableAssoc<T>(this DbSession session, Guid objId, Guid fldId)
        where T : struct, ITransactionObject
    {
        return session.GetSingleAsoValue(objId, fldId) is { } target
            ? new T { DbSession = session, ObjId = target }
            : null;
    }

    /// <summary>
    /// Links objId's field to target, replacing the former target; Guid.Empty clears the field.
    /// </summary>
    public static void SetAssoc(this DbSession session, Guid objId, Guid fldId, Guid target, Guid otherFldId)
    {
        session.SetSingleAso(objId, fldId, target == Guid.Empty ? null : target, otherFldId);
    }

    /// <summary>
    /// Whether an object of type typId may be seen as baseTypId: the same type or one derived from
    /// it in the session's model.
    /// </summary>
    public static bool IsAssignableFrom(this DbSession session, Guid baseTypId, Guid typId)
    {
        ModelCollection models = session.ModelCollection;
        return models.TryGetById(typId, out EntityDefinition type)
            && models.TryGetById(baseTypId, out EntityDefinition baseType)
            && type.IsSubtypeOf(baseType);
    }
}
