/*
 * Defines the change records a commit stores, in a form MemoryPack can serialize. A HistoryCommit
 * groups HistoryEvent values by the Guid of the object they concern, so no event carries an object
 * id of its own. Every kind of event uses the same flat struct, and the static factories set only
 * the fields that kind needs, leaving the rest as Guid.Empty or "".
 */
using MemoryPack;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace IXDATOR.Data.DatabaseLayer;

[MemoryPackable(GenerateType.Object)]
internal readonly partial struct HistoryEvent
{
    public readonly HistoryEventType Type;
    public readonly Guid FldId;
    /// <summary>
    /// ObjBId and FldBId are set only by AsoAdded and AsoRemoved, where they name the object and
    /// field at the other end of the link.
    /// </summary>
    public readonly Guid ObjBId;
    public readonly Guid FldBId;
    public readonly string OldValue;
    public readonly string NewValue;

    // Only for ObjCreated
    public readonly Guid TypId;

    /// <summary>
    /// Private, so events are built only through the factories and unused fields are always empty.
    /// </summary>
    private HistoryEvent(HistoryEventType type, Guid fldId, Guid objBId, Guid fldBId, string oldValue, string newValue, Guid typId)
    {
        Type = type;
        FldId = fldId;
        ObjBId = objBId;
        FldBId = fldBId;
        OldValue = oldValue;
        NewValue = newValue;
        TypId = typId;
    }

    public static HistoryEvent ObjCreated(Guid typId) =>
        new(HistoryEventType.ObjCreated, Guid.Empty, Guid.Empty, Guid.Empty, "", "", typId);

    public static HistoryEvent ObjDeleted() =>
        new(HistoryEventType.ObjDeleted, Guid.Empty, Guid.Empty, Guid.Empty, "", "", Guid.Empty);

    public static HistoryEvent FldChanged(Guid fldId, string oldValue, string newValue) =>
        new(HistoryEventType.FldChanged, fldId, Guid.Empty, Guid.Empty, oldValue, newValue, Guid.Empty);

    public static HistoryEvent AsoAdded(Guid fldAId, Guid objBId, Guid fldBId) =>
        new(HistoryEventType.AsoAdded, fldAId, objBId, fldBId, "", "", Guid.Empty);

    public static HistoryEvent AsoRemoved(Guid fldAId, Guid objBId, Guid fldBId) =>
        new(HistoryEventType.AsoRemoved, fldAId, objBId, fldBId, "", "", Guid.Empty);
}

[MemoryPackableAttribute(GenerateType.Object)]
internal sealed partial class HistoryCommit
{
    public required IncrementalId CommitId;
    public required DateTime TimestampUtc;
    public required Guid UserId;
    public required Dictionary<Guid, List<HistoryEvent>> EventsByObject;
}
