/*
 * Converts a chain of ZIndexNode records, linked from a leaf up through Parent pointers, into a
 * flat ZIndexId whose ints run from root to leaf. CreateNew walks the chain twice, first to count
 * the depth and then to fill the entries backwards. Equality, ordering, hashing and printing all
 * read ZIndexGlobalData when it is set, and the inline buffer otherwise.
 */
using System;
using System.Runtime.InteropServices;

namespace RalnoNia.Internal;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct ZIndexId : IEquatable<ZIndexId>, IComparable<ZIndexId>
{
    public const int MaxInlineZIndexDepth = 8;

    /// <summary>
    /// Number of valid entries; every member reads only the first Count entries.
    /// </summary>
    public int Count;
    public fixed int ZIndexInlineData[MaxInlineZIndexDepth];
    public int* ZIndexGlobalData;

    public static bool operator ==(ZIndexId a, ZIndexId b)
    {
        if (a.Count != b.Count) return false;
        int* aPtr = a.ZIndexGlobalData == null ? a.ZIndexInlineData : a.ZIndexGlobalData;
        int* bPtr = b.ZIndexGlobalData == null ? b.ZIndexInlineData : b.ZIndexGlobalData;
        return SIMD.SequenceEqual<int>(aPtr, bPtr, a.Count);
    }

    public static bool operator !=(ZIndexId a, ZIndexId b) => !(a == b);

    public static ZIndexId CreateNew(ZIndexNode* node)
    {
        // compute height
        int count = 0;
        var ptr = node;
        while (ptr != null)
        {
            count++;
            ptr = ptr->Parent;
        }

        var id = new ZIndexId()
        {
            Count = count
        };

        // Paths deeper than eight levels throw here, so CreateNew always leaves ZIndexGlobalData
        // null and stores the path inline.
        if (count > MaxInlineZIndexDepth) 
        {
            // not supported
            throw new NotSupportedException();
        }
        else
        {
            id.ZIndexGlobalData = null;
        }

        var span = id.ZIndexGlobalData is null ? 
            new Span<int>(id.ZIndexInlineData, count) : 
            new Span<int>(id.ZIndexGlobalData, count);

        // write data
        ptr = node;
        while (ptr != null)
        {
            // Counting down while walking from leaf to root puts the root at index 0, so the chain
            // leaf 5, parent 2, root 0 becomes [0, 2, 5].
            span[--count] = ptr->ZIndex;
            ptr = ptr->Parent;
        }

        return id;
    }

    public readonly int CompareTo(ZIndexId other)
    {
        int* otherPtr = other.ZIndexGlobalData == null ? other.ZIndexInlineData : other.ZIndexGlobalData;
        fixed (int* thisPtr = ZIndexInlineData)
        {
            for (int i = 0; i < Count; i++)
            {
                int* ptr = ZIndexGlobalData == null ? thisPtr : ZIndexGlobalData;
                // A prefix sorts first: [0,2,5] against [0,2] returns 1 here, and [0,2] against
                // [0,2,5] returns -1 from the final Count comparison.
                if (other.Count <= i) return 1;
                if (ptr[i] != otherPtr[i]) return ptr[i].CompareTo(otherPtr[i]);
            }
        }
        return Count.CompareTo(other.Count);
    }

    public readonly bool Equals(ZIndexId other) => this == other;

    public override readonly int GetHashCode()
    {
        int hash = 13;
        fixed (int* thisPtr = ZIndexInlineData)
        {
            int* ptr = ZIndexGlobalData == null ? thisPtr : ZIndexGlobalData;
            for (int i = 0; i < Count; i++)
            {
                // Equal ids give equal hashes because both read the same Count entries.
                hash += ptr[i].GetHashCode() * 17;
            }
        }
        return hash;
    }

    public override readonly string? ToString()
    {
        fixed (int* ptr = ZIndexInlineData)
            return new View<int>(ZIndexGlobalData == null ? ptr : ZIndexGlobalData, Count).ToString();
    }
}
