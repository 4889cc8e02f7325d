/*
 * Hands out regions of memory that keep their contents from pass to pass: each pass a region is
 * written from its start again, so the item asked for in the same order lands on the bytes it had
 * in the last pass (the layout's node rects, the storage's values). An item that does not fit in a
 * region goes to a temporary region chained after it; at the next BeginPass the chain is merged
 * back into one region, copied through the owner's CopyAndClearPointers. New memory and, with
 * ResetUnusedDataToDefault, the bytes the last pass left unused are set by the owner's
 * SetDefaultData. PreserveUnusedRegionWatermarks keeps the bytes past the last pass's position as
 * data of earlier passes. A freed region keeps its memory and is handed out again.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.Memory;

public unsafe delegate void RegionVisitor(RegionAllocator.Region* region);

public unsafe struct RegionAllocator : IDisposable
{
    public const long AllocAlignment = 8;

    public enum RegionStatus
    {
        Free,
        InUse,
        TempRegion_ExpandedPreviousRegion,
    }

    public struct Region
    {
        public byte* MemoryPtr;
        public long MemorySize;
        /// <summary>The bytes handed out in this pass.</summary>
        public long Position;
        /// <summary>The bytes that hold data of earlier passes.</summary>
        public long PositionLastPass;
        public Region* NextRegion;
        public RegionStatus Status;
        /// <summary>The place of the region in its chain, 0 for the region a scope holds.</summary>
        public int SubRegionIndex;
    }

    public Gui Gui;
    public AllocationContext AllocationContext;
    public delegate*<Gui, byte*, long, void> SetDefaultData;
    public delegate*<byte*, byte*, long, void> CopyAndClearPointers;
    public delegate*<Gui, byte*, long, void> VerifyIntegrity;
    public long RegionAlignment;
    public long BlockAlignment;
    public bool ResetUnusedDataToDefault;
    public bool PreserveUnusedRegionWatermarks;
    /// <summary>The regions handed out and not freed; chained temporary regions are reached through them.</summary>
    public ArenaList<Ptr<Region>> UsedRegions;
    public Region* FreeRegions;

    public RegionAllocator(Gui gui, delegate*<Gui, byte*, long, void> setDefaultData,
        delegate*<byte*, byte*, long, void> copyAndClearPointers, delegate*<Gui, byte*, long, void> verifyIntegrity = null,
        long regionAlignment = 1024, long blockAlignment = 128)
    {
        PgDebug.RuntimeAssert(regionAlignment > 0 && blockAlignment > 0);
        Gui = gui;
        AllocationContext = gui.InternalData.AllocationContext;
        SetDefaultData = setDefaultData;
        CopyAndClearPointers = copyAndClearPointers;
        VerifyIntegrity = verifyIntegrity;
        RegionAlignment = AlignAllocSize(regionAlignment);
        BlockAlignment = AlignAllocSize(blockAlignment);
        UsedRegions = ArenaList<Ptr<Region>>.Create(AllocationContext, 16);
    }

    public static long AlignAllocSize(long size) => (size + AllocAlignment - 1) & ~(AllocAlignment - 1);

    public static bool AllocSizeIsAligned(long size) => (size & (AllocAlignment - 1)) == 0;

    static long AlignUp(long size, long alignment) => Math.Max(1, (size + alignment - 1) / alignment) * alignment;

    static Region* Tail(Region* region)
    {
        while (region->NextRegion != null)
        {
            region = region->NextRegion;
        }

        return region;
    }

    public Region* GetNewRegion()
    {
        Region* region;
        if (FreeRegions != null)
        {
            region = FreeRegions;
            FreeRegions = region->NextRegion;
            region->NextRegion = null;
            SetDefaultData(Gui, region->MemoryPtr, region->MemorySize);
        }
        else
        {
            region = AllocRegion(RegionAlignment);
        }

        region->Status = RegionStatus.InUse;
        region->SubRegionIndex = 0;
        UsedRegions.Add(region);
        return region;
    }

    Region* AllocRegion(long memorySize)
    {
        var region = AllocationContext.AllocZeroed<Region>();
        region->MemoryPtr = AllocationContext.Alloc(memorySize);
        region->MemorySize = memorySize;
        SetDefaultData(Gui, region->MemoryPtr, memorySize);
        return region;
    }

    void FreeRegionMemory(Region* region)
    {
        AllocationContext.Free(region->MemoryPtr);
        AllocationContext.Free(region);
    }

    void FreeChain(Region* region)
    {
        var next = region->NextRegion;
        region->NextRegion = null;
        while (next != null)
        {
            var following = next->NextRegion;
            FreeRegionMemory(next);
            next = following;
        }
    }

    /// <summary>
    /// Hands out the next bytes of the region's chain; when they don't fit, a temporary region of
    /// whole blocks is chained after it.
    /// </summary>
    public byte* GetNextBytes(Region* region, long bytes)
    {
        bytes = AlignAllocSize(bytes);
        var tail = Tail(region);
        if (tail->Position + bytes > tail->MemorySize)
        {
            var expansion = AllocRegion(AlignUp(bytes, BlockAlignment));
            expansion->Status = RegionStatus.TempRegion_ExpandedPreviousRegion;
            expansion->SubRegionIndex = tail->SubRegionIndex + 1;
            tail->NextRegion = expansion;
            tail = expansion;
        }

        var ptr = tail->MemoryPtr + tail->Position;
        tail->Position += bytes;
        return ptr;
    }

    /// <summary>The T at the region's next bytes, when an earlier pass wrote there.</summary>
    public static bool TryPeek<T>(Region* region, out T* result) where T : unmanaged
    {
        var tail = Tail(region);
        if (tail->Position + sizeof(T) <= tail->PositionLastPass)
        {
            result = (T*)(tail->MemoryPtr + tail->Position);
            return true;
        }

        result = null;
        return false;
    }

    public void FreeRegion(Region* region)
    {
        for (long i = 0; i < UsedRegions.Count; i++)
        {
            if (UsedRegions[i].Pointer == region)
            {
                UsedRegions.SwapWithLastAndPop(i);
                break;
            }
        }

        FreeChain(region);
        region->Status = RegionStatus.Free;
        region->Position = 0;
        region->PositionLastPass = 0;
        region->NextRegion = FreeRegions;
        FreeRegions = region;
    }

    /// <summary>Makes the bytes the region's data, in one region, as if a pass had written them.</summary>
    public void SetRegionData(Region* region, byte* data, long bytes)
    {
        FreeChain(region);
        if (bytes > region->MemorySize)
        {
            var size = AlignUp(bytes, RegionAlignment);
            AllocationContext.Free(region->MemoryPtr);
            region->MemoryPtr = AllocationContext.Alloc(size);
            region->MemorySize = size;
        }

        CopyAndClearPointers(data, region->MemoryPtr, bytes);
        SetDefaultData(Gui, region->MemoryPtr + bytes, region->MemorySize - bytes);
        region->Position = bytes;
        region->PositionLastPass = bytes;
    }

    /// <summary>
    /// Merges a chain of regions into its first region, in order. What the first region held past
    /// its position came before the chain's data, so it is dropped.
    /// </summary>
    void MergeChain(Region* region)
    {
        long total = 0;
        for (var r = region; r != null; r = r->NextRegion)
        {
            total += r->Position;
        }

        var size = AlignUp(total, RegionAlignment);
        var memory = AllocationContext.Alloc(size);
        long offset = 0;
        for (var r = region; r != null; r = r->NextRegion)
        {
            CopyAndClearPointers(r->MemoryPtr, memory + offset, r->Position);
            offset += r->Position;
        }

        SetDefaultData(Gui, memory + total, size - total);
        FreeChain(region);
        AllocationContext.Free(region->MemoryPtr);
        region->MemoryPtr = memory;
        region->MemorySize = size;
        region->Position = total;
        region->PositionLastPass = total;
    }

    public void BeginPass()
    {
        for (long i = 0; i < UsedRegions.Count; i++)
        {
            var region = UsedRegions[i].Pointer;
            if (region->NextRegion != null)
            {
                MergeChain(region);
            }

            var written = Math.Max(region->Position, region->PositionLastPass);
            if (ResetUnusedDataToDefault && written > region->Position)
            {
                SetDefaultData(Gui, region->MemoryPtr + region->Position, written - region->Position);
            }

            region->PositionLastPass = PreserveUnusedRegionWatermarks ? written : region->Position;
            region->Position = 0;
            if (VerifyIntegrity != null)
            {
                VerifyIntegrity(Gui, region->MemoryPtr, region->PositionLastPass);
            }
        }
    }

    public void Dispose()
    {
        if (!UsedRegions.IsAllocated)
        {
            return;
        }

        foreach (var region in UsedRegions)
        {
            FreeChain(region->Pointer);
            FreeRegionMemory(region->Pointer);
        }

        while (FreeRegions != null)
        {
            var next = FreeRegions->NextRegion;
            FreeRegionMemory(FreeRegions);
            FreeRegions = next;
        }

        UsedRegions.Dispose();
    }
}
