/*
 * A handle to an allocator: a pointer to a table of allocation callbacks and the user data they are
 * called with. CreateAllocationContext makes a context over a new MallocArena with the default
 * callbacks of the platform layer and lists it in Platform's AllAllocationContexts for the memory
 * debugger; GlobalContext is the one such context that the library uses when given none.
 */
using RalnoNia.Internal;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Memory;

public unsafe struct AllocationContextHandle
{
    public ulong UserData;
    public delegate*<ulong, long, out long, byte*> Alloc;
    public delegate*<ulong, long, out long, byte*> AllocZeroed;
    public delegate*<ulong, byte*, long, out long, byte*> Realloc;
    public delegate*<ulong, byte*, long, out long, byte*> ReallocZeroed;
    public delegate*<ulong, byte*, bool> Free;
    public delegate*<ulong, long> GetAllocatedMemory;
    public delegate*<ulong, View<char>> GetName;
    public delegate*<ulong, void> Dispose;
}

public unsafe struct AllocationContext : IDisposable
{
    public AllocationContextHandle* Handle;

    public static readonly AllocationContext GlobalContext = CreateAllocationContext("Global Context");

    public static AllocationContext CreateAllocationContext(string name,
        AllocationContextCreationFlags flags = AllocationContextCreationFlags.None)
    {
        var arena = MallocArena.Create(name, flags);
        var handle = (AllocationContextHandle*)arena.Malloc(sizeof(AllocationContextHandle), out _);
        *handle = new AllocationContextHandle
        {
            UserData = (ulong)arena.DataPtr,
            Alloc = &Platform.DefaultMallocArenaPlatformImplementation.DefaultAlloc,
            AllocZeroed = &Platform.DefaultMallocArenaPlatformImplementation.DefaultAllocZeroed,
            Realloc = &Platform.DefaultMallocArenaPlatformImplementation.DefaultRealloc,
            ReallocZeroed = &Platform.DefaultMallocArenaPlatformImplementation.DefaultReallocZeroed,
            Free = &Platform.DefaultMallocArenaPlatformImplementation.DefaultFree,
            GetAllocatedMemory = &Platform.DefaultMallocArenaPlatformImplementation.DefaultGetAllocatedMemory,
            GetName = &Platform.DefaultMallocArenaPlatformImplementation.DefaultGetName,
            Dispose = &Platform.DefaultMallocArenaPlatformImplementation.DisposeAllocationContext,
        };
        var context = new AllocationContext { Handle = handle };
        lock (Platform.DefaultMallocArenaPlatformImplementation.AllAllocationContexts_LOCK)
        {
            Platform.DefaultMallocArenaPlatformImplementation.AllAllocationContexts.Add(context);
        }

        return context;
    }

    public byte* Alloc(long amount) => Handle->Alloc(Handle->UserData, amount, out _);

    public byte* AllocZeroed(long amount) => Handle->AllocZeroed(Handle->UserData, amount, out _);

    public T* Alloc<T>(long count = 1) where T : unmanaged => (T*)Alloc(count * sizeof(T));

    public T* AllocZeroed<T>(long count = 1) where T : unmanaged => (T*)AllocZeroed(count * sizeof(T));

    public View<T> AllocView<T>(long count) where T : unmanaged => new(Alloc<T>(count), count);

    public View<T> AllocViewZeroed<T>(long count) where T : unmanaged => new(AllocZeroed<T>(count), count);

    public byte* Realloc(void* ptr, long amount) => Handle->Realloc(Handle->UserData, (byte*)ptr, amount, out _);

    public byte* ReallocZeroed(void* ptr, long amount) => Handle->ReallocZeroed(Handle->UserData, (byte*)ptr, amount, out _);

    public void Free(void* ptr)
    {
        if (ptr != null)
        {
            Handle->Free(Handle->UserData, (byte*)ptr);
        }
    }

    public long GetAllocatedMemory() => Handle->GetAllocatedMemory(Handle->UserData);

    public View<char> GetName() => Handle->GetName(Handle->UserData);

    /// <summary>The handle lives in the context's own memory, so disposing frees it with the rest.</summary>
    public void Dispose()
    {
        if (Handle != null)
        {
            Handle->Dispose(Handle->UserData);
            Handle = null;
        }
    }
}
