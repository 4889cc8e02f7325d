/*
 * Identifies a slot by chunk and index; all-zero fields mean the null handle.
 */
namespace RalnoNia.Memory;

public struct SlotHandle
{
    public int SlotChunk;
    public ushort SlotIndex;
    
    public bool IsNull => SlotChunk == 0 && SlotIndex == 0;
}
