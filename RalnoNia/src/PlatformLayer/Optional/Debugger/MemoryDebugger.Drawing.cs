/*
 * Draws the memory debugger panel: a header with global totals, a sortable table of the registered
 * allocation contexts on the left, a draggable splitter, and a scrolling details pane for the
 * selected allocator. Each frame, one pass under the registry lock builds the rows and totals in a
 * scratch array, and selections that no longer match a row are dropped. For an allocator built on
 * the default malloc arena, the details pane then builds a snapshot of its chunks, free ranges,
 * virtual allocations and stack-trace groups. Selection and hover live in the debugger struct as
 * the allocator's UserData and a nonzero stack-trace hash. Chunk-map segments, virtual rows and
 * group rows all compare against these hashes, so one source highlights in every view. Table
 * callbacks reach that state through a pointer to a draw context on the stack and the pinned
 * debugger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;
using static RalnoNia.Memory.MallocArena.InternalData;
using static RalnoNia.PlatformLayer.Platform;

namespace RalnoNia.PlatformLayer.Optional.Debugger
{
    public partial struct MemoryDebugger
    {
        private readonly partial struct AllocatorSelectionState
        {
            /// <summary>
            /// Holds the result of ResolveSelection: whether any allocator is selected, whether it
            /// is still registered, whether the empty-allocator filter lets it show, and its
            /// current byte count.
            /// </summary>
            public AllocatorSelectionState(bool hasSelection, bool exists, bool visible, long allocatedBytes)
            {
                HasSelection = hasSelection;
                Exists = exists;
                Visible = visible;
                AllocatedBytes = allocatedBytes;
            }

        }

        private readonly partial struct StackTraceSelectionState
        {
            /// <summary>
            /// Holds the result of ResolveStackTraceSelection; RowIndex is -1 when no hash is set
            /// or the hash is not among the group hashes.
            /// </summary>
            public StackTraceSelectionState(bool hasSelection, bool exists, bool visibleRow, int rowIndex)
            {
                HasSelection = hasSelection;
                Exists = exists;
                VisibleRow = visibleRow;
                RowIndex = rowIndex;
            }
        }

        private readonly partial struct RangeSegmentState
        {
            /// <summary>
            /// Gives a range's place within a bar as fractions of capacity. Both ratios lie in 0..1
            /// when Visible and stay zero otherwise.
            /// </summary>
            public RangeSegmentState(bool visible, float startRatio, float widthRatio)
            {
                Visible = visible;
                StartRatio = startRatio;
                WidthRatio = widthRatio;
            }

        }

        private readonly partial struct StackTraceLinkState
        {
            public StackTraceLinkState(bool selected, bool hovered)
            {
                Selected = selected;
                Hovered = hovered;
                // Linked is the value callers test: a range or row highlights when its hash
                // matches either the selected or the hovered stack trace.
                Linked = selected || hovered;
            }

        }

        public static unsafe void DrawToolbar(ref MemoryDebugger debugger, Gui gui)
        {
            // The toggle's result is written back on every frame, so the next Draw builds its rows
            // with the new filter.
            debugger.ShowEmptyAllocators = PgDebuggerState.DrawToolbarToggle(gui, "Empty allocators", debugger.ShowEmptyAllocators);
        }

        public static unsafe void Draw(ref MemoryDebugger debugger, Gui gui, Gui inspected)
        {
            using var rootNode = gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter();

            using ScratchArena scratch = ScratchArena.Get();
            // Rows and totals come from one pass under the lock, so the header chips and the table
            // always describe the same set of contexts. The rows are pushed onto the scratch arena
            // opened above, which is disposed when Draw returns.
            MemorySummary summary = BuildAllocatorRowsAndSummary(
                debugger.ShowEmptyAllocators,
                scratch,
                out View<AllocatorRowSnapshot> allocatorRows);

            // Runs after the rows exist. It drops a selection whose allocator was destroyed or is
            // now hidden by the empty filter, and clears the stack-trace selection with it.
            NormalizeSelection(ref debugger, allocatorRows);

            // The third chip reports the inspected Gui's own allocation context, so it needs both
            // an allocated Gui and a non-null context handle.
            bool hasSelection = inspected.IsAllocated && inspected.InternalData.AllocationContext.Handle != null;

            DebuggerViewUi.InspectorHeaderArgs headerArgs = default;
            headerArgs.Title = "Memory";
            headerArgs.ChipCount = hasSelection ? 3 : 2;
            headerArgs.Chip0 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Global allocators",
                Value = summary.AllocatorCount.ToString(),
                ValueColor = gui.GetDebuggerColors().textPrimary
            };
            headerArgs.Chip1 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Global allocated",
                Value = DebuggerViewUi.FormatBytes(summary.TotalBytes),
                ValueColor = summary.TotalBytes > 0 ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted
            };
            headerArgs.Chip2 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Selected GUI",
                Value = hasSelection
                    ? DebuggerViewUi.FormatBytes(inspected.InternalData.AllocationContext.GetAllocatedMemory())
                    : string.Empty,
                ValueColor = gui.GetDebuggerColors().textPrimary
            };
            DebuggerViewUi.DrawInspectorHeader(
                gui,
                in headerArgs);

            using var bodyNode = gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter();

            PgRect bodyRect = gui.CurrentNode.Rect;
            float splitterWidth = 8f;
            // The list may only grow until the details pane would fall below DetailsMinWidth,
            // leaving the splitter its fixed 8 units.
            float maxListWidth = bodyRect.Width - DetailsMinWidth - splitterWidth;
            // SplitRatio is a fraction, so a 1000-wide body with ratio 0.3 asks for 300, which is
            // then clamped between AllocatorListMinWidth and the upper bound. The Max keeps that
            // upper bound from dropping under the minimum on a narrow body; in that case the list
            // stays at its minimum width.
            float listWidth = PgMath.Clamp(bodyRect.Width * debugger.SplitRatio, AllocatorListMinWidth, PgMath.Max(AllocatorListMinWidth, maxListWidth));
            using (var listSlot = gui.Node((Size)listWidth, Size.Expand()).Enter())
                DrawAllocatorRows(ref debugger, gui, allocatorRows);

            // The splitter node is created between the list slot and the details node, so it sits
            // between them in the horizontal flow.
            LayoutNode splitterNode = DebuggerVerticalSplitter.Node(gui);
            // The width check prevents a division by zero when the dragged width is turned back
            // into a ratio.
            if (bodyRect.Width > 0f &&
                DebuggerVerticalSplitter.Draw(
                    gui,
                    splitterNode,
                    "MemoryDebuggerSplitter",
                    bodyRect,
                    listWidth,
                    AllocatorListMinWidth,
                    DetailsMinWidth,
                    out float nextListWidth))
            {
                // The split is stored as a ratio rather than a width, so later resizes of the body
                // keep the same proportion.
                debugger.SplitRatio = nextListWidth / bodyRect.Width;
            }

            using (var detailsNode = gui.Node(Size.Expand(), Size.Expand()).Enter())
            {
                using var scroll = DebuggerScrollView.EnterVertical(
                    gui,
                    gui.GetDebuggerColors().surface);

                // Details sit in a fit-height column inside a vertical scroll view, so long tables
                // and stack traces scroll instead of being cut off.
                using var stackNode = gui.Node(Size.Expand(), Size.Fit)
                    .FlowY()
                    .Padding(12f)
                    .Gap(7f)
                    .Enter();

                DrawMemoryDetails(ref debugger, gui);
            }
        }

        /// <summary>
        /// Counts contexts and bytes with the same empty-allocator filter as
        /// BuildAllocatorRowsAndSummary, but builds no rows. For example, contexts holding 0, 512
        /// and 1024 bytes give count 2 and 1536 bytes when showEmpty is false, and count 3 when it
        /// is true.
        /// </summary>
        private static MemorySummary ReadSummary(bool showEmpty)
        {
            MemorySummary summary = default;

            // The registry is only enumerated while its lock is held.
            lock (DefaultMallocArenaPlatformImplementation.AllAllocationContexts_LOCK)
            {
                foreach (AllocationContext context in DefaultMallocArenaPlatformImplementation.AllAllocationContexts)
                {
                    long allocatedBytes = context.GetAllocatedMemory();
                    if (!showEmpty && allocatedBytes == 0)
                        continue;

                    summary.AllocatorCount++;
                    summary.TotalBytes += allocatedBytes;
                }
            }

            return summary;
        }

        /// <summary>
        /// Fills one row per listed context and totals them in the same loop. Exists is always true
        /// here, so TryGetAllocatorTableRow only rejects rows by index.
        /// </summary>
        private static unsafe MemorySummary BuildAllocatorRowsAndSummary(
            bool showEmpty,
            ScratchArena scratch,
            out View<AllocatorRowSnapshot> rows)
        {
            MemorySummary summary = default;

            lock (DefaultMallocArenaPlatformImplementation.AllAllocationContexts_LOCK)
            {
                // Max(1, …) keeps the scratch request above zero when no context exists. The array
                // is sized for every context because the filter can only remove rows.
                int capacity = Math.Max(1, DefaultMallocArenaPlatformImplementation.AllAllocationContexts.Count);
                rows = scratch.PushArray<AllocatorRowSnapshot>(capacity);
                // Count is reset so that it tracks the rows filled so far and grows by one per
                // accepted context.
                rows.Count = 0;

                foreach (AllocationContext context in DefaultMallocArenaPlatformImplementation.AllAllocationContexts)
                {
                    long allocatedBytes = context.GetAllocatedMemory();
                    if (!showEmpty && allocatedBytes == 0)
                        continue;

                    summary.AllocatorCount++;
                    summary.TotalBytes += allocatedBytes;

                    // UserData is what identifies the allocator for selection, and it is also
                    // shown in column 2.
                    rows[rows.Count++] = new AllocatorRowSnapshot(
                        true,
                        (long)context.Handle->UserData,
                        context.GetName(),
                        allocatedBytes);
                }
            }

            return summary;
        }

        /// <summary>
        /// Sorts the rows in place by the table's current sort state, then hands them to the table
        /// through function-pointer callbacks.
        /// </summary>
        private static unsafe void DrawAllocatorRows(
            ref MemoryDebugger debugger,
            Gui gui,
            View<AllocatorRowSnapshot> rows)
        {
            // The rows are rebuilt every frame, so the sort is also reapplied every frame.
            SortAllocatorRows(rows, debugger.AllocatorTable.State.SortColumnIndex, debugger.AllocatorTable.State.SortAscending);

            // Taking the address of a ref parameter needs fixed, because the struct may live in
            // movable memory. The pinned pointer lets the row callbacks write the selection back.
            fixed (MemoryDebugger* debuggerPtr = &debugger)
            {
                MemoryTableDrawContext drawContext = new MemoryTableDrawContext
                {
                    Debugger = debuggerPtr,
                    AllocatorRows = rows
                };

                // UserData points at the local drawContext, which is only valid while this method
                // runs, so the table must finish with it inside Draw.
                Table.DrawArgs args = new Table.DrawArgs
                {
                    UserData = (nint)Unsafe.AsPointer(ref drawContext),
                    RowCount = (int)rows.Count,
                    RowHeight = RowHeight,
                    AlternatingRows = true,
                    Sortable = true,
                    IsRowSelected = &IsAllocatorRowSelected,
                    OnRowPressed = &OnAllocatorRowPressed,
                    DrawCell = &DrawAllocatorCell
                };

                debugger.AllocatorTable.Draw(gui, in args);
            }
        }

        /// <summary>
        /// Stable insertion sort chosen by column index; descending order negates each comparison.
        /// Example, column 1 ascending with bytes [30, 10, 20]: key 10 shifts 30 right, giving [10,
        /// 30, 20]; key 20 shifts 30, then stops at 10, giving [10, 20, 30].
        /// </summary>
        private static void SortAllocatorRows(
            View<AllocatorRowSnapshot> rows,
            int sortColumnIndex,
            bool ascending)
        {
            // A negative column index means no sort is active, and zero or one row is already in
            // order.
            if (sortColumnIndex < 0 || rows.Count < 2)
                return;

            for (long i = 1; i < rows.Count; i++)
            {
                AllocatorRowSnapshot key = rows[i];
                long j = i - 1;
                while (j >= 0)
                {
                    int compare = CompareAllocatorRows(rows[j], key, sortColumnIndex);
                    if (!ascending)
                        compare = -compare;

                    // Stopping on equality leaves equal rows in registry order, so rows with equal
                    // keys do not swap places between frames.
                    if (compare <= 0)
                        break;

                    rows[j + 1] = rows[j];
                    j--;
                }

                rows[j + 1] = key;
            }
        }

        /// <summary>
        /// Column 1 orders by bytes and column 2 by user data. Any other index compares names
        /// ordinally, char by char, following the column order set up in Create.
        /// </summary>
        private static int CompareAllocatorRows(in AllocatorRowSnapshot a, in AllocatorRowSnapshot b, int sortColumnIndex)
        {
            switch (sortColumnIndex)
            {
                case 1: return a.AllocatedBytes.CompareTo(b.AllocatedBytes);
                case 2: return a.UserData.CompareTo(b.UserData);
                default: return a.Name.AsSpan().SequenceCompareTo(b.Name.AsSpan());
            }
        }

        /// <summary>
        /// Finds the selected allocator by UserData. It then shows a placeholder, the summary-only
        /// view, or a full snapshot with the chunk map, virtual allocations and groups, in that
        /// order.
        /// </summary>
        private static unsafe void DrawMemoryDetails(ref MemoryDebugger debugger, Gui gui)
        {
            // Hover is cleared at the start of each frame. Segments and table cells set it again
            // only while the pointer is over them, so an old hover never carries over.
            ClearHoverState(ref debugger);

            // UserData 0 means nothing is selected, which is also why CanInspectAllocatorInternals
            // rejects contexts whose UserData is 0.
            if (debugger.SelectedUserData == 0)
            {
                DebuggerViewUi.DrawEmptyState(gui, "Select an allocator to inspect.");
                return;
            }

            AllocationContext context = default;
            // Linear search by UserData. context keeps its default, with a null handle, when no
            // registered context matches.
            lock (DefaultMallocArenaPlatformImplementation.AllAllocationContexts_LOCK)
            {
                foreach (AllocationContext candidate in DefaultMallocArenaPlatformImplementation.AllAllocationContexts)
                {
                    if ((long)candidate.Handle->UserData != debugger.SelectedUserData)
                        continue;

                    context = candidate;
                    break;
                }
            }

            if (context.Handle == null)
            {
                DebuggerViewUi.DrawEmptyState(gui, "The selected allocator is no longer alive.");
                return;
            }

            // Only contexts that use the default malloc arena callbacks get the full view; any
            // other context gets summary rows only.
            if (!CanInspectAllocatorInternals(context))
            {
                DrawUnsupportedAllocatorDetails(ref debugger, gui, context);
                return;
            }

            MemoryAllocatorSnapshot snapshot = BuildSnapshot(context);
            // Resolved before anything is drawn, so a hash whose group has vanished is cleared
            // now. The returned group and visibility flag drive the selected-stack details at the
            // end.
            var selectedGroup = NormalizeStackTraceSelection(ref debugger, snapshot.Groups, out bool selectedGroupVisible);

            DebuggerViewUi.DrawSectionHeader(gui, "Allocator");
            DebuggerViewUi.DrawDetailRow(gui, "Name", snapshot.Name, gui.GetDebuggerColors().textPrimary);
            DebuggerViewUi.DrawDetailRow(gui, "Allocated", DebuggerViewUi.FormatBytes(snapshot.Stats.AllocatedBytes), gui.GetDebuggerColors().accent);
            DebuggerViewUi.DrawDetailRow(gui, "Committed", DebuggerViewUi.FormatBytes(snapshot.Stats.CommittedBytes), gui.GetDebuggerColors().textSecondary);
            DebuggerViewUi.DrawDetailRow(gui, "Free", DebuggerViewUi.FormatBytes(snapshot.Stats.FreeBytes), snapshot.Stats.FreeBytes > 0 ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted);
            // A fragmentation ratio above 0.25 is drawn in the warning color; FormatPercent shows
            // 0.256 as "25.6%".
            DebuggerViewUi.DrawDetailRow(gui, "Fragmentation", FormatPercent(snapshot.Stats.FragmentationRatio), snapshot.Stats.FragmentationRatio > 0.25f ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary);
            DebuggerViewUi.DrawDetailRow(gui, "User data", $"0x{snapshot.UserData:X}", gui.GetDebuggerColors().textSecondary);
            DebuggerViewUi.DrawDetailRow(gui, "Flags", snapshot.CreationFlags.ToString(), gui.GetDebuggerColors().textSecondary, wrap: true);

            using (var statsNode = gui.Node(Size.Expand(), 32f).Gap(8f).FlowX().ContentAlignY(0.5f).Enter())
            {
                DebuggerViewUi.DrawChip(gui, "Chunks", snapshot.Stats.ChunkCount.ToString(), snapshot.Stats.ChunkCount > 0 ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
                DebuggerViewUi.DrawChip(gui, "Virtual", snapshot.Stats.VirtualAllocationCount.ToString(), snapshot.Stats.VirtualAllocationCount > 0 ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textMuted);
                DebuggerViewUi.DrawChip(gui, "Alloc records", snapshot.Stats.AllocationRecordCount.ToString(), snapshot.Stats.AllocationRecordCount > 0 ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
                DebuggerViewUi.DrawChip(gui, "Free blocks", snapshot.Stats.FreeRangeCount.ToString(), snapshot.Stats.FreeRangeCount > 0 ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted);
            }

            // Order matters: the map and the tables update the hover and selection hashes while
            // they draw, and the sections after them see those changes in the same frame.
            DrawAllocationMap(ref debugger, gui, snapshot);
            DrawVirtualAllocationRows(ref debugger, gui, snapshot);
            DrawAllocationGroups(ref debugger, gui, snapshot, selectedGroup, selectedGroupVisible);
        }

        /// <summary>
        /// Allocators shown this way have no stack-trace groups, so the stack selection and hover
        /// are dropped to keep other views from highlighting an old hash.
        /// </summary>
        private static unsafe void DrawUnsupportedAllocatorDetails(ref MemoryDebugger debugger, Gui gui, AllocationContext context)
        {
            debugger.SelectedStackTraceHash = 0;
            ClearHoverState(ref debugger);

            DebuggerViewUi.DrawSectionHeader(gui, "Allocator");
            // A blank or whitespace-only name is shown as "(unnamed allocator)".
            DebuggerViewUi.DrawDetailRow(gui, "Name", FormatAllocatorName(context.GetName()), gui.GetDebuggerColors().textPrimary);
            DebuggerViewUi.DrawDetailRow(gui, "Allocated", DebuggerViewUi.FormatBytes(context.GetAllocatedMemory()), gui.GetDebuggerColors().accent);
            DebuggerViewUi.DrawDetailRow(gui, "User data", $"0x{context.Handle->UserData:X}", gui.GetDebuggerColors().textSecondary);

            DebuggerViewUi.DrawSectionHeader(gui, "Chunk map");
            DebuggerViewUi.DrawDetailRow(
                gui,
                "Unsupported allocator",
                "Chunk maps, free-section ranges, virtual allocations, fragmentation, and stack-trace grouping are available for RalnoNia default malloc arenas. This allocator uses custom memory callbacks, so only summary metadata can be shown.",
                gui.GetDebuggerColors().textMuted,
                wrap: true);
        }

        /// <summary>
        /// Builds a dictionary keyed by each record's user pointer; when two records share a
        /// pointer, the later one wins.
        /// </summary>
        private static unsafe Dictionary<IntPtr, AllocationDebugInfo> BuildDebugInfoLookup(AllocationDebugStore* debugInfoStore)
        {
            Dictionary<IntPtr, AllocationDebugInfo> debugInfo = new Dictionary<IntPtr, AllocationDebugInfo>();

            AllocationDebugStore.Iterator iterator = AllocationDebugStore.Iterate(debugInfoStore);
            while (iterator.MoveNext())
            {
                AllocationDebugInfo* info = iterator.Current;
                // Dereferencing copies the struct, so the dictionary holds values rather than
                // pointers into the store.
                debugInfo[new IntPtr(info->UserAllocPtr)] = *info;
            }

            return debugInfo;
        }

        /// <summary>
        /// A context is inspected in depth only when it has a handle and nonzero UserData, and both
        /// its GetAllocatedMemory and GetName function pointers equal the default implementations.
        /// </summary>
        private static unsafe bool CanInspectAllocatorInternals(AllocationContext context)
        {
            if (context.Handle == null || context.Handle->UserData == 0)
                return false;

            // Taking the address of the static methods gives their function pointers, so address
            // equality picks out contexts that use exactly these functions.
            var defaultGetAllocatedMemory = (delegate*<ulong, long>)&DefaultMallocArenaPlatformImplementation.DefaultGetAllocatedMemory;
            var defaultGetName = (delegate*<ulong, View<char>>)&DefaultMallocArenaPlatformImplementation.DefaultGetName;

            return (nint)context.Handle->GetAllocatedMemory == (nint)defaultGetAllocatedMemory &&
                   (nint)context.Handle->GetName == (nint)defaultGetName;
        }

        /// <summary>
        /// Checks against the live registry instead of the built rows. Both selections are cleared
        /// only when a selection exists but is hidden by the filter or no longer registered.
        /// </summary>
        private static void NormalizeSelection(ref MemoryDebugger debugger)
        {
            AllocatorSelectionState selection = ResolveSelection(debugger.SelectedUserData, debugger.ShowEmptyAllocators);
            if (!selection.HasSelection || selection.Visible)
                return;

            debugger.SelectedUserData = 0;
            debugger.SelectedStackTraceHash = 0;
        }

        /// <summary>
        /// Keeps the selection only if one of this frame's rows has the same UserData. The rows
        /// already apply the empty filter, so an allocator the filter hides counts as gone.
        /// </summary>
        private static void NormalizeSelection(ref MemoryDebugger debugger, View<AllocatorRowSnapshot> rows)
        {
            if (debugger.SelectedUserData == 0)
                return;

            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].UserData == debugger.SelectedUserData)
                    return;
            }

            debugger.SelectedUserData = 0;
            debugger.SelectedStackTraceHash = 0;
        }

        /// <summary>
        /// Trim is used only to test for emptiness; a non-blank name is shown untrimmed.
        /// </summary>
        private static string FormatAllocatorName(View<char> name)
        {
            ReadOnlySpan<char> span = name.AsSpan();
            if (span.Trim().IsEmpty)
                return "(unnamed allocator)";

            return span.ToString();
        }

        /// <summary>
        /// Span-based variant: clears the stack-trace hash only when one is set and missing from
        /// the hashes. A hash that exists but lies beyond the visible rows is kept.
        /// </summary>
        private static void NormalizeStackTraceSelection(ref MemoryDebugger debugger, ReadOnlySpan<int> groupHashes)
        {
            StackTraceSelectionState selection = ResolveStackTraceSelection(
                groupHashes,
                debugger.SelectedStackTraceHash,
                MaxAllocationGroupRows);

            if (!selection.HasSelection || selection.Exists)
                return;

            debugger.SelectedStackTraceHash = 0;
        }

        /// <summary>
        /// Returns the group whose hash is selected, or null. Visible is true only when its index
        /// in the size-ordered list is below MaxAllocationGroupRows, the number of rows the group
        /// table shows.
        /// </summary>
        private static MemoryAllocationGroupSnapshot NormalizeStackTraceSelection(
            ref MemoryDebugger debugger,
            List<MemoryAllocationGroupSnapshot> groups,
            out bool selectedGroupVisible)
        {
            selectedGroupVisible = false;
            if (debugger.SelectedStackTraceHash == 0)
                return null;

            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].Hash != debugger.SelectedStackTraceHash)
                    continue;

                selectedGroupVisible = i < MaxAllocationGroupRows;
                return groups[i];
            }

            // A selected hash with no live group is cleared here, so the later sections see 0.
            debugger.SelectedStackTraceHash = 0;
            return null;
        }

        /// <summary>
        /// Example: hashes [a, b, c, d, e], selected d and maxVisibleRows 3 give exists true,
        /// rowIndex 3 and visibleRow false. Hash 0 means there is no selection, and a hash that is
        /// not found gives rowIndex -1.
        /// </summary>
        private static StackTraceSelectionState ResolveStackTraceSelection(
            ReadOnlySpan<int> groupHashes,
            int selectedHash,
            int maxVisibleRows)
        {
            if (selectedHash == 0)
                return new StackTraceSelectionState(hasSelection: false, exists: false, visibleRow: false, rowIndex: -1);

            // The clamp stops a negative limit from making rows visible, and a limit larger than
            // the list has no extra effect.
            int visibleRows = PgMath.Clamp(maxVisibleRows, 0, groupHashes.Length);
            for (int i = 0; i < groupHashes.Length; i++)
            {
                if (groupHashes[i] != selectedHash)
                    continue;

                return new StackTraceSelectionState(true, true, i < visibleRows, i);
            }

            return new StackTraceSelectionState(true, false, false, -1);
        }

        /// <summary>
        /// Looks the allocator up under the registry lock. Visible follows the same rule as the
        /// table filter: showEmpty is set, or the allocator holds more than zero bytes.
        /// </summary>
        private static unsafe AllocatorSelectionState ResolveSelection(long selectedUserData, bool showEmpty)
        {
            if (selectedUserData == 0)
                return new AllocatorSelectionState(hasSelection: false, exists: false, visible: false, allocatedBytes: 0);

            lock (DefaultMallocArenaPlatformImplementation.AllAllocationContexts_LOCK)
            {
                foreach (AllocationContext context in DefaultMallocArenaPlatformImplementation.AllAllocationContexts)
                {
                    if ((long)context.Handle->UserData != selectedUserData)
                        continue;

                    long bytes = context.GetAllocatedMemory();
                    // With the filter on, an allocator that drops to 0 bytes becomes invisible,
                    // and NormalizeSelection then clears it.
                    bool visible = showEmpty || bytes > 0;
                    return new AllocatorSelectionState(true, true, visible, bytes);
                }
            }

            return new AllocatorSelectionState(hasSelection: true, exists: false, visible: false, allocatedBytes: 0);
        }

        /// <summary>
        /// Walks a chunk linked list and records one snapshot per chunk, with its free-tree ranges
        /// plus the untouched tail. Each chunk is registered by address in chunkLookup;
        /// AddAllocationRanges relies on this to attach allocations, so this must run first.
        /// </summary>
        private static unsafe void AddChunkSnapshots(
            MemoryAllocatorSnapshot snapshot,
            Dictionary<IntPtr, MemoryChunkSnapshot> chunkLookup,
            ChunkList chunkList,
            string label)
        {
            Chunk* current = chunkList.First;
            int index = 0;
            while (current != null)
            {
                // Example: Start 0x1000, CurrentHead 0x1800 and End 0x2000 give capacity 4096,
                // used 2048 and a 2048-byte free tail at offset 2048. Labels count from 0 within
                // each list.
                MemoryChunkSnapshot chunk = new MemoryChunkSnapshot
                {
                    Label = $"{label} #{index++}",
                    Address = new IntPtr(current),
                    Capacity = current->End - current->Start,
                    UsedBytes = current->CurrentHead - current->Start,
                    FreeBytes = (long)current->FreeBytes,
                    LargestFreeSectionBytes = (long)current->LargestFreeSection,
                    FreeBlockCount = (int)current->GetFreeSlotsCount()
                };

                AddFreeRanges(snapshot, chunk, current);

                // The space after CurrentHead is not in the free tree. It is added here as its own
                // free range so that the ranges reach the end of the chunk.
                long tail = current->End - current->CurrentHead;
                if (tail > 0)
                {
                    chunk.Ranges.Add(new MemoryRangeSnapshot
                    {
                        Kind = MemoryRangeKind.Free,
                        Offset = current->CurrentHead - current->Start,
                        Size = tail
                    });
                    snapshot.Stats.FreeRangeCount++;
                }

                snapshot.Chunks.Add(chunk);
                chunkLookup[new IntPtr(current)] = chunk;
                current = current->NextChunk;
            }
        }

        /// <summary>
        /// Copies each free-tree node's header and turns its section into a range relative to the
        /// chunk start. Sections that leave nothing after clipping are skipped and not counted.
        /// </summary>
        private static unsafe void AddFreeRanges(MemoryAllocatorSnapshot snapshot, MemoryChunkSnapshot chunk, Chunk* current)
        {
            var freeIterator = current->FreeTree.GetEnumerator();
            while (freeIterator.MoveNext())
            {
                FreeHeader free = *freeIterator.Current.Pointer;
                long offset = free.GetActualAllocPtr() - current->Start;
                long size = free.SectionSize;
                if (!NormalizeChunkRange(chunk.Capacity, offset, size, out long normalizedOffset, out long normalizedSize))
                    continue;

                chunk.Ranges.Add(new MemoryRangeSnapshot
                {
                    Kind = MemoryRangeKind.Free,
                    Offset = normalizedOffset,
                    Size = normalizedSize
                });
                snapshot.Stats.FreeRangeCount++;
            }
        }

        /// <summary>
        /// Splits debug records into chunk allocations, placed as ranges on their chunk, and all
        /// other types, which become virtual allocations. Afterwards each chunk's ranges are sorted
        /// by offset, so free and used ranges interleave in address order.
        /// </summary>
        private static unsafe void AddAllocationRanges(
            MemoryAllocatorSnapshot snapshot,
            Dictionary<IntPtr, MemoryChunkSnapshot> chunkLookup,
            Dictionary<IntPtr, AllocationDebugInfo> debugInfo)
        {
            foreach (AllocationDebugInfo info in debugInfo.Values)
            {
                // The largest size is taken over all records, including those later dropped
                // because their chunk is missing.
                snapshot.Stats.LargestAllocationBytes = PgMath.Max(snapshot.Stats.LargestAllocationBytes, info.ActualSize);

                if (info.Type != AllocationType.ChunkAllocation)
                {
                    snapshot.Stats.VirtualRangeCount++;
                    snapshot.Stats.LargestVirtualAllocationBytes = PgMath.Max(
                        snapshot.Stats.LargestVirtualAllocationBytes,
                        info.ActualSize);
                    AddVirtualAllocationSnapshot(snapshot, info);
                    continue;
                }

                // A record without a chunk pointer, or whose chunk was not walked, cannot be
                // placed on a bar and is dropped.
                if (info.ChunkPtr == null || !chunkLookup.TryGetValue(new IntPtr(info.ChunkPtr), out MemoryChunkSnapshot chunk))
                    continue;

                // The second output is hashed here, in AddAllocationGroups and in
                // AddVirtualAllocationSnapshot, with the same fallback text in each. A range, a
                // virtual row and a group from the same source therefore share a hash and
                // highlight together.
                info.ExtractStackTraceDetails(out _, out ReadOnlySpan<char> fullStackTrace);
                int stackTraceHash = fullStackTrace.IsEmpty
                    ? HashText("No stack trace available".AsSpan())
                    : HashText(fullStackTrace);

                long offset = info.ActualAllocPtr - info.ChunkPtr->Start;
                long size = info.ActualSize;
                if (!NormalizeChunkRange(chunk.Capacity, offset, size, out long normalizedOffset, out long normalizedSize))
                    continue;

                chunk.Ranges.Add(new MemoryRangeSnapshot
                {
                    Kind = MemoryRangeKind.Allocation,
                    Offset = normalizedOffset,
                    Size = normalizedSize,
                    StackTraceHash = stackTraceHash
                });
                snapshot.Stats.AllocatedRangeCount++;
            }

            foreach (MemoryChunkSnapshot chunk in snapshot.Chunks)
                chunk.Ranges.Sort(static (a, b) => a.Offset.CompareTo(b.Offset));
        }

        /// <summary>
        /// Buckets every record, chunk and virtual alike, by the hash of its source text. Each
        /// group sums its count, requested bytes and actual bytes, and keeps the earliest creation
        /// time. Groups are class instances, so updates made after Add also change the entry in
        /// snapshot.Groups.
        /// </summary>
        private static unsafe void AddAllocationGroups(
            MemoryAllocatorSnapshot snapshot,
            Dictionary<IntPtr, AllocationDebugInfo> debugInfo)
        {
            Dictionary<int, MemoryAllocationGroupSnapshot> groups = new Dictionary<int, MemoryAllocationGroupSnapshot>();
            foreach (AllocationDebugInfo info in debugInfo.Values)
            {
                info.ExtractStackTraceDetails(out ReadOnlySpan<char> fullStackTrace, out ReadOnlySpan<char> line);
                string lineText = line.IsEmpty ? "No stack trace available" : line.ToString();
                int hash = HashText(lineText.AsSpan());

                if (!groups.TryGetValue(hash, out MemoryAllocationGroupSnapshot group))
                {
                    group = new MemoryAllocationGroupSnapshot
                    {
                        Hash = hash,
                        Line = lineText,
                        StackTrace = fullStackTrace.ToString(),
                        FirstUserPointer = new IntPtr((void*)info.UserAllocPtr),
                        Type = info.Type.ToString()
                    };
                    groups.Add(hash, group);
                    snapshot.Groups.Add(group);
                }

                group.Count++;
                group.RequestedBytes += (long)info.RequestedSize;
                group.ActualBytes += info.ActualSize;

                // default(DateTime) marks a time not yet set, so the first record always sets it
                // and later records can only move it earlier.
                if (group.FirstSeenUtc == default(DateTime) || info.CreationTimeUtc < group.FirstSeenUtc)
                    group.FirstSeenUtc = info.CreationTimeUtc;
            }

            // Largest groups come first. MaxAllocationGroupRows cuts off this order, and
            // NormalizeStackTraceSelection measures visibility against it.
            snapshot.Groups.Sort(static (a, b) => b.ActualBytes.CompareTo(a.ActualBytes));
        }

        /// <summary>
        /// Records one virtual allocation. When there is no source text, the fallback text is both
        /// shown and hashed, matching the group for the same record.
        /// </summary>
        private static unsafe void AddVirtualAllocationSnapshot(
            MemoryAllocatorSnapshot snapshot,
            AllocationDebugInfo info)
        {
            info.ExtractStackTraceDetails(out _, out ReadOnlySpan<char> fullStackTrace);
            string line = fullStackTrace.IsEmpty ? "No stack trace available" : fullStackTrace.ToString();

            snapshot.VirtualAllocations.Add(new MemoryVirtualAllocationSnapshot
            {
                Type = info.Type.ToString(),
                UserPointer = new IntPtr((void*)info.UserAllocPtr),
                ActualPointer = new IntPtr((void*)info.ActualAllocPtr),
                RequestedBytes = (long)info.RequestedSize,
                UserBytes = info.UserSize,
                ActualBytes = info.ActualSize,
                StackTraceHash = HashText(line.AsSpan()),
                Line = line,
                CreationTimeUtc = info.CreationTimeUtc
            });
        }

        /// <summary>
        /// Orders by larger actual size first, then older creation time, then lower user pointer.
        /// For example, two 4 KB blocks created at the same moment sort by pointer, 0x1000 before
        /// 0x2000.
        /// </summary>
        private static void SortVirtualAllocations(List<MemoryVirtualAllocationSnapshot> virtualAllocations)
        {
            virtualAllocations.Sort(static (a, b) =>
            {
                int byteCompare = b.ActualBytes.CompareTo(a.ActualBytes);
                if (byteCompare != 0)
                    return byteCompare;

                int timeCompare = a.CreationTimeUtc.CompareTo(b.CreationTimeUtc);
                if (timeCompare != 0)
                    return timeCompare;

                return a.UserPointer.ToInt64().CompareTo(b.UserPointer.ToInt64());
            });
        }

        /// <summary>
        /// Draws one bar per chunk with its ranges, then the virtual map, then a tooltip for the
        /// range hovered in this pass.
        /// </summary>
        private static void DrawAllocationMap(ref MemoryDebugger debugger, Gui gui, MemoryAllocatorSnapshot snapshot)
        {
            DebuggerViewUi.DrawSectionHeader(gui, "Chunk map");

            // The placeholder needs both counts at zero; a snapshot with only virtual allocations
            // still draws the legend and the virtual map.
            if (snapshot.Chunks.Count == 0 && snapshot.Stats.VirtualAllocationCount == 0)
            {
                DebuggerViewUi.DrawDetailRow(gui, "Map", "No chunk or virtual allocations are active.", gui.GetDebuggerColors().textMuted, wrap: true);
                return;
            }

            using (var legendNode = gui.Node(Size.Expand(), 22f).Gap(8f).FlowX().ContentAlignY(0.5f).Enter())
            {
                DrawLegend(gui, "Allocated", gui.GetDebuggerColors().accent);
                DrawLegend(gui, "Selected stack", gui.GetDebuggerColors().accent);
                DrawLegend(gui, "Free", gui.GetDebuggerColors().success);
                DrawLegend(gui, "Virtual", gui.GetDebuggerColors().warning);
            }

            foreach (MemoryChunkSnapshot chunk in snapshot.Chunks)
            {
                using (var chunkNode = gui.Node(Size.Expand(), 44f).Gap(4f).FlowY().Enter())
                {
                    using (var labels = gui.Node(Size.Expand(), 14f).Gap(8f).FlowX().ContentAlignY(0.5f).Enter())
                    {
                        gui.SetTextSize(10f);
                        gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                        gui.DrawText(chunk.Label);
                        gui.Node(Size.Expand(), Size.Expand());
                        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                        gui.DrawText($"{DebuggerViewUi.FormatBytes(chunk.UsedBytes)} used / {DebuggerViewUi.FormatBytes(chunk.Capacity)}");
                    }

                    using (var barNode = gui.Node(Size.Expand(), 18f).Enter())
                    {
                        PgRect bar = gui.CurrentNode.Rect.Padding(0f, 2f);
                        gui.DrawSdRect(bar, 2f)
                            .SolidColor(gui.GetDebuggerColors().surfaceElevated)
                            .Stroke(gui.GetDebuggerColors().borderStrong);

                        // Ranges are already sorted by offset, so a later segment paints over an
                        // earlier one only where the two overlap.
                        foreach (MemoryRangeSnapshot range in chunk.Ranges)
                            DrawRangeSegment(ref debugger, gui, bar, chunk.Capacity, range);
                    }
                }
            }

            DrawVirtualAllocationMap(ref debugger, gui, snapshot);

            // The tooltip is drawn after every segment so it sits on top and uses the hover set in
            // this frame; HoveredRange was cleared at the start of DrawMemoryDetails.
            if (debugger.HoveredRange.HasRange)
            {
                DrawRangeHoverTooltip(
                    gui,
                    debugger.HoveredRange,
                    FindSelectedGroup(snapshot.Groups, debugger.HoveredRange.StackTraceHash));
            }
        }

        /// <summary>
        /// Gives each virtual allocation its own bar, scaled against the largest virtual allocation
        /// so that the largest fills its bar. Example: with an 8 MB largest, a 2 MB allocation
        /// covers a quarter of the bar.
        /// </summary>
        private static void DrawVirtualAllocationMap(ref MemoryDebugger debugger, Gui gui, MemoryAllocatorSnapshot snapshot)
        {
            if (snapshot.VirtualAllocations.Count == 0)
                return;

            using (var labels = gui.Node(Size.Expand(), 14f).Gap(8f).FlowX().ContentAlignY(0.5f).Enter())
            {
                gui.SetTextSize(10f);
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                gui.DrawText("Virtual allocation map");
                gui.Node(Size.Expand(), Size.Expand());
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText($"{snapshot.Stats.VirtualAllocationCount} ranges, {DebuggerViewUi.FormatBytes(snapshot.Stats.VirtualBytes)}");
            }

            // Only the first MaxVirtualAllocationRows bars are drawn; the rest are reported as a
            // count below.
            int rowCount = PgMath.Min(snapshot.VirtualAllocations.Count, MaxVirtualAllocationRows);
            for (int i = 0; i < rowCount; i++)
            {
                MemoryVirtualAllocationSnapshot allocation = snapshot.VirtualAllocations[i];
                using (var rowNode = gui.Node(Size.Expand(), 18f).Enter())
                {
                    PgRect bar = gui.CurrentNode.Rect.Padding(0f, 2f);
                    gui.DrawSdRect(bar, 2f)
                        .SolidColor(gui.GetDebuggerColors().surfaceElevated)
                        .Stroke(gui.GetDebuggerColors().borderStrong);

                    var virtualRange = new MemoryRangeSnapshot
                    {
                        Kind = MemoryRangeKind.VirtualAllocation,
                        Offset = 0,
                        Size = allocation.ActualBytes,
                        StackTraceHash = allocation.StackTraceHash
                    };

                    // If LargestVirtualAllocationBytes is 0, NormalizeChunkRange rejects the range
                    // and nothing is drawn for that row.
                    DrawRangeSegment(ref debugger, gui, bar, snapshot.Stats.LargestVirtualAllocationBytes, virtualRange);
                }
            }

            if (snapshot.VirtualAllocations.Count > rowCount)
            {
                DebuggerViewUi.DrawDetailRow(
                    gui,
                    "Hidden virtual ranges",
                    (snapshot.VirtualAllocations.Count - rowCount).ToString(),
                    gui.GetDebuggerColors().textMuted);
            }
        }

        /// <summary>
        /// Shows the same leading virtual allocations as a table whose rows link to the map through
        /// their stack-trace hash.
        /// </summary>
        private static unsafe void DrawVirtualAllocationRows(
            ref MemoryDebugger debugger,
            Gui gui,
            MemoryAllocatorSnapshot snapshot)
        {
            if (snapshot.VirtualAllocations.Count == 0)
                return;

            DebuggerViewUi.DrawSectionHeader(gui, "Virtual allocations");

            int rowCount = Math.Min(snapshot.VirtualAllocations.Count, MaxVirtualAllocationRows);
            fixed (MemoryDebugger* debuggerPtr = &debugger)
            {
                MemoryTableDrawContext drawContext = new MemoryTableDrawContext
                {
                    Debugger = debuggerPtr,
                    Snapshot = snapshot
                };

                using (var tableNode = gui.Node(Size.Expand(), CalcDetailsTableHeight(rowCount)).Enter())
                {
                    debugger.VirtualAllocationTable.Draw(gui, new Table.DrawArgs
                    {
                        UserData = (nint)Unsafe.AsPointer(ref drawContext),
                        RowCount = rowCount,
                        RowHeight = RowHeight,
                        AlternatingRows = true,
                        IsRowSelected = &IsVirtualAllocationRowSelected,
                        OnRowPressed = &OnVirtualAllocationRowPressed,
                        DrawCell = &DrawVirtualAllocationCell
                    });
                }
            }

            if (snapshot.VirtualAllocations.Count > rowCount)
            {
                DebuggerViewUi.DrawDetailRow(
                    gui,
                    "Hidden virtual rows",
                    (snapshot.VirtualAllocations.Count - rowCount).ToString(),
                    gui.GetDebuggerColors().textMuted);
            }
        }

        /// <summary>
        /// Shows the top groups in a table and a count of hidden groups, then details and the
        /// copyable stack trace for the selected group.
        /// </summary>
        private static unsafe void DrawAllocationGroups(
            ref MemoryDebugger debugger,
            Gui gui,
            MemoryAllocatorSnapshot snapshot,
            MemoryAllocationGroupSnapshot selectedGroup,
            bool selectedGroupVisible)
        {
            DebuggerViewUi.DrawSectionHeader(gui, "Allocation groups");

            if (snapshot.Groups.Count == 0)
            {
                DebuggerViewUi.DrawDetailRow(
                    gui,
                    "Stack traces",
                    "Enable debug allocation tracking with stack traces to group live allocations by source.",
                    gui.GetDebuggerColors().textMuted,
                    wrap: true);
                return;
            }

            // The rows shown are the largest groups, because AddAllocationGroups sorted them by
            // actual bytes.
            int rowCount = Math.Min(snapshot.Groups.Count, MaxAllocationGroupRows);
            fixed (MemoryDebugger* debuggerPtr = &debugger)
            {
                MemoryTableDrawContext drawContext = new MemoryTableDrawContext
                {
                    Debugger = debuggerPtr,
                    Snapshot = snapshot
                };

                using (var tableNode = gui.Node(Size.Expand(), CalcDetailsTableHeight(rowCount)).Enter())
                {
                    debugger.AllocationGroupTable.Draw(gui, new Table.DrawArgs
                    {
                        UserData = (nint)Unsafe.AsPointer(ref drawContext),
                        RowCount = rowCount,
                        RowHeight = RowHeight,
                        AlternatingRows = true,
                        IsRowSelected = &IsAllocationGroupRowSelected,
                        OnRowPressed = &OnAllocationGroupRowPressed,
                        DrawCell = &DrawAllocationGroupCell
                    });
                }
            }

            if (snapshot.Groups.Count > rowCount)
            {
                DebuggerViewUi.DrawDetailRow(
                    gui,
                    "Hidden groups",
                    (snapshot.Groups.Count - rowCount).ToString(),
                    gui.GetDebuggerColors().textMuted);
            }

            // selectedGroup was resolved before the map and tables ran, so a click made during
            // this frame appears in these details on the next frame.
            if (selectedGroup == null)
            {
                if (debugger.SelectedStackTraceHash != 0)
                {
                    DebuggerViewUi.DrawDetailRow(
                        gui,
                        "Selected stack",
                        "The selected allocation group is no longer alive.",
                        gui.GetDebuggerColors().textMuted,
                        wrap: true);
                }

                return;
            }

            // A selected group beyond the visible rows still shows its details, with a note that
            // its row is not in the table.
            if (!selectedGroupVisible)
            {
                DebuggerViewUi.DrawDetailRow(
                    gui,
                    "Selected row",
                    "The selected stack is still alive but is outside the visible top allocation groups.",
                    gui.GetDebuggerColors().textMuted,
                    wrap: true);
            }

            DebuggerViewUi.DrawDetailRow(
                gui,
                "Selected type",
                selectedGroup.Type,
                gui.GetDebuggerColors().textSecondary);
            DebuggerViewUi.DrawDetailRow(
                gui,
                "First pointer",
                $"0x{selectedGroup.FirstUserPointer.ToInt64():X}",
                gui.GetDebuggerColors().textSecondary);
            // The "O" format gives the round-trip ISO 8601 form, which does not depend on the
            // current culture.
            DebuggerViewUi.DrawDetailRow(
                gui,
                "First seen UTC",
                selectedGroup.FirstSeenUtc.ToString("O", CultureInfo.InvariantCulture),
                gui.GetDebuggerColors().textSecondary);

            using var detailsEditNode = gui.Node(Size.Expand(), Size.Fit)
                .MinHeight(80f)
                .FlowY()
                .Padding(8f)
                .Enter();

            gui.DrawSdRect(gui.CurrentNode.Rect, 3f)
                .SolidColor(gui.GetDebuggerColors().CodeBackground())
                .Stroke(gui.GetDebuggerColors().borderStrong);

            gui.SetTextSize(10f);
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            gui.SetWordWrap(WordWrap.Word);
            DebuggerText.DrawCopyableText(gui, selectedGroup.StackTrace);
        }

        /// <summary>
        /// Linear search by hash for the tooltip; 0 returns null because it marks "no stack trace".
        /// </summary>
        private static MemoryAllocationGroupSnapshot FindSelectedGroup(
            List<MemoryAllocationGroupSnapshot> groups,
            int selectedHash)
        {
            if (selectedHash == 0)
                return null;

            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].Hash == selectedHash)
                    return groups[i];
            }

            return null;
        }

        /// <summary>
        /// Every table callback treats userData as a pointer to the MemoryTableDrawContext built by
        /// the method that started the table draw.
        /// </summary>
        private static unsafe bool IsAllocatorRowSelected(IntPtr userData, int rowIndex)
        {
            MemoryTableDrawContext* context = (MemoryTableDrawContext*)userData;
            if (!TryGetAllocatorTableRow(context, rowIndex, out AllocatorRowSnapshot row))
                return false;

            // Reads the selection through the pinned pointer, so a change made earlier in this
            // frame is seen at once.
            return (*context->Debugger).SelectedUserData == row.UserData;
        }

        private static unsafe void DrawAllocatorCell(
            Gui gui,
            IntPtr userData,
            int rowIndex,
            int columnIndex,
            bool rowHovered,
            bool rowSelected,
            Interactable rowInteractable)
        {
            MemoryTableDrawContext* context = (MemoryTableDrawContext*)userData;
            if (!TryGetAllocatorTableRow(context, rowIndex, out AllocatorRowSnapshot row))
                return;

            gui.SetTextSize(10f);

            // The column indices follow the order in which Create adds columns to AllocatorTable.
            switch (columnIndex)
            {
                case 0:
                    gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                    DebuggerText.DrawSelectableCellText(gui, FormatAllocatorName(row.Name), rowInteractable);
                    break;
                case 1:
                    gui.SetTextColor(row.AllocatedBytes > 0 ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
                    DebuggerText.DrawSelectableCellText(gui, DebuggerViewUi.FormatBytes(row.AllocatedBytes), rowInteractable);
                    break;
                case 2:
                    gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                    DebuggerText.DrawSelectableCellText(gui, $"0x{row.UserData:X}", rowInteractable);
                    break;
            }
        }

        /// <summary>
        /// A row highlights when its hash matches the selected or the hovered hash, so hovering a
        /// map segment also lights every row from the same source.
        /// </summary>
        private static unsafe bool IsVirtualAllocationRowSelected(IntPtr userData, int rowIndex)
        {
            MemoryTableDrawContext context = GetTableDrawContext(userData);
            if (context.Snapshot == null ||
                rowIndex < 0 ||
                rowIndex >= context.Snapshot.VirtualAllocations.Count)
            {
                return false;
            }

            StackTraceLinkState link = ResolveStackTraceLink(
                context.Snapshot.VirtualAllocations[rowIndex].StackTraceHash,
                (*context.Debugger).SelectedStackTraceHash,
                (*context.Debugger).HoveredStackTraceHash);
            return link.Linked;
        }

        /// <summary>
        /// Pressing a row selects its stack-trace hash, which the map and the group table use to
        /// highlight the same source.
        /// </summary>
        private static unsafe void OnVirtualAllocationRowPressed(IntPtr userData, int rowIndex)
        {
            MemoryTableDrawContext context = GetTableDrawContext(userData);
            if (context.Snapshot == null ||
                rowIndex < 0 ||
                rowIndex >= context.Snapshot.VirtualAllocations.Count)
            {
                return;
            }

            (*context.Debugger).SelectedStackTraceHash =
                context.Snapshot.VirtualAllocations[rowIndex].StackTraceHash;
        }

        private static unsafe void DrawVirtualAllocationCell(
            Gui gui,
            IntPtr userData,
            int rowIndex,
            int columnIndex,
            bool rowHovered,
            bool rowSelected,
            Interactable rowInteractable)
        {
            MemoryTableDrawContext context = GetTableDrawContext(userData);
            if (context.Snapshot == null ||
                rowIndex < 0 ||
                rowIndex >= context.Snapshot.VirtualAllocations.Count)
            {
                return;
            }

            MemoryVirtualAllocationSnapshot allocation = context.Snapshot.VirtualAllocations[rowIndex];
            // Hover is written only when it changes. Another pass is requested because the map,
            // drawn earlier in this frame, used the old hover hash.
            if (rowHovered &&
                allocation.StackTraceHash != 0 &&
                (*context.Debugger).HoveredStackTraceHash != allocation.StackTraceHash)
            {
                (*context.Debugger).HoveredStackTraceHash = allocation.StackTraceHash;
                Drawing.RequestPass(gui, "Memory table stack hover link changed");
            }

            switch (columnIndex)
            {
                case 0:
                    DrawMemoryTableCell(gui, rowInteractable, allocation.Type, gui.GetDebuggerColors().textSecondary);
                    break;
                case 1:
                    DrawMemoryTableCell(gui, rowInteractable, DebuggerViewUi.FormatBytes(allocation.ActualBytes), gui.GetDebuggerColors().warning);
                    break;
                case 2:
                    DrawMemoryTableCell(gui, rowInteractable, DebuggerViewUi.FormatBytes(allocation.RequestedBytes), gui.GetDebuggerColors().textSecondary);
                    break;
                case 3:
                    DrawMemoryTableCell(gui, rowInteractable, $"0x{allocation.UserPointer.ToInt64():X}", gui.GetDebuggerColors().textMuted);
                    break;
                case 4:
                    DrawMemoryTableCell(gui, rowInteractable, allocation.Line, gui.GetDebuggerColors().textPrimary);
                    break;
            }
        }

        /// <summary>
        /// Same linking rule as the virtual rows, using the group's own hash.
        /// </summary>
        private static unsafe bool IsAllocationGroupRowSelected(IntPtr userData, int rowIndex)
        {
            MemoryTableDrawContext context = GetTableDrawContext(userData);
            if (context.Snapshot == null ||
                rowIndex < 0 ||
                rowIndex >= context.Snapshot.Groups.Count)
            {
                return false;
            }

            StackTraceLinkState link = ResolveStackTraceLink(
                context.Snapshot.Groups[rowIndex].Hash,
                (*context.Debugger).SelectedStackTraceHash,
                (*context.Debugger).HoveredStackTraceHash);
            return link.Linked;
        }

        /// <summary>
        /// Selecting a group hash also highlights that group's chunk ranges and virtual rows.
        /// </summary>
        private static unsafe void OnAllocationGroupRowPressed(IntPtr userData, int rowIndex)
        {
            MemoryTableDrawContext context = GetTableDrawContext(userData);
            if (context.Snapshot == null ||
                rowIndex < 0 ||
                rowIndex >= context.Snapshot.Groups.Count)
            {
                return;
            }

            (*context.Debugger).SelectedStackTraceHash =
                context.Snapshot.Groups[rowIndex].Hash;
        }

        private static unsafe void DrawAllocationGroupCell(
            Gui gui,
            IntPtr userData,
            int rowIndex,
            int columnIndex,
            bool rowHovered,
            bool rowSelected,
            Interactable rowInteractable)
        {
            MemoryTableDrawContext context = GetTableDrawContext(userData);
            if (context.Snapshot == null ||
                rowIndex < 0 ||
                rowIndex >= context.Snapshot.Groups.Count)
            {
                return;
            }

            MemoryAllocationGroupSnapshot group = context.Snapshot.Groups[rowIndex];
            // Mirrors the virtual-row hover update, so hovering a group lights its ranges on the
            // next pass.
            if (rowHovered &&
                group.Hash != 0 &&
                (*context.Debugger).HoveredStackTraceHash != group.Hash)
            {
                (*context.Debugger).HoveredStackTraceHash = group.Hash;
                Drawing.RequestPass(gui, "Memory table stack hover link changed");
            }

            switch (columnIndex)
            {
                case 0:
                    DrawMemoryTableCell(gui, rowInteractable, group.Line, gui.GetDebuggerColors().textPrimary);
                    break;
                case 1:
                    DrawMemoryTableCell(gui, rowInteractable, group.Count.ToString(), gui.GetDebuggerColors().textSecondary);
                    break;
                case 2:
                    DrawMemoryTableCell(gui, rowInteractable, DebuggerViewUi.FormatBytes(group.ActualBytes), gui.GetDebuggerColors().accent);
                    break;
                case 3:
                    DrawMemoryTableCell(gui, rowInteractable, DebuggerViewUi.FormatBytes(group.RequestedBytes), gui.GetDebuggerColors().textSecondary);
                    break;
            }
        }

        /// <summary>
        /// Null text is drawn as empty, and wrapping is turned off so each cell stays on one line.
        /// </summary>
        private static void DrawMemoryTableCell(Gui gui, Interactable rowInteractable, string text, PgColor color)
        {
            gui.SetTextSize(10f);
            gui.SetTextColor(color);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            DebuggerText.DrawSelectableCellText(gui, text ?? string.Empty, rowInteractable);
        }

        /// <summary>
        /// Returns a copy of the context; the Debugger pointer inside it still reaches the live
        /// debugger, so writes through it persist.
        /// </summary>
        private static unsafe MemoryTableDrawContext GetTableDrawContext(IntPtr userData)
        {
            return *(MemoryTableDrawContext*)userData;
        }

        /// <summary>
        /// Rejects a null context, an index outside 0..Count-1 and rows whose Exists is false; in
        /// each case row stays default.
        /// </summary>
        private static unsafe bool TryGetAllocatorTableRow(
            MemoryTableDrawContext* context,
            int rowIndex,
            out AllocatorRowSnapshot row)
        {
            row = default;
            if (context == null || rowIndex < 0 || rowIndex >= context->AllocatorRows.Count)
                return false;

            row = context->AllocatorRows[rowIndex];
            return row.Exists;
        }

        /// <summary>
        /// Example: 3 rows ask for 34 + 3 × RowHeight, and 0 rows still reserve one row; the result
        /// never exceeds DetailsTableMaxHeight.
        /// </summary>
        private static float CalcDetailsTableHeight(int rowCount)
        {
            return PgMath.Min(DetailsTableMaxHeight, (float)(34 + PgMath.Max(1, rowCount) * RowHeight));
        }

        /// <summary>
        /// Draws one range as a rectangle over the bar, updates hover and click selection from it,
        /// and picks its color from the current link state.
        /// </summary>
        private static void DrawRangeSegment(
            ref MemoryDebugger debugger,
            Gui gui,
            PgRect bar,
            long capacity,
            MemoryRangeSnapshot range)
        {
            RangeSegmentState segment = ResolveRangeSegment(capacity, range.Offset, range.Size);
            if (!segment.Visible)
                return;

            float x = bar.Left + segment.StartRatio * bar.Width;
            // Segments are at least 1 unit wide so tiny allocations stay visible. Example: a
            // 1-byte range in a 4096-byte chunk on a 200-wide bar computes about 0.05 and is
            // widened to 1; the right edge is then clamped to the bar.
            float width = PgMath.Max(1f, segment.WidthRatio * bar.Width);
            float right = PgMath.Min(bar.Right, x + width);

            // This can only happen when x is at or past the bar's right edge, so nothing would be
            // visible.
            if (right <= x)
                return;

            PgRect segmentRect = new PgRect(x, bar.Top, right - x, bar.Height);

            Interactable hoverable = gui.GetInteractable(segmentRect).PassThroughPropagation();
            bool hovered = hoverable.OnHover();
            bool clicked = hoverable.OnClick(MouseButtons.Left);

            if (hovered)
            {
                // Only allocation ranges with a nonzero hash set HoveredStackTraceHash; hovering a
                // free range leaves it as it was.
                debugger.HoveredRange = ResolveMapRangeHover(range.Kind, range.Offset, range.Size, range.StackTraceHash);
                if (debugger.HoveredRange.LinksToStackTrace)
                    debugger.HoveredStackTraceHash = range.StackTraceHash;
            }

            // A click on a free range clears the stack selection, a click on an allocation selects
            // its hash, and without a click the old value is kept.
            debugger.SelectedStackTraceHash = ResolveMapRangeClickSelection(
                clicked,
                range.Kind,
                range.StackTraceHash,
                debugger.SelectedStackTraceHash);

            // While this segment is hovered, its own hash counts as hovered at once, so it
            // highlights in the same frame.
            var color = GetRangeColor(gui, range, debugger.SelectedStackTraceHash, hovered ? range.StackTraceHash : debugger.HoveredStackTraceHash);
            Drawing.DrawRect(gui, in segmentRect, in color);
        }

        /// <summary>
        /// Free ranges always get one fixed color. Virtual and chunk allocations each switch to a
        /// stronger accent when linked to the selected or hovered stack.
        /// </summary>
        private static PgColor GetRangeColor(Gui gui, MemoryRangeSnapshot range, int selectedStackTraceHash, int hoveredStackTraceHash)
        {
            if (range.Kind == MemoryRangeKind.Free)
                return gui.GetDebuggerColors().success.WithAlpha(0.36f);

            if (range.Kind == MemoryRangeKind.VirtualAllocation)
            {
                if (!ResolveStackTraceLink(range.StackTraceHash, selectedStackTraceHash, hoveredStackTraceHash).Linked)
                    return gui.GetDebuggerColors().warning.WithAlpha(0.64f);

                return gui.GetDebuggerColors().accent.WithAlpha(0.86f);
            }

            if (!ResolveStackTraceLink(range.StackTraceHash, selectedStackTraceHash, hoveredStackTraceHash).Linked)
                return gui.GetDebuggerColors().accent.WithAlpha(DefaultSplitRatio);

            return gui.GetDebuggerColors().accent.WithAlpha(0.82f);
        }

        private static void DrawRangeHoverTooltip(
            Gui gui,
            MemoryMapHoverState hover,
            MemoryAllocationGroupSnapshot group)
        {
            using (DebuggerTooltip.EnterAtPointer(
                       gui,
                       "memory-map-range",
                       (Size)DetailsMinWidth,
                       new Vector2(14f, 14f)))
            {
                // Free ranges show only offset and size; allocation ranges also show the hash and,
                // when a group is found, its source line.
                string heading = hover.IsVirtualAllocation
                    ? "Virtual allocation"
                    : hover.IsAllocation ? "Allocation range" : "Free range";
                DebuggerTooltip.DrawHeader(
                    gui,
                    heading,
                    DebuggerViewUi.FormatBytes(hover.Size));
                DrawTooltipRow(gui, "Offset", DebuggerViewUi.FormatBytes(hover.Offset));
                DrawTooltipRow(gui, "Size", DebuggerViewUi.FormatBytes(hover.Size));

                if (hover.IsAllocation)
                {
                    DrawTooltipRow(gui, "Stack", hover.LinksToStackTrace
                        ? $"#{hover.StackTraceHash}"
                        : "No stack trace");
                    if (group != null)
                    {
                        DebuggerViewUi.DrawDetailRow(
                            gui,
                            "Source",
                            group.Line,
                            gui.GetDebuggerColors().textPrimary,
                            wrap: true);
                    }
                }
            }
        }

        private static void DrawTooltipRow(Gui gui, string label, string value)
        {
            using (var row = gui.Node(Size.Expand(), 18f)
                       .FlowX()
                       .PaddingX(6f)
                       .Gap(6f)
                       .ContentAlignY(0.5f)
                       .Enter())
            {
                gui.SetTextSize(10f);
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText(label);
                gui.Node(Size.Expand(), Size.Expand());
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                gui.DrawText(value);
            }
        }

        /// <summary>
        /// Example: capacity 4096, offset 1024 and size 512 give start 0.25 and width 0.125. The
        /// division is done in double before narrowing to float.
        /// </summary>
        private static RangeSegmentState ResolveRangeSegment(long capacity, long offset, long size)
        {
            if (!NormalizeChunkRange(capacity, offset, size, out long clampedOffset, out long clampedSize))
                return default;

            return new RangeSegmentState(
                visible: true,
                startRatio: (float)(clampedOffset / (double)capacity),
                widthRatio: (float)(clampedSize / (double)capacity));
        }

        /// <summary>
        /// Clips a range to [0, capacity] and returns false when nothing is left. Examples with
        /// capacity 4096: offset 4000, size 200 becomes 4000 and 96; offset -10, size 20 becomes 0
        /// and 10; offset 5000 returns false.
        /// </summary>
        private static bool NormalizeChunkRange(
            long capacity,
            long offset,
            long size,
            out long normalizedOffset,
            out long normalizedSize)
        {
            normalizedOffset = 0;
            normalizedSize = 0;

            if (capacity <= 0 || size <= 0)
                return false;

            // Caps the end at long.MaxValue instead of letting offset + size overflow.
            long requestedEnd = offset > long.MaxValue - size ? long.MaxValue : offset + size;
            long start = PgMath.Clamp(offset, 0L, capacity);
            long end = PgMath.Clamp(requestedEnd, 0L, capacity);
            if (end <= start)
                return false;

            normalizedOffset = start;
            normalizedSize = end - start;
            return true;
        }

        private static StackTraceLinkState ResolveStackTraceLink(
            int stackTraceHash,
            int selectedStackTraceHash,
            int hoveredStackTraceHash)
        {
            // Hash 0 never links. Without this check, a range with no hash would match a selected
            // or hovered value of 0, which means "none", and every such range would highlight.
            if (stackTraceHash == 0)
                return default;

            return new StackTraceLinkState(
                selected: stackTraceHash == selectedStackTraceHash,
                hovered: stackTraceHash == hoveredStackTraceHash);
        }

        /// <summary>
        /// Free ranges carry no stack link, so their hover sets no hovered hash. A negative offset
        /// is shown as 0, and a size of zero or less produces no hover.
        /// </summary>
        private static MemoryMapHoverState ResolveMapRangeHover(
            MemoryRangeKind kind,
            long offset,
            long size,
            int stackTraceHash)
        {
            if (size <= 0)
                return default;

            bool isAllocation = kind == MemoryRangeKind.Allocation ||
                                kind == MemoryRangeKind.VirtualAllocation;
            int linkedHash = isAllocation ? stackTraceHash : 0;

            return new MemoryMapHoverState
            {
                HasRange = true,
                IsAllocation = isAllocation,
                IsVirtualAllocation = kind == MemoryRangeKind.VirtualAllocation,
                Offset = PgMath.Max(0L, offset),
                Size = size,
                StackTraceHash = linkedHash,
                LinksToStackTrace = linkedHash != 0
            };
        }

        private static int ResolveMapRangeClickSelection(
            bool clicked,
            MemoryRangeKind kind,
            int stackTraceHash,
            int selectedStackTraceHash)
        {
            if (!clicked)
                return selectedStackTraceHash;

            // The kind decides the outcome: Free clears the selection, and any other kind selects
            // the range's own hash, which may be 0.
            return kind == MemoryRangeKind.Free ? 0 : stackTraceHash;
        }

        private static void ClearHoverState(ref MemoryDebugger debugger)
        {
            debugger.HoveredStackTraceHash = 0;
            debugger.HoveredRange = default;
        }

        private static void DrawLegend(Gui gui, string label, PgColor color)
        {
            using (var legendNode = gui.Node(Size.Fit, Size.Expand()).Gap(4f).FlowX().ContentAlignY(0.5f).Enter())
            {
                using (var swatch = gui.Node((Size)8f, (Size)8f).Enter())
                    gui.DrawSdRect(gui.CurrentNode.Rect, 2f)
                        .SolidColor(color);

                gui.SetTextSize(10f);
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText(label);
            }
        }

        private static unsafe int CountChunks(ChunkList chunkList)
        {
            int count = 0;
            // Counts nodes by following NextChunk until null; an empty list gives 0.
            for (Chunk* current = chunkList.First; current != null; current = current->NextChunk)
                count++;
            return count;
        }

        private static unsafe int CountVirtualAllocations(VirtualAllocList list)
        {
            int count = 0;
            // Counts standalone virtual allocations by following NextAlloc until null.
            for (StandaloneVirtualAllocHeader* current = list.First; current != null; current = current->NextAlloc)
                count++;
            return count;
        }

        /// <summary>
        /// Returns the largest free section over all chunks in the list, or 0 for an empty list.
        /// </summary>
        private static unsafe long LargestFreeSection(ChunkList chunkList)
        {
            long largest = 0;
            for (Chunk* current = chunkList.First; current != null; current = current->NextChunk)
                largest = PgMath.Max(largest, (long)current->LargestFreeSection);
            return largest;
        }

        /// <summary>
        /// Xor-then-multiply hash over each UTF-16 code unit, with overflow wrapping inside the
        /// unchecked block.
        /// </summary>
        private static int HashText(ReadOnlySpan<char> text)
        {
            unchecked
            {
                int hash = (int)2166136261;
                for (int i = 0; i < text.Length; i++)
                    hash = (hash ^ text[i]) * 16777619;
                // A result of 0 becomes 1, because 0 means "no stack trace" throughout selection
                // and linking.
                return hash == 0 ? 1 : hash;
            }
        }

        /// <summary>
        /// Example: 0.256 gives "25.6%" and 0.25 gives "25%"; the invariant culture always uses a
        /// dot as the decimal separator.
        /// </summary>
        private static string FormatPercent(float value)
        {
            return string.Concat((value * 100f).ToString("0.#", CultureInfo.InvariantCulture), "%");
        }
    }
}
