/*
 * The Frame tab's state and rows. BuildRows turns the inspected gui's output meshes into one row per
 * mesh and one per draw command, with the command's resources resolved and its bounds on screen.
 * When the previous build was of the frame just before, on the other frame buffer, each command is
 * compared with the same command of the previous frame's mesh of the same z-index, and commands and
 * meshes that are gone become removed rows. The lists beside the inspector draw those rows.
 */
using System.Globalization;
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct FrameDebugger
{
    const float DefaultMeshWidth = 300f;
    const float DefaultBuffersWidth = 420f;
    const float DefaultRightWidth = 360f;
    const float MinMeshWidth = 180f;
    const float MinColumnWidth = 160f;
    const float RowHeight = 22f;
    const float SectionHeaderHeight = 28f;
    const int MaxOverlayCommands = 2000;

    public AllocationContext Allocator;
    public Gui InspectedGui;
    public FrameOverlayFlags Overlay;
    public bool ShowBuffers;
    public FrameBufferView BufferView;
    public bool BufferViewFollowsSelection;
    /// <summary>
    /// The string lives behind a GC handle, so this struct stays free of managed references. The
    /// first assignment allocates the handle and later ones retarget it.
    /// </summary>
    DebuggerString search;
    public string? Search { readonly get => search.Value; set => search.Value = value; }
    public float MeshWidth;
    public float BuffersWidth;
    public float RightWidth;
    public bool HasSelectedMesh;
    public ZIndexId SelectedZIndex;
    public int SelectedCommandIndex;
    public int HoveredCommandRow;
    public int HoveredMeshRow;
    public int PickedCommandRow;
    /// <summary>
    /// BuildRows compares these with the frame being built to decide whether a diff against the
    /// previous build is possible.
    /// </summary>
    public ulong BuiltForFrame;
    public nint BuiltForFrameData;
    public bool HasDiff;
    public int AddedCount;
    public int ChangedCount;
    public int RemovedCount;
    public ArenaList<MeshRow> MeshRows;
    public ArenaList<CommandRow> CommandRows;
    public ArenaList<RemovedRow> RemovedRows;
    /// <summary>
    /// Indices into CommandRows. The command table's row n shows
    /// CommandRows[VisibleCommandRows[n]].
    /// </summary>
    public ArenaList<int> VisibleCommandRows;

    public Table MeshTable;
    public Table CommandTable;
    public Table CommandBufferTable;
    public Table VertexTable;
    public Table IndexTable;
    public Table ShapeTable;
    public Table EffectTable;
    public Table GlyphTable;
    public Table RenderEffectTable;
    public Table TextureTable;
    public Table TransformTable;
    public Table ClipTable;
    public Table BlendTable;
    public Table SnapshotTable;
    public Table RenderTargetTable;

    /// <summary>
    /// Clears the rows and counters, then decides whether to diff. It adds a mesh row per output
    /// mesh and a command row per draw command, with the change kind set when diffing. Commands and
    /// meshes with no counterpart this frame become removed rows.
    /// </summary>
    private static void BuildRows(ref FrameDebugger debugger, FrameDataBuffer frame, PgRect screenRect, ScratchArena scratch)
    {
        debugger.MeshRows.Reset();
        debugger.CommandRows.Reset();
        debugger.RemovedRows.Reset();
        debugger.AddedCount = 0;
        debugger.ChangedCount = 0;
        debugger.RemovedCount = 0;

        // The host alternates frame buffers: the previous build, if it was of the frame just before
        // on the other buffer, still holds that frame's meshes.
        var previous = new FrameDataBuffer { DataPtr = (FrameDataBufferData*)debugger.BuiltForFrameData };
        // A diff needs a previous build that used a different buffer and was of exactly the frame
        // before. For example, BuiltForFrame 41 with CompletedFrameCount 42 qualifies. A build on
        // the same buffer would compare the frame with itself.
        debugger.HasDiff = previous.DataPtr != null && previous.DataPtr != frame.DataPtr &&
                           debugger.InspectedGui.IsAllocated &&
                           debugger.BuiltForFrame == debugger.InspectedGui.State.CompletedFrameCount - 1;

        View<UiMesh> remaining = default;
        View<bool> snapshotDirty = default;
        if (debugger.HasDiff)
        {
            // The previous meshes are copied to scratch so matched ones can be taken out as they
            // pair up. At least one slot is pushed even when there were no meshes, while Count is
            // set to the real number.
            remaining = scratch.PushArray<UiMesh>(Math.Max(1, previous.OutputMeshes.Count));
            remaining.Count = previous.OutputMeshes.Count;
            for (var i = 0; i < previous.OutputMeshes.Count; i++)
                remaining[i] = previous.OutputMeshes[i];
            snapshotDirty = BuildSnapshotDirtyTable(previous.ResourcesPtr, frame.ResourcesPtr, scratch);
        }

        for (var meshIndex = 0; meshIndex < frame.OutputMeshes.Count; meshIndex++)
        {
            var mesh = frame.OutputMeshes[meshIndex];
            UiMesh previousMesh = default;
            var hasPrevious = debugger.HasDiff && TryTakePreviousMesh(ref remaining, mesh.ZIndexId, out previousMesh);

            // Both indices are read before their Add, so they are the positions the new mesh row
            // and its first command row will take.
            var meshRowIndex = (int)debugger.MeshRows.Count;
            var commandCount = (int)mesh.DrawCommandBuffer.Count;
            debugger.MeshRows.Add(new MeshRow
            {
                OutputIndex = meshIndex,
                ZIndex = mesh.ZIndexId,
                MeshData = mesh.UiMeshDataPtr,
                DirtyFlags = mesh.BufferDirtyFlags,
                Change = !debugger.HasDiff ? FrameChangeKind.Unknown : hasPrevious ? FrameChangeKind.Unchanged : FrameChangeKind.Added,
                CommandRowStart = (int)debugger.CommandRows.Count,
                CommandRowCount = commandCount,
            });

            for (var commandIndex = 0; commandIndex < commandCount; commandIndex++)
            {
                ref readonly var command = ref mesh.DrawCommandBuffer[commandIndex];
                var row = new CommandRow
                {
                    MeshRowIndex = meshRowIndex,
                    MeshData = mesh.UiMeshDataPtr,
                    CommandIndex = commandIndex,
                    Command = command,
                    Change = FrameChangeKind.Unknown,
                };
                // Screen bounds are computed only when both resources and local bounds resolved:
                // the local bounds are transformed and then clipped to the clip area's screen
                // rectangle. Otherwise ScreenBounds keeps its default value.
                row.HasResources = TryResolveResources(frame.ResourcesPtr, command.FrameResourceSnapshotIndex, out row.Resources);
                row.HasBounds = TryComputeLocalBounds(mesh, command, out row.LocalBounds);
                if (row.HasBounds && row.HasResources)
                    row.ScreenBounds = PgRect.Transform(row.LocalBounds, row.Resources.Transform).ClipTo(row.Resources.ClipArea.ScreenClipRect);

                if (debugger.HasDiff)
                {
                    // Commands are paired by position only. If the previous mesh had 5 commands
                    // and this one has 3, commands 0 to 2 are diffed and 3 and 4 become removed
                    // rows. With 7 now, commands 5 and 6 are Added.
                    if (hasPrevious && commandIndex < previousMesh.DrawCommandBuffer.Count)
                    {
                        row.Change = DiffCommand(previousMesh, mesh, previousMesh.DrawCommandBuffer[commandIndex], command,
                            previous.ResourcesPtr, frame.ResourcesPtr, snapshotDirty, out row.ChangedPrimitiveCount, out row.PrimitiveCount);
                    }
                    else
                    {
                        row.Change = FrameChangeKind.Added;
                    }

                    // Added rows count as added. Any kind other than Added or Unchanged counts as
                    // changed.
                    if (row.Change == FrameChangeKind.Added)
                        debugger.AddedCount++;
                    else if (row.Change != FrameChangeKind.Unchanged)
                        debugger.ChangedCount++;
                }

                debugger.CommandRows.Add(row);
            }

            if (hasPrevious)
            {
                for (var commandIndex = commandCount; commandIndex < (int)previousMesh.DrawCommandBuffer.Count; commandIndex++)
                    AddRemovedRow(ref debugger, previousMesh, commandIndex, previous.ResourcesPtr);
            }
        }

        // Meshes still in remaining had no z-index match this frame, so all their commands become
        // removed rows. Without a diff, remaining is default with a Count of 0, and this loop does
        // nothing.
        for (var i = 0; i < remaining.Count; i++)
        {
            for (var commandIndex = 0; commandIndex < (int)remaining[i].DrawCommandBuffer.Count; commandIndex++)
                AddRemovedRow(ref debugger, remaining[i], commandIndex, previous.ResourcesPtr);
        }
    }

    private static void DrawMeshList(ref FrameDebugger debugger, Gui gui, FrameDataBuffer frame)
    {
        DrawSectionHeader(gui, "Meshes", GuiDebuggerFormatting.Count(debugger.MeshRows.Count));
        if (debugger.MeshRows.Count == 0)
        {
            DebuggerViewUi.DrawEmptyState(gui, "This frame output no meshes.");
            return;
        }

        // The debugger is pinned so the table's callbacks can reach it through the context's
        // pointer. That pointer, and the stack context's address passed as UserData, are only
        // valid during this Draw call.
        fixed (FrameDebugger* debuggerPtr = &debugger)
        {
            var context = new ListContext { Debugger = debuggerPtr };
            debugger.MeshTable.Draw(gui, new Table.DrawArgs
            {
                UserData = (nint)(&context),
                RowCount = (int)debugger.MeshRows.Count,
                RowHeight = RowHeight,
                AlternatingRows = true,
                IsRowSelected = &IsMeshRowSelected,
                OnRowPressed = &OnMeshRowPressed,
                DrawCell = &DrawMeshCell,
            });
        }
    }

    private static void DrawCommandList(ref FrameDebugger debugger, Gui gui, FrameDataBuffer frame)
    {
        // When a filter hides some commands, the header reads "visible of total", for example "12
        // of 40".
        DrawSectionHeader(gui, "Draw commands",
            debugger.VisibleCommandRows.Count == debugger.CommandRows.Count
                ? GuiDebuggerFormatting.Count(debugger.CommandRows.Count)
                : $"{GuiDebuggerFormatting.Count(debugger.VisibleCommandRows.Count)} of {GuiDebuggerFormatting.Count(debugger.CommandRows.Count)}");
        if (debugger.VisibleCommandRows.Count == 0)
        {
            // An empty frame and a filter that matches nothing get different messages, told apart
            // by whether CommandRows is empty.
            DebuggerViewUi.DrawEmptyState(gui, debugger.CommandRows.Count == 0
                ? "This frame has no draw commands."
                : "No draw commands match the filter.");
            return;
        }

        fixed (FrameDebugger* debuggerPtr = &debugger)
        {
            var context = new ListContext { Debugger = debuggerPtr };
            debugger.CommandTable.Draw(gui, new Table.DrawArgs
            {
                UserData = (nint)(&context),
                RowCount = (int)debugger.VisibleCommandRows.Count,
                RowHeight = RowHeight,
                AlternatingRows = true,
                IsRowSelected = &IsCommandRowSelected,
                OnRowPressed = &OnCommandRowPressed,
                DrawCell = &DrawCommandCell,
            });
        }
    }

    /// <summary>
    /// Chips for each buffer of the selected mesh and of the frame's resource table, then the chosen
    /// buffer's table with the selected command's range highlighted.
    /// </summary>
    private static void DrawBufferView(ref FrameDebugger debugger, Gui gui, FrameDataBuffer frame)
    {
        var mesh = ResolveSelectedMesh(ref debugger);
        var resources = frame.ResourcesPtr;
        using (gui.Node(Size.Expand(), Size.Fit).FlowX().Wrap().Padding(6).Gap(4).Enter())
        {
            // Walks the views by enum value from DrawCommands to RenderTargets. Chips for mesh
            // buffers are skipped while no mesh is selected.
            for (var view = FrameBufferView.DrawCommands; view <= FrameBufferView.RenderTargets; view++)
            {
                if (IsMeshBuffer(view) && mesh.UiMeshDataPtr == null)
                    continue;
                DrawBufferChip(ref debugger, gui, view, view.ToString(), GetBufferCount(view, mesh, resources));
            }
        }

        if (IsMeshBuffer(debugger.BufferView) && mesh.UiMeshDataPtr == null)
        {
            DebuggerViewUi.DrawEmptyState(gui, "Select a mesh to see its buffers.");
            return;
        }

        // A HighlightStart of -1 means no row is highlighted.
        var context = new BufferContext
        {
            Mesh = mesh,
            Resources = resources,
            View = debugger.BufferView,
            HighlightStart = -1,
        };
        var selectedRow = FindSelectedCommandRow(ref debugger);
        if (selectedRow >= 0 && IsMeshBuffer(debugger.BufferView))
        {
            ref readonly var command = ref debugger.CommandRows[selectedRow].Command;
            // The draw-command view highlights the selected command's own row. Another mesh buffer
            // view highlights the command's Start and Count range, but only if the command's
            // buffer kind maps to the view being shown.
            if (debugger.BufferView == FrameBufferView.DrawCommands)
            {
                context.HighlightStart = debugger.CommandRows[selectedRow].CommandIndex;
                context.HighlightCount = 1;
            }
            else if (BufferViewForKind(command.BufferType) == debugger.BufferView)
            {
                context.HighlightStart = command.Start;
                context.HighlightCount = command.Count;
            }
        }

        fixed (FrameDebugger* debuggerPtr = &debugger)
        {
            context.Debugger = debuggerPtr;
            var rowCount = GetBufferCount(debugger.BufferView, mesh, resources);
            TableForView(ref debugger, debugger.BufferView).Draw(gui, new Table.DrawArgs
            {
                UserData = (nint)(&context),
                RowCount = (int)Math.Min(rowCount, int.MaxValue),
                RowHeight = RowHeight,
                AlternatingRows = true,
                IsRowSelected = &IsBufferRowSelected,
                DrawCell = &DrawBufferCell,
            });
        }
    }

    private static bool IsMeshRowSelected(nint userData, int rowIndex)
    {
        var ctx = (ListContext*)userData;
        return IsSelectedMesh(ref *ctx->Debugger, ctx->Debugger->MeshRows[rowIndex]);
    }

    /// <summary>
    /// rowIndex counts visible rows, so it goes through VisibleCommandRows to reach the CommandRows
    /// entry.
    /// </summary>
    private static bool IsCommandRowSelected(nint userData, int rowIndex)
    {
        var ctx = (ListContext*)userData;
        return IsSelectedCommand(ref *ctx->Debugger, ctx->Debugger->CommandRows[ctx->Debugger->VisibleCommandRows[rowIndex]]);
    }

    /// <summary>
    /// SelectCommandRow receives the index into CommandRows, not the visible row index.
    /// </summary>
    private static void OnCommandRowPressed(nint userData, int rowIndex)
    {
        var ctx = (ListContext*)userData;
        SelectCommandRow(ref *ctx->Debugger, ctx->Debugger->VisibleCommandRows[rowIndex]);
    }
}

