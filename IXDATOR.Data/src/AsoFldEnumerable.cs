/*
 * The objects an object's reference field links to, read from its association rows: keys of
 * objId(16) fldId(16) otherObjId(16) otherFldId(16) under the objId, fldId prefix. Each step is kept
 * in the L1 cache, so a later pass that walks the same links reads them from there.
 */
using System.Collections;
using System.Runtime.InteropServices;
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Data;

public readonly struct AsoFldEnumerable : IEnumerable<Obj>
{
    private readonly TransactionalKvStore.Cursor _cursor;
    private readonly Guid _objId;
    private readonly Guid _fldId;
    private readonly L1Caching _caching;

    internal AsoFldEnumerable(TransactionalKvStore.Cursor cursor, Guid objId, Guid fldId, L1Caching caching)
    {
        _cursor = cursor;
        _objId = objId;
        _fldId = fldId;
        _caching = caching;
    }

    public AsoFldEnumerator GetEnumerator() => new(_cursor, _objId, _fldId, _caching);

    IEnumerator<Obj> IEnumerable<Obj>.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public struct AsoFldEnumerator : IEnumerator<Obj>
{
    private const int AsoKeyLength = 64;

    private readonly TransactionalKvStore.Cursor _cursor;
    private readonly Guid _objId;
    private readonly Guid _fldId;
    private readonly L1Caching _caching;
    private int _index;
    // How many rows the cursor has been moved over; -1 before it was placed.
    private int _cursorIndex;
    private Obj _current;

    internal AsoFldEnumerator(TransactionalKvStore.Cursor cursor, Guid objId, Guid fldId, L1Caching caching)
    {
        _cursor = cursor;
        _objId = objId;
        _fldId = fldId;
        _caching = caching;
        _index = -1;
        _cursorIndex = -1;
    }

    public Obj Current => _current;

    object IEnumerator.Current => _current;

    public bool MoveNext()
    {
        _index++;
        var key = new L1AsoStepKey { Kind = L1Kind.AsoStep, ObjId = _objId, FldId = _fldId, Index = _index };
        if (!_caching.TryGetValue(key, out (bool Found, Guid ObjId) step))
        {
            step = ReadStep();
            _caching.Insert(key, step);
        }

        _current = new Obj { ObjId = step.ObjId };
        return step.Found;
    }

    /// <summary>
    /// Reads the row at the current index from the store.
    /// </summary>
    private (bool, Guid) ReadStep()
    {
        Span<byte> prefix = stackalloc byte[32];
        MemoryMarshal.Write(prefix, in _objId);
        MemoryMarshal.Write(prefix[16..], in _fldId);

        KvEntry entry;
        if (_cursorIndex < 0)
        {
            _cursor.SetRange(prefix);
            entry = SkipValueRow(_cursor.GetCurrent(), prefix);
            _cursorIndex = 0;
        }
        else
        {
            entry = _cursor.GetCurrent();
        }

        while (_cursorIndex < _index && InRange(entry, prefix))
        {
            entry = SkipValueRow(_cursor.Next(), prefix);
            _cursorIndex++;
        }

        return InRange(entry, prefix) ? (true, MemoryMarshal.Read<Guid>(entry.Key[32..])) : (false, Guid.Empty);
    }

    private static bool InRange(KvEntry entry, scoped ReadOnlySpan<byte> prefix)
        => entry.ResultCode == ResultCode.Success && entry.Key.StartsWith(prefix);

    // The field's own value row shares the prefix and sorts first: it is passed over.
    private KvEntry SkipValueRow(KvEntry entry, scoped ReadOnlySpan<byte> prefix)
    {
        while (InRange(entry, prefix) && entry.Key.Length != AsoKeyLength)
            entry = _cursor.Next();
        return entry;
    }

    public void Reset() => throw new NotSupportedException();

    public void Dispose() => _cursor.Dispose();
}
