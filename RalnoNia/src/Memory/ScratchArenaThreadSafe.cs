using RalnoNia.Internal;

namespace RalnoNia.Memory;

/// <summary>A scratch arena that several threads push to, one at a time under its lock.</summary>
public unsafe struct ScratchArenaThreadSafe
{
    public ScratchArena Arena;
    public SimpleSpinLock* Lock;

    public View<T> PushArray<T>(long count) where T : unmanaged
    {
        Lock->Claim();
        try
        {
            return Arena.PushArray<T>(count);
        }
        finally
        {
            Lock->Release();
        }
    }
}
