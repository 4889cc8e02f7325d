/*
 * Packs a value entry's type into the low four bits of one uint and its size into the upper 28
 * bits, so MaxSize is 2^28 - 1.
 */
namespace RalnoNia.Internal;

public struct ValueEntryHeader
{
    public const int SizeOffset = 4;
    public const uint ValueEntryTypeMask = 0b1111u;
    public const uint MaxSize = 268435455u;
    
    public uint Data;

    public ValueEntryType GetHeaderType() => (ValueEntryType)(Data & ValueEntryTypeMask);

    public void SetSize(UInt32 size)
    {
        Data = (Data & ValueEntryTypeMask) | (size << SizeOffset);
    }

    public void SetData(UInt32 size, ValueEntryType type)
    {
        // Example: size 100 and type 3 give 1603, and GetSize returns 1603 >> 4 = 100.
        Data = size << SizeOffset | (uint)type;
    }

    // Below 268435455
    public UInt32 GetSize() => Data >> SizeOffset;
    /// <summary>
    /// Adds two header widths, 8 bytes in all, since the struct is one uint.
    /// </summary>
    public unsafe UInt32 GetSizeWithFooter() => GetSize() + (uint)(sizeof(ValueEntryHeader) * 2);
}
