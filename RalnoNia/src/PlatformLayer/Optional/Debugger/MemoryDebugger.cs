/*
 * Builds and tears down the memory debugger's state: three tables with their columns, the
 * empty-allocator toggle, and the ratio that splits the list from the details pane. It also
 * provides constructors for the snapshot types that the drawing code fills. The column order set
 * here is what the cell callbacks and the allocator sort switch on by index, so reordering columns
 * means changing those switches as well. Dispose releases the three tables and resets the struct.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Memory;
using static RalnoNia.Memory.MallocArena.InternalData;

namespace RalnoNia.PlatformLayer.Optional.Debugger
{
    public partial struct MemoryDebugger
    {
        public readonly partial struct AllocatorRowSnapshot
        {
            /// <summary>
            /// One row of the allocator table. Exists marks a filled row, and UserData is compared
            /// against SelectedUserData to decide selection.
            /// </summary>
            public AllocatorRowSnapshot(bool exists, long userData, View<char> name, long allocatedBytes)
            {
                Exists = exists;
                UserData = userData;
                Name = name;
                AllocatedBytes = allocatedBytes;
            }
        }

        public sealed partial class MemoryAllocatorSnapshot
        {
            /// <summary>
            /// Every list starts empty, so the builders can call Add without null checks and the
            /// drawing code can read Count on an allocator with nothing recorded.
            /// </summary>
            public MemoryAllocatorSnapshot()
            {
                Chunks = new List<MemoryChunkSnapshot>();
                Groups = new List<MemoryAllocationGroupSnapshot>();
                VirtualAllocations = new List<MemoryVirtualAllocationSnapshot>();
            }
        }

        public sealed partial class MemoryChunkSnapshot
        {
            /// <summary>
            /// Ranges starts empty; a chunk with no free or allocated ranges draws as an empty bar.
            /// </summary>
            public MemoryChunkSnapshot()
            {
                Ranges = new List<MemoryRangeSnapshot>();
            }
        }

        public sealed partial class MemoryAllocationGroupSnapshot
        {
        }

        public sealed partial class MemoryVirtualAllocationSnapshot
        {
        }

        /// <summary>
        /// Empty allocators are shown by default and the split starts at DefaultSplitRatio. Unset
        /// selection fields stay 0, which means nothing is selected.
        /// </summary>
        public static MemoryDebugger Create(ref DebuggerCreateContext context)
        {
            MemoryDebugger debugger = new MemoryDebugger
            {
                ShowEmptyAllocators = true,
                SplitRatio = DefaultSplitRatio
            };

            debugger.AllocatorTable = context.CreateTable();
            // Column order 0 name, 1 allocated, 2 user data must match CompareAllocatorRows and
            // DrawAllocatorCell.
            debugger.AllocatorTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "allocator.name" },
                Title = "Name",
                Width = 240f,
                MinWidth = 120f
            });
            debugger.AllocatorTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "allocator.allocated" },
                Title = "Allocated",
                Width = 92f,
                MinWidth = 72f
            });
            debugger.AllocatorTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "allocator.userdata" },
                Title = "User data",
                Width = 130f,
                MinWidth = 90f
            });

            debugger.VirtualAllocationTable = context.CreateTable();
            // Indices 0 to 4 of these columns match the cases in DrawVirtualAllocationCell.
            debugger.VirtualAllocationTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "virtual.type" },
                Title = "Type",
                Width = 92f,
                MinWidth = 70f
            });
            debugger.VirtualAllocationTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "virtual.actual" },
                Title = "Actual",
                Width = 72f,
                MinWidth = 58f
            });
            debugger.VirtualAllocationTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "virtual.requested" },
                Title = "Requested",
                Width = 86f,
                MinWidth = 68f
            });
            debugger.VirtualAllocationTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "virtual.pointer" },
                Title = "Pointer",
                Width = 130f,
                MinWidth = 90f
            });
            debugger.VirtualAllocationTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "virtual.source" },
                Title = "Source",
                Width = 240f,
                MinWidth = 120f
            });

            debugger.AllocationGroupTable = context.CreateTable();
            // Indices 0 to 3 of these columns match the cases in DrawAllocationGroupCell.
            debugger.AllocationGroupTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "group.source" },
                Title = "Source",
                Width = 260f,
                MinWidth = 120f
            });
            debugger.AllocationGroupTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "group.count" },
                Title = "Count",
                Width = 58f,
                MinWidth = 46f
            });
            debugger.AllocationGroupTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "group.actual" },
                Title = "Actual",
                Width = 78f,
                MinWidth = 58f
            });
            debugger.AllocationGroupTable.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = "group.requested" },
                Title = "Requested",
                Width = 86f,
                MinWidth = 68f
            });

            return debugger;
        }

        public unsafe void Dispose()
        {
            AllocatorTable.Dispose();
            VirtualAllocationTable.Dispose();
            AllocationGroupTable.Dispose();
            // Resetting to default drops the table references, the selection and the split ratio,
            // so no field still refers to a disposed table.
            this = default;
        }
    }
}
