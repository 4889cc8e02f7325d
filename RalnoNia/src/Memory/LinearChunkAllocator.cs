/*
 * Pushes memory from chunks of an allocation context; a push that does not fit in the current
 * chunk starts a new one, so what was pushed never moves. ResetAndMaybeCompact empties the
 * allocator; when more than one chunk was taken, the chunks are replaced by one as large as all of
 * them (at least the size given), so the next round fits in one chunk.
 */
namespace RalnoNia.Memory;

public unsafe struct LinearChunkAllocator : IDisposable
{
    public enum CompactionMemoryInitialization
    {
        DontInitializeMemory,
    }

    public struct Chunk
    {
        public Chunk* Next;
        public long Size;
        public long Position;
    }

    public AllocationContext AllocationContext;
    public Chunk* First;
    public Chunk* Current;
    public uint ChunkSize;

    public static LinearChunkAllocator Create(AllocationContext allocationContext, uint chunkSize)
    {
        var allocator = new LinearChunkAllocator { AllocationContext = allocationContext, ChunkSize = Math.Max(chunkSize, 8u) };
        allocator.First = allocator.Current = allocator.NewChunk(allocator.ChunkSize);
        return allocator;
    }

    Chunk* NewChunk(long size)
    {
        var chunk = (Chunk*)AllocationContext.Alloc(sizeof(Chunk) + size);
        *chunk = new Chunk { Size = size };
        return chunk;
    }

    static byte* ChunkData(Chunk* chunk) => (byte*)(chunk + 1);

    /// <summary>Pushes byteCount bytes at an 8 byte boundary.</summary>
    public byte* Push(long byteCount)
    {
        var start = (Current->Position + 7) & ~7L;
        if (start + byteCount > Current->Size)
        {
            var chunk = NewChunk(Math.Max(byteCount, ChunkSize));
            Current->Next = chunk;
            Current = chunk;
            start = 0;
        }

        Current->Position = start + byteCount;
        return ChunkData(Current) + start;
    }

    public T* PushStruct<T>(in T value) where T : unmanaged
    {
        var ptr = (T*)Push(sizeof(T));
        *ptr = value;
        return ptr;
    }

    public T* PushStructZero<T>() where T : unmanaged => PushStruct<T>(default);

    public void ResetAndMaybeCompact(CompactionMemoryInitialization initialization, uint minimumSize)
    {
        if (First->Next != null)
        {
            long used = 0;
            for (var chunk = First; chunk != null; chunk = chunk->Next)
            {
                used += chunk->Size;
            }

            FreeChunks();
            First = NewChunk(Math.Max(used, minimumSize));
        }

        Current = First;
        First->Position = 0;
    }

    void FreeChunks()
    {
        for (var chunk = First; chunk != null;)
        {
            var next = chunk->Next;
            AllocationContext.Free(chunk);
            chunk = next;
        }

        First = Current = null;
    }

    public void Dispose()
    {
        if (First != null)
        {
            FreeChunks();
        }
    }
}
