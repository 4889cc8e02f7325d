/*
 * Holds platform-wide constants and the default allocation callbacks, which treat their ulong user
 * data as a pointer to a malloc arena's internal data. Each callback wraps that pointer in a
 * short-lived MallocArena value and forwards the call, so all state lives behind the pointer and
 * the wrapper holds nothing between calls. Disposing a context first removes it from the shared
 * context list under a lock and then disposes the arena.
 */
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.PlatformLayer
{
    public static unsafe partial class Platform
    {
        public const string PlatformLayerNotInitializedError = "Platform layer has not been fully initialized. Please call RalnoNiaCore.Init() before using RalnoNia.";
        public static ResourceContextHandle DefaultResourceContextHandle;
        public static partial class DefaultMallocArenaPlatformImplementation
        {
            /// <summary>
            /// Lock taken around the removal from AllAllocationContexts below.
            /// </summary>
            public static readonly object AllAllocationContexts_LOCK = new();
            public static void DisposeAllocationContext(ulong userData)
            {
                lock (AllAllocationContexts_LOCK)
                {
                    for (int i = 0; i < AllAllocationContexts.Count; i++)
                    {
                        // Only the first context whose handle carries this user data is removed.
                        if (AllAllocationContexts[i].Handle->UserData == userData)
                        {
                            AllAllocationContexts.RemoveAt(i);
                            break;
                        }
                    }
                }
                // The arena is disposed through a wrapper over a stack copy of its internal data,
                // taken after the lock is released.
                MallocArena.InternalData data = *(MallocArena.InternalData*)userData;
                MallocArena mallocArena = new() { DataPtr = &data };
                mallocArena.Dispose();
            }
            public static byte* DefaultAlloc(ulong userData, long amount, out long amountAllocated)
            {
                MallocArena mallocArena = new() { DataPtr = (MallocArena.InternalData*)userData };
                return mallocArena.Malloc(amount, out amountAllocated);
            }
            public static byte* DefaultAllocZeroed(ulong userData, long amount, out long amountAllocated)
            {
                MallocArena mallocArena = new() { DataPtr = (MallocArena.InternalData*)userData };
                return mallocArena.MallocZeroed(amount, out amountAllocated);
            }
            public static byte* DefaultRealloc(ulong userData, byte* ptr, long amount, out long amountAllocated)
            {
                MallocArena mallocArena = new() { DataPtr = (MallocArena.InternalData*)userData };
                return mallocArena.Realloc(ptr, amount, out amountAllocated);
            }
            public static byte* DefaultReallocZeroed(ulong userData, byte* ptr, long amount, out long amountAllocated)
            {
                MallocArena mallocArena = new() { DataPtr = (MallocArena.InternalData*)userData };
                return mallocArena.ReallocZeroed(ptr, amount, out amountAllocated);
            }
            public static bool DefaultFree(ulong userData, byte* ptr)
            {
                MallocArena mallocArena = new() { DataPtr = (MallocArena.InternalData*)userData };
                mallocArena.Free(ptr);
                // Always reports success once Free returns.
                return true;
            }
            public static long DefaultGetAllocatedMemory(ulong userData)
            {
                MallocArena mallocArena = new() { DataPtr = (MallocArena.InternalData*)userData };
                return mallocArena.GetAllocatedMemory();
            }
            public static View<char> DefaultGetName(ulong userData)
            {
                MallocArena mallocArena = new() { DataPtr = (MallocArena.InternalData*)userData };
                return mallocArena.DataPtr->ArenaName;
            }
        }
    }
}
