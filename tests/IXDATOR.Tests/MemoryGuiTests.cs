/*
 * Drives a RegionAllocator by hand and a Gui storage list through frames. The allocator test
 * writes past a region so a chained region is made, calls BeginPass to merge it and re-read the
 * items in order, then frees the region and gets it back refilled. The storage test grows a list
 * across three TestGui frames while an int slot set in the first frame must keep its value.
 */
using RalnoNia;
using RalnoNia.Memory;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The memory rules that need a Gui: regions and storage lists.</summary>
public unsafe class MemoryGuiTests
{
    /// <summary>
    /// Fill callback for the allocator: paints fresh memory with 0xAB so the bytes of a handed-out
    /// region can be recognised.
    /// </summary>
    static void FillWithAB(Gui gui, byte* ptr, long bytes) => new Span<byte>(ptr, (int)bytes).Fill(0xAB);

    /// <summary>
    /// Copy callback the allocator is given for moving bytes between regions.
    /// </summary>
    static void CopyBytes(byte* src, byte* dst, long bytes) => Buffer.MemoryCopy(src, dst, bytes, bytes);

    [Fact]
    public void RegionAllocatorKeepsItemsAcrossPassesMergesOverflowAndReusesFreedRegions()
    {
        TestPlatform.Core();
        var gui = Gui.Create(AllocationContext.GlobalContext, default(StyleSheet));
        var allocator = new RegionAllocator(gui, &FillWithAB, &CopyBytes, null, 32, 16);
        var region = allocator.GetNewRegion();
        for (long i = 0; i < 6; i++)
        {
            *(long*)allocator.GetNextBytes(region, 8) = i; // 48 bytes: the last two go to a chained region
        }

        // The write that overflowed the region went to a chained region marked as expanding the
        // previous one.
        Assert.Equal(RegionAllocator.RegionStatus.TempRegion_ExpandedPreviousRegion, region->NextRegion->Status);
        // BeginPass merges the chain into the region, so NextRegion is null and reading starts
        // again from the first item.
        allocator.BeginPass();
        Assert.True(region->NextRegion == null);
        Assert.True(RegionAllocator.TryPeek<long>(region, out var peeked) && *peeked == 0);
        for (long i = 0; i < 6; i++)
        {
            // In the new pass GetNextBytes reads back the six stored longs in the order they were
            // written.
            Assert.Equal(i, *(long*)allocator.GetNextBytes(region, 8));
        }

        // After all six items are read there is nothing left to peek.
        Assert.False(RegionAllocator.TryPeek<long>(region, out _));

        allocator.FreeRegion(region);
        var again = allocator.GetNewRegion();
        // The freed region is handed out again by the next GetNewRegion.
        Assert.True(again == region);
        // Its bytes were painted by the fill callback, so eight of them read as 0xABAB…AB.
        Assert.Equal(0xABABABABABABABABul, *(ulong*)allocator.GetNextBytes(again, 8));
        allocator.Dispose();
        gui.Dispose();
    }

    // A list that outgrows its entry moves the storage values after it; all are read back in later frames.
    [Fact]
    public void StorageListGrowthKeepsItsItemsAndTheValuesAfterIt()
    {
        using var test = new TestGui();
        // Frame 0 adds one item, frame 1 grows the list to five, and frame 2 adds nothing and only
        // reads.
        int[] targets = [1, 5, 5];
        var read = new List<int>();
        var value = 0;
        for (var frame = 0; frame < targets.Length; frame++)
        {
            var target = targets[frame];
            var first = frame == 0;
            test.Frame(g =>
                {
                    // The list lives under storage key 2, and the int under key 0 is read after it
                    // each frame.
                    var list = g.Storage.GetStorageList<int>(2);
                    while (list.Count < target)
                    {
                        list.Add(list.Count * 10);
                    }

                    // Set to 42 only in the first frame; later frames read it back after the list
                    // has grown.
                    ref var stored = ref g.Storage.GetInt(0);
                    if (first)
                    {
                        stored = 42;
                    }

                    value = stored;
                    read.Clear();
                    read.AddRange(list.AsSpan().ToArray());
                }, 100, 100);
        }

        // Each item is its index × 10, and all five are read in the last frame.
        Assert.Equal(new[] { 0, 10, 20, 30, 40 }, read);
        Assert.Equal(42, value);
    }
}
