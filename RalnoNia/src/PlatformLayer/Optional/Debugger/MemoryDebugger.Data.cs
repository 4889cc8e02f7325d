/*
 * The Memory tab's state and the snapshots it draws. The allocator list shows every allocation
 * context; a default malloc arena can be read in detail: its chunks as maps of free and allocated
 * ranges, its virtual allocations, and its live allocations grouped by the line of their stack
 * trace. The snapshot is built each frame, so its classes live only for that frame.
 */
using System;
using System.Collections.Generic;
using RalnoNia.Memory;
using static RalnoNia.Memory.MallocArena.InternalData;

namespace RalnoNia.PlatformLayer.Optional.Debugger
{
    public unsafe partial struct MemoryDebugger
    {
        const float RowHeight = 22f;
        const float AllocatorListMinWidth = 300f;
        const float DetailsMinWidth = 320f;
        const float DefaultSplitRatio = 0.38f;
        const float DetailsTableMaxHeight = 260f;
        const int MaxAllocationGroupRows = 200;
        const int MaxVirtualAllocationRows = 64;

        public Table AllocatorTable;
        public Table VirtualAllocationTable;
        public Table AllocationGroupTable;
        public float SplitRatio;
        public bool ShowEmptyAllocators;
        /// <summary>
        /// Identifies the selected allocator by its arena's UserData pointer, stored as a long.
        /// OnAllocatorRowPressed compares against it to detect a change of allocator.
        /// </summary>
        public long SelectedUserData;
        public int SelectedStackTraceHash;
        public int HoveredStackTraceHash;
        public MemoryMapHoverState HoveredRange;

        /// <summary>
        /// Reads a default malloc arena under its lock: its medium and large chunks with their free
        /// and allocated ranges, its virtual allocations and the allocation groups of its debug
        /// records, and the totals over them.
        /// </summary>
        private static unsafe MemoryAllocatorSnapshot BuildSnapshot(AllocationContext context)
        {
            // The context's UserData is read as a MallocArena.InternalData, so this only applies
            // to contexts whose handle carries such an arena. Name, UserData and CreationFlags are
            // copied before the lock is taken.
            var data = (MallocArena.InternalData*)context.Handle->UserData;
            var snapshot = new MemoryAllocatorSnapshot
            {
                Name = FormatAllocatorName(context.GetName()),
                UserData = (long)context.Handle->UserData,
                CreationFlags = data->CreationFlags,
            };

            // Everything that walks chunks, debug records and virtual allocations runs under the
            // arena lock. The finally block releases the lock even if a helper throws partway
            // through.
            data->Lock.Claim();
            try
            {
                // Order matters here. Chunks from both lists are registered in chunkLookup by
                // address first, so that AddAllocationRanges can place each allocation inside its
                // chunk. The debug-record lookup feeds both the ranges and the groups.
                var chunkLookup = new Dictionary<IntPtr, MemoryChunkSnapshot>();
                AddChunkSnapshots(snapshot, chunkLookup, data->MediumAllocChunks, "Medium");
                AddChunkSnapshots(snapshot, chunkLookup, data->LargeAllocChunks, "Large");
                Dictionary<IntPtr, AllocationDebugInfo> debugInfo = BuildDebugInfoLookup(&data->DebugInfo);
                AddAllocationRanges(snapshot, chunkLookup, debugInfo);
                AddAllocationGroups(snapshot, debugInfo);
                SortVirtualAllocations(snapshot.VirtualAllocations);

                ref MemoryAllocatorStats stats = ref snapshot.Stats;
                stats.VirtualBytes = data->VirtualAllocs.GetMemoryUsage();
                // Virtual bytes count towards allocated and committed totals but not towards free.
                // Example: medium 100 allocated, large 50 and virtual 30 gives AllocatedBytes =
                // 180.
                stats.AllocatedBytes = data->MediumAllocChunks.GetAllocatedMemory() + data->LargeAllocChunks.GetAllocatedMemory() + stats.VirtualBytes;
                stats.CommittedBytes = data->MediumAllocChunks.GetCommittedMemory() + data->LargeAllocChunks.GetCommittedMemory() + stats.VirtualBytes;
                stats.FreeBytes = data->MediumAllocChunks.GetFreeMemory() + data->LargeAllocChunks.GetFreeMemory();
                stats.ChunkCount = CountChunks(data->MediumAllocChunks) + CountChunks(data->LargeAllocChunks);
                stats.VirtualAllocationCount = CountVirtualAllocations(data->VirtualAllocs);
                stats.AllocationRecordCount = debugInfo.Count;
                // Example: 1000 free bytes with a largest free section of 400 gives a
                // FragmentationRatio of 0.6. No free bytes gives 0 instead of dividing by zero.
                long largestFree = PgMath.Max(LargestFreeSection(data->MediumAllocChunks), LargestFreeSection(data->LargeAllocChunks));
                // The share of free bytes that lies outside the largest free section.
                stats.FragmentationRatio = stats.FreeBytes > 0 ? 1f - (float)largestFree / stats.FreeBytes : 0f;
            }
            finally
            {
                data->Lock.Release();
            }

            return snapshot;
        }

