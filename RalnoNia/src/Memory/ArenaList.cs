/*
 * A growing list in memory of an allocation context. The value is a handle to the list's data, so
 * copies of it share the items; growing reallocates the items' memory to twice the capacity.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.Memory;

public unsafe struct ArenaList<T> : IDisposable where T : unmanaged
{
    public struct ArenaListData
    {
        public T* Ptr;
        public long Count;
        public long Capacity;
        public AllocationContext AllocationContext;
    }

    public ArenaListData* DataPtr;

    public static ArenaList<T> Create(AllocationContext allocationContext, long capacity = 16)
    {
        var data = allocationContext.AllocZeroed<ArenaListData>();
        data->AllocationContext = allocationContext;
        data->Capacity = Math.Max(capacity, 1);
        data->Ptr = allocationContext.Alloc<T>(data->Capacity);
        return new ArenaList<T> { DataPtr = data };
    }

    public bool IsAllocated => DataPtr != null;
    public T* Ptr => DataPtr == null ? null : DataPtr->Ptr;
    /// <summary>A list that was never created counts as empty.</summary>
    public long Count
    {
        get => DataPtr == null ? 0 : DataPtr->Count;
        set => SetCount(value);
    }
    public AllocationContext AllocationContext => DataPtr->AllocationContext;

    public ref T this[long index] => ref *GetPtr(index);

    public T* GetPtr(long index)
    {
        PgDebug.RuntimeAssert(index >= 0 && index < DataPtr->Count);
        return DataPtr->Ptr + index;
    }

    public T* GetContentPtr() => DataPtr->Ptr;

    public View<T> AsView() => new(DataPtr->Ptr, DataPtr->Count);

    public Span<T> AsSpan() => new(DataPtr->Ptr, checked((int)DataPtr->Count));

    public void EnsureCapacity(long capacity)
    {
        if (capacity <= DataPtr->Capacity)
        {
            return;
        }

        var newCapacity = Math.Max(capacity, DataPtr->Capacity * 2);
        DataPtr->Ptr = (T*)DataPtr->AllocationContext.Realloc(DataPtr->Ptr, newCapacity * sizeof(T));
        DataPtr->Capacity = newCapacity;
    }

    /// <summary>Adds an item whose memory is left as it is and returns it for the caller to fill.</summary>
    public T* Add()
    {
        EnsureCapacity(DataPtr->Count + 1);
        return DataPtr->Ptr + DataPtr->Count++;
    }

    public T* Add(in T value)
    {
        var ptr = Add();
        *ptr = value;
        return ptr;
    }

    public T* AddZeroed()
    {
        var ptr = Add();
        *ptr = default;
        return ptr;
    }

    public T* AddRangePtr(long count)
    {
        EnsureCapacity(DataPtr->Count + count);
        var ptr = DataPtr->Ptr + DataPtr->Count;
        DataPtr->Count += count;
        return ptr;
    }

    public View<T> AddRangeZeroed(long count)
    {
        var ptr = AddRangePtr(count);
        new Span<T>(ptr, checked((int)count)).Clear();
        return new View<T>(ptr, count);
    }

    public void AddRange(T* values, long count) => AddRange(new View<T>(values, count));

    /// <summary>Adds copies of the values, which may lie in this list, and returns the added items.</summary>
    public View<T> AddRange(View<T> values)
    {
        long offset = values.Ptr - DataPtr->Ptr;
        bool inside = offset >= 0 && offset < DataPtr->Count;
        var added = AddRangePtr(values.Count);
        UnsafeUtils.CopyBlockUnaligned(added, inside ? DataPtr->Ptr + offset : values.Ptr, values.Count * sizeof(T));
        return new(added, values.Count);
    }

    /// <summary>Adds count items whose memory is left as it is and returns them for the caller to fill.</summary>
    public View<T> AddRange(long count) => new(AddRangePtr(count), count);

    public T* InsertZeroed(long index)
    {
        Insert(index, default);
        return DataPtr->Ptr + index;
    }

    public void Insert(long index, in T value)
    {
        PgDebug.RuntimeAssert(index >= 0 && index <= DataPtr->Count);
        Add();
        var ptr = DataPtr->Ptr + index;
        Buffer.MemoryCopy(ptr, ptr + 1, (DataPtr->Count - index - 1) * sizeof(T), (DataPtr->Count - index - 1) * sizeof(T));
        *ptr = value;
    }

    public void RemoveAt(long index)
    {
        PgDebug.RuntimeAssert(index >= 0 && index < DataPtr->Count);
        var ptr = DataPtr->Ptr + index;
        var moved = (DataPtr->Count - index - 1) * sizeof(T);
        Buffer.MemoryCopy(ptr + 1, ptr, moved, moved);
        DataPtr->Count--;
    }

    public T Pop()
    {
        PgDebug.RuntimeAssert(DataPtr->Count > 0);
        return DataPtr->Ptr[--DataPtr->Count];
    }

    public View<T> Slice(long start, long count)
    {
        PgDebug.RuntimeAssert(start >= 0 && count >= 0 && start + count <= DataPtr->Count);
        return new View<T>(DataPtr->Ptr + start, count);
    }

    public void SwapWithLastAndPop(long index)
    {
        PgDebug.RuntimeAssert(index >= 0 && index < DataPtr->Count);
        DataPtr->Ptr[index] = DataPtr->Ptr[DataPtr->Count - 1];
        DataPtr->Count--;
    }

    public void SetCount(long count)
    {
        EnsureCapacity(count);
        DataPtr->Count = count;
    }

    public void Reset() => DataPtr->Count = 0;

    public void Clear() => DataPtr->Count = 0;

    public void Dispose()
    {
        if (DataPtr == null)
        {
            return;
        }

        var allocationContext = DataPtr->AllocationContext;
        allocationContext.Free(DataPtr->Ptr);
        allocationContext.Free(DataPtr);
        DataPtr = null;
    }

    /// <summary>A list that was never created walks as empty.</summary>
    public Enumerator GetEnumerator() => DataPtr == null ? default : new() { CurrentPtr = DataPtr->Ptr - 1, End = DataPtr->Ptr + DataPtr->Count };

    /// <summary>Walks the items; Current points at the item.</summary>
    public struct Enumerator
    {
        public T* CurrentPtr;
        public T* End;

        public T* Current => CurrentPtr;

        public bool MoveNext() => ++CurrentPtr < End;
    }
}