/// <summary>
/// CommandRowStart and CommandRowCount give the mesh's slice of CommandRows, one row per draw
/// command, in command order.
/// </summary>
public unsafe struct MeshRow
{
    public int OutputIndex;
    public ZIndexId ZIndex;
    public UiMeshData* MeshData;
    public UiMeshBufferDirtyFlags DirtyFlags;
    public FrameChangeKind Change;
    public int CommandRowStart;
    public int CommandRowCount;
}

/// <summary>
/// ScreenBounds is set only when both HasBounds and HasResources are true. ChangedPrimitiveCount
/// and PrimitiveCount are set only for commands diffed against a previous command.
/// </summary>
public unsafe struct CommandRow
{
    public int MeshRowIndex;
    public UiMeshData* MeshData;
    public int CommandIndex;
    public DrawCommand Command;
    public bool HasResources;
    public ResolvedResources Resources;
    public bool HasBounds;
    public PgRect LocalBounds;
    public PgRect ScreenBounds;
    public FrameChangeKind Change;
    public int ChangedPrimitiveCount;
    public int PrimitiveCount;
}

public struct RemovedRow
{
    public ZIndexId ZIndex;
    public int CommandIndex;
    public BufferType Kind;
    public PgRect ScreenBounds;
}

/// <summary>The resources a draw command's snapshot picks from its frame's resource table.</summary>
public struct ResolvedResources
{
    public FrameResourceTable.FrameResourceSnapshot Snapshot;
    public PgTextureRef Texture;
    public Matrix4x4 Transform;
    public ClipArea ClipArea;
    public PgColor4B BlendColor;
    public int RenderTargetId;
}

public unsafe struct ListContext
{
    public FrameDebugger* Debugger;
}

/// <summary>
/// HighlightStart and HighlightCount give the row range to highlight in the chosen buffer's table.
/// A start of -1 highlights nothing.
/// </summary>
public unsafe struct BufferContext
{
    public FrameDebugger* Debugger;
    public UiMesh Mesh;
    public FrameResourceTable* Resources;
    public FrameBufferView View;
    public int HighlightStart;
    public int HighlightCount;
}
