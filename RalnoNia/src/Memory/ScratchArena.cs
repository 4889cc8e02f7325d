/*
 * A stack allocator for short-lived memory. Get hands out an arena of the calling thread that no one
 * else holds; Release (or Dispose) empties it and gives it back. An arena is a chain of blocks taken
 * from the global allocation context. A position counts the bytes pushed so far, so GetPos and
 * SetPos pop back to an earlier point; a push that does not fit in the current block starts the next
 * one, leaving the rest of the old block unused and uncounted. Position 0 of an arena that has no
 * block yet has no pointer.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.Memory;

public unsafe struct ScratchArena : IDisposable
{
    public const long DefaultBlockSize = 256 * 1024;

    public struct Block
    {
        public Block* Previous;
        public Block* Next;
        public byte* Data;
        public long Size;
        public long StartPos; // the position at the block's first byte
        public long UsedBytes; // set when the arena moves on to the next block
    }

    public struct ScratchArenaData
    {
        public Block* First;
        public Block* Current;
        public long Pos;
        public ScratchArenaData* NextFree;
    }

    public ScratchArenaData* DataPtr;

    [ThreadStatic] private static ScratchArenaData* threadFreeArenas;

    public static void EnsureInit()
    {
        if (threadFreeArenas == null)
        {
            threadFreeArenas = AllocationContext.GlobalContext.AllocZeroed<ScratchArenaData>();
        }
    }

    public static ScratchArena Get()
    {
        EnsureInit();
        var data = threadFreeArenas;
        threadFreeArenas = data->NextFree;
        data->NextFree = null;
        return new ScratchArena { DataPtr = data };
    }

    /// <summary>Empties the arena, keeping its blocks, and gives it back to this thread's free arenas.</summary>
    public void Release()
    {
        SetPos(default);
        DataPtr->NextFree = threadFreeArenas;
        threadFreeArenas = DataPtr;
    }

    public void Dispose() => Release();

    public ScratchArenaPos GetPos() => new() { PushedByteCount = DataPtr->Pos };

    public byte* GetPosPtr()
    {
        var block = DataPtr->Current;
        return block == null ? null : block->Data + (DataPtr->Pos - block->StartPos);
    }

    public void SetPos(ScratchArenaPos pos)
    {
        PgDebug.RuntimeAssert(pos.PushedByteCount <= DataPtr->Pos);
        var block = FindBlock(pos.PushedByteCount);
        DataPtr->Current = block != null ? block : DataPtr->First;
        DataPtr->Pos = pos.PushedByteCount;
    }

    public void Align8()
    {
        var ptr = GetPosPtr();
        var padding = (8 - (long)ptr % 8) % 8;
        if (padding != 0)
        {
            Push(padding);
        }
    }

    public byte* Push(long byteCount)
    {
        var block = DataPtr->Current;
        if (block == null || DataPtr->Pos - block->StartPos + byteCount > block->Size)
        {
            block = NextBlock(byteCount);
        }

        var ptr = block->Data + (DataPtr->Pos - block->StartPos);
        DataPtr->Pos += byteCount;
        return ptr;
    }

    private Block* NextBlock(long byteCount)
    {
        var current = DataPtr->Current;
        var next = current == null ? DataPtr->First : current->Next;
        if (next != null && next->Size < byteCount)
        {
            FreeBlocksFrom(next);
            next = null;
        }

        if (next == null)
        {
            var size = Math.Max(DefaultBlockSize, byteCount);
            next = (Block*)AllocationContext.GlobalContext.AllocZeroed(sizeof(Block) + size);
            next->Data = (byte*)(next + 1);
            next->Size = size;
            next->Previous = current;
            if (current == null)
            {
                DataPtr->First = next;
            }
            else
            {
                current->Next = next;
            }
        }

        if (current != null)
        {
            current->UsedBytes = DataPtr->Pos - current->StartPos;
        }

        next->StartPos = DataPtr->Pos;
        DataPtr->Current = next;
        return next;
    }

    private void FreeBlocksFrom(Block* block)
    {
        if (block->Previous == null)
        {
            DataPtr->First = null;
        }
        else
        {
            block->Previous->Next = null;
        }

        while (block != null)
        {
            var next = block->Next;
            AllocationContext.GlobalContext.Free(block);
            block = next;
        }
    }

    public byte* PushZeroed(long byteCount)
    {
        var ptr = Push(byteCount);
        UnsafeUtils.ZeroGeneric(ptr, byteCount);
        return ptr;
    }

    public T* PushStruct<T>() where T : unmanaged => (T*)Push(sizeof(T));

    public T* PushStruct<T>(in T value) where T : unmanaged
    {
        var ptr = (T*)Push(sizeof(T));
        *ptr = value;
        return ptr;
    }

    public T* PushStructZeroed<T>() where T : unmanaged => (T*)PushZeroed(sizeof(T));

    public View<T> PushArray<T>(long count) where T : unmanaged => new((T*)Push(count * sizeof(T)), count);

    public View<T> PushArrayZeroed<T>(long count) where T : unmanaged => new((T*)PushZeroed(count * sizeof(T)), count);

    public View<T> PushArray<T>(ReadOnlySpan<T> values) where T : unmanaged
    {
        var output = PushArray<T>(values.Length);
        values.CopyTo(output.AsSpan());
        return output;
    }

    public View<T> PushArray<T>(View<T> values) where T : unmanaged => PushArray((ReadOnlySpan<T>)values.AsSpan());

    public ScratchList<T> GetScratchList<T>(long capacity = 16) where T : unmanaged => ScratchList<T>.Create(this, capacity);

    /// <summary>
    /// The first block that holds pos; a position at the end of one block and the start of the
    /// next belongs to the earlier one, where a pointer taken at that position points.
    /// </summary>
    private Block* FindBlock(long pos)
    {
        var block = DataPtr->Current;
        while (block != null && block->StartPos > pos)
        {
            block = block->Previous;
        }

        while (block != null && block->Previous != null && GetBlockEnd(block->Previous) >= pos)
        {
            block = block->Previous;
        }

        return block;
    }

    private long GetBlockEnd(Block* block) =>
        block == DataPtr->Current ? DataPtr->Pos : block->StartPos + block->UsedBytes;

    /// <summary>Whether the byteCount bytes pushed from pos on lie in one block, one after another.</summary>
    public bool IsContiguousMemoryRange(ScratchArenaPos pos, long byteCount)
    {
        var block = FindBlock(pos.PushedByteCount);
        return block != null && pos.PushedByteCount + byteCount <= GetBlockEnd(block);
    }

    /// <summary>Copies the bytes pushed from pos on into destination, across blocks.</summary>
    public void CopyTo(ScratchArenaPos pos, View<byte> destination)
    {
        var block = FindBlock(pos.PushedByteCount);
        var from = pos.PushedByteCount;
        long copied = 0;
        while (copied < destination.Count && block != null)
        {
            var amount = Math.Min(GetBlockEnd(block) - from, destination.Count - copied);
            UnsafeUtils.CopyBlockUnaligned(destination.Ptr + copied, block->Data + (from - block->StartPos), amount);
            copied += amount;
            block = block->Next;
            if (block != null)
            {
                from = block->StartPos;
            }
        }
    }
}
