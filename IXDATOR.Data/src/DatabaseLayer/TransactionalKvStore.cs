/*
 * A key-value view of one LightningDB database: a read transaction gives the committed base, and a
 * ChangeSet overlays the puts and deletes not committed yet. Reads and cursors see the overlay over
 * the base, in LightningDB's key order; Commit writes the overlay in a write transaction. A read-only
 * store has no change set and refuses writes.
 */
using LightningDB;

namespace IXDATOR.Data.DatabaseLayer;

/// <summary>
/// One entry as a cursor shows it.
/// </summary>
internal readonly ref struct KvEntry
{
    public readonly ResultCode ResultCode;
    public readonly ReadOnlySpan<byte> Key;
    public readonly ReadOnlySpan<byte> Value;

    public KvEntry(ResultCode resultCode, ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        ResultCode = resultCode;
        Key = key;
        Value = value;
    }

    public static KvEntry NotFound => new(ResultCode.NotFound, default, default);

    public void Deconstruct(out ResultCode resultCode, out ReadOnlySpan<byte> key, out ReadOnlySpan<byte> value)
    {
        resultCode = ResultCode;
        key = Key;
        value = Value;
    }
}

internal sealed class TransactionalKvStore : IDisposable
{
    private readonly LightningEnvironment _environment;
    private readonly LightningDatabase _database;
    private LightningTransaction _base;
    private LightningCursor _baseCursor;

    public TransactionalKvStore(LightningEnvironment environment, LightningDatabase database, Arena changeSetArena, bool readOnly = false)
    {
        _environment = environment;
        _database = database;
        _base = environment.BeginTransaction(TransactionBeginFlags.ReadOnly);
        _baseCursor = _base.CreateCursor(database);
        IsReadOnly = readOnly;
        ChangeSet = readOnly ? null : new ChangeSet(changeSetArena);
    }

    public bool IsReadOnly { get; }

    /// <summary>
    /// The uncommitted changes; null on a read-only store.
    /// </summary>
    public ChangeSet? ChangeSet { get; }

    public Cursor CreateCursor() => new(this);

    public ResultCode Get(ReadOnlySpan<byte> key, out ReadOnlySpan<byte> value)
    {
        if (ChangeSet != null && ChangeSet.TryGet(key, out var flag, out value))
        {
            return flag == ValueFlag.AddModify ? ResultCode.Success : ResultCode.NotFound;
        }

        return GetBase(key, out value);
    }

    public ResultCode Put(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        Writable().Set(key, ValueFlag.AddModify, value);
        return ResultCode.Success;
    }

    /// <summary>
    /// Records a change as a change set carries it: the key ends with its <see cref="ValueFlag"/>.
    /// </summary>
    public ResultCode PutRaw(ReadOnlySpan<byte> keyWithFlag, ReadOnlySpan<byte> value)
    {
        var flag = (ValueFlag)keyWithFlag[^1];
        Writable().Set(keyWithFlag[..^1], flag, flag == ValueFlag.Delete ? default : value);
        return ResultCode.Success;
    }

    /// <summary>
    /// Deletes a key; NotFound when it wasn't there.
    /// </summary>
    public ResultCode Delete(ReadOnlySpan<byte> key)
    {
        var changeSet = Writable();
        if (Get(key, out _) != ResultCode.Success)
            return ResultCode.NotFound;

        if (GetBase(key, out _) == ResultCode.Success)
            changeSet.Set(key, ValueFlag.Delete, default);
        else
            changeSet.Remove(key);
        return ResultCode.Success;
    }

    /// <summary>
    /// True when the key was added by the uncommitted changes.
    /// </summary>
    public bool IsNew(ReadOnlySpan<byte> key)
        => ChangeSet != null
           && ChangeSet.TryGet(key, out var flag, out _) && flag == ValueFlag.AddModify
           && GetBase(key, out _) != ResultCode.Success;

    /// <summary>
    /// Moves the base onto the latest committed state.
    /// </summary>
    /// <returns>True when the base changed.</returns>
    public bool UpdateFromBase()
    {
        var latest = _environment.BeginTransaction(TransactionBeginFlags.ReadOnly);
        if (latest.Id == _base.Id)
        {
            latest.Dispose();
            return false;
        }

        _baseCursor.Dispose();
        _base.Dispose();
        _base = latest;
        _baseCursor = _base.CreateCursor(_database);
        return true;
    }

