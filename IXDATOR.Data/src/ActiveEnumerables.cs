/*
 * Holds a serializable yes/no filter and an enumerator that wraps an AsoFldEnumerator. Each record
 * it yields becomes a T value that carries the same DbSession and the record's ObjId.
 */
#pragma warning disable CS9113
using IXDATOR.Data.DatabaseLayer;
using MemoryPack;
using System.Collections.Concurrent;
using System.Collections;

namespace IXDATOR.Data;

[MemoryPackable]
public sealed partial class BooleanSearchFilter 
{
    public bool Value = true;
}

public struct AssoCollectionEnumerator<T>(DbSession dbSession, AsoFldEnumerator asoFldEnumerator) : IEnumerator<T> where T : struct, ITransactionObject
{
    private readonly DbSession _dbSession = dbSession;
    private AsoFldEnumerator _asoFldEnumerator = asoFldEnumerator;
    private T _current;

    public void Dispose()
    {
        _asoFldEnumerator.Dispose();
    }

    public bool MoveNext()
    {
        bool result = _asoFldEnumerator.MoveNext();
        if (result)
        {
            // Resetting to default first means no field set on the previous item carries over into
            // the next one.
            _current = default;
            _current.DbSession = _dbSession;
            _current.ObjId = _asoFldEnumerator.Current.ObjId;
        }
        return result;
    }

    public void Reset()
    {
        // The wrapped enumerator offers no rewind, so a new enumerator is needed to start again.
        throw new NotSupportedException();
    }

    public T Current => _current;
    T IEnumerator<T>.Current => _current;
    object System.Collections.IEnumerator.Current => _current;
}
