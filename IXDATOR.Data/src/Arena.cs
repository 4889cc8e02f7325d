/*
 * A bump allocator over native chunks. Positions are offsets in one virtual range made of the
 * chunks laid end to end; memory handed out never moves, so spans into it stay valid until the
 * position is popped back below them. A value that doesn't fit in the rest of a chunk starts at the
 * next one, and reading back from a position follows the same rule, so a sequence written with
 * Allocate can be read again with TryReadFromPos from the same start.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IXDATOR.Data;

internal sealed unsafe class Arena : IDisposable
{
    private const int FirstChunkSize = 16 * 1024;
    private const int MaxGrowth = 16 * 1024 * 1024;

    private readonly List<Chunk> _chunks = new();
    private int _chunk;
    private int _pos;

    private readonly record struct Chunk(nint Ptr, int Start, int Size)
    {
        public int End => Start + Size;
    }

    /// <summary>
    /// The current position; setting it moves back (or forward) over memory already reserved.
    /// </summary>
    public int Pos
    {
        get => _pos;
        set
        {
            _chunk = 0;
            while (_chunk < _chunks.Count - 1 && value > _chunks[_chunk].End)
                _chunk++;
            _pos = value;
        }
    }

    public ArenaScope Scope() => new() { Arena = this, Pos = _pos };

    public void PopTo(int pos) => Pos = pos;

    public void Reset() => Pos = 0;

    public ref T Allocate<T>(T value) where T : unmanaged
    {
        T* ptr = (T*)Reserve(sizeof(T), AlignOf<T>(), true);
        *ptr = value;
        return ref *ptr;
    }

    public Slice<T> AllocateSlice<T>(int count) where T : unmanaged
    {
        T* ptr = (T*)Reserve(sizeof(T) * count, AlignOf<T>(), true);
        var slice = new Slice<T>(ptr, count);
        slice.Span.Clear();
        return slice;
    }

    public Span<T> AllocateSlice<T>(scoped ReadOnlySpan<T> values) where T : unmanaged
    {
        T* ptr = (T*)Reserve(sizeof(T) * values.Length, AlignOf<T>(), true);
        var span = new Span<T>(ptr, values.Length);
        values.CopyTo(span);
        return span;
    }

    /// <summary>
    /// Reads a value written with <see cref="Allocate{T}"/> at the current position and moves past it.
    /// </summary>
    public bool TryReadFromPos<T>(out T value) where T : unmanaged
    {
        T* ptr = (T*)Reserve(sizeof(T), AlignOf<T>(), false);
        value = ptr == null ? default : *ptr;
        return ptr != null;
    }

    /// <summary>
    /// Reads bytes written with <see cref="AllocateSlice{T}(ReadOnlySpan{T})"/> at the current position and moves past them.
    /// </summary>
    public bool TryReadFromPos(int length, out ReadOnlySpan<byte> value)
    {
        byte* ptr = Reserve(length, 1, false);
        value = ptr == null ? default : new ReadOnlySpan<byte>(ptr, length);
        return ptr != null;
    }

    /// <summary>
    /// The position of a pointer into this arena's memory.
    /// </summary>
    public int PosOf(void* ptr)
    {
        foreach (var chunk in _chunks)
        {
            long offset = (byte*)ptr - (byte*)chunk.Ptr;
            if (offset >= 0 && offset <= chunk.Size)
                return chunk.Start + (int)offset;
        }

        throw new ArgumentException("The pointer is not in this arena.", nameof(ptr));
    }

    private byte* Reserve(int size, int align, bool create)
    {
        int ci = _chunk;
        int pos = _pos;
        while (true)
        {
            if (ci == _chunks.Count)
            {
                if (!create)
                    return null;
                int last = _chunks.Count == 0 ? FirstChunkSize / 2 : _chunks[^1].Size;
                int chunkSize = Math.Max(Math.Min(last * 2, MaxGrowth), size + 8);
                _chunks.Add(new Chunk((nint)NativeMemory.AlignedAlloc((nuint)chunkSize, 16), pos, chunkSize));
            }

            var chunk = _chunks[ci];
            int aligned = chunk.Start + ((Math.Max(pos, chunk.Start) - chunk.Start + align - 1) & -align);
            if (aligned + size <= chunk.End)
            {
                _chunk = ci;
                _pos = aligned + size;
                return (byte*)chunk.Ptr + (aligned - chunk.Start);
            }

            pos = chunk.End;
            ci++;
        }
    }

    private static int AlignOf<T>() where T : unmanaged
        => sizeof(T) >= 8 ? 8 : sizeof(T) >= 4 ? 4 : sizeof(T) >= 2 ? 2 : 1;

    public void Dispose()
    {
        foreach (var chunk in _chunks)
            NativeMemory.AlignedFree((void*)chunk.Ptr);
        _chunks.Clear();
        _chunk = 0;
        _pos = 0;
    }
}

/// <summary>
/// A run of values in an <see cref="Arena"/>.
/// </summary>
internal readonly unsafe struct Slice<T> where T : unmanaged
{
    private readonly T* _ptr;
    public readonly int Length;

    public Slice(T* ptr, int length)
    {
        _ptr = ptr;
        Length = length;
    }

    public Span<T> Span => new(_ptr, Length);
}
