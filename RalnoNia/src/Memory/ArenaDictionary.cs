/*
 * A hash map in memory of an allocation context. The value is a handle to the map's data, so copies
 * of it share the entries. Entries sit in one array in the order they were added, each bucket
 * holds the index of its first entry plus one, and entries of a bucket chain through Next; growing
 * reallocates the entries and hashes them into twice the buckets. Keys are compared with their
 * own Equals and GetHashCode.
 */
namespace RalnoNia.Memory;

public unsafe struct ArenaDictionary<TKey, TValue> : IDisposable where TKey : unmanaged where TValue : unmanaged
{
    public struct Entry
    {
        public TKey Key;
        public TValue Value;
        public int HashCode;
        /// <summary>The index plus one of the next entry in the bucket, 0 at its end.</summary>
        public int Next;
    }

    public struct ArenaDictionaryData
    {
        public Entry* Entries;
        public int* Buckets;
        public int Count;
        public int Capacity;
        public AllocationContext AllocationContext;
    }

    public ArenaDictionaryData* DataPtr;

    public static ArenaDictionary<TKey, TValue> Create(AllocationContext allocationContext, int capacity = 16)
    {
        var data = allocationContext.AllocZeroed<ArenaDictionaryData>();
        data->AllocationContext = allocationContext;
        data->Capacity = Math.Max(capacity, 4);
        data->Entries = allocationContext.Alloc<Entry>(data->Capacity);
        data->Buckets = allocationContext.AllocZeroed<int>(data->Capacity);
        return new ArenaDictionary<TKey, TValue> { DataPtr = data };
    }

    public bool IsAllocated => DataPtr != null;
    public int Count => DataPtr->Count;

    static int Hash(in TKey key) => EqualityComparer<TKey>.Default.GetHashCode(key) & int.MaxValue;

    Entry* Find(in TKey key, int hashCode)
    {
        var index = DataPtr->Buckets[hashCode % DataPtr->Capacity];
        while (index != 0)
        {
            var entry = DataPtr->Entries + index - 1;
            if (entry->HashCode == hashCode && EqualityComparer<TKey>.Default.Equals(entry->Key, key))
            {
                return entry;
            }

            index = entry->Next;
        }

        return null;
    }

    public bool TryGetValue(in TKey key, out TValue* value)
    {
        var entry = Find(key, Hash(key));
        value = entry == null ? null : &entry->Value;
        return entry != null;
    }

    /// <summary>Sets the key's value, adding the key when it is new, and points at the stored value.</summary>
    public void Set(in TKey key, in TValue value, out TValue* valuePtr)
    {
        var hashCode = Hash(key);
        var entry = Find(key, hashCode);
        if (entry == null)
        {
            if (DataPtr->Count == DataPtr->Capacity)
            {
                Grow();
            }

            entry = DataPtr->Entries + DataPtr->Count++;
            entry->Key = key;
            entry->HashCode = hashCode;
            ref var bucket = ref DataPtr->Buckets[hashCode % DataPtr->Capacity];
            entry->Next = bucket;
            bucket = DataPtr->Count;
        }

        entry->Value = value;
        valuePtr = &entry->Value;
    }

    /// <summary>Removes the key when present; the last entry takes the freed place, so the entries stay packed.</summary>
    public bool Remove(in TKey key)
    {
        var hashCode = Hash(key);
        var entry = Find(key, hashCode);
        if (entry == null)
        {
            return false;
        }

        var index = (int)(entry - DataPtr->Entries) + 1;
        Unlink(index);
        var last = DataPtr->Count;
        if (index != last)
        {
            Unlink(last);
            *entry = DataPtr->Entries[last - 1];
            ref var bucket = ref DataPtr->Buckets[entry->HashCode % DataPtr->Capacity];
            entry->Next = bucket;
            bucket = index;
        }

        DataPtr->Count--;
        return true;
    }

    /// <summary>Takes the entry at the one-based index out of its bucket's chain.</summary>
    void Unlink(int index)
    {
        var entry = DataPtr->Entries + index - 1;
        ref var link = ref DataPtr->Buckets[entry->HashCode % DataPtr->Capacity];
        while (link != index)
        {
            link = ref DataPtr->Entries[link - 1].Next;
        }

        link = entry->Next;
    }

    void Grow()
    {
        var ctx = DataPtr->AllocationContext;
        var capacity = DataPtr->Capacity * 2;
        DataPtr->Entries = (Entry*)ctx.Realloc(DataPtr->Entries, (long)capacity * sizeof(Entry));
        ctx.Free(DataPtr->Buckets);
        DataPtr->Buckets = ctx.AllocZeroed<int>(capacity);
        DataPtr->Capacity = capacity;
        for (var i = 0; i < DataPtr->Count; i++)
        {
            var entry = DataPtr->Entries + i;
            ref var bucket = ref DataPtr->Buckets[entry->HashCode % capacity];
            entry->Next = bucket;
            bucket = i + 1;
        }
    }

    public void Clear()
    {
        DataPtr->Count = 0;
        new Span<int>(DataPtr->Buckets, DataPtr->Capacity).Clear();
    }

    /// <summary>Walks the entries in the order they were added; Current points at the entry.</summary>
    public View<Entry>.PtrIterator GetEnumerator() => new View<Entry>(DataPtr->Entries, DataPtr->Count).IteratePtr().GetEnumerator();

    public void Dispose()
    {
        if (DataPtr == null)
        {
            return;
        }

        var ctx = DataPtr->AllocationContext;
        ctx.Free(DataPtr->Entries);
        ctx.Free(DataPtr->Buckets);
        ctx.Free(DataPtr);
        DataPtr = null;
    }
}