    /// <summary>
    /// Writes the uncommitted changes into the given write transaction.
    /// </summary>
    public void Commit(LightningTransaction transaction)
    {
        if (ChangeSet == null)
            return;

        var cursor = ChangeSet.CreateCursor();
        if (cursor.SetRange(ReadOnlySpan<byte>.Empty) != ResultCode.Success)
            return;
        do
        {
            var (_, flaggedKey, value) = cursor.GetCurrent();
            if ((ValueFlag)flaggedKey[^1] == ValueFlag.Delete)
                transaction.Delete(_database, flaggedKey[..^1]);
            else
                transaction.Put(_database, flaggedKey[..^1], value);
        } while (cursor.Next().ResultCode == ResultCode.Success);
    }

    public void Dispose()
    {
        _baseCursor.Dispose();
        _base.Dispose();
    }

    private ChangeSet Writable() => IsReadOnly || ChangeSet == null
        ? throw new InvalidOperationException("The store is read-only.")
        : ChangeSet;

    private ResultCode GetBase(ReadOnlySpan<byte> key, out ReadOnlySpan<byte> value)
    {
        var (result, _, found) = _base.Get(_database, key);
        value = result == MDBResultCode.Success ? found.AsSpan() : default;
        return result == MDBResultCode.Success ? ResultCode.Success : ResultCode.NotFound;
    }

    /// <summary>
    /// The first visible entry at or after the key.
    /// </summary>
    private KvEntry Seek(ReadOnlySpan<byte> key)
    {
        var changed = ChangeSet != null ? ChangeSet.FirstValueFrom(ChangeSet.LowerBound(key)) : KvEntry.NotFound;

        var baseEntry = KvEntry.NotFound;
        if (_baseCursor.SetRange(key) == MDBResultCode.Success)
        {
            do
            {
                var (_, k, v) = _baseCursor.GetCurrent();
                // Keys the change set holds are shown from there, or are deleted.
                if (ChangeSet != null && ChangeSet.TryGet(k.AsSpan(), out _, out _))
                    continue;
                baseEntry = new KvEntry(ResultCode.Success, k.AsSpan(), v.AsSpan());
                break;
            } while (_baseCursor.Next().Item1 == MDBResultCode.Success);
        }

        if (changed.ResultCode != ResultCode.Success)
            return baseEntry;
        if (baseEntry.ResultCode != ResultCode.Success)
            return changed;
        return changed.Key.SequenceCompareTo(baseEntry.Key) <= 0 ? changed : baseEntry;
    }

    /// <summary>
    /// Walks the store's visible entries in key order. Delete removes the current entry; Next then
    /// moves to the entry after it.
    /// </summary>
    internal sealed unsafe class Cursor(TransactionalKvStore store) : IDisposable
    {
        private byte* _key;
        private int _keyLength;
        private byte* _value;
        private int _valueLength;
        private bool _valid;

        public ResultCode SetRange(ReadOnlySpan<byte> key) => Take(store.Seek(key));

        public KvEntry GetCurrent() => _valid
            ? new KvEntry(ResultCode.Success, new ReadOnlySpan<byte>(_key, _keyLength), new ReadOnlySpan<byte>(_value, _valueLength))
            : KvEntry.NotFound;

        public KvEntry Next()
        {
            if (!_valid)
                return KvEntry.NotFound;

            // The smallest key after the current one is the current one followed by a zero byte.
            Span<byte> after = _keyLength < 1024 ? stackalloc byte[_keyLength + 1] : new byte[_keyLength + 1];
            new ReadOnlySpan<byte>(_key, _keyLength).CopyTo(after);
            after[^1] = 0;
            Take(store.Seek(after));
            return GetCurrent();
        }

        public ResultCode Delete() => _valid
            ? store.Delete(new ReadOnlySpan<byte>(_key, _keyLength))
            : ResultCode.NotFound;

        public void Dispose()
        {
            _valid = false;
        }

        private ResultCode Take(KvEntry entry)
        {
            // Entries live in the base transaction's pages or the change set's arena, which both stay put.
            _valid = entry.ResultCode == ResultCode.Success;
            fixed (byte* key = entry.Key)
            fixed (byte* value = entry.Value)
            {
                _key = key;
                _keyLength = entry.Key.Length;
                _value = value;
                _valueLength = entry.Value.Length;
            }
            return entry.ResultCode;
        }
    }
}
