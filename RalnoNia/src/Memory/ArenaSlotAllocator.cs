/*
 * Hands out slots for items of T that never move, from chunks of an allocation context. A handle
 * names a slot by its chunk (counted from 1, so the default handle is null) and its index in the
 * chunk; a freed slot is handed out again before new ones are taken. The enumerator walks the
 * filled slots.
 */
namespace RalnoNia.Memory;

public unsafe struct ArenaSlotAllocator<T> : IDisposable where T : unmanaged
{
    public const int SlotsPerChunk = 256;

    public struct Chunk
    {
        public T* Items;
        public bool* Filled;
    }

    public AllocationContext AllocationContext;
    public ArenaList<Chunk> Chunks;
    public ArenaList<SlotHandle> FreeSlots;
    /// <summary>The slots of the last chunk handed out so far.</summary>
    public int LastChunkUsed;
    public int FilledSlotCount;

    public static ArenaSlotAllocator<T> Create(AllocationContext allocationContext)
    {
        return new ArenaSlotAllocator<T>
        {
            AllocationContext = allocationContext,
            Chunks = ArenaList<Chunk>.Create(allocationContext, 4),
            FreeSlots = ArenaList<SlotHandle>.Create(allocationContext, 16),
            LastChunkUsed = SlotsPerChunk,
        };
    }

    public T* AssignSlotZeroed(out SlotHandle handle)
    {
        if (FreeSlots.Count > 0)
        {
            handle = FreeSlots.Pop();
        }
        else
        {
            if (LastChunkUsed == SlotsPerChunk)
            {
                Chunks.Add(new Chunk
                {
                    Items = AllocationContext.Alloc<T>(SlotsPerChunk),
                    Filled = (bool*)AllocationContext.AllocZeroed(SlotsPerChunk),
                });
                LastChunkUsed = 0;
            }

            handle = new SlotHandle { SlotChunk = (int)Chunks.Count, SlotIndex = (ushort)LastChunkUsed++ };
        }

        var chunk = Chunks.GetPtr(handle.SlotChunk - 1);
        chunk->Filled[handle.SlotIndex] = true;
        FilledSlotCount++;
        var slot = chunk->Items + handle.SlotIndex;
        *slot = default;
        return slot;
    }

    /// <summary>The slot's item, or null for a null handle or a freed slot.</summary>
    public T* GetSlot(in SlotHandle handle)
    {
        if (handle.SlotChunk < 1 || handle.SlotChunk > Chunks.Count)
        {
            return null;
        }

        var chunk = Chunks.GetPtr(handle.SlotChunk - 1);
        return chunk->Filled[handle.SlotIndex] ? chunk->Items + handle.SlotIndex : null;
    }

    public void FreeSlot(in SlotHandle handle)
    {
        if (GetSlot(handle) == null)
        {
            return;
        }

        Chunks.GetPtr(handle.SlotChunk - 1)->Filled[handle.SlotIndex] = false;
        FreeSlots.Add(handle);
        FilledSlotCount--;
    }

    public Enumerator GetEnumerator() => new() { Chunks = Chunks, ChunkIndex = 0, SlotIndex = -1 };

    public struct Enumerator
    {
        public ArenaList<Chunk> Chunks;
        public long ChunkIndex;
        public int SlotIndex;
        public T* Current;

        public T* CurrentValue => Current;

        public bool MoveNext()
        {
            while (ChunkIndex < Chunks.Count)
            {
                var chunk = Chunks.GetPtr(ChunkIndex);
                while (++SlotIndex < SlotsPerChunk)
                {
                    if (chunk->Filled[SlotIndex])
                    {
                        Current = chunk->Items + SlotIndex;
                        return true;
                    }
                }

                ChunkIndex++;
                SlotIndex = -1;
            }

            Current = null;
            return false;
        }
    }

    public void Dispose()
    {
        if (!Chunks.IsAllocated)
        {
            return;
        }

        foreach (var chunk in Chunks)
        {
            AllocationContext.Free(chunk->Items);
            AllocationContext.Free(chunk->Filled);
        }

        Chunks.Dispose();
        FreeSlots.Dispose();
    }
}
