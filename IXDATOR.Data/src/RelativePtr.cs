/*
 * Stores a pointer as its offset from a base position in an arena, keeping null as 0.
 */
#pragma warning disable CS9191

namespace IXDATOR.Data;

internal struct RelativePtr
{
    public nint Offset;

    /// <summary>
    /// ptr bust be 0 or containt in [arena.Pos..arena.End]
    /// </summary>
    public unsafe RelativePtr(Arena arena, int basePos, void* ptr)
    {
        Offset = (nuint)ptr == (nuint)0 ? 0 : arena.PosOf(ptr) - basePos;
    }
}
