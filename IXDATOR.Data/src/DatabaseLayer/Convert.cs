/*
 * Plain value types for the database layer: ids paired with index handles, per-object field
 * caches, fixed-layout key structs for the L1 store, and the enums that tag values, history events
 * and changes.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IXDATOR.Data.Model;

namespace IXDATOR.Data.DatabaseLayer;

internal struct Obj
{
    public Guid Guid;
    public ObjHandle Handle;
}

internal struct Fld
{
    public Guid Guid;
    public FldHandle Handle;
}

internal struct ObjEntry
{
    public Guid ObjId;
    public int Generation;
    public Slice<FldCachedData> FldCachedData;
    public Obj EntityDefinition;
}

internal struct ObjHandle { public int Idx; }

internal struct FldCachedData
{
    public bool HasData;
    public InnerDataStruct InnerData;
    /// <summary>
    /// Value, Obj and Objs all start at offset 0 and share the same storage, so only the member
    /// that matches how the field was written holds meaningful data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InnerDataStruct
    {
        [FieldOffset(0)]
        public Slice<byte> Value;
        [FieldOffset(0)]
        public Obj Obj;
        [FieldOffset(0)]
        public Slice<Obj> Objs;
    }
}

internal struct FldEntry
{
    public Guid FldId;
    public int Generation;
    public int FieldIdx;
}

internal struct FldHandle { public int Idx; }

internal enum ResultCode
{
    Success,
    NotFound
}

internal struct Slot
{
    public int KeyLength;
    public int ValueLength;
}

[StructLayout(LayoutKind.Explicit)]
internal struct ObjValue
{
    [FieldOffset(0)]
    public ValueTyp ValueTyp;

    /// <summary>
    /// TypId begins at byte 1, directly after the one-byte ValueTyp tag, with no alignment padding
    /// between them.
    /// </summary>
    [FieldOffset(1)]
    public Guid TypId;
}

/// <summary>
/// Pack = 1 leaves no padding, so this key is the Kind byte followed by the 16 id bytes, 17 bytes
/// in all; the leading Kind byte keeps the key families apart.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct L1ObjKey
{
    public L1Kind Kind;
    public Guid ObjId;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct L1FldKey
{
    public L1Kind Kind;
    public Guid ObjId;
    public Guid FldId;
}

/// <summary>
/// Packed like the other keys: Kind, two ids and the int Index take 1 + 16 + 16 + 4 = 37 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct L1AsoStepKey
{
    public L1Kind Kind;
    public Guid ObjId;
    public Guid FldId;
    public int Index;
}

internal enum L1Kind : byte { TypId, FldValue, SingleAso, AsoStep, AsoCount }

internal enum HistoryEventType : byte
{
    ObjCreated,
    ObjDeleted,
    FldChanged,
    AsoAdded,
    AsoRemoved,
}

/// <summary>Why an L1 lookup missed.</summary>
internal enum L1MissReason : byte
{
    None = 0,
    DataChanged = 1,
    StaleVersion = 2,
    NoRecording = 3,
    SequenceChanged = 4
}

internal enum ValueFlag : byte
{
    AddModify = 0,
    Delete = 1,
}

internal enum ValueTyp : byte
{
    Obj,
    Aso,
    Val
}

internal enum ChangeType : byte
{
    ObjCreated,
    ObjDeleted,
    AsoAdded,
    AsoRemoved,
    FldChanged
}
