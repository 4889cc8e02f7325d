using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.Memory;

/// <summary>
/// A growing list in a scratch arena. Growing pushes a new array twice the size and copies the items
/// over; the old array stays behind until the arena pops past it.
/// </summary>
public unsafe struct ScratchList<T> where T : unmanaged
{
    public ScratchArena Scratch;
    public T* Ptr;
    public long Count;
    public long Capacity;

    public static ScratchList<T> Create(ScratchArena scratch, long capacity)
    {
        return new ScratchList<T> { Scratch = scratch, Ptr = scratch.PushArray<T>(capacity).Ptr, Capacity = capacity };
    }

    public ref T this[long index]
    {
        get
        {
            PgDebug.RuntimeAssert(index >= 0 && index < Count);
            return ref Ptr[index];
        }
    }

    private void EnsureCapacity(long capacity)
    {
        if (capacity <= Capacity)
        {
            return;
        }

        var newCapacity = Math.Max(capacity, Math.Max(Capacity * 2, 16));
        var newPtr = Scratch.PushArray<T>(newCapacity).Ptr;
        UnsafeUtils.CopyBlockUnaligned(newPtr, Ptr, Count * sizeof(T));
        Ptr = newPtr;
        Capacity = newCapacity;
    }

    public T* Push(in T value)
    {
        EnsureCapacity(Count + 1);
        var ptr = Ptr + Count++;
        *ptr = value;
        return ptr;
    }

    public View<T> PushArray(ReadOnlySpan<T> values)
    {
        EnsureCapacity(Count + values.Length);
        var output = new View<T>(Ptr + Count, values.Length);
        values.CopyTo(output.AsSpan());
        Count += values.Length;
        return output;
    }

    /// <summary>Pushes the bytes of any value, as many items of T as it covers.</summary>
    public void PushStruct<TValue>(in TValue value) where TValue : unmanaged
    {
        fixed (TValue* ptr = &value)
        {
            PushArray(new ReadOnlySpan<T>(ptr, sizeof(TValue) / sizeof(T)));
        }
    }

    public View<T> GetValues() => new(Ptr, Count);

    public View<T>.RefIterator GetEnumerator() => GetValues().GetEnumerator();
}
