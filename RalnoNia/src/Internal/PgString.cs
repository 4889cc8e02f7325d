/*
 * Stores text in a 16-byte value that either keeps the characters inline or points to memory taken
 * from an allocation context, with IsAllocated telling which. Copying the struct copies the
 * pointer, so two values can share one block. CreateCopy gives the copy its own block, and
 * FreeMemory returns a block to the context. Equality checks against strings and spans, plus a
 * character hash, let the value be matched with ordinary text.
 */
using System.Runtime.InteropServices;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe partial struct PgString : IEquatable<PgString>
{
    public const int InlineBufferSize = 11;

    /// <summary>
    /// String pointer for strings that are longer than
    /// <see cref="InlineBufferSize"/>.
    /// </summary>
    [FieldOffset(0)] public char* Ptr;

    /// <summary>
    /// Inline string memory for small strings.
    /// </summary>
    [FieldOffset(0)] public fixed byte InlineBuffer[InlineBufferSize];

    /// <summary>
    /// Whether <see cref="Ptr"/> is relevant or the string
    /// is allocated inside the buffer.
    /// </summary>
    [FieldOffset(11)] public byte IsAllocated;

    /// <summary>
    /// The amount of characters the string contains.
    /// </summary>
    [FieldOffset(12)] public uint CharCount;
    
    public static PgString Allocate(string str, AllocationContext allocationContext)
        => Allocate(str.AsSpan(), allocationContext);
    
    public static PgString Allocate(ReadOnlySpan<char> str, AllocationContext allocationContext)
    {
        var output = new PgString { CharCount = (uint)str.Length };
        if (str.Length * sizeof(char) > InlineBufferSize)
        {
            output.Ptr = allocationContext.Alloc<char>(str.Length);
            output.IsAllocated = 1;
        }

        str.CopyTo(output.AsSpan());
        return output;
    }

    public Span<char> AsSpan()
    {
        if (IsAllocated != 0)
            return new Span<char>(Ptr, (int)CharCount);
        fixed (byte* inline = InlineBuffer)
            return new Span<char>(inline, (int)CharCount);
    }

    /// <summary>The characters, copied into the scratch arena so they outlive this value.</summary>
    public Span<char> GetSpan(ScratchArena scratch)
    {
        var copy = scratch.PushArray<char>((int)CharCount);
        AsSpan().CopyTo(copy.AsSpan());
        return copy.AsSpan();
    }

    public PgString CreateCopy(AllocationContext allocationContext)
    {
        // Inline text lives inside the struct itself, so returning this already copies it.
        if (IsAllocated == 0)
            return this;

        var newString = new PgString
        {
            CharCount = CharCount,
            Ptr = allocationContext.Alloc<char>(CharCount),
            IsAllocated = 1
        };
        
        // Copies CharCount characters into the new block, so freeing either value leaves the
        // other's text intact.
        UnsafeUtils.CopyData(Ptr, newString.Ptr, CharCount);

        return newString;
    }

    public void FreeMemory(AllocationContext allocationContext)
    {
        if (IsAllocated != 0) {
            allocationContext.Free((byte*)Ptr);
            // Clearing the flag makes a repeated call on this same value skip the free.
            IsAllocated = 0;
        }
    }

    public bool Equals(PgString other)
        => this == other;
    
    public static int GetHashcode(ReadOnlySpan<char> str)
    {
        unchecked
        {
            int hash = 17;
            for (int i = 0; i < str.Length; i++) {
                // Unchecked arithmetic lets the product wrap on overflow; for "ab", 17*31+97 =
                // 624, then 624*31+98 = 19442.
                hash = hash * 31 + str[i];
            }
            return hash;
        }
    }

    public static bool operator == (PgString a, PgString b)
        => a.AsSpan().SequenceEqual(b.AsSpan());

    public static bool operator == (PgString a, string b)
        => a.AsSpan().SequenceEqual(b.AsSpan());

    public static bool operator == (PgString a, ReadOnlySpan<char> b)
        => a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Swaps the operands so the PgString-first overload decides equality.
    /// </summary>
    public static bool operator == (string a, PgString b)
        => b == a;

    public static bool operator== (ReadOnlySpan<char> a, PgString b)
        => b == a;
    
    public static bool operator != (PgString a, PgString b)
        => !(a == b);
    
    public static bool operator != (PgString a, string b)
        => !(a == b);
    
    public static bool operator != (string a, PgString b)
        => b != a;
    
    public static bool operator != (PgString a, ReadOnlySpan<char> b)
        => !(a == b);
    
    public static bool operator != (ReadOnlySpan<char> a, PgString b)
        => b != a;
}
