/*
 * Packs a 31-bit count and a one-bit wrap flag into one uint, and each setter keeps the other
 * field's bits.
 */
namespace RalnoNia;

using System.Runtime.InteropServices;
using RalnoNia.Debugging;

[StructLayout(LayoutKind.Sequential)]
public struct WrapData
{
    // max:  0b1111_1111_1111_1111_1111_1111_1111_1111
    //       0x   F    F    F    F    F    F    F    F
    public const uint WrapBitMask =  0b1000_0000_0000_0000_0000_0000_0000_0000;
    public const uint CountBitMask = 0b0111_1111_1111_1111_1111_1111_1111_1111;
    public uint Data;

    public void SetCount(uint value)
    {
        // A value with the top bit set would overwrite the flag, so it fails this assertion; for
        // example, 0x8000_0000 does.
        PgDebug.RuntimeAssert((value & WrapBitMask) == 0, "Wrap count is too high (only 2^31 wrap count is allowed).");
        Data = (Data & WrapBitMask) | value;
    }
    public uint GetCount() => Data & CountBitMask;

    /// <summary>
    /// Clears the top bit while keeping the count, then sets it again only when the value is true.
    /// </summary>
    public void SetWrap(bool value) => Data = (Data & CountBitMask) | (value ? WrapBitMask : 0);
    public bool IsWrap() => (Data & WrapBitMask) != 0;
}
