/*
 * The uncommitted writes of a TransactionalKvStore, kept in key order in an arena. Each entry's key
 * carries a trailing ValueFlag byte: AddModify with the new value, or Delete with none. A key has at
 * most one entry; the order is that of the keys without their flag, the order LightningDB keeps.
 */
namespace IXDATOR.Data.DatabaseLayer;

internal sealed class ChangeSet
{
    private readonly Arena _arena;
    private readonly List<Entry> _entries = new();

    private readonly struct Entry(Slice<byte> flaggedKey, Slice<byte> value)
    {
        public readonly Slice<byte> FlaggedKey = flaggedKey;
        public readonly Slice<byte> Value = value;
        public ReadOnlySpan<byte> Key => FlaggedKey.Span[..^1];
        public ValueFlag Flag => (ValueFlag)FlaggedKey.Span[^1];
    }

    public ChangeSet(Arena arena)
    {
        _arena = arena;
    }

    /// <summary>
    /// Raised by every change; 0 while nothing was changed.
    /// </summary>
    public int Version { get; private set; }

    public int Count => _entries.Count;

    public Cursor CreateCursor() => new(this);

    /// <summary>
    /// Records the new state of a key, replacing what was recorded for it before.
    /// </summary>
    public void Set(ReadOnlySpan<byte> key, ValueFlag flag, ReadOnlySpan<byte> value)
    {
        Slice<byte> flaggedKey = _arena.AllocateSlice<byte>(key.Length + 1);
        key.CopyTo(flaggedKey.Span);
        flaggedKey.Span[^1] = (byte)flag;
        Slice<byte> stored = _arena.AllocateSlice<byte>(value.Length);
        value.CopyTo(stored.Span);

        var entry = new Entry(flaggedKey, stored);
        int index = LowerBound(key);
        if (index < _entries.Count && _entries[index].Key.SequenceEqual(key))
            _entries[index] = entry;
        else
            _entries.Insert(index, entry);
        Version++;
    }

    public bool TryGet(ReadOnlySpan<byte> key, out ValueFlag flag, out ReadOnlySpan<byte> value)
    {
        int index = LowerBound(key);
        if (index < _entries.Count && _entries[index].Key.SequenceEqual(key))
        {
            flag = _entries[index].Flag;
            value = _entries[index].Value.Span;
            return true;
        }

        flag = default;
        value = default;
        return false;
    }

    /// <summary>
    /// Forgets what was recorded for a key.
    /// </summary>
    public bool Remove(ReadOnlySpan<byte> key)
    {
        int index = LowerBound(key);
        if (index >= _entries.Count || !_entries[index].Key.SequenceEqual(key))
            return false;
        _entries.RemoveAt(index);
        Version++;
        return true;
    }

    /// <summary>
    /// Drops the entry with this key and flag, as a cursor of this change set shows it.
    /// </summary>
    public ResultCode Delete(ReadOnlySpan<byte> flaggedKey)
    {
        int index = LowerBound(flaggedKey[..^1]);
        if (index >= _entries.Count || !_entries[index].FlaggedKey.Span.SequenceEqual(flaggedKey))
            return ResultCode.NotFound;
        _entries.RemoveAt(index);
        Version++;
        return ResultCode.Success;
    }

    /// <summary>
    /// The index of the first entry whose key is at or after the given one.
    /// </summary>
    internal int LowerBound(ReadOnlySpan<byte> key)
    {
        int lo = 0, hi = _entries.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (_entries[mid].Key.SequenceCompareTo(key) < 0)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// The first entry at or after index that records a value, with its key and value.
    /// </summary>
    internal KvEntry FirstValueFrom(int index)
    {
        for (; index < _entries.Count; index++)
        {
            if (_entries[index].Flag == ValueFlag.AddModify)
                return new KvEntry(ResultCode.Success, _entries[index].Key, _entries[index].Value.Span);
        }
        return KvEntry.NotFound;
    }

    internal KvEntry FlaggedAt(int index) => index < _entries.Count
        ? new KvEntry(ResultCode.Success, _entries[index].FlaggedKey.Span, _entries[index].Value.Span)
        : KvEntry.NotFound;

    /// <summary>
    /// Walks the entries in key order; keys carry their flag byte.
    /// </summary>
    public sealed class Cursor(ChangeSet changeSet)
    {
        private int _index = int.MaxValue;

        public ResultCode SetRange(ReadOnlySpan<byte> key)
        {
            _index = changeSet.LowerBound(key);
            return GetCurrent().ResultCode;
        }

        public KvEntry GetCurrent() => changeSet.FlaggedAt(_index);

        public KvEntry Next()
        {
            if (_index < changeSet._entries.Count)
                _index++;
            return GetCurrent();
        }
    }
}
