/*
 * A growing buffer of bytes in memory of an allocation context, written at its end and read back
 * by offset. The value is a handle to the buffer's data, so copies of it share the bytes; growing
 * reallocates them, so offsets stay valid where pointers do not.
 */
using RalnoNia.Debugging;

namespace RalnoNia.Memory;

public unsafe struct ArenaByteBuffer : IDisposable
{
    public struct ArenaByteBufferData
    {
        public byte* Ptr;
        public long Position;
        public long Capacity;
        public AllocationContext AllocationContext;
    }

    public ArenaByteBufferData* DataPtr;

    public static ArenaByteBuffer Create(AllocationContext allocationContext, long capacity)
    {
        var data = allocationContext.AllocZeroed<ArenaByteBufferData>();
        data->AllocationContext = allocationContext;
        data->Capacity = Math.Max(capacity, 16);
        data->Ptr = allocationContext.Alloc(data->Capacity);
        return new ArenaByteBuffer { DataPtr = data };
    }

    public byte* Ptr => DataPtr->Ptr;
    /// <summary>The bytes written so far.</summary>
    public long Position => DataPtr->Position;

    public View<byte> AsView() => new(DataPtr->Ptr, DataPtr->Position);

    public void PushStruct<T>(in T value) where T : unmanaged
    {
        var end = DataPtr->Position + sizeof(T);
        if (end > DataPtr->Capacity)
        {
            var capacity = Math.Max(end, DataPtr->Capacity * 2);
            DataPtr->Ptr = DataPtr->AllocationContext.Realloc(DataPtr->Ptr, capacity);
            DataPtr->Capacity = capacity;
        }

        *(T*)(DataPtr->Ptr + DataPtr->Position) = value;
        DataPtr->Position = end;
    }

    public T* ReadStruct<T>(uint offset) where T : unmanaged
    {
        PgDebug.RuntimeAssert(offset + sizeof(T) <= DataPtr->Position);
        return (T*)(DataPtr->Ptr + offset);
    }

    public void Reset() => DataPtr->Position = 0;

    public void Dispose()
    {
        if (DataPtr == null)
        {
            return;
        }

        var ctx = DataPtr->AllocationContext;
        ctx.Free(DataPtr->Ptr);
        ctx.Free(DataPtr);
        DataPtr = null;
    }
}