        /// <summary>
        /// A failed row lookup is ignored. Choosing a different allocator clears the selected
        /// stack-trace hash, and pressing the already selected allocator keeps it.
        /// </summary>
        private static unsafe void OnAllocatorRowPressed(IntPtr userData, int rowIndex)
        {
            MemoryTableDrawContext* context = (MemoryTableDrawContext*)userData;
            if (!TryGetAllocatorTableRow(context, rowIndex, out AllocatorRowSnapshot row))
                return;

            if (context->Debugger->SelectedUserData != row.UserData)
                context->Debugger->SelectedStackTraceHash = 0;
            context->Debugger->SelectedUserData = row.UserData;
        }

        public readonly partial struct AllocatorRowSnapshot
        {
            public readonly bool Exists;
            public readonly long UserData;
            public readonly View<char> Name;
            public readonly long AllocatedBytes;
        }

        public sealed partial class MemoryAllocatorSnapshot
        {
            public string Name;
            public long UserData;
            public AllocationContextCreationFlags CreationFlags;
            public MemoryAllocatorStats Stats;
            public List<MemoryChunkSnapshot> Chunks;
            public List<MemoryAllocationGroupSnapshot> Groups;
            public List<MemoryVirtualAllocationSnapshot> VirtualAllocations;
        }

        public sealed partial class MemoryChunkSnapshot
        {
            public string Label;
            public IntPtr Address;
            public long Capacity;
            public long UsedBytes;
            public long FreeBytes;
            public long LargestFreeSectionBytes;
            public int FreeBlockCount;
            public List<MemoryRangeSnapshot> Ranges;
        }

        public sealed partial class MemoryAllocationGroupSnapshot
        {
            public int Hash;
            public string Line;
            public string StackTrace;
            public string Type;
            public IntPtr FirstUserPointer;
            public DateTime FirstSeenUtc;
            public int Count;
            public long RequestedBytes;
            public long ActualBytes;
        }

        public sealed partial class MemoryVirtualAllocationSnapshot
        {
            public string Type;
            public IntPtr UserPointer;
            public IntPtr ActualPointer;
            public long RequestedBytes;
            public long UserBytes;
            public long ActualBytes;
            public int StackTraceHash;
            public string Line;
            public DateTime CreationTimeUtc;
        }

        private readonly partial struct AllocatorSelectionState
        {
            public readonly bool HasSelection;
            public readonly bool Exists;
            public readonly bool Visible;
            public readonly long AllocatedBytes;
        }

        private readonly partial struct StackTraceSelectionState
        {
            public readonly bool HasSelection;
            public readonly bool Exists;
            public readonly bool VisibleRow;
            public readonly int RowIndex;
        }

        private readonly partial struct RangeSegmentState
        {
            public readonly bool Visible;
            public readonly float StartRatio;
            public readonly float WidthRatio;
        }

        private readonly partial struct StackTraceLinkState
        {
            public readonly bool Selected;
            public readonly bool Hovered;
            public readonly bool Linked;
        }
    }

    /// <summary>
    /// BuildSnapshot fills the byte totals, the chunk, virtual-allocation and record counts, and
    /// the fragmentation ratio while holding the arena lock.
    /// </summary>
    public struct MemoryAllocatorStats
    {
        public long AllocatedBytes;
        public long CommittedBytes;
        public long FreeBytes;
        public long VirtualBytes;
        public float FragmentationRatio;
        public int ChunkCount;
        public int VirtualAllocationCount;
        public int AllocationRecordCount;
        public int FreeRangeCount;
        public int AllocatedRangeCount;
        public int VirtualRangeCount;
        public long LargestAllocationBytes;
        public long LargestVirtualAllocationBytes;
    }

    public enum MemoryRangeKind
    {
        Free,
        Allocation,
        VirtualAllocation,
    }

    public struct MemoryRangeSnapshot
    {
        public MemoryRangeKind Kind;
        public long Offset;
        public long Size;
        public int StackTraceHash;
    }

    public struct MemoryMapHoverState
    {
        public bool HasRange;
        public bool IsAllocation;
        public bool IsVirtualAllocation;
        public long Offset;
        public long Size;
        public int StackTraceHash;
        public bool LinksToStackTrace;
    }

    public struct MemorySummary
    {
        public int AllocatorCount;
        public long TotalBytes;
    }

    /// <summary>
    /// Passed as userData to the memory tables' callbacks and cast back in OnAllocatorRowPressed.
    /// Snapshot is the class instance built for the current frame.
    /// </summary>
    public unsafe struct MemoryTableDrawContext
    {
        public MemoryDebugger* Debugger;
        public View<MemoryDebugger.AllocatorRowSnapshot> AllocatorRows;
        public MemoryDebugger.MemoryAllocatorSnapshot Snapshot;
    }
}
