/*
 * Checks the native memory helpers on their own. AllocationContext must report allocated bytes
 * that go up with each allocation and back to the starting count once everything is freed, and a
 * freed section must be reused by a smaller allocation. ScratchArena positions must restore across
 * block boundaries and copy a stream that spans two blocks. ArenaList must keep its items through
 * growth, removal and insertion.
 */
using RalnoNia;
using RalnoNia.Memory;
using Xunit;

namespace IXDATOR.Tests;

public unsafe class MemoryTests
{
    [Fact]
    public void AllocationContextAllocatesAndFreesThroughItsMallocArena()
    {
        var context = AllocationContext.CreateAllocationContext("test");
        // The context is disposed in finally so a failing assertion still releases it.
        try
        {
            // Measured relative to this baseline, as the context may already count memory when it
            // is created.
            var before = context.GetAllocatedMemory();
            var small = context.AllocZeroed<long>(10);
            var large = context.Alloc(200 * 1024);
            Assert.Equal(0, small[9]);
            // Writing the last byte shows the whole 200 KiB range is usable.
            large[200 * 1024 - 1] = 7;
            // 200 KiB plus the 10 zeroed longs (80 bytes); ">=" leaves room for any overhead the
            // arena adds.
            Assert.True(context.GetAllocatedMemory() >= before + 200 * 1024 + 80);

            context.Free(large);
            context.Free(small);
            // Freeing both returns the count exactly to the baseline.
            Assert.Equal(before, context.GetAllocatedMemory());
            Assert.Equal("test", context.GetName().AsSpan().ToString());
        }
        finally
        {
            context.Dispose();
        }
    }

    [Fact]
    public void ArenaReusesAFreedSectionForTheNextAllocationThatFits()
    {
        var context = AllocationContext.CreateAllocationContext("reuse");
        var first = context.Alloc(512);
        var keep = context.Alloc(512);
        context.Free(first);
        // keep stays allocated, and the 256-byte request fits in the freed 512-byte section, so it
        // gets first's address back.
        var again = context.Alloc(256);
        Assert.True(again == first);
        context.Free(again);
        context.Free(keep);
        context.Dispose();
    }

    [Fact]
    public void ScratchPopsBackToAPositionAcrossBlocks()
    {
        using var scratch = ScratchArena.Get();
        scratch.PushArray<int>(4)[0] = 1;
        var mark = scratch.GetPos();
        var markPtr = scratch.GetPosPtr();
        // After the 16 bytes of the int array, a full block's worth cannot fit in what remains of
        // the first block.
        scratch.Push(ScratchArena.DefaultBlockSize); // does not fit: opens a second block
        // The range from mark over a block's length therefore spans two blocks.
        Assert.False(scratch.IsContiguousMemoryRange(mark, ScratchArena.DefaultBlockSize));

        // SetPos restores both the byte count and the pointer, so the next push reuses the marked
        // address.
        scratch.SetPos(mark);
        Assert.Equal(mark.PushedByteCount, scratch.GetPos().PushedByteCount);
        Assert.True(scratch.GetPosPtr() == markPtr);
        Assert.True(scratch.PushStruct(42L) == (long*)markPtr);
    }

    [Fact]
    public void ScratchCopiesAStreamThatWrappedIntoTheNextBlock()
    {
        using var scratch = ScratchArena.Get();
        // Only 8 bytes are left in this block for the first long.
        scratch.Push(ScratchArena.DefaultBlockSize - 8);
        var start = scratch.GetPos();
        scratch.PushStruct(1L);
        scratch.PushStruct(2L); // lands in the next block
        var copy = scratch.PushArray<long>(2);
        // CopyTo gathers the 16 bytes from start across both blocks into the contiguous copy.
        scratch.CopyTo(start, copy.Reinterpret<byte>());
        Assert.Equal(1L, copy[0]);
        Assert.Equal(2L, copy[1]);
    }

    [Fact]
    public void ArenaListGrowthKeepsItems()
    {
        // Starting at capacity 2, the thousand adds force the list to grow several times.
        var list = ArenaList<int>.Create(AllocationContext.GlobalContext, 2);
        for (var i = 0; i < 1000; i++)
        {
            list.Add(i);
        }

        // RemoveAt(0) shifts the items down and Insert(0, −1) shifts them back up, so index 999
        // holds 999 and index 500 holds 500.
        list.RemoveAt(0);
        list.Insert(0, -1);
        Assert.Equal(1000, list.Count);
        Assert.Equal(-1, list[0]);
        Assert.Equal(999, list[999]);
        Assert.Equal(500, list.AsView()[500]);
        list.Dispose();
    }
}
