/*
 * Keeps a variable set of fixed-size slots, one per set bit of a 64-bit mask, packed back to back
 * in one buffer in ascending bit order, so a slot's offset is the count of set bits below it times
 * BytesPerFlag. GetOrAddSlot grows the buffer by reallocating and opening a gap, GetSlot only
 * looks up, and CopyInto merges this storage into another, widening the target first when it lacks
 * flags. All allocation and freeing go through the stored AllocationContext.
 */
global using static RalnoNia.Internal.UnsafeUtils;
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Memory;
namespace RalnoNia.Internal;

/// <summary> A very simple struct for storing slots</summary>
public unsafe partial struct BitFlagStorage
{
    public AllocationContext AllocationContext;
    public uint BytesPerFlag;
    /// <summary>
    /// One bit per slot; its popcount is the number of slots in Ptr.
    /// </summary>
    public ulong ContainedFlags;
    /// <summary>
    /// Null when constructed with no flags; otherwise popcount(ContainedFlags) * BytesPerFlag
    /// bytes.
    /// </summary>
    public byte* Ptr;

    public BitFlagStorage(uint bytesPerFlag, ulong initialFlags, AllocationContext allocationContext)
    {
        AllocationContext = allocationContext;
        BytesPerFlag = bytesPerFlag;
        ContainedFlags = initialFlags;

        var activeCount = BitOperations.PopCount(initialFlags);
        // For example, initialFlags 0b1011 with 8 bytes per flag allocates 24 bytes.
        Ptr = activeCount > 0 ? allocationContext.Alloc(bytesPerFlag * activeCount) : null;
    }

    /// <summary>
    /// slotBits may hold several bits (slotBitCount of them) and lowerBitsMask must cover exactly
    /// the bits below them, since the returned offset is the number of slots under that mask.
    /// </summary>
    public byte* GetOrAddSlot(ulong slotBits, ulong lowerBitsMask, int slotBitCount)
    {
        var activeCountBefore = BitOperations.PopCount(ContainedFlags & lowerBitsMask);
        // The fast path is taken only when every requested bit is already present.
        if ((ContainedFlags & slotBits) == slotBits)
        {
            return Ptr + activeCountBefore * BytesPerFlag;
        }

        // else reallocate and copy
        var newFlags = ContainedFlags | slotBits;
        var newSize = (uint)(BytesPerFlag * BitOperations.PopCount(newFlags));

        var newPtr = AllocationContext.Alloc(newSize);
        if (Ptr != null)
        {
            var activeCountAfter = BitOperations.PopCount(ContainedFlags & ~lowerBitsMask);

            CopyBlockUnaligned(newPtr, Ptr, BytesPerFlag * (uint)activeCountBefore);
            // Example: flags 0b101, 4 bytes each, adding 0b010 with lower mask 0b001 and count 1
            // keeps bit 0 at offset 0, moves bit 2 from offset 4 to 8, and returns offset 4 of a
            // 12-byte buffer.
            CopyBlockUnaligned(newPtr + BytesPerFlag * (activeCountBefore + slotBitCount), 
                Ptr + BytesPerFlag * activeCountBefore, 
                (uint)activeCountAfter * BytesPerFlag);

            // Freed only after both copies have read from it.
            AllocationContext.Free(Ptr);
        }

        Ptr = newPtr;
        ContainedFlags = newFlags;
        return Ptr + activeCountBefore * BytesPerFlag;
    }

    public byte* GetSlot(ulong lowerBitsMask)
    {
        // There is no presence check, so a missing bit yields the address of the next present
        // slot.
        var offset = BitOperations.PopCount(ContainedFlags & lowerBitsMask);
        return Ptr + offset * BytesPerFlag;
    }

    public void Dispose()
    {
        if (Ptr != null)
        {
            AllocationContext.Free(Ptr);
        }
    }
    public int GetByteSize()
    {
        var activeCount = BitOperations.PopCount(ContainedFlags);
        return activeCount * (int)BytesPerFlag;
    }

    public void CopyInto(ref BitFlagStorage other, bool allowDifferentBytesPerFlag = false)
    {
        PgDebug.RuntimeAssert(Ptr != null || ContainedFlags == 0, "Ptr != null || ContainedFlags == 0");
        PgDebug.RuntimeAssert(other.Ptr != null || other.ContainedFlags == 0, "other.Ptr != null || other.ContainedFlags == 0");
        
        if (!allowDifferentBytesPerFlag)
        {
            PgDebug.RuntimeAssert(BytesPerFlag == other.BytesPerFlag, "BytesPerFlag == other.BytesPerFlag");
        }

        // do we need to expand the other
        var needsExpand = (ContainedFlags & ~other.ContainedFlags) != 0;
        if (needsExpand)
        {
            // This copy keeps the target's old pointer and flags so its contents can move into the
            // widened buffer before the old buffer is freed.
            var oldSelf = other;
            
            // alloc
            other.ContainedFlags |= ContainedFlags;
            // Zeroed so bytes past the shorter slot size stay zero when the two sizes differ.
            other.Ptr = other.AllocationContext.AllocZeroed(BitOperations.PopCount(other.ContainedFlags) * other.BytesPerFlag);

            // copy
            oldSelf.CopyIntoNoExpand(ref other);
            
            // free old
            oldSelf.AllocationContext.Free(oldSelf.Ptr);
        }

        // Runs in both branches; after widening, other holds every flag set here.
        CopyIntoNoExpand(ref other);
    }

    /// <summary>
    /// Precondition: other already holds every flag set here, because its offsets are computed
    /// without checking; each slot copies min(BytesPerFlag, other.BytesPerFlag) bytes.
    /// </summary>
    public void CopyIntoNoExpand(ref BitFlagStorage other)
    {
        var toCopy = ContainedFlags;
        var minBytesPerFlag = PgMath.Min(BytesPerFlag, other.BytesPerFlag);
        
        PgDebug.RuntimeAssert(Ptr != null || ContainedFlags == 0, "Ptr != null || ContainedFlags == 0");
        PgDebug.RuntimeAssert(other.Ptr != null || other.ContainedFlags == 0, "other.Ptr != null || other.ContainedFlags == 0");
        PgDebug.RuntimeAssert(minBytesPerFlag > 0 || toCopy == 0, "minBytesPerFlag > 0 || toCopy == 0");
        
        while (toCopy != 0)
        {
            var bitIndex = BitOperations.TrailingZeroCount(toCopy);

            var mask = bitIndex == 0 ? 0 : ((1ul << bitIndex) - 1);
            
            var backMask = ContainedFlags & mask;
            // For flags 0b1010 here and 0b1110 in other, bit 3 reads slot 1 here and writes slot 2
            // there.
            var data = Ptr + BitOperations.PopCount(backMask) * BytesPerFlag;
            
            var foreMask = other.ContainedFlags & mask;
            var otherData = other.Ptr + BitOperations.PopCount(foreMask) * other.BytesPerFlag;

            CopyData(data, otherData, minBytesPerFlag);

            // Clears the lowest set bit, so each flag is visited once, lowest first.
            toCopy &= toCopy - 1;
        }
    }
}
