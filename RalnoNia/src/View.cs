/*
 * A lightweight view over raw memory: a pointer to the first element plus an element count, with
 * nothing here allocating or freeing memory. Because it is a value type, copies share the same
 * memory. The Take methods advance only the copy they are called on, which lets a caller read a
 * buffer front to back. Bounds and size rules are checked through PgDebug.RuntimeAssert, and the
 * iterators walk raw pointers up to an end address.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

/// <summary>
///     A structure that represents a container of enumerable elements of type T where Ptr points to the beginning
///     of the container,
///     and Ptr + Count points to the end of the container
/// </summary>
public partial struct View<T> where T : unmanaged
{
    // start of the container
    public unsafe T* Ptr;
    /// <summary>
    /// Counts elements of T, not bytes.
    /// </summary>
    public long Count;

    public unsafe View(T* start, long length)
    {
        Ptr = start;
        Count = length;
    }

    /// <summary>
    /// Derives Count from pointer subtraction, which C# measures in elements of T. Placing end
    /// before start fails the assert.
    /// </summary>
    public unsafe View(T* start, T* end)
    {
        PgDebug.RuntimeAssert(end >= start);
        Ptr = start;
        Count = end - start;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe T* GetPtr(long index)
    {
        PgDebug.RuntimeAssert(index >= 0 && index < Count);
        // Scales the index by sizeof(T) to get a byte offset. For a 4-byte T, index 3 is Ptr plus
        // 12 bytes.
        return (T*)((nint)Ptr + index * sizeof(T));
    }

    /// <summary>
    /// Span lengths are int, so the checked cast throws an OverflowException when Count exceeds
    /// int.MaxValue.
    /// </summary>
    public unsafe ref T this[long index]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ref *GetPtr(index);
    }

    public unsafe Span<T> AsSpan() => new(Ptr, checked((int)Count));

    public unsafe RefIterator GetEnumerator()
    {
        // Passes the end as the address one past the last element; both iterators stop when they
        // reach it.
        return new RefIterator(Ptr, (T*)((nint)Ptr + Count * sizeof(T)));
    }

    public PtrEnumerator IteratePtr()
    {
        return new PtrEnumerator { View = this };
    }


    /// <summary>
    /// The total byte size must divide evenly by the new element size. For example, 10 floats (40
    /// bytes) viewed as 8-byte Vector2 give 5 elements.
    /// </summary>
    public unsafe View<Other> Reinterpret<Other>() where Other : unmanaged
    {
        PgDebug.RuntimeAssert(sizeof(T) * Count % sizeof(Other) == 0);
        return new View<Other>((Other*)Ptr, (Other*)((nint)Ptr + Count * sizeof(T)));
    }

    public unsafe bool SequenceEqual(View<T> other)
    {
        if (Count != other.Count) return false;
        return SIMD.SequenceEqual(Ptr, other.Ptr, Count);
    }

    /// <summary>
    ///     Copies src into this container,
    ///     If src is smaller than this container, elements at the end of this container are not affected.
    ///     If src is bigger than this container, the operation is refused.
    ///     If src is reinterpreted to type T, and its length isn't divisible by
    ///     sizeof(T) then an exception is thrown.
    /// </summary>
    public unsafe void CopyFrom<TOther>(View<TOther> src) where TOther : unmanaged
    {
        // Reinterpreting first asserts that the source byte length is a multiple of sizeof(T).
        var srcReinterpreted = src.Reinterpret<T>();
        PgDebug.RuntimeAssert(srcReinterpreted.Count <= Count);

        // Copies only the source's bytes, so elements of this view past that length keep their old
        // values.
        UnsafeUtils.CopyBlockUnaligned(Ptr, srcReinterpreted.Ptr, (uint)(srcReinterpreted.Count * sizeof(T)));
    }

    public unsafe void CopyTo<TOther>(View<TOther> dst) where TOther : unmanaged
    {
        var dstReinterpreted = dst.Reinterpret<T>();
        PgDebug.RuntimeAssert(dstReinterpreted.Count >= Count);
        UnsafeUtils.CopyBlockUnaligned(dstReinterpreted.Ptr, Ptr, (uint)(Count * sizeof(T)));
    }

    /// <summary>
    ///     Creates a new slice of the current view.
    /// </summary>
    public unsafe View<T> Slice(long start, long count)
    {
        PgDebug.RuntimeAssert(count >= 0);
        // The range start to start + count must lie inside the view. For a view of 10, Slice(8, 2)
        // is allowed and Slice(8, 3) is not.
        PgDebug.RuntimeAssert(start >= 0 && start + count <= Count);
        return new View<T>((T*)((nint)Ptr + start * sizeof(T)), count);
    }

    [Obsolete("Don't use this before we've done a proper version of it. It's very slow.", true)]
    public bool Contains(T item)
    {
        for (long i = 0; i < Count; i++)
        {
            if (this[i].Equals(item))
                return true;
        }

        return false;
    }

    public override string ToString()
    {
        // An empty view returns early, which keeps the trailing-separator trim below from cutting
        // into the header.
        if (Count == 0) return "(0)[]";
        StringBuilder sb = new();
        sb.Append($"({Count})[");
        for (long i = 0; i < Count; i++)
        {
            sb.Append(this[i].ToString());
            sb.Append(", ");
        }

        // Removes the final ", ", so three items print as "(3)[a, b, c]".
        sb.Length -= 2;
        sb.Append("]");
        return sb.ToString();
    }

    /// <summary>
    ///     Skips past a value of type TValue at the start of the container and returns a pointer to it
    /// </summary>
    public unsafe TValue* TakeStructFromStart<TValue>() where TValue : unmanaged
    {
        // Counts how many T elements the struct covers. A 16-byte TValue over a byte view takes 16
        // elements.
        var size = sizeof(TValue) / sizeof(T);
        PgDebug.RuntimeAssert(Count >= size);
        PgDebug.RuntimeAssert(sizeof(TValue) % sizeof(T) == 0);
        var ret = Ptr;
        // Pointer arithmetic on T* moves by size elements, matching the Count decrement.
        Ptr += size;
        Count -= size;
        return (TValue*)ret;
    }

    /// <summary>
    /// Splits the view: the returned view covers the first length elements, and this view keeps the
    /// rest.
    /// </summary>
    public unsafe View<T> TakeViewFromStart(long length)
    {
        PgDebug.RuntimeAssert(length <= Count);
        View<T> takenView = new(Ptr, length);
        Ptr = (T*)((nint)Ptr + length * sizeof(T));
        Count -= length;
        return takenView;
    }

    public struct RefIterator
    {
        public unsafe T* CurrentPtr;
        public unsafe T* End;

        public unsafe RefIterator(T* start, T* end)
        {
            // Starts one element before the start so the first MoveNext lands on the first
            // element. On an empty view the first MoveNext already equals End and returns false.
            CurrentPtr = start - 1;
            End = end;
        }

        public unsafe bool MoveNext()
        {
            return ++CurrentPtr < End;
        }

        public unsafe ref T Current => ref *CurrentPtr;
    }

    public struct PtrEnumerator
    {
        public View<T> View;

        public unsafe PtrIterator GetEnumerator()
        {
            return new PtrIterator(View.Ptr, (T*)((nint)View.Ptr + View.Count * sizeof(T)));
        }
    }

    public struct PtrIterator
    {
        public unsafe T* CurrentPtr;
        public unsafe T* End;

        /// <summary>
        /// Wraps the raw pointer as Ptr&lt;T&gt; for foreach loops over IteratePtr.
        /// </summary>
        public unsafe Ptr<T> Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => CurrentPtr;
        }

        public unsafe PtrIterator(T* start, T* end)
        {
            CurrentPtr = start - 1;
            End = end;
        }

        public unsafe bool MoveNext()
        {
            return ++CurrentPtr < End;
        }
    }
}
