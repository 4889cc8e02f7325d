/*
 * Marks a scratch arena position by the count of bytes pushed.
 */
namespace RalnoNia.Memory;

public struct ScratchArenaPos
{
    public long PushedByteCount;
}
