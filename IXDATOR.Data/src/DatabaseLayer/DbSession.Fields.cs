/*
 * Field values and typed objects of a DbSession. A field value is stored under objId(16) fldId(16),
 * prefixed by ValueTyp.Val; an empty value is no value, so it removes the row.
 */
using System.Runtime.InteropServices;
using IXDATOR.Data.Model;

namespace IXDATOR.Data.DatabaseLayer;

public sealed partial class DbSession
{
    public void SetFldValue(Guid objId, Guid fldId, ReadOnlySpan<byte> value)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("SetFldValue");
        EnsureWritable();

        _l1Caching.MarkDataChanged();

        Span<byte> key = stackalloc byte[ValKeyLength];
        MemoryMarshal.Write(key, in objId);
        MemoryMarshal.Write(key[ObjKeyLength..], in fldId);

        if (value.IsEmpty)
        {
            Store.Delete(key);
            return;
        }

        using var scope = Arena.Scope();
        Span<byte> stored = Arena.AllocateSlice<byte>(value.Length + 1).Span;
        stored[0] = (byte)ValueTyp.Val;
        value.CopyTo(stored[1..]);
        Store.Put(key, stored);
    }

    private ReadOnlySpan<byte> GetFldValueInternal(Guid objId, Guid fldId, Arena arena)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("GetFldValue");

        Span<byte> key = stackalloc byte[ValKeyLength];
        MemoryMarshal.Write(key, in objId);
        MemoryMarshal.Write(key[ObjKeyLength..], in fldId);

        if (Store.Get(key, out var value) != ResultCode.Success || value.Length < 1)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        return arena.AllocateSlice(value[1..]);
    }

    /// <summary>
    /// The object as a T, when it exists and its type is T's type or derives from it.
    /// </summary>
    public bool TryGetObjFromGuid<T>(Guid objId, out T obj) where T : struct, ITransactionObject
    {
        obj = default;
        Guid typId = GetTypId(objId);
        if (typId == Guid.Empty)
        {
            return false;
        }

        if (typId != T.TypId)
        {
            if (!ModelCollection.TryGetById(typId, out EntityDefinition type)
                || !ModelCollection.TryGetById(T.TypId, out EntityDefinition wanted)
                || !type.IsSubtypeOf(wanted))
            {
                return false;
            }
        }

        obj.DbSession = this;
        obj.ObjId = objId;
        return true;
    }
}
