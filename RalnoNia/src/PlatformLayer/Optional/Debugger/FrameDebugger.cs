/*
 * Shows a debugger view of one inspected GUI's rendered frame. It keeps rows for the frame's
 * meshes and draw commands, marks how each command changed since the previous frame, and draws a
 * toolbar, a mesh list, a command list, an optional raw-buffer table, an inspector and an overlay
 * on top of the inspected GUI. Create allocates the tables and arena lists that Dispose releases.
 * Each Draw rebuilds the rows only when the frame changes, then normalizes the selection, filters
 * the visible commands, lays out the resizable columns and finally draws the overlay. Selection is
 * stored as a mesh z-index plus a command index, so it survives row rebuilds, and table callbacks
 * reach the debugger through context pointers passed as nint user data.
 */
using System.Globalization;
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct FrameDebugger : IDisposable
{
    /// <summary>
    /// Builds a debugger whose lists and tables all draw from the context's allocator and table
    /// factory. The returned struct owns them, so Dispose must be called exactly once on the copy
    /// that is kept.
    /// </summary>
    public static FrameDebugger Create(ref DebuggerCreateContext context)
    {
        // Read once so every arena list below shares the same allocator that Dispose later
        // releases them from.
        var allocator = context.Allocator;
        // The default overlay turns on outlines, dirty marks and all five command kinds, but
        // leaves Pick, Clips and Labels off. The -1 values mean "no command selected, hovered or
        // picked"; NormalizeSelection, DrawCommandCell and DrawOverlay all test for values below
        // zero. The list capacities are only starting sizes for the arena lists.
        var debugger = new FrameDebugger
        {
            Allocator = allocator,
            Overlay = FrameOverlayFlags.Outlines | FrameOverlayFlags.Dirty | FrameOverlayFlags.Geometry |
                      FrameOverlayFlags.Shapes | FrameOverlayFlags.Text | FrameOverlayFlags.Effects |
                      FrameOverlayFlags.RenderTargets,
            BufferView = FrameBufferView.DrawCommands,
            BufferViewFollowsSelection = true,
            SelectedCommandIndex = -1,
            HoveredCommandRow = -1,
            PickedCommandRow = -1,
            MeshWidth = DefaultMeshWidth,
            BuffersWidth = DefaultBuffersWidth,
            RightWidth = DefaultRightWidth,
            Search = string.Empty,
            MeshRows = ArenaList<MeshRow>.Create(allocator, 16),
            CommandRows = ArenaList<CommandRow>.Create(allocator, 256),
            RemovedRows = ArenaList<RemovedRow>.Create(allocator, 32),
            VisibleCommandRows = ArenaList<int>.Create(allocator, 256),
        };

        // Each table is created and then filled through a ref local, because Table is a struct
        // field and a copy would receive the columns instead of the debugger's table.
        debugger.MeshTable = context.CreateTable();
        ref var meshTable = ref debugger.MeshTable;
        // Columns are added in array order, and DrawMeshCell switches on that position: column 0
        // is "#", 3 is "Dirty" and 8 is "Effects". Titles and widths are paired by index, so both
        // arrays must keep the same length and order.
        AddColumns(ref meshTable, ["#", "Z-Index", "Cmds", "Dirty", "Verts", "Indices", "Shapes", "Glyphs", "Effects"],
            [36, 76, 48, 150, 56, 56, 52, 52, 52]);
        // The column id is the title text, as AddColumns sets it, so pinning must use the exact
        // string "#".
        debugger.MeshTable.SetColumnPinned(new Table.ColumnId { Value = "#" }, true);

        debugger.CommandTable = context.CreateTable();
        ref var commandTable = ref debugger.CommandTable;
        // The eleven positions here match the cases 0 to 10 in DrawCommandCell. For example,
        // position 9 "Change" is drawn by DrawChangeCell and position 10 "Bounds" by the
        // screen-bounds text.
        AddColumns(ref commandTable, ["#", "Mesh", "Kind", "Start", "Count", "Snap", "Texture", "RT", "Fx", "Change", "Bounds"],
            [40, 46, 64, 54, 54, 46, 120, 36, 32, 96, 190]);
        // Pins the index column so it stays visible while the wide command table scrolls
        // horizontally.
        debugger.CommandTable.SetColumnPinned(new Table.ColumnId { Value = "#" }, true);

        debugger.CommandBufferTable = context.CreateTable();
        ref var commandBufferTable = ref debugger.CommandBufferTable;
        // Raw draw-command buffer view; its nine columns match the DrawCommands branch of
        // DrawBufferCell, where column 7 shows the content id in hex and column 8 the cached
        // content bounds.
        AddColumns(ref commandBufferTable, ["#", "Kind", "Start", "Count", "Snapshot", "Fx Start", "Fx Count", "Content Id", "Content Bounds"],
            [40, 64, 56, 56, 64, 60, 60, 130, 190]);

        debugger.VertexTable = context.CreateTable();
        ref var vertexTable = ref debugger.VertexTable;
        // Vertex rows show position, UV, color and the three reserved vertex fields, in the order
        // that the Vertices branch of DrawBufferCell uses.
        AddColumns(ref vertexTable, ["#", "Position", "UV", "Color", "R0", "R1", "R2"],
            [48, 130, 130, 150, 60, 60, 60]);

        debugger.IndexTable = context.CreateTable();
        ref var indexTable = ref debugger.IndexTable;
        // Index rows also resolve the referenced vertex position and the triangle number that the
        // Indices branch of DrawBufferCell derives from the row index.
        AddColumns(ref indexTable, ["#", "Vertex", "Position", "Triangle"], [48, 64, 130, 70]);

        debugger.ShapeTable = context.CreateTable();
        ref var shapeTable = ref debugger.ShapeTable;
        // The wide third column holds the shape's text form, which can be long.
        AddColumns(ref shapeTable, ["#", "Position", "Shape", "Effects", "Size"],
            [48, 120, 320, 90, 110]);

        debugger.EffectTable = context.CreateTable();
        ref var effectTable = ref debugger.EffectTable;
        // Effect rows show the effect type and the effect's full text form in the wide Parameters
        // column.
        AddColumns(ref effectTable, ["#", "Type", "Parameters"], [48, 110, 420]);

        debugger.GlyphTable = context.CreateTable();
        ref var glyphTable = ref debugger.GlyphTable;
        // "Prop" is the glyph's run property index, which the Glyphs branch of DrawBufferCell also
        // uses to look up the font and color.
        AddColumns(ref glyphTable, ["#", "Glyph", "Prop", "Font", "Color", "Bounds"],
            [48, 56, 48, 120, 150, 190]);

        debugger.RenderEffectTable = context.CreateTable();
        ref var renderEffectTable = ref debugger.RenderEffectTable;
        // Render effect rows list the id, reach and the byte range of the arguments in the mesh's
        // argument buffer.
        AddColumns(ref renderEffectTable, ["#", "Effect", "Reach", "Args Start", "Args Bytes"],
            [48, 150, 60, 80, 80]);

        debugger.TextureTable = context.CreateTable();
        ref var textureTable = ref debugger.TextureTable;
        // "Used By" counts snapshots that point at this texture index, computed per cell by
        // CountSnapshotUsers.
        AddColumns(ref textureTable, ["#", "Kind", "Texture", "Size", "Used By"],
            [48, 90, 200, 90, 70]);

        debugger.TransformTable = context.CreateTable();
        ref var transformTable = ref debugger.TransformTable;
        // The Matrix column is wide because FormatMatrix can print a full 2x2 part plus a
        // translation.
        AddColumns(ref transformTable, ["#", "Matrix", "Used By"], [48, 360, 70]);

        debugger.ClipTable = context.CreateTable();
        ref var clipTable = ref debugger.ClipTable;
        // Clip rows list the screen rect and, when present, the clip shape and its position.
        AddColumns(ref clipTable, ["#", "Clip Rect", "Shape", "Shape Position", "Used By"],
            [48, 190, 200, 120, 70]);

        debugger.BlendTable = context.CreateTable();
        ref var blendTable = ref debugger.BlendTable;
        // Blend color rows show a swatch with the color text and the number of snapshots that use
        // it.
        AddColumns(ref blendTable, ["#", "Color", "Used By"], [48, 170, 70]);

        debugger.SnapshotTable = context.CreateTable();
        ref var snapshotTable = ref debugger.SnapshotTable;
        // Snapshot rows show the four resource indices, the render target id, and how many draw
        // commands across all meshes use the snapshot.
        AddColumns(ref snapshotTable, ["#", "Texture", "Transform", "Clip", "Blend", "RT", "Used By"],
            [48, 64, 70, 56, 56, 40, 70]);

        debugger.RenderTargetTable = context.CreateTable();
        ref var renderTargetTable = ref debugger.RenderTargetTable;
        // Render target rows start at "Id" instead of "#" because the cell shows the one-based id
        // that snapshots and texture refs use, not the zero-based row.
        AddColumns(ref renderTargetTable, ["Id", "Rect", "Snapshot", "Clear", "MSAA"],
            [40, 190, 70, 150, 50]);

        return debugger;
    }

    /// <summary>
    /// Adds one column per title, using the title both as the visible text and as the id. The
    /// widths span must hold at least as many entries as titles, or indexing it throws. The minimum
    /// width is the smaller of the width and 36: a 190-wide column can shrink to 36, while a
    /// 32-wide column cannot shrink at all.
    /// </summary>
    private static void AddColumns(ref Table table, ReadOnlySpan<string> titles, ReadOnlySpan<int> widths)
    {
        for (var i = 0; i < titles.Length; i++)
        {
            table.AddColumn(new Table.ColumnArgs
            {
                Id = new Table.ColumnId { Value = titles[i] },
                Title = titles[i],
                Width = widths[i],
                MinWidth = Math.Min(widths[i], 36),
            });
        }
    }

    /// <summary>
    /// Releases every table and arena list created in Create plus the search buffer. Each call must
    /// be made on the instance that holds the live handles; copies of the struct taken before this
    /// call still hold the old handles.
    /// </summary>
    public void Dispose()
    {
        MeshTable.Dispose();
        CommandTable.Dispose();
        CommandBufferTable.Dispose();
        VertexTable.Dispose();
        IndexTable.Dispose();
        ShapeTable.Dispose();
        EffectTable.Dispose();
        GlyphTable.Dispose();
        RenderEffectTable.Dispose();
        TextureTable.Dispose();
        TransformTable.Dispose();
        ClipTable.Dispose();
        BlendTable.Dispose();
        SnapshotTable.Dispose();
        RenderTargetTable.Dispose();
        MeshRows.Dispose();
        CommandRows.Dispose();
        RemovedRows.Dispose();
        VisibleCommandRows.Dispose();
        // The lowercase search field is a separate member from the Search value set in Create, and
        // is released by its own Free call.
        search.Free();
        // Clears every field, so this instance afterwards reads as a default debugger rather than
        // holding released handles.
        this = default;
    }

    /// <summary>
    /// Draws the toolbar left to right: overlay menu, kinds menu, Buffers toggle, Pick toggle and
    /// the search box. Each control returns the updated state, which is written straight back into
    /// the debugger.
    /// </summary>
    public static void DrawToolbar(ref FrameDebugger debugger, Gui gui)
    {
        DrawOverlayMenu(ref debugger, gui);
        DrawKindsMenu(ref debugger, gui);

        // Toggles the raw-buffer column; Draw reads ShowBuffers both for layout and to decide
        // whether the buffer table is drawn.
        debugger.ShowBuffers = PgDebuggerState.DrawToolbarToggle(gui, "Buffers", debugger.ShowBuffers);
        // Pick is stored as an overlay bit rather than a separate bool, so DrawOverlay and the
        // Escape handling in Draw read it from Overlay.
        debugger.Overlay = DrawFlagToggle(gui, "Pick", FrameOverlayFlags.Pick, debugger.Overlay);

        // The search box has a fixed 180 by 22 slot; a null Search is passed on as an empty
        // string.
        var searchNode = gui.Node(180, 22);
        debugger.Search = DebuggerSearchField.Draw(gui, searchNode,
            debugger.Search ?? string.Empty, "Filter commands", "Frame debugger filter changed",
            false);
    }

    /// <summary>
    /// Shows a drop-down for the four display options of the overlay. The button label shows how
    /// many are on, for example "2" with Outlines and Dirty set, or "off" when none are.
    /// </summary>
    private static void DrawOverlayMenu(ref FrameDebugger debugger, Gui gui)
    {
        var count = 0;
        if ((debugger.Overlay & FrameOverlayFlags.Outlines) != 0) count++;
        if ((debugger.Overlay & FrameOverlayFlags.Dirty) != 0) count++;
        if ((debugger.Overlay & FrameOverlayFlags.Clips) != 0) count++;
        if ((debugger.Overlay & FrameOverlayFlags.Labels) != 0) count++;

        // The popup handle comes out of DrawMenuButton, which also toggles it on click, so the
        // open check below already reflects this frame's click.
        var button = DrawMenuButton(gui, "Overlay", count == 0 ? "off" : count.ToString(CultureInfo.InvariantCulture), out var popup);
        if (!popup.IsOpen())
            return;
        // The drop-down is anchored to the button and is at least MinColumnWidth wide; both scopes
        // end when the method returns.
        using var _popup = DebuggerDropdown.Enter(gui, popup, button, MinColumnWidth, Size.Fit);
        using var _content = gui.Node(Size.Expand(), Size.Fit).Padding(5).Enter();
        // Each row returns the flag word with its bit set or cleared, and the result is threaded
        // into the next row, so each click changes one bit and keeps the others.
        debugger.Overlay = DrawFlagRow(gui, "Outlines", "every draw command", FrameOverlayFlags.Outlines, debugger.Overlay);
        debugger.Overlay = DrawFlagRow(gui, "Dirty", "commands that changed", FrameOverlayFlags.Dirty, debugger.Overlay);
        debugger.Overlay = DrawFlagRow(gui, "Clips", "selected command's clip", FrameOverlayFlags.Clips, debugger.Overlay);
        debugger.Overlay = DrawFlagRow(gui, "Labels", "command index badges", FrameOverlayFlags.Labels, debugger.Overlay);
    }

    /// <summary>
    /// Shows a drop-down of the five command kinds that FilterRows and the overlay honor through
    /// IsKindVisible. The summary reads "all" when all five bits are set, otherwise a fraction such
    /// as "3/5".
    /// </summary>
    private static void DrawKindsMenu(ref FrameDebugger debugger, Gui gui)
    {
        var count = 0;
        if ((debugger.Overlay & FrameOverlayFlags.Geometry) != 0) count++;
        if ((debugger.Overlay & FrameOverlayFlags.Shapes) != 0) count++;
        if ((debugger.Overlay & FrameOverlayFlags.Text) != 0) count++;
        if ((debugger.Overlay & FrameOverlayFlags.Effects) != 0) count++;
        if ((debugger.Overlay & FrameOverlayFlags.RenderTargets) != 0) count++;

        var button = DrawMenuButton(gui, "Kinds", count == 5 ? "all" : $"{count.ToString(CultureInfo.InvariantCulture)}/5", out var popup);
        if (!popup.IsOpen())
            return;
        using var _popup = DebuggerDropdown.Enter(gui, popup, button, MinColumnWidth, Size.Fit);
        using var _content = gui.Node(Size.Expand(), Size.Fit).Padding(5).Enter();
        debugger.Overlay = DrawFlagRow(gui, "Geometry", "triangle lists", FrameOverlayFlags.Geometry, debugger.Overlay);
        debugger.Overlay = DrawFlagRow(gui, "Shapes", "signed distance fields", FrameOverlayFlags.Shapes, debugger.Overlay);
        debugger.Overlay = DrawFlagRow(gui, "Text", "glyph rects", FrameOverlayFlags.Text, debugger.Overlay);
        debugger.Overlay = DrawFlagRow(gui, "Effects", "render effect draws", FrameOverlayFlags.Effects, debugger.Overlay);
        debugger.Overlay = DrawFlagRow(gui, "Targets", "render target stamps", FrameOverlayFlags.RenderTargets, debugger.Overlay);
    }

    /// <summary>
    /// Draws a toolbar button with a label, a muted value and a down arrow, and returns its node so
    /// the caller can anchor the drop-down to it. The button both opens and closes the popup, and
    /// the open state switches its fill, stroke and label to the accent colors.
    /// </summary>
    private static LayoutNode DrawMenuButton(Gui gui, string label, string value, out Popup popup)
    {
        var node = gui.Node(Size.Fit, 22).FlowX().PaddingX(8).Gap(5).ContentAlignY(0.5f);
        var interactable = gui.GetInteractable(node).MakeFocusable();
        popup = gui.GetPopup();
        // Interaction is checked before drawing, so the colors below already show the state after
        // this frame's click.
        if (interactable.OnInteract())
            popup.Toggle();

        using var _ = node.Enter();
        var colors = gui.GetDebuggerColors();
        var open = popup.IsOpen();
        gui.DrawSdRect(node.Rect, 3)
            .SolidColor(open ? colors.accentSubtle : interactable.OnHover() ? colors.surfaceHover : colors.surface)
            .Stroke(open ? colors.accent.WithAlpha(0.55f) : colors.borderStrong, 1);
        gui.SetTextSize(10);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetTextColor(open ? colors.accent : colors.textPrimary);
        gui.DrawText(label);
        gui.SetTextColor(colors.textMuted);
        gui.DrawText(value);
        using (gui.Node(8, 8).ContentAlign(0.5f, 0.5f).Enter())
        {
            // An equilateral triangle rotated by pi, so it points down like a drop-down arrow.
            var arrow = SdShape.EquilateralTriangle(7).Rotate(float.Pi);
            gui.DrawSdShape(gui.CurrentNode.Rect.Center, arrow).SolidColor(colors.textMuted);
        }
        return node;
    }

    /// <summary>
    /// Draws one checkbox row in a drop-down and returns the flag word with the given bit updated.
    /// For example, with flags Outlines|Dirty and flag Dirty, a click returns Outlines alone. The
    /// flag is expected to be a single bit, since the result sets or clears all of its bits
    /// together.
    /// </summary>
    private static FrameOverlayFlags DrawFlagRow(Gui gui, string label, string hint, FrameOverlayFlags flag,
        FrameOverlayFlags flags)
    {
        var active = (flags & flag) != 0;
        var node = gui.Node(Size.Expand(), 28).FlowX().PaddingX(10).Gap(8).ContentAlignY(0.5f);
        var interactable = gui.GetInteractable(node).MakeFocusable();
        if (interactable.OnInteract())
            active = !active;

        using (node.Enter())
        {
            // The hover tint is faded by HoverT and skipped when almost invisible, which avoids
            // drawing a transparent rect on every row.
            var hover = DebuggerWidgets.HoverT(gui, interactable);
            if (hover > 0.01f)
                gui.DrawRect(node.Rect, PgColor.Lerp(PgColor.TransparentBlack, gui.GetDebuggerColors().rowHover, hover));
            using (gui.Node(12, 12).Enter())
                DebuggerWidgets.DrawCheckboxVisual(gui, gui.CurrentNode.Rect, interactable, active);
            gui.SetTextSize(11);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText(label);
            // An expanding empty node pushes the hint text to the right edge of the row.
            gui.Node(Size.Expand(), Size.Expand());
            gui.SetTextSize(10);
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.DrawText(hint);
        }
        // Sets or clears the bit according to the possibly toggled state; the other bits pass
        // through unchanged.
        return active ? flags | flag : flags & ~flag;
    }

    /// <summary>
    /// Same set-or-clear pattern as DrawFlagRow, but drawn as a toolbar toggle, as used for Pick.
    /// </summary>
    private static FrameOverlayFlags DrawFlagToggle(Gui gui, string label, FrameOverlayFlags flag,
        FrameOverlayFlags flags)
    {
        var active = (flags & flag) != 0;
        active = PgDebuggerState.DrawToolbarToggle(gui, label, active);
        return active ? flags | flag : flags & ~flag;
    }

    /// <summary>
    /// Draws a one-pixel-wide, 16-high separator line in the strong border color.
    /// </summary>
    private static void DrawToolbarDivider(Gui gui)
    {
        using (gui.Node(1, 16).Enter())
            gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().borderStrong);
    }

    /// <summary>
    /// Draws the whole debugger for one inspected GUI. Steps run in a fixed order: reset the
    /// selection when the target changes, rebuild rows when the frame changed, normalize the
    /// selection, filter rows, lay out and draw the columns, then draw the overlay. The overlay
    /// comes last because it uses the hovered rows that the cell callbacks record while the lists
    /// are drawn.
    /// </summary>
    public static unsafe void Draw(ref FrameDebugger debugger, Gui gui, Gui inspected, PgRect screenRect)
    {
        // A new or unallocated target makes the old selection meaningless, so the mesh and command
        // selection are cleared before anything reads them.
        if (!inspected.IsAllocated || inspected != debugger.InspectedGui)
        {
            debugger.InspectedGui = inspected;
            debugger.HasSelectedMesh = false;
            debugger.SelectedCommandIndex = -1;
        }

        if (!inspected.IsAllocated)
        {
            // Nothing is built or drawn for an unallocated target, and the overlay is skipped too.
            DebuggerViewUi.DrawEmptyState(gui, "No GUI target selected.");
            return;
        }

        // The frame buffer only exists after the inspected GUI has gone through the debugger
        // runtime; until then there are no meshes to list.
        var frame = inspected.InternalData.TargetFrameDataBuffer;
        if (!frame.IsAllocated)
        {
            DebuggerViewUi.DrawEmptyState(gui,
                "Frame output will appear after this GUI is processed through the debugger runtime.");
            return;
        }

        // Rows are rebuilt when the completed frame count changes, when the frame data moves to
        // another address, or when no mesh rows exist yet while the frame has output meshes. The
        // last case covers a build that found no meshes earlier in the same frame. Otherwise the
        // rows of the last build are reused, which keeps diff results stable between repaints.
        var frameIndex = inspected.State.CompletedFrameCount;
        if (debugger.BuiltForFrame != frameIndex || debugger.BuiltForFrameData != (nint)frame.DataPtr ||
            debugger.MeshRows.Count == 0 && frame.OutputMeshes.Count > 0)
        {
            // The scratch allocator of the debugger's own GUI storage is passed in for temporary
            // data such as the snapshot dirty table.
            BuildRows(ref debugger, frame, screenRect, gui.Storage.Scratch);
            // The build stamp is recorded after BuildRows so the next Draw can detect a frame
            // change.
            debugger.BuiltForFrame = frameIndex;
            debugger.BuiltForFrameData = (nint)frame.DataPtr;
        }

        // Must run after any rebuild, because the selected mesh or command may no longer exist in
        // the new rows.
        NormalizeSelection(ref debugger);
        // Filtering runs every Draw, not only on rebuild, so changes to the kind flags or the
        // search text apply at once.
        FilterRows(ref debugger);
        // Cleared here and set again by DrawCommandCell while the command table draws; DrawOverlay
        // reads it later in this call.
        debugger.HoveredCommandRow = -1;

        // Escape cancels pick mode.
        if ((debugger.Overlay & FrameOverlayFlags.Pick) != 0 && gui.Input.OnKeyDown(Key.Escape))
            debugger.Overlay &= ~FrameOverlayFlags.Pick;

        using (var _root = gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter())
        {
            // The stats strip sits above the columns and uses the counts set during the last
            // build.
            DrawStatsStrip(ref debugger, gui, frame);

            var body = gui.Node(Size.Expand(), Size.Expand()).FlowX();
            using var _body = body.Enter();
            var bodyRect = body.Rect;
            // Layout is only adjusted once the body has a real width; a zero width, as on a first
            // layout pass, would shrink every column.
            if (bodyRect.Width > 0)
            {
                // One 8-pixel gap per splitter: three splitters with the buffer column shown, two
                // without.
                var columnCount = (debugger.ShowBuffers ? 3 : 2) * 8f;
                // How far the columns overflow the body. With body width 1000, mesh 300,
                // MinColumnWidth 200, right 320, buffers 300 and a 24-pixel gap total, the
                // overflow is 144.
                var minimum = debugger.MeshWidth + MinColumnWidth + debugger.RightWidth +
                              (debugger.ShowBuffers ? debugger.BuffersWidth : 0) + columnCount - bodyRect.Width;
                // The buffer column gives first, down to MinColumnWidth. In the example it gives
                // 100 and becomes 200, leaving 44 to recover.
                if (minimum > 0 && debugger.ShowBuffers)
                {
                    // Math.Max(0, give) stops a column already narrower than MinColumnWidth from
                    // producing a negative give and growing.
                    var give = Math.Min(minimum, debugger.BuffersWidth - MinColumnWidth);
                    debugger.BuffersWidth -= Math.Max(0, give);
                    minimum -= Math.Max(0, give);
                }
                // The inspector gives next; in the example it loses the remaining 44 and becomes
                // 276.
                if (minimum > 0)
                {
                    var give = Math.Min(minimum, debugger.RightWidth - MinColumnWidth);
                    debugger.RightWidth -= Math.Max(0, give);
                    minimum -= Math.Max(0, give);
                }
                // The mesh list gives last and never goes below MinMeshWidth, even if the columns
                // still overflow.
                if (minimum > 0)
                    debugger.MeshWidth = Math.Max(MinMeshWidth, debugger.MeshWidth - minimum);
            }

            // Width taken by the inspector and the optional buffer column, each with its 8-pixel
            // gap.
            var reservedRight = debugger.RightWidth + 8 + (debugger.ShowBuffers ? debugger.BuffersWidth + 8 : 0);
            // The mesh list and command list together get at least 408 pixels, even if that pushes
            // the right columns past the body.
            var commandsWidth = Math.Max(408, bodyRect.Width - reservedRight);
            // The mesh list is clamped so the command list keeps at least MinColumnWidth plus the
            // 8-pixel gap. With commandsWidth 700 and MinColumnWidth 200 the mesh list may be at
            // most 492; the outer Max keeps the upper bound from falling below MinMeshWidth.
            if (bodyRect.Width > 0)
                debugger.MeshWidth = Math.Clamp(debugger.MeshWidth, MinMeshWidth, Math.Max(MinMeshWidth, commandsWidth - MinColumnWidth - 8));

            using (var _meshes = gui.Node(debugger.MeshWidth, Size.Expand()).FlowY().Enter())
                DrawMeshList(ref debugger, gui, frame);

            // The splitter works within the mesh-plus-commands area and reports a new mesh width,
            // held between MinMeshWidth and MinColumnWidth from the other side.
            var firstSplitter = DebuggerVerticalSplitter.Node(gui);
            var commandsArea = new PgRect(bodyRect.Left, bodyRect.Top, commandsWidth, bodyRect.Height);
            if (DebuggerVerticalSplitter.Draw(gui, firstSplitter, "frame-debugger-mesh-split",
                    commandsArea, debugger.MeshWidth, MinMeshWidth, MinColumnWidth,
                    out var nextMeshWidth))
                debugger.MeshWidth = nextMeshWidth;

            // The command list fills whatever the expanding node gets between the mesh list and
            // the right-hand columns.
            var row = gui.Node(Size.Expand(), Size.Expand()).FlowY();
            using (row.Enter())
                DrawCommandList(ref debugger, gui, frame);

            if (debugger.ShowBuffers)
            {
                var buffersSplitter = DebuggerVerticalSplitter.Node(gui);
                // The area runs from the command list's left edge to the gap before the inspector.
                // The splitter moves the command list's width, so the buffer column gets the
                // remainder: with an area 900 wide and a new command width 500, the buffers get
                // 900 - 500 - 8 = 392.
                var buffersArea = new PgRect(row.Rect.Left, bodyRect.Top, bodyRect.Right - row.Rect.Left - debugger.RightWidth - 8,
                    bodyRect.Height);
                if (DebuggerVerticalSplitter.Draw(gui, buffersSplitter, "frame-debugger-buffers-split",
                        buffersArea, row.Rect.Width, MinColumnWidth, MinColumnWidth, out var nextBuffersWidth))
                    debugger.BuffersWidth = Math.Max(MinColumnWidth, buffersArea.Width - nextBuffersWidth - 8);

                using var _buffers = gui.Node(debugger.BuffersWidth, Size.Expand()).FlowY().Enter();
                // The buffer table is drawn inside its own fixed-width node right after the
                // splitter.
                DrawBufferView(ref debugger, gui, frame);
            }

            var splitter = DebuggerVerticalSplitter.Node(gui);
            // The inspector splitter shares space with its left neighbor: the buffer column when
            // shown, otherwise the command list.
            var layoutX = debugger.ShowBuffers ? bodyRect.Right - debugger.RightWidth - 8 - debugger.BuffersWidth : row.Rect.Left;
            var inspectorArea = new PgRect(layoutX, bodyRect.Top, bodyRect.Right - layoutX, bodyRect.Height);
            // The left neighbor's current width: the area minus the inspector and its gap.
            var maxInspectorWidth = inspectorArea.Width - debugger.RightWidth - 8;
            // As with the buffer splitter, the reported width belongs to the left side, so the
            // inspector gets the area width minus that width and the 8-pixel gap, and never less
            // than MinColumnWidth.
            if (DebuggerVerticalSplitter.Draw(gui, splitter, "frame-debugger-inspector-split",
                    inspectorArea, maxInspectorWidth, MinColumnWidth, MinColumnWidth,
                    out var nextInspectorWidth))
                debugger.RightWidth = Math.Max(MinColumnWidth, inspectorArea.Width - nextInspectorWidth - 8);
            using (var _inspector = gui.Node(debugger.RightWidth, Size.Expand())
                       .FlowY()
                       .Enter())
            {
                DrawInspector(ref debugger, gui, frame);
            }
        }

        // The overlay is drawn outside the root node scope so it can place itself over the
        // inspected GUI's rect, not inside the debugger layout.
        DrawOverlay(ref debugger, gui, inspected, screenRect);
    }

    /// <summary>
    /// Records a command that existed in the previous frame but has no match in this one. Commands
    /// whose bounds cannot be computed or whose snapshot does not resolve in the previous resource
    /// table are skipped, so RemovedCount only counts removals that can be drawn.
    /// </summary>
    private static unsafe void AddRemovedRow(ref FrameDebugger debugger, UiMesh previousMesh, int commandIndex,
        FrameResourceTable* previousResources)
    {
        ref readonly var command = ref previousMesh.DrawCommandBuffer[commandIndex];
        if (!TryComputeLocalBounds(previousMesh, command, out var localBounds) ||
            !TryResolveResources(previousResources, command.FrameResourceSnapshotIndex, out var resources))
            return;

        // Screen bounds are the local bounds transformed by the previous frame's transform and cut
        // to its clip rect, which is how DrawOverlay draws them with crossed lines.
        debugger.RemovedRows.Add(new RemovedRow
        {
            ZIndex = previousMesh.ZIndexId,
            CommandIndex = commandIndex,
            Kind = command.BufferType,
            ScreenBounds = PgRect.Transform(localBounds, resources.Transform).ClipTo(resources.ClipArea.ScreenClipRect),
        });
        debugger.RemovedCount++;
    }

    /// <summary>
    /// Removes and returns the previous frame's mesh with the given z-index, or false when there is none.
    /// </summary>
    private static bool TryTakePreviousMesh(ref View<UiMesh> remaining, ZIndexId zIndex, out UiMesh mesh)
    {
        // Linear search by z-index; the first match wins if several meshes share a z-index.
        for (var i = 0; i < remaining.Count; i++)
        {
            if (remaining[i].ZIndexId != zIndex)
                continue;

            mesh = remaining[i];
            // Swap-remove: the last mesh takes the found slot and the count drops by one. This is
            // constant time but changes the order of the remaining meshes, so callers must not
            // rely on that order.
            remaining[i] = remaining[remaining.Count - 1];
            remaining.Count--;
            return true;
        }

        mesh = default;
        return false;
    }

    /// <summary>
    /// Builds one flag per snapshot index that is true when that snapshot differs between the two
    /// resource tables. A snapshot present in only one table is dirty; for example, with 4 previous
    /// and 6 latest snapshots, indices 4 and 5 are dirty. The array lives in the scratch arena and
    /// is only valid while that scratch memory is.
    /// </summary>
    private static unsafe View<bool> BuildSnapshotDirtyTable(FrameResourceTable* previous, FrameResourceTable* latest,
        ScratchArena scratch)
    {
        var count = (int)Math.Max(previous->Snapshots.Count, latest->Snapshots.Count);
        var dirty = scratch.PushArrayZeroed<bool>(count);
        for (var i = 0; i < count; i++)
        {
            // An index past either table's end has nothing to compare, so it counts as changed.
            if (i >= previous->Snapshots.Count || i >= latest->Snapshots.Count)
            {
                dirty[i] = true;
                continue;
            }

            ref readonly var prev = ref previous->Snapshots[i];
            ref readonly var last = ref latest->Snapshots[i];
            // Any resource index that does not resolve in its own table marks the snapshot dirty
            // instead of reading out of range.
            if (!IsIndexValid(prev.TextureIndex, previous->Textures.Count) ||
                !IsIndexValid(last.TextureIndex, latest->Textures.Count) ||
                !IsIndexValid(prev.TransformIndex, previous->Transforms.Count) ||
                !IsIndexValid(last.TransformIndex, latest->Transforms.Count) ||
                !IsIndexValid(prev.ClipAreaIndex, previous->ClipAreas.Count) ||
                !IsIndexValid(last.ClipAreaIndex, latest->ClipAreas.Count) ||
                !IsIndexValid(prev.BlendColorIndex, previous->BlendColors.Count) ||
                !IsIndexValid(last.BlendColorIndex, latest->BlendColors.Count))
            {
                dirty[i] = true;
                continue;
            }

            // Compares the resolved values, not the indices, so a snapshot whose texture moved to
            // a different table slot but is the same texture stays clean. Clip areas use
            // StructuralEquals; the render target is compared by id.
            dirty[i] = previous->Textures[prev.TextureIndex] != latest->Textures[last.TextureIndex] ||
                       previous->Transforms[prev.TransformIndex] != latest->Transforms[last.TransformIndex] ||
                       !previous->ClipAreas[prev.ClipAreaIndex].StructuralEquals(latest->ClipAreas[last.ClipAreaIndex]) ||
                       previous->BlendColors[prev.BlendColorIndex] != latest->BlendColors[last.BlendColorIndex] ||
                       prev.RenderTargetId != last.RenderTargetId;
        }

        return dirty;
    }

    /// <summary>
    /// Half-open range check; negative indices fail. The long parameters accept both int and long
    /// indices and counts.
    /// </summary>
    private static bool IsIndexValid(long index, long count)
    {
        return index >= 0 && index < count;
    }

    /// <summary>
    /// Classifies how one draw command changed against the command at the same position in the
    /// previous frame. Checks run in order: resources, then kind or size, then render effects, then
    /// the per-kind contents. Only the primitive checks fill changedPrimitives; the earlier exits
    /// leave it at 0 except for a kind or size change.
    /// </summary>
    private static unsafe FrameChangeKind DiffCommand(UiMesh previousMesh, UiMesh mesh, in DrawCommand previous,
        in DrawCommand latest, FrameResourceTable* previousResources, FrameResourceTable* resources,
        View<bool> snapshotDirty, out int changedPrimitives, out int primitiveCount)
    {
        changedPrimitives = 0;
        // Geometry counts indices, so it is turned into triangles: 30 indices give 10 triangles.
        // Shapes and glyphs count one primitive each.
        primitiveCount = latest.BufferType == BufferType.Geometry ? latest.Count / 3 : latest.Count;
        var snapshotDirtyIndex = latest.FrameResourceSnapshotIndex;
        // A snapshot index outside the dirty table is treated as not dirty here; the index
        // comparison below can still flag it.
        var snapshotDirtyValue =
            snapshotDirtyIndex >= 0 && snapshotDirtyIndex < snapshotDirty.Count && snapshotDirty[snapshotDirtyIndex];
        if (previous.FrameResourceSnapshotIndex != latest.FrameResourceSnapshotIndex || snapshotDirtyValue)
            return FrameChangeKind.ResourcesChanged;
        // A different kind or size marks every primitive as changed without comparing contents.
        if (previous.BufferType != latest.BufferType || previous.Count != latest.Count)
        {
            changedPrimitives = primitiveCount;
            return FrameChangeKind.PrimitivesChanged;
        }

        if (!RenderEffectsEqual(previousMesh, previous, mesh, latest))
            return FrameChangeKind.EffectsChanged;

        switch (latest.BufferType)
        {
            case BufferType.Geometry:
                // If the mesh did not flag its vertex or index buffers dirty, the geometry is
                // taken as unchanged without walking it.
                if ((mesh.BufferDirtyFlags & (UiMeshBufferDirtyFlags.VertBuffer | UiMeshBufferDirtyFlags.IndexBuffer)) == 0)
                    return FrameChangeKind.Unchanged;

                // Content ids verify exact content when both frames carry one, so equality skips the vertex walk.
                if (previous.ContentId != 0 && previous.ContentId == latest.ContentId)
                    return FrameChangeKind.Unchanged;
                // Reached when the ids differ: both set but unequal, or only one side set.
                if (previous.ContentId != 0 || latest.ContentId != 0)
                {
                    // Stale content id on one side, or a cached-geometry frame with no previous data:
                    // the new draw is authoritative.
                    changedPrimitives = primitiveCount;
                    return FrameChangeKind.PrimitivesChanged;
                }

                // Triangles are compared by position: triangle k of the previous command against
                // triangle k of the new one, each read through its own command's start and vertex
                // offset.
                var triCount = latest.Count / 3;
                for (var tri = 0; tri < triCount; tri++)
                {
                    var index = latest.Start + tri * 3;
                    var prevIndex = previous.Start + tri * 3;
                    // A triangle whose three indices do not all fit in either index buffer counts
                    // as changed.
                    if (prevIndex + 2 >= previousMesh.IndexBuffer.Count || index + 2 >= mesh.IndexBuffer.Count)
                    {
                        changedPrimitives++;
                        continue;
                    }

                    var equal = true;
                    for (var i = 0; i < 3 && equal; i++)
                    {
                        // Stored indices are relative to the command's vertex offset, so the
                        // offset is added before reading the vertex buffer.
                        var previousVertexIndex = previousMesh.IndexBuffer[prevIndex + i] + (uint)previous.VertexOffset;
                        var vertexIndex = mesh.IndexBuffer[index + i] + (uint)latest.VertexOffset;
                        if (previousVertexIndex >= previousMesh.VertBuffer.Count || vertexIndex >= mesh.VertBuffer.Count)
                        {
                            equal = false;
                            break;
                        }
                        // Comparison stops at the first differing vertex because the loop also
                        // tests equal; one mismatch makes the whole triangle changed.
                        equal = VerticesEqual(previousMesh.VertBuffer[previousVertexIndex], mesh.VertBuffer[vertexIndex]);
                    }
                    if (!equal)
                        changedPrimitives++;
                }
                return changedPrimitives > 0 ? FrameChangeKind.PrimitivesChanged : FrameChangeKind.Unchanged;

            case BufferType.Shape:
                // Shapes are compared only when the mesh flagged its shape buffers dirty.
                if ((mesh.BufferDirtyFlags & UiMeshBufferDirtyFlags.SdBuffers) == 0)
                    return FrameChangeKind.Unchanged;
                for (var i = 0; i < latest.Count; i++)
                {
                    var prevIndex = previous.Start + i;
                    var index = latest.Start + i;
                    if (prevIndex >= previousMesh.SdShapeBuffer.Count || index >= mesh.SdShapeBuffer.Count)
                    {
                        changedPrimitives++;
                        continue;
                    }
                    ref readonly var prevShape = ref previousMesh.SdShapeBuffer[prevIndex];
                    ref readonly var shape = ref mesh.SdShapeBuffer[index];
                    // A shape changed if its position, effect range, shape structure or the effect
                    // bytes in that range differ.
                    if (prevShape.Position != shape.Position
                        || prevShape.EffectRange.Start != shape.EffectRange.Start
                        || prevShape.EffectRange.Count != shape.EffectRange.Count
                        || !prevShape.SdShape.StructuralEquals(shape.SdShape)
                        || !EffectsEqual(previousMesh, prevShape.EffectRange, mesh, shape.EffectRange))
                    {
                        changedPrimitives++;
                    }
                }
                return changedPrimitives > 0 ? FrameChangeKind.PrimitivesChanged : FrameChangeKind.Unchanged;

            case BufferType.GlyphRect:
                // Glyphs are compared only when the glyph rect buffer is flagged dirty.
                if ((mesh.BufferDirtyFlags & UiMeshBufferDirtyFlags.GlyphRectBuffer) == 0)
                    return FrameChangeKind.Unchanged;
                for (var i = 0; i < latest.Count; i++)
                {
                    var prevIndex = previous.Start + i;
                    var index = latest.Start + i;
                    if (prevIndex >= previousMesh.GlyphRectBuffer.Count || index >= mesh.GlyphRectBuffer.Count)
                    {
                        changedPrimitives++;
                        continue;
                    }
                    ref readonly var prevGlyph = ref previousMesh.GlyphRectBuffer[prevIndex];
                    ref readonly var glyph = ref mesh.GlyphRectBuffer[index];
                    // A glyph counts as changed when its transform, font glyph index or run
                    // property index differs.
                    if (prevGlyph.Transform != glyph.Transform
                        || prevGlyph.FontGlyphIndex != glyph.FontGlyphIndex
                        || prevGlyph.RunPropIndex != glyph.RunPropIndex)
                    {
                        changedPrimitives++;
                    }
                }
                return changedPrimitives > 0 ? FrameChangeKind.PrimitivesChanged : FrameChangeKind.Unchanged;

            // Other buffer types have no content check and are reported as fully changed.
            default:
                changedPrimitives = primitiveCount;
                return FrameChangeKind.PrimitivesChanged;
        }
    }

    /// <summary>
    /// Exact equality of every vertex field, including the reserved ones.
    /// </summary>
    private static bool VerticesEqual(in PgVertex a, in PgVertex b)
    {
        return a.Pos == b.Pos && a.Uv == b.Uv && a.Col == b.Col && a.Reserved0 == b.Reserved0 &&
               a.Reserved1 == b.Reserved1 && a.Reserved2 == b.Reserved2;
    }

    /// <summary>
    /// Compares two effect ranges by their raw bytes. Different counts or ranges that run past
    /// either effect buffer are unequal; two empty ranges within bounds are equal. Two effects
    /// match only when their whole Effect structs are byte-identical.
    /// </summary>
    private static unsafe bool EffectsEqual(UiMesh previousMesh, EffectRange a, UiMesh mesh, EffectRange b)
    {
        if (a.Count != b.Count)
            return false;
        if (a.Start + a.Count > previousMesh.EffectBuffer.Count || b.Start + b.Count > mesh.EffectBuffer.Count)
            return false;
        var previousEffects = new ReadOnlySpan<byte>(previousMesh.EffectBuffer.Ptr + a.Start, a.Count * sizeof(Effect));
        var effects = new ReadOnlySpan<byte>(mesh.EffectBuffer.Ptr + b.Start, b.Count * sizeof(Effect));
        return previousEffects.SequenceEqual(effects);
    }

    /// <summary>
    /// Compares two render effect chains entry by entry: id, reach and argument length first, then
    /// the argument bytes. An entry outside either mesh's render effect list, or arguments running
    /// past the argument buffer, makes the chains unequal.
    /// </summary>
    private static unsafe bool RenderEffectsEqual(UiMesh previousMesh, in DrawCommand previous, UiMesh mesh,
        in DrawCommand latest)
    {
        if (previous.RenderEffectCount != latest.RenderEffectCount)
            return false;
        for (var effect = 0; effect < latest.RenderEffectCount; effect++)
        {
            var prevIndex = previous.RenderEffectStartIndex + effect;
            var index = latest.RenderEffectStartIndex + effect;
            if (prevIndex >= previousMesh.RenderEffects.Count || index >= mesh.RenderEffects.Count)
                return false;
            ref readonly var prevEffect = ref previousMesh.RenderEffects[prevIndex];
            ref readonly var newEffect = ref mesh.RenderEffects[index];
            if (prevEffect.Id != newEffect.Id || prevEffect.Reach != newEffect.Reach ||
                prevEffect.ArgsCount != newEffect.ArgsCount)
                return false;
            if (prevEffect.ArgsStart + prevEffect.ArgsCount > previousMesh.RenderEffectArgsBuffer.Count ||
                newEffect.ArgsStart + newEffect.ArgsCount > mesh.RenderEffectArgsBuffer.Count)
                return false;
            var prevArgs = new ReadOnlySpan<byte>(previousMesh.RenderEffectArgsBuffer.Ptr + prevEffect.ArgsStart,
                prevEffect.ArgsCount);
            var newArgs = new ReadOnlySpan<byte>(mesh.RenderEffectArgsBuffer.Ptr + newEffect.ArgsStart,
                newEffect.ArgsCount);
            if (!prevArgs.SequenceEqual(newArgs))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Adds up the reach of a command's render effects, skipping indices past the mesh's render
    /// effect list. For reaches 4 and 2.5 the result is 6.5.
    /// </summary>
    private static float SumEffectReach(UiMesh mesh, in DrawCommand command)
    {
        var reach = 0f;
        for (var effect = 0; effect < command.RenderEffectCount; effect++)
        {
            var index = command.RenderEffectStartIndex + effect;
            if (index < mesh.RenderEffects.Count)
                reach += mesh.RenderEffects[index].Reach;
        }

        return reach;
    }

    /// <summary>
    /// Computes a command's bounds in mesh-local space by taking the min and max over its
    /// primitives. It returns false for empty commands, for kinds without a case, and when no
    /// primitive contributed, which the min greater than max check detects. For vertices at
    /// (10,20), (50,20) and (10,80) the result is x 10, y 20, width 40, height 60.
    /// </summary>
    private static unsafe bool TryComputeLocalBounds(UiMesh mesh, in DrawCommand command, out PgRect bounds)
    {
        bounds = default;
        if (command.Count <= 0)
            return false;

        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;

        switch (command.BufferType)
        {
            case BufferType.Geometry:
                // A valid cached content bound covers exactly this command's geometry and is
                // already local, so it skips the index walk.
                if (command.ContentId != 0 && command.ContentBounds.Width > 0 && command.ContentBounds.Height > 0)
                {
                    bounds = command.ContentBounds;
                    return true;
                }

                // The index range is clamped to the index buffer and the start to zero, so a
                // command that overruns the buffer still gets bounds from its valid part.
                var end = (int)Math.Min(command.Start + command.Count, mesh.IndexBuffer.Count);
                var offset = Math.Max(0, command.Start);
                for (var i = offset; i < end; i++)
                {
                    var index = mesh.IndexBuffer[i] + (uint)command.VertexOffset;
                    // Indices that point past the vertex buffer are skipped rather than read.
                    if (index >= mesh.VertBuffer.Count)
                        continue;
                    ref readonly var vert = ref mesh.VertBuffer[index];
                    minX = Math.Min(minX, vert.Pos.X);
                    minY = Math.Min(minY, vert.Pos.Y);
                    maxX = Math.Max(maxX, vert.Pos.X);
                    maxY = Math.Max(maxY, vert.Pos.Y);
                }
                break;

            case BufferType.Shape:
                var shapeEnd = (int)Math.Min(command.Start + command.Count, mesh.SdShapeBuffer.Count);
                for (var i = Math.Max(0, command.Start); i < shapeEnd; i++)
                {
                    ref readonly var instruction = ref mesh.SdShapeBuffer[i];
                    // Null shapes contribute nothing.
                    if (instruction.SdShape.DataPtr == null)
                        continue;
                    // The shape's bounds depend on its effects, so its effect range is resolved
                    // first.
                    var view = GetEffects(mesh, instruction.EffectRange);
                    var shapeBounds = instruction.SdShape.ComputeBounds(view);
                    // All four corners are offset by the shape position and fed in; ExpandTo keeps
                    // the result correct even when the box is flipped.
                    ExpandTo(ref minX, ref minY, ref maxX, ref maxY, shapeBounds.TL + instruction.Position);
                    ExpandTo(ref minX, ref minY, ref maxX, ref maxY, shapeBounds.TR + instruction.Position);
                    ExpandTo(ref minX, ref minY, ref maxX, ref maxY, shapeBounds.BR + instruction.Position);
                    ExpandTo(ref minX, ref minY, ref maxX, ref maxY, shapeBounds.BL + instruction.Position);
                }
                break;

            case BufferType.GlyphRect:
                var glyphEnd = (int)Math.Min(command.Start + command.Count, mesh.GlyphRectBuffer.Count);
                for (var i = Math.Max(0, command.Start); i < glyphEnd; i++)
                {
                    // Glyph rects supply world bounds directly, which are used as the local
                    // bounds.
                    var glyphBounds = mesh.GlyphRectBuffer[i].GetWorldBounds();
                    minX = Math.Min(minX, glyphBounds.Left);
                    minY = Math.Min(minY, glyphBounds.Top);
                    maxX = Math.Max(maxX, glyphBounds.Right);
                    maxY = Math.Max(maxY, glyphBounds.Bottom);
                }
                break;
        }

        if (minX > maxX || minY > maxY)
            return false;
        bounds = new PgRect(minX, minY, maxX - minX, maxY - minY);
        return true;
    }

    /// <summary>
    /// Grows a running min and max box to include one point.
    /// </summary>
    private static void ExpandTo(ref float minX, ref float minY, ref float maxX, ref float maxY, Vector2 p)
    {
        minX = Math.Min(minX, p.X);
        minY = Math.Min(minY, p.Y);
        maxX = Math.Max(maxX, p.X);
        maxY = Math.Max(maxY, p.Y);
    }

    /// <summary>
    /// Returns the effect slice for a range, or an empty default view when the range is empty,
    /// negative or runs past the effect buffer.
    /// </summary>
    private static View<Effect> GetEffects(UiMesh mesh, EffectRange range)
    {
        return range.Start >= 0 && range.Count > 0 && range.Start + range.Count <= mesh.EffectBuffer.Count
            ? mesh.EffectBuffer.AsView().Slice(range.Start, range.Count)
            : default;
    }

    /// <summary>
    /// Resolves a snapshot index into the texture, transform, clip area and blend color it refers
    /// to. It fails on a null table, an invalid snapshot index or any invalid resource index, and
    /// leaves resolved at default in that case.
    /// </summary>
    private static unsafe bool TryResolveResources(FrameResourceTable* resources, int snapshotIndex,
        out ResolvedResources resolved)
    {
        resolved = default;
        if (resources == null || !IsIndexValid(snapshotIndex, resources->Snapshots.Count))
            return false;

        ref readonly var snapshot = ref resources->Snapshots[snapshotIndex];
        if (!IsIndexValid(snapshot.TextureIndex, resources->Textures.Count) ||
            !IsIndexValid(snapshot.TransformIndex, resources->Transforms.Count) ||
            !IsIndexValid(snapshot.ClipAreaIndex, resources->ClipAreas.Count) ||
            !IsIndexValid(snapshot.BlendColorIndex, resources->BlendColors.Count))
            return false;

        resolved.Snapshot = snapshot;
        resolved.Texture = resources->Textures[snapshot.TextureIndex];
        resolved.Transform = resources->Transforms[snapshot.TransformIndex];
        resolved.ClipArea = resources->ClipAreas[snapshot.ClipAreaIndex];
        resolved.BlendColor = resources->BlendColors[snapshot.BlendColorIndex];
        // The render target id is narrowed to int; 0 means the main target and ids from 1 index
        // RenderTargets at id minus 1, as DrawInspector reads them.
        resolved.RenderTargetId = (int)snapshot.RenderTargetId;
        return true;
    }

    /// <summary>
    /// Repairs the selection after a rebuild. A selected z-index that no longer has a mesh row
    /// clears the whole selection; a command index beyond the mesh's command count clears only the
    /// command, so the mesh stays selected.
    /// </summary>
    private static void NormalizeSelection(ref FrameDebugger debugger)
    {
        if (!debugger.HasSelectedMesh)
        {
            debugger.SelectedCommandIndex = -1;
            return;
        }

        var meshRow = FindMeshRow(ref debugger, debugger.SelectedZIndex);
        if (meshRow < 0)
        {
            debugger.HasSelectedMesh = false;
            debugger.SelectedCommandIndex = -1;
            return;
        }

        if (debugger.SelectedCommandIndex >= debugger.MeshRows[meshRow].CommandRowCount)
            debugger.SelectedCommandIndex = -1;
    }

    /// <summary>
    /// Linear search for the first mesh row with the z-index; -1 when none matches.
    /// </summary>
    private static int FindMeshRow(ref FrameDebugger debugger, ZIndexId zIndex)
    {
        for (var i = 0; i < debugger.MeshRows.Count; i++)
        {
            if (debugger.MeshRows[i].ZIndex == zIndex)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// A mesh row counts as selected by z-index, not by row position.
    /// </summary>
    private static bool IsSelectedMesh(ref FrameDebugger debugger, in MeshRow row)
    {
        return debugger.HasSelectedMesh && row.ZIndex == debugger.SelectedZIndex;
    }

    /// <summary>
    /// A command is selected when its mesh's z-index and its command index both match the stored
    /// selection.
    /// </summary>
    private static bool IsSelectedCommand(ref FrameDebugger debugger, in CommandRow row)
    {
        return debugger.HasSelectedMesh && debugger.MeshRows[row.MeshRowIndex].ZIndex == debugger.SelectedZIndex &&
               row.CommandIndex == debugger.SelectedCommandIndex;
    }

    /// <summary>
    /// Rebuilds VisibleCommandRows as indices into CommandRows, in their original order. A row is
    /// kept when its kind is enabled and, with non-empty search text, when it matches. The command
    /// table and the overlay both iterate this list.
    /// </summary>
    private static unsafe void FilterRows(ref FrameDebugger debugger)
    {
        debugger.VisibleCommandRows.Reset();
        var search = debugger.Search ?? string.Empty;
        var hasSearch = search.Length > 0;
        for (var i = 0; i < debugger.CommandRows.Count; i++)
        {
            ref readonly var row = ref debugger.CommandRows[i];
            if (!IsKindVisible(debugger.Overlay, row))
                continue;
            if (hasSearch && !MatchesSearch(row, debugger.MeshRows[row.MeshRowIndex], search))
                continue;
            debugger.VisibleCommandRows.Add(i);
        }
    }

    /// <summary>
    /// Decides which kind flag controls a row. Render effects win first, then render-target
    /// textures, then the buffer type, so a geometry command with a render effect is hidden when
    /// Effects is off even with Geometry on. Types with no flag are always shown.
    /// </summary>
    private static bool IsKindVisible(FrameOverlayFlags flags, in CommandRow row)
    {
        if (row.Command.RenderEffectCount > 0)
            return (flags & FrameOverlayFlags.Effects) != 0;
        if (row.HasResources && row.Resources.Texture.Kind == PgTextureRefKind.RenderTarget)
            return (flags & FrameOverlayFlags.RenderTargets) != 0;

        return row.Command.BufferType switch
        {
            BufferType.Geometry => (flags & FrameOverlayFlags.Geometry) != 0,
            BufferType.Shape => (flags & FrameOverlayFlags.Shapes) != 0,
            BufferType.GlyphRect => (flags & FrameOverlayFlags.Text) != 0,
            _ => true,
        };
    }

    /// <summary>
    /// Returns true on the first match. The kind name, change name, z-index text and texture text
    /// are case-insensitive substring matches; the command index must equal the search text
    /// exactly, so "12" matches command 12 by index but not 112. Any command with render effects
    /// matches when the search is part of the word "effect", such as "eff".
    /// </summary>
    private static bool MatchesSearch(in CommandRow row, in MeshRow mesh, string search)
    {
        if (KindName(row.Command.BufferType).Contains(search, StringComparison.OrdinalIgnoreCase))
            return true;
        if (ChangeName(row.Change).Contains(search, StringComparison.OrdinalIgnoreCase))
            return true;
        if (row.CommandIndex.ToString(CultureInfo.InvariantCulture) == search)
            return true;
        if (mesh.ZIndex.ToString().Contains(search, StringComparison.OrdinalIgnoreCase))
            return true;
        if (row.HasResources)
        {
            var texture = row.Resources.Texture;
            if (texture.ToString().Contains(search, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        if (row.Command.RenderEffectCount > 0 && "effect".Contains(search, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Draws the summary chips. The meshes count comes from the frame, the commands count from the
    /// built rows, and the Added, Changed and Removed chips appear only when a diff exists, muted
    /// when their count is zero.
    /// </summary>
    private static void DrawStatsStrip(ref FrameDebugger debugger, Gui gui, FrameDataBuffer frame)
    {
        var node = gui.Node(Size.Expand(), 34).FlowX().PaddingX(10).Gap(6).ContentAlignY(0.5f);
        using var _ = node.Enter();
        gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().surface);
        gui.DrawRect(gui.CurrentNode.Rect.AlignBottom(1), gui.GetDebuggerColors().divider);

        var colors = gui.GetDebuggerColors();
        DrawChip(gui, "Meshes", GuiDebuggerFormatting.Count(frame.OutputMeshes.Count), colors.textPrimary);
        DrawChip(gui, "Commands", GuiDebuggerFormatting.Count(debugger.CommandRows.Count), colors.textPrimary);
        if (debugger.HasDiff)
        {
            DrawChip(gui, "Added", GuiDebuggerFormatting.Count(debugger.AddedCount),
                debugger.AddedCount > 0 ? colors.success : colors.textMuted);
            DrawChip(gui, "Changed", GuiDebuggerFormatting.Count(debugger.ChangedCount),
                debugger.ChangedCount > 0 ? colors.warning : colors.textMuted);
            DrawChip(gui, "Removed", GuiDebuggerFormatting.Count(debugger.RemovedCount),
                debugger.RemovedCount > 0 ? colors.error : colors.textMuted);
        }
    }

    /// <summary>
    /// Label on the left, an expanding spacer, then the value on the right in the secondary color.
    /// </summary>
    private static void DrawTooltipValueRow(Gui gui, string label, string value)
    {
        var node = gui.Node(Size.Expand(), 18).FlowX().PaddingX(6).Gap(6).ContentAlignY(0.5f);
        using var _ = node.Enter();
        gui.SetTextSize(10);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
        gui.DrawText(label);
        gui.Node(Size.Expand(), Size.Expand());
        gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
        gui.DrawText(value);
    }

    /// <summary>
    /// A small colored square followed by its label.
    /// </summary>
    private static void DrawTooltipRow(Gui gui, string label, PgColor color)
    {
        var node = gui.Node(Size.Expand(), 18).FlowX().PaddingX(6).Gap(6).ContentAlignY(0.5f);
        using var _ = node.Enter();
        using (gui.Node(7, 7).Enter())
            gui.DrawSdRect(gui.CurrentNode.Rect, 2).SolidColor(color);
        gui.SetTextSize(10);
        gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
        gui.DrawText(label);
    }

    private static void DrawChip(Gui gui, string label, string value, PgColor valueColor)
    {
        DebuggerViewUi.DrawChip(gui, label, value, valueColor);
    }

    /// <summary>
    /// Table press callback; userData points at a ListContext that holds the debugger. Selecting a
    /// mesh by its z-index clears the command selection, so the inspector shows the mesh summary.
    /// </summary>
    private static unsafe void OnMeshRowPressed(nint userData, int rowIndex)
    {
        var ctx = (ListContext*)userData;
        ctx->Debugger->SelectedZIndex = ctx->Debugger->MeshRows[rowIndex].ZIndex;
        ctx->Debugger->HasSelectedMesh = true;
        ctx->Debugger->SelectedCommandIndex = -1;
    }

    /// <summary>
    /// Cell callback for the mesh table. The column index follows the title order set in Create.
    /// Counts are read live from the mesh data behind the row through a UiMesh wrapper.
    /// </summary>
    private static unsafe void DrawMeshCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered,
        bool rowSelected, Interactable rowInteractable)
    {
        var ctx = (ListContext*)userData;
        ref var row = ref ctx->Debugger->MeshRows[rowIndex];
        var mesh = new UiMesh { UiMeshDataPtr = row.MeshData };

        switch (columnIndex)
        {
            case 0:
                // Output position shown one-based, so the first mesh is "#1"; DrawCommandCell and
                // DrawInspector use the same numbering.
                DrawCellText(gui, rowInteractable, $"#{(row.OutputIndex + 1).ToString(CultureInfo.InvariantCulture)}", true);
                break;
            case 1:
                DrawCellText(gui, rowInteractable, row.ZIndex.ToString(), false);
                break;
            case 2:
                DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(mesh.DrawCommandBuffer.Count), false);
                break;
            case 3:
                DrawDirtyFlagsCell(gui, rowInteractable, row.DirtyFlags, row.Change);
                break;
            case 4:
                DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(mesh.VertBuffer.Count), false);
                break;
            case 5:
                DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(mesh.IndexBuffer.Count), false);
                break;
            case 6:
                DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(mesh.SdShapeBuffer.Count), false);
                break;
            case 7:
                DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(mesh.GlyphRectBuffer.Count), false);
                break;
            case 8:
                DrawCellText(gui, rowInteractable, GuiDebuggerFormatting.Count(mesh.RenderEffects.Count), false);
                break;
        }

        // Hover is recorded from column 0 only, so each row sets it once per frame; DrawOverlay
        // reads it and then resets it.
        if (columnIndex == 0 && rowHovered)
            ctx->Debugger->HoveredMeshRow = rowIndex;
    }

    /// <summary>
    /// Shows a mesh's dirty state. An added mesh shows "new mesh" first, then flags without
    /// Computed show "not computed", no dirty bits show "clean", and otherwise one badge per dirty
    /// buffer is drawn.
    /// </summary>
    private static void DrawDirtyFlagsCell(Gui gui, Interactable rowInteractable, UiMeshBufferDirtyFlags flags,
        FrameChangeKind change)
    {
        if (change == FrameChangeKind.Added)
        {
            DrawBadge(gui, "new mesh", gui.GetDebuggerColors().success);
            return;
        }

        if ((flags & UiMeshBufferDirtyFlags.Computed) == 0)
        {
            DrawCellText(gui, rowInteractable, "not computed", true);
            return;
        }

        if ((flags & UiMeshBufferDirtyFlags.All) == 0)
        {
            DrawCellText(gui, rowInteractable, "clean", true);
            return;
        }

        var node = gui.Node(Size.Expand(), Size.Expand()).FlowX().Gap(4).ContentAlignY(0.5f);
        using var _ = node.Enter();
        var warning = gui.GetDebuggerColors().warning;
        if ((flags & UiMeshBufferDirtyFlags.VertBuffer) != 0) DrawBadge(gui, "verts", warning);
        if ((flags & UiMeshBufferDirtyFlags.IndexBuffer) != 0) DrawBadge(gui, "indices", warning);
        if ((flags & UiMeshBufferDirtyFlags.SdBuffers) != 0) DrawBadge(gui, "shapes", warning);
        if ((flags & UiMeshBufferDirtyFlags.GlyphRectBuffer) != 0) DrawBadge(gui, "glyphs", warning);
        if ((flags & UiMeshBufferDirtyFlags.DrawCommandBuffer) != 0) DrawBadge(gui, "commands", warning);
        if ((flags & UiMeshBufferDirtyFlags.RenderEffects) != 0) DrawBadge(gui, "effects", warning);
    }

    /// <summary>
    /// Selects a command row and scrolls the buffer table to it. When the buffer view follows the
    /// selection it switches to the command's kind first. The scroll row is the command index in
    /// the DrawCommands view, the command's start in the view matching its kind, and otherwise no
    /// scroll happens. Two rows are kept above it: a start of 40 scrolls to 38, a start of 1 to 0.
    /// </summary>
    private static void SelectCommandRow(ref FrameDebugger debugger, int commandRow)
    {
        ref readonly var row = ref debugger.CommandRows[commandRow];
        debugger.SelectedZIndex = debugger.MeshRows[row.MeshRowIndex].ZIndex;
        debugger.HasSelectedMesh = true;
        debugger.SelectedCommandIndex = row.CommandIndex;
        if (debugger.BufferViewFollowsSelection)
            debugger.BufferView = BufferViewForKind(row.Command.BufferType);
        ref var table = ref TableForView(ref debugger, debugger.BufferView);
        var scrollRow = debugger.BufferView == FrameBufferView.DrawCommands ? row.CommandIndex
            : debugger.BufferView == BufferViewForKind(row.Command.BufferType) ? row.Command.Start : -1;
        if (scrollRow >= 0)
            table.State.ScrollToRowIndex = Math.Max(0, scrollRow - 2);
    }

    /// <summary>
    /// Cell callback for the command table. The row index is a position in VisibleCommandRows and
    /// is mapped back to a CommandRows index first, and that mapped index is what gets stored as
    /// the hovered row.
    /// </summary>
    private static unsafe void DrawCommandCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered,
        bool rowSelected, Interactable rowInteractable)
    {
        var ctx = (ListContext*)userData;
        var commandRow = ctx->Debugger->VisibleCommandRows[rowIndex];
        ref readonly var row = ref ctx->Debugger->CommandRows[commandRow];
        ref readonly var mesh = ref ctx->Debugger->MeshRows[row.MeshRowIndex];

        switch (columnIndex)
        {
            case 0:
                DrawCellText(gui, rowInteractable, row.CommandIndex.ToString(CultureInfo.InvariantCulture), true);
                break;
            case 1:
                DrawCellText(gui, rowInteractable, $"#{(mesh.OutputIndex + 1).ToString(CultureInfo.InvariantCulture)}", false);
                break;
            case 2:
                DrawKindCell(gui, row);
                break;
            case 3:
                DrawCellText(gui, rowInteractable, row.Command.Start.ToString(CultureInfo.InvariantCulture), false);
                break;
            case 4:
                DrawCellText(gui, rowInteractable, row.Command.Count.ToString(CultureInfo.InvariantCulture), false);
                break;
            case 5:
                DrawCellText(gui, rowInteractable,
                    row.Command.FrameResourceSnapshotIndex.ToString(CultureInfo.InvariantCulture), false);
                break;
            case 6:
                // Texture text needs resolved resources; otherwise the cell shows "(unresolved)".
                DrawCellText(gui, rowInteractable, row.HasResources ? FormatTextureRef(row.Resources.Texture) : "(unresolved)", false);
                break;
            case 7:
                // Shows the render target id only for resolved commands that draw into a target
                // other than main (id not 0); otherwise a muted "-".
                DrawCellText(gui, rowInteractable, row.HasResources && row.Resources.RenderTargetId != 0
                    ? row.Resources.RenderTargetId.ToString(CultureInfo.InvariantCulture)
                    : "-", !row.HasResources || row.Resources.RenderTargetId == 0);
                break;
            case 8:
                DrawCellText(gui, rowInteractable, row.Command.RenderEffectCount > 0
                    ? row.Command.RenderEffectCount.ToString(CultureInfo.InvariantCulture)
                    : "-", row.Command.RenderEffectCount == 0);
                break;
            case 9:
                DrawChangeCell(gui, rowInteractable, row);
                break;
            case 10:
                // Screen bounds need both local bounds and resolved resources, since they are the
                // bounds transformed by the snapshot's transform and clip.
                DrawCellText(gui, rowInteractable, row.HasBounds && row.HasResources
                    ? FormatRect(row.ScreenBounds)
                    : "(none)", !row.HasBounds);
                break;
        }

        if (columnIndex == 0 && rowHovered)
            ctx->Debugger->HoveredCommandRow = commandRow;
    }

    /// <summary>
    /// Shows a color swatch from KindColor, so render-effect and render-target commands get their
    /// own color even though the text shows the buffer kind.
    /// </summary>
    private static void DrawKindCell(Gui gui, in CommandRow row)
    {
        var node = gui.Node(Size.Expand(), Size.Expand()).FlowX().Gap(5).ContentAlignY(0.5f);
        using var _ = node.Enter();
        using (gui.Node(8, 8).Enter())
            gui.DrawSdRect(gui.CurrentNode.Rect, 2).SolidColor(KindColor(gui, row));
        gui.SetTextSize(10);
        gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.DrawText(KindName(row.Command.BufferType));
    }

    /// <summary>
    /// Shows the change class. Unknown shows "-", Unchanged shows a muted "same", and primitive
    /// changes with a known total read like "3/10 prims"; other changes show ChangeName in
    /// ChangeColor.
    /// </summary>
    private static void DrawChangeCell(Gui gui, Interactable rowInteractable, in CommandRow row)
    {
        if (row.Change == FrameChangeKind.Unknown)
        {
            DrawCellText(gui, rowInteractable, "-", true);
            return;
        }

        if (row.Change == FrameChangeKind.Unchanged)
        {
            DrawCellText(gui, rowInteractable, "same", true);
            return;
        }

        var label = ChangeName(row.Change);
        if (row.Change == FrameChangeKind.PrimitivesChanged && row.PrimitiveCount > 0)
            label = $"{row.ChangedPrimitiveCount.ToString(CultureInfo.InvariantCulture)}/{row.PrimitiveCount.ToString(CultureInfo.InvariantCulture)} prims";
        DrawBadge(gui, label, ChangeColor(gui, row.Change));
    }

    /// <summary>
    /// Draws one selectable chip for a buffer view with its element count. Clicking picks that view
    /// and stops the view from following the selection, until SelectCommandRow is used with
    /// following turned on again.
    /// </summary>
    private static void DrawBufferChip(ref FrameDebugger debugger, Gui gui, FrameBufferView view, string label,
        long count)
    {
        var selected = debugger.BufferView == view;
        var node = gui.Node(Size.Fit, RowHeight).FlowX().PaddingX(7).Gap(4).ContentAlignY(0.5f);
        var interactable = gui.GetInteractable(node);
        using (node.Enter())
        {
            var colors = gui.GetDebuggerColors();
            var fill = selected ? colors.accentSubtle : interactable.OnHover() ? colors.surfaceHover : colors.surfaceElevated;
            gui.DrawSdRect(node.Rect, 3).SolidColor(fill)
                .Stroke(selected ? colors.accent.WithAlpha(0.55f) : colors.border, 1);
            gui.SetTextSize(10);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetTextColor(selected ? colors.accent : colors.textPrimary);
            gui.DrawText(label);
            gui.SetTextColor(count > 0 ? colors.textSecondary : colors.textMuted);
            gui.DrawText(GuiDebuggerFormatting.Count(count));
        }

        if (interactable.OnClick(MouseButtons.Left))
        {
            debugger.BufferView = view;
            debugger.BufferViewFollowsSelection = false;
        }
    }

    /// <summary>
    /// Returns the selected mesh when its z-index still has a row, otherwise the first mesh row, or
    /// a default UiMesh with a null data pointer when there are no rows.
    /// </summary>
    private static unsafe UiMesh ResolveSelectedMesh(ref FrameDebugger debugger)
    {
        if (debugger.HasSelectedMesh)
        {
            var index = FindMeshRow(ref debugger, debugger.SelectedZIndex);
            if (index >= 0)
                return new UiMesh { UiMeshDataPtr = debugger.MeshRows[index].MeshData };
        }

        return debugger.MeshRows.Count > 0
            ? new UiMesh { UiMeshDataPtr = debugger.MeshRows[0].MeshData }
            : default;
    }

    /// <summary>
    /// Relies on the enum order: every view up to and including RenderEffects reads a mesh buffer,
    /// and every later one reads the frame resource table.
    /// </summary>
    private static bool IsMeshBuffer(FrameBufferView view)
    {
        return view <= FrameBufferView.RenderEffects;
    }

    /// <summary>
    /// Maps a command kind to the buffer its Start indexes: geometry starts index the index buffer,
    /// not the vertex buffer.
    /// </summary>
    private static FrameBufferView BufferViewForKind(BufferType type)
    {
        return type switch
        {
            BufferType.Geometry => FrameBufferView.Indices,
            BufferType.Shape => FrameBufferView.Shapes,
            BufferType.GlyphRect => FrameBufferView.Glyphs,
            _ => FrameBufferView.DrawCommands,
        };
    }

    /// <summary>
    /// Returns the table for a view by reference, so callers can change its scroll state in place;
    /// any view not listed falls through to the render target table.
    /// </summary>
    private static ref Table TableForView(ref FrameDebugger debugger, FrameBufferView view)
    {
        switch (view)
        {
            case FrameBufferView.DrawCommands:
                return ref debugger.CommandBufferTable;
            case FrameBufferView.Vertices:
                return ref debugger.VertexTable;
            case FrameBufferView.Indices:
                return ref debugger.IndexTable;
            case FrameBufferView.Shapes:
                return ref debugger.ShapeTable;
            case FrameBufferView.Effects:
                return ref debugger.EffectTable;
            case FrameBufferView.Glyphs:
                return ref debugger.GlyphTable;
            case FrameBufferView.RenderEffects:
                return ref debugger.RenderEffectTable;
            case FrameBufferView.Textures:
                return ref debugger.TextureTable;
            case FrameBufferView.Transforms:
                return ref debugger.TransformTable;
            case FrameBufferView.ClipAreas:
                return ref debugger.ClipTable;
            case FrameBufferView.BlendColors:
                return ref debugger.BlendTable;
            case FrameBufferView.Snapshots:
                return ref debugger.SnapshotTable;
            default:
                return ref debugger.RenderTargetTable;
        }
    }

    /// <summary>
    /// Row count for a buffer view. Mesh views read the given mesh; resource views dereference
    /// resources, which must not be null for them.
    /// </summary>
    private static unsafe long GetBufferCount(FrameBufferView view, UiMesh mesh, FrameResourceTable* resources)
    {
        switch (view)
        {
            case FrameBufferView.DrawCommands:
                return mesh.DrawCommandBuffer.Count;
            case FrameBufferView.Vertices:
                return mesh.VertBuffer.Count;
            case FrameBufferView.Indices:
                return mesh.IndexBuffer.Count;
            case FrameBufferView.Shapes:
                return mesh.SdShapeBuffer.Count;
            case FrameBufferView.Effects:
                return mesh.EffectBuffer.Count;
            case FrameBufferView.Glyphs:
                return mesh.GlyphRectBuffer.Count;
            case FrameBufferView.RenderEffects:
                return mesh.RenderEffects.Count;
            case FrameBufferView.Textures:
                return resources->Textures.Count;
            case FrameBufferView.Transforms:
                return resources->Transforms.Count;
            case FrameBufferView.ClipAreas:
                return resources->ClipAreas.Count;
            case FrameBufferView.BlendColors:
                return resources->BlendColors.Count;
            case FrameBufferView.Snapshots:
                return resources->Snapshots.Count;
            default:
                return resources->RenderTargets.Count;
        }
    }

    /// <summary>
    /// Highlights rows in the half-open range starting at HighlightStart: start 12 and count 6 mark
    /// rows 12 to 17.
    /// </summary>
    private static unsafe bool IsBufferRowSelected(nint userData, int rowIndex)
    {
        var ctx = (BufferContext*)userData;
        return rowIndex >= ctx->HighlightStart && rowIndex < ctx->HighlightStart + ctx->HighlightCount;
    }

    /// <summary>
    /// Cell callback for the raw buffer table. It switches on the view stored in the BufferContext
    /// and reads the buffer at rowIndex directly, so the table's row count must not exceed that
    /// buffer's count. Column positions follow the titles given in Create for each table.
    /// </summary>
    private static unsafe void DrawBufferCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered,
        bool rowSelected, Interactable rowInteractable)
    {
        var ctx = (BufferContext*)userData;
        var mesh = ctx->Mesh;
        var resources = ctx->Resources;

        switch (ctx->View)
        {
            case FrameBufferView.DrawCommands:
            {
                ref readonly var command = ref mesh.DrawCommandBuffer[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, KindName(command.BufferType), false); break;
                    case 2: DrawCellText(gui, rowInteractable, command.Start.ToString(CultureInfo.InvariantCulture), false); break;
                    case 3: DrawCellText(gui, rowInteractable, command.Count.ToString(CultureInfo.InvariantCulture), false); break;
                    case 4:
                        DrawCellText(gui, rowInteractable,
                            command.FrameResourceSnapshotIndex.ToString(CultureInfo.InvariantCulture), false);
                        break;
                    case 5:
                        DrawCellText(gui, rowInteractable,
                            command.RenderEffectStartIndex.ToString(CultureInfo.InvariantCulture), false);
                        break;
                    case 6:
                        DrawCellText(gui, rowInteractable,
                            command.RenderEffectCount.ToString(CultureInfo.InvariantCulture), false);
                        break;
                    case 7:
                        // Content id 0 means "none" and shows a muted "-"; otherwise it is printed
                        // as uppercase hex with a 0x prefix.
                        DrawCellText(gui, rowInteractable,
                            command.ContentId == 0 ? "-" : "0x" + command.ContentId.ToString("X", CultureInfo.InvariantCulture),
                            command.ContentId == 0);
                        break;
                    case 8:
                        // Bounds are shown when either side is positive; the text is muted when
                        // the width is not positive.
                        DrawCellText(gui, rowInteractable,
                            command.ContentBounds.Width > 0 || command.ContentBounds.Height > 0
                                ? FormatRect(command.ContentBounds)
                                : "-", command.ContentBounds.Width <= 0);
                        break;
                }
                break;
            }

            case FrameBufferView.Vertices:
            {
                ref readonly var vert = ref mesh.VertBuffer[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, FormatVector(vert.Pos), false); break;
                    case 2: DrawCellText(gui, rowInteractable, FormatVector(vert.Uv, 3), false); break;
                    case 3: DrawColorCell(gui, rowInteractable, (PgColor)vert.Col); break;
                    case 4: DrawCellText(gui, rowInteractable, vert.Reserved0.ToString(CultureInfo.InvariantCulture), false); break;
                    case 5: DrawCellText(gui, rowInteractable, vert.Reserved1.ToString(CultureInfo.InvariantCulture), false); break;
                    case 6: DrawCellText(gui, rowInteractable, vert.Reserved2.ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }

            case FrameBufferView.Indices:
            {
                // The index is shown as stored; the Position column reads the vertex at that raw
                // index without any command's vertex offset.
                var index = mesh.IndexBuffer[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, index.ToString(CultureInfo.InvariantCulture), false); break;
                    case 2:
                        DrawCellText(gui, rowInteractable,
                            index < mesh.VertBuffer.Count ? FormatVector(mesh.VertBuffer[index].Pos) : "(out of range)", false);
                        break;
                    case 3:
                        // Triangle number is rowIndex / 3, with a star on the first index of each
                        // triangle. Rows 6, 7 and 8 show "2 *", "2" and "2", with the last two
                        // muted.
                        DrawCellText(gui, rowInteractable,
                            $"{(rowIndex / 3).ToString(CultureInfo.InvariantCulture)}{(rowIndex % 3 == 0 ? " *" : "")}",
                            rowIndex % 3 != 0);
                        break;
                }
                break;
            }

            case FrameBufferView.Shapes:
            {
                ref readonly var instruction = ref mesh.SdShapeBuffer[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, FormatVector(instruction.Position), false); break;
                    case 2:
                        DrawCellText(gui, rowInteractable,
                            instruction.SdShape.DataPtr == null ? "(null)" : instruction.SdShape.ToString(), false);
                        break;
                    case 3:
                        DrawCellText(gui, rowInteractable, $"{instruction.EffectRange.Start.ToString(CultureInfo.InvariantCulture)} +{instruction.EffectRange.Count.ToString(CultureInfo.InvariantCulture)}",
                            false);
                        break;
                    case 4:
                        DrawCellText(gui, rowInteractable, instruction.SdShape.DataPtr == null
                            ? "-"
                            : FormatVector(instruction.SdShape.ComputeFullSizeApproximation(GetEffects(mesh, instruction.EffectRange))), false);
                        break;
                }
                break;
            }

            case FrameBufferView.Effects:
            {
                ref readonly var effect = ref mesh.EffectBuffer[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, effect.EffectType.ToString(), false); break;
                    case 2: DrawCellText(gui, rowInteractable, effect.ToString(), false); break;
                }
                break;
            }

            case FrameBufferView.Glyphs:
            {
                ref readonly var glyph = ref mesh.GlyphRectBuffer[rowIndex];
                // The run property index must fit both the layout and the visual property lists
                // before the font or color is read.
                var validProperties = glyph.RunPropIndex < mesh.RunLayoutProperties.Count &&
                                      glyph.RunPropIndex < mesh.RunVisualProperties.Count;
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, glyph.FontGlyphIndex.ToString(CultureInfo.InvariantCulture), false); break;
                    case 2: DrawCellText(gui, rowInteractable, glyph.RunPropIndex.ToString(CultureInfo.InvariantCulture), false); break;
                    case 3:
                        DrawCellText(gui, rowInteractable,
                            validProperties ? FormatFont(mesh.RunLayoutProperties[glyph.RunPropIndex].Font) : "-", false);
                        break;
                    case 4:
                        if (validProperties)
                            DrawColorCell(gui, rowInteractable, mesh.RunVisualProperties[glyph.RunPropIndex].Color);
                        else
                            DrawCellText(gui, rowInteractable, "-", true);
                        break;
                    case 5: DrawCellText(gui, rowInteractable, FormatRect(glyph.GetWorldBounds()), false); break;
                }
                break;
            }

            case FrameBufferView.RenderEffects:
            {
                ref readonly var effect = ref mesh.RenderEffects[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, effect.Id.ToString(), false); break;
                    case 2: DrawCellText(gui, rowInteractable, effect.Reach.ToString("0.##", CultureInfo.InvariantCulture), false); break;
                    case 3: DrawCellText(gui, rowInteractable, effect.ArgsStart.ToString(CultureInfo.InvariantCulture), false); break;
                    case 4: DrawCellText(gui, rowInteractable, effect.ArgsCount.ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }

            case FrameBufferView.Textures:
            {
                ref readonly var reference = ref resources->Textures[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1:
                        DrawCellText(gui, rowInteractable,
                            reference.Kind == PgTextureRefKind.RenderTarget ? "render target" : "texture", false);
                        break;
                    case 2: DrawCellText(gui, rowInteractable, FormatTextureRef(reference), false); break;
                    case 3:
                        // A size is shown only for plain textures that are still alive; render
                        // targets and disposed textures show "-".
                        DrawCellText(gui, rowInteractable, reference.Kind == PgTextureRefKind.Texture && reference.Texture.IsAlive
                                ? $"{reference.Texture.Width.ToString(CultureInfo.InvariantCulture)} x {reference.Texture.Height.ToString(CultureInfo.InvariantCulture)}"
                                : "-", false);
                        break;
                    // Field code 0 counts snapshots whose texture index equals this row.
                    case 4: DrawCellText(gui, rowInteractable, CountSnapshotUsers(ctx, rowIndex, 0).ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }

            case FrameBufferView.Transforms:
            {
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, FormatMatrix(resources->Transforms[rowIndex]), false); break;
                    case 2: DrawCellText(gui, rowInteractable, CountSnapshotUsers(ctx, rowIndex, 1).ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }

            case FrameBufferView.ClipAreas:
            {
                ref readonly var clip = ref resources->ClipAreas[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, FormatRect(clip.ScreenClipRect), false); break;
                    case 2:
                        DrawCellText(gui, rowInteractable,
                            clip.ScreenClipShape.DataPtr == null ? "-" : clip.ScreenClipShape.ToString(),
                            clip.ScreenClipShape.DataPtr == null);
                        break;
                    case 3:
                        DrawCellText(gui, rowInteractable,
                            clip.ScreenClipShape.DataPtr == null ? "-" : FormatVector(clip.ScreenClipShapePosition),
                            clip.ScreenClipShape.DataPtr == null);
                        break;
                    case 4: DrawCellText(gui, rowInteractable, CountSnapshotUsers(ctx, rowIndex, 2).ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }

            case FrameBufferView.BlendColors:
            {
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawColorCell(gui, rowInteractable, (PgColor)resources->BlendColors[rowIndex]); break;
                    case 2: DrawCellText(gui, rowInteractable, CountSnapshotUsers(ctx, rowIndex, 3).ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }

            case FrameBufferView.Snapshots:
            {
                ref readonly var snapshot = ref resources->Snapshots[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, rowIndex.ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, snapshot.TextureIndex.ToString(CultureInfo.InvariantCulture), false); break;
                    case 2: DrawCellText(gui, rowInteractable, snapshot.TransformIndex.ToString(CultureInfo.InvariantCulture), false); break;
                    case 3: DrawCellText(gui, rowInteractable, snapshot.ClipAreaIndex.ToString(CultureInfo.InvariantCulture), false); break;
                    case 4: DrawCellText(gui, rowInteractable, snapshot.BlendColorIndex.ToString(CultureInfo.InvariantCulture), false); break;
                    case 5:
                        DrawCellText(gui, rowInteractable,
                            snapshot.RenderTargetId == 0 ? "-" : snapshot.RenderTargetId.ToString(CultureInfo.InvariantCulture),
                            snapshot.RenderTargetId == 0);
                        break;
                    case 6: DrawCellText(gui, rowInteractable, CountSnapshotCommandUsers(ctx, rowIndex).ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }

            // Render target rows display rowIndex + 1, matching the one-based ids where 0 means
            // the main target.
            default:
            {
                ref readonly var target = ref resources->RenderTargets[rowIndex];
                switch (columnIndex)
                {
                    case 0: DrawCellText(gui, rowInteractable, (rowIndex + 1).ToString(CultureInfo.InvariantCulture), true); break;
                    case 1: DrawCellText(gui, rowInteractable, FormatRect(target.Rect), false); break;
                    case 2: DrawCellText(gui, rowInteractable, target.SnapshotIndex.ToString(CultureInfo.InvariantCulture), false); break;
                    case 3: DrawColorCell(gui, rowInteractable, (PgColor)target.ClearColor); break;
                    case 4: DrawCellText(gui, rowInteractable, target.MsaaSamples.ToString(CultureInfo.InvariantCulture), false); break;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Counts snapshots whose selected resource index equals resourceIndex; field 0 is texture, 1
    /// transform, 2 clip area, and any other value blend color. It scans every snapshot for each
    /// drawn cell.
    /// </summary>
    private static unsafe int CountSnapshotUsers(BufferContext* ctx, int resourceIndex, int field)
    {
        var count = 0;
        for (var i = 0; i < ctx->Resources->Snapshots.Count; i++)
        {
            ref readonly var snapshot = ref ctx->Resources->Snapshots[i];
            var value = field switch
            {
                0 => snapshot.TextureIndex,
                1 => snapshot.TransformIndex,
                2 => snapshot.ClipAreaIndex,
                _ => snapshot.BlendColorIndex,
            };
            if (value == resourceIndex)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Counts draw commands across all built command rows, from every mesh, that use the snapshot
    /// index.
    /// </summary>
    private static unsafe int CountSnapshotCommandUsers(BufferContext* ctx, int snapshotIndex)
    {
        var count = 0;
        for (var i = 0; i < ctx->Debugger->CommandRows.Count; i++)
        {
            if (ctx->Debugger->CommandRows[i].Command.FrameResourceSnapshotIndex == snapshotIndex)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Draws the right-hand inspector in a vertical scroll view. Without a selected command it
    /// shows the mesh and frame summary instead. For a command it lists the command fields, its
    /// resolved resources, its render effects, its change since the previous frame and a preview of
    /// its first primitives.
    /// </summary>
    private static unsafe void DrawInspector(ref FrameDebugger debugger, Gui gui, FrameDataBuffer frame)
    {
        var colors = gui.GetDebuggerColors();
        using var _scroll = DebuggerScrollView.EnterVertical(gui, colors.surface);

        var commandRow = FindSelectedCommandRow(ref debugger);
        if (commandRow < 0)
        {
            DrawFrameInspector(ref debugger, gui, frame);
            return;
        }

        ref readonly var row = ref debugger.CommandRows[commandRow];
        ref readonly var mesh = ref debugger.MeshRows[row.MeshRowIndex];
        // A second UiMesh view over the same mesh data is needed to read buffers such as
        // RenderEffects that the row does not copy.
        var unsafeMesh = new UiMesh { UiMeshDataPtr = row.MeshData };
        ref readonly var command = ref row.Command;

        DebuggerViewUi.DrawDetailSectionHeader(gui,
            $"Draw command {row.CommandIndex.ToString(CultureInfo.InvariantCulture)} in mesh #{(mesh.OutputIndex + 1).ToString(CultureInfo.InvariantCulture)}");
        DrawKeyValue(gui, "Kind", KindName(command.BufferType), KindColor(gui, row));
        DrawKeyValue(gui, "Range",
            $"{command.Start.ToString(CultureInfo.InvariantCulture)} + {command.Count.ToString(CultureInfo.InvariantCulture)} {PrimitiveUnit(command.BufferType)}");
        // Geometry shows triangles, count / 3; other kinds show their count as shapes or glyphs.
        DrawKeyValue(gui, "Primitives",
            $"{(command.BufferType == BufferType.Geometry ? command.Count / 3 : command.Count).ToString(CultureInfo.InvariantCulture)} {(command.BufferType == BufferType.Geometry ? "triangles" : command.BufferType == BufferType.Shape ? "shapes" : "glyphs")}");
        DrawKeyValue(gui, "Snapshot", command.FrameResourceSnapshotIndex.ToString(CultureInfo.InvariantCulture));
        DrawKeyValue(gui, "Content id", command.ContentId == 0
            ? "none"
            : "0x" + command.ContentId.ToString("X", CultureInfo.InvariantCulture));
        DrawKeyValue(gui, "Content bounds", command.ContentBounds.Width > 0 || command.ContentBounds.Height > 0
            ? FormatRect(command.ContentBounds)
            : "none");
        DrawKeyValue(gui, "Local bounds", row.HasBounds ? FormatRect(row.LocalBounds) : "none");
        DrawKeyValue(gui, "Screen bounds", row.HasBounds && row.HasResources ? FormatRect(row.ScreenBounds) : "none");

        DebuggerViewUi.DrawDetailSectionHeader(gui, "Resources");
        if (!row.HasResources)
        {
            DebuggerViewUi.DrawMutedLine(gui, "The snapshot indices of this command do not resolve in the frame resource table.");
        }
        else
        {
            DrawTextureRow(gui, row.Resources.Texture, frame);
            DrawKeyValue(gui, "Transform", FormatMatrix(row.Resources.Transform));
            DrawKeyValue(gui, "Clip rect", FormatRect(row.Resources.ClipArea.ScreenClipRect));
            DrawKeyValue(gui, "Clip shape", row.Resources.ClipArea.ScreenClipShape.DataPtr == null
                ? "none"
                : row.Resources.ClipArea.ScreenClipShape + " at " +
                  FormatVector(row.Resources.ClipArea.ScreenClipShapePosition), true);
            DrawColorKeyValue(gui, "Blend color", (PgColor)row.Resources.BlendColor);
            DrawKeyValue(gui, "Render target",
                row.Resources.RenderTargetId == 0 ? "main" : "#" + row.Resources.RenderTargetId.ToString(CultureInfo.InvariantCulture));
            // Render target ids are one-based, so id 3 reads RenderTargets[2]; ids past the table
            // are not read.
            if (row.Resources.RenderTargetId > 0 && row.Resources.RenderTargetId <= frame.Resources.RenderTargets.Count)
            {
                ref var target = ref frame.Resources.RenderTargets[row.Resources.RenderTargetId - 1];
                DrawKeyValue(gui, "Target rect", FormatRect(target.Rect));
                DrawKeyValue(gui, "Target MSAA", target.MsaaSamples.ToString(CultureInfo.InvariantCulture));
            }
        }

        if (command.RenderEffectCount > 0)
        {
            DebuggerViewUi.DrawDetailSectionHeader(gui, "Render effects");
            // Listing stops at the first effect index past the mesh's render effect list.
            for (var effect = 0; effect < command.RenderEffectCount; effect++)
            {
                var index = command.RenderEffectStartIndex + effect;
                if (index >= unsafeMesh.RenderEffects.Count)
                    break;
                ref readonly var renderEffect = ref unsafeMesh.RenderEffects[index];
                DrawKeyValue(gui, renderEffect.Id.ToString(),
                    $"reach {renderEffect.Reach.ToString("0.##", CultureInfo.InvariantCulture)}, {renderEffect.ArgsCount.ToString(CultureInfo.InvariantCulture)} arg bytes at {renderEffect.ArgsStart.ToString(CultureInfo.InvariantCulture)}");
            }
        }

        DebuggerViewUi.DrawDetailSectionHeader(gui, "Change since previous frame");
        // Without a previous frame there are no change results, so only a note is shown.
        if (!debugger.HasDiff)
            DebuggerViewUi.DrawMutedLine(gui, "No previous frame is available to compare against.");
        else
        {
            DrawKeyValue(gui, "Command", ChangeDescription(row), ChangeColor(gui, row.Change));
            if (row.Change == FrameChangeKind.PrimitivesChanged && row.PrimitiveCount > 0)
            {
                DrawKeyValue(gui, "Primitives",
                    $"{row.ChangedPrimitiveCount.ToString(CultureInfo.InvariantCulture)} of {row.PrimitiveCount.ToString(CultureInfo.InvariantCulture)} differ");
            }

            DrawKeyValue(gui, "Mesh buffers", DescribeDirtyFlags(mesh.DirtyFlags, mesh.Change), true);
            DrawKeyValue(gui, "Resource table", DescribeResourceDirtyFlags(frame.Resources.DirtyFlags), true);
        }

        DrawPrimitivePreview(gui, unsafeMesh, command);
    }

    /// <summary>
    /// Maps the stored selection to a CommandRows index, or -1. Each mesh's commands sit in one
    /// contiguous block of CommandRows starting at CommandRowStart, so mesh start 40 and command 3
    /// give row 43.
    /// </summary>
    private static int FindSelectedCommandRow(ref FrameDebugger debugger)
    {
        if (!debugger.HasSelectedMesh || debugger.SelectedCommandIndex < 0)
            return -1;
        var meshRow = FindMeshRow(ref debugger, debugger.SelectedZIndex);
        if (meshRow < 0 || debugger.SelectedCommandIndex >= debugger.MeshRows[meshRow].CommandRowCount)
            return -1;
        return debugger.MeshRows[meshRow].CommandRowStart + debugger.SelectedCommandIndex;
    }

    /// <summary>
    /// Shows the mesh summary only when a mesh was chosen explicitly, even though
    /// ResolveSelectedMesh would fall back to the first mesh. The frame section then totals buffer
    /// sizes over all output meshes and lists the resource table counts.
    /// </summary>
    private static unsafe void DrawFrameInspector(ref FrameDebugger debugger, Gui gui, FrameDataBuffer frame)
    {
        var mesh = ResolveSelectedMesh(ref debugger);
        if (mesh.UiMeshDataPtr != null && debugger.HasSelectedMesh)
        {
            DebuggerViewUi.DrawDetailSectionHeader(gui, $"Mesh {mesh.ZIndexId}");
            DrawKeyValue(gui, "Draw commands", GuiDebuggerFormatting.Count(mesh.DrawCommandBuffer.Count));
            // Byte sizes are element counts times the element size, using sizeof on the unmanaged
            // types.
            DrawKeyValue(gui, "Vertices",
                $"{GuiDebuggerFormatting.Count(mesh.VertBuffer.Count)} ({DebuggerViewUi.FormatBytes(mesh.VertBuffer.Count * sizeof(PgVertex))})");
            DrawKeyValue(gui, "Indices",
                $"{GuiDebuggerFormatting.Count(mesh.IndexBuffer.Count)} ({DebuggerViewUi.FormatBytes(mesh.IndexBuffer.Count * sizeof(uint))})");
            DrawKeyValue(gui, "Shapes", GuiDebuggerFormatting.Count(mesh.SdShapeBuffer.Count));
            DrawKeyValue(gui, "Shape effects",
                $"{GuiDebuggerFormatting.Count(mesh.EffectBuffer.Count)} ({DebuggerViewUi.FormatBytes(mesh.EffectBuffer.Count * sizeof(Effect))})");
            DrawKeyValue(gui, "Glyphs",
                $"{GuiDebuggerFormatting.Count(mesh.GlyphRectBuffer.Count)} ({DebuggerViewUi.FormatBytes(mesh.GlyphRectBuffer.Count * sizeof(GlyphRect))})");
            DrawKeyValue(gui, "Text runs", GuiDebuggerFormatting.Count(mesh.Runs.Count));
            DrawKeyValue(gui, "Render effects",
                $"{GuiDebuggerFormatting.Count(mesh.RenderEffects.Count)}, {DebuggerViewUi.FormatBytes(mesh.RenderEffectArgsBuffer.Count)} args");
            DrawKeyValue(gui, "Dirty", DescribeDirtyFlags(mesh.BufferDirtyFlags, FrameChangeKind.Unknown), true);
        }

        DebuggerViewUi.DrawDetailSectionHeader(gui, "Frame");
        DrawKeyValue(gui, "GUI rect", FormatRect(frame.GuiRect));
        // The pooled count is read through the raw frame data pointer.
        DrawKeyValue(gui, "Output meshes",
            $"{GuiDebuggerFormatting.Count(frame.OutputMeshes.Count)} of {GuiDebuggerFormatting.Count(frame.DataPtr->MeshPool.Count)} pooled");
        long vertexCount = 0;
        long indexCount = 0;
        long shapeCount = 0;
        long glyphCount = 0;
        long commandCount = 0;
        // Totals skip output slots whose mesh data pointer is null.
        for (var i = 0; i < frame.OutputMeshes.Count; i++)
        {
            var unsafeMesh = frame.OutputMeshes[i];
            if (unsafeMesh.UiMeshDataPtr == null)
                continue;
            vertexCount += unsafeMesh.VertBuffer.Count;
            indexCount += unsafeMesh.IndexBuffer.Count;
            shapeCount += unsafeMesh.SdShapeBuffer.Count;
            glyphCount += unsafeMesh.GlyphRectBuffer.Count;
            commandCount += unsafeMesh.DrawCommandBuffer.Count;
        }
        DrawKeyValue(gui, "Draw commands", GuiDebuggerFormatting.Count(commandCount));
        DrawKeyValue(gui, "Vertices / indices", $"{GuiDebuggerFormatting.Count(vertexCount)} / {GuiDebuggerFormatting.Count(indexCount)}");
        DrawKeyValue(gui, "Shapes / glyphs", $"{GuiDebuggerFormatting.Count(shapeCount)} / {GuiDebuggerFormatting.Count(glyphCount)}");
        DebuggerViewUi.DrawDetailSectionHeader(gui, "Resource table");
        DrawKeyValue(gui, "Textures", GuiDebuggerFormatting.Count(frame.Resources.Textures.Count));
        DrawKeyValue(gui, "Transforms", GuiDebuggerFormatting.Count(frame.Resources.Transforms.Count));
        DrawKeyValue(gui, "Clip areas", GuiDebuggerFormatting.Count(frame.Resources.ClipAreas.Count));
        DrawKeyValue(gui, "Blend colors", GuiDebuggerFormatting.Count(frame.Resources.BlendColors.Count));
        DrawKeyValue(gui, "Snapshots", GuiDebuggerFormatting.Count(frame.Resources.Snapshots.Count));
        DrawKeyValue(gui, "Render targets", GuiDebuggerFormatting.Count(frame.Resources.RenderTargets.Count));
        DrawKeyValue(gui, "Dirty", DescribeResourceDirtyFlags(frame.Resources.DirtyFlags), true);
        if (!debugger.HasSelectedMesh && debugger.CommandRows.Count > 0)
            DebuggerViewUi.DrawMutedLine(gui, "Select a draw command to inspect it, or enable Pick and click the application.");
    }

    /// <summary>
    /// Shows a texture reference: render targets by id only, textures by name and size with a
    /// preview. A disposed texture shows "(disposed)" and has no size or preview.
    /// </summary>
    private static void DrawTextureRow(Gui gui, PgTextureRef texture, FrameDataBuffer frame)
    {
        if (texture.Kind == PgTextureRefKind.RenderTarget)
        {
            DrawKeyValue(gui, "Texture",
                "render target #" + texture.RenderTargetId.ToString(CultureInfo.InvariantCulture));
            return;
        }

        DrawKeyValue(gui, "Texture", texture.Texture.IsAlive ? texture.Texture.ToString() : "(disposed)");
        if (!texture.Texture.IsAlive)
            return;
        var width = texture.Texture.Width;
        var height = texture.Texture.Height;
        DrawKeyValue(gui, "Texture size",
            $"{width.ToString(CultureInfo.InvariantCulture)} x {height.ToString(CultureInfo.InvariantCulture)}");
        // Preview height follows the texture but is clamped to 16 to 96 pixels, plus 8 for
        // padding; a 256-high texture gets a 104-high row.
        using (gui.Node(Size.Expand(), Math.Clamp(height, 16, 96) + 8).Padding(10, 4).Enter())
        {
            var content = gui.CurrentNode.Rect;
            // Width and height are raised to at least 1 so fitting never divides by a zero size.
            var target = DebuggerViewUi.FitRect(new PgRect(0, 0, Math.Max(1, width), Math.Max(1, height)), content);
            gui.DrawRect(target, gui.GetDebuggerColors().surfaceSunken);
            gui.DrawTexture(target, texture.Texture);
            gui.DrawBorders(target, gui.GetDebuggerColors().borderStrong, 1);
        }
    }

    /// <summary>
    /// Lists up to 12 primitives of the command, then a line with how many more exist. Geometry
    /// rows show the three vertex positions of each triangle with the vertex offset applied. Shape
    /// rows add one muted line per effect, and a listing stops early at the first primitive outside
    /// its buffer.
    /// </summary>
    private static unsafe void DrawPrimitivePreview(Gui gui, UiMesh mesh, in DrawCommand command)
    {
        DebuggerViewUi.DrawDetailSectionHeader(gui, $"First {PrimitiveUnit(command.BufferType)}");
        var drawn = 0;
        switch (command.BufferType)
        {
            case BufferType.Geometry:
                var triangleCount = command.Count / 3;
                // drawn caps the listing at 12 triangles; the loop also stops when the command has
                // fewer.
                for (var tri = 0; tri < triangleCount && drawn < 12; tri++, drawn++)
                {
                    var index = command.Start + tri * 3;
                    if (index + 2 >= mesh.IndexBuffer.Count)
                        break;
                    var first = mesh.IndexBuffer[index] + (uint)command.VertexOffset;
                    var second = mesh.IndexBuffer[index + 1] + (uint)command.VertexOffset;
                    var third = mesh.IndexBuffer[index + 2] + (uint)command.VertexOffset;
                    var text = first < mesh.VertBuffer.Count && second < mesh.VertBuffer.Count && third < mesh.VertBuffer.Count
                        ? $"{FormatVector(mesh.VertBuffer[first].Pos)} {FormatVector(mesh.VertBuffer[second].Pos)} {FormatVector(mesh.VertBuffer[third].Pos)}"
                        : "(index out of range)";
                    DrawKeyValue(gui, $"tri {tri.ToString(CultureInfo.InvariantCulture)}", text, true);
                }
                if (triangleCount > 12)
                    DebuggerViewUi.DrawMutedLine(gui, $"+ {(triangleCount - 12).ToString(CultureInfo.InvariantCulture)} more; see the Indices buffer.");
                break;

            case BufferType.Shape:
                for (var i = 0; i < command.Count && drawn < 12; i++, drawn++)
                {
                    var index = command.Start + i;
                    if (index >= mesh.SdShapeBuffer.Count)
                        break;
                    ref readonly var instruction = ref mesh.SdShapeBuffer[index];
                    DrawKeyValue(gui, $"shape {index.ToString(CultureInfo.InvariantCulture)}",
                        (instruction.SdShape.DataPtr == null ? "(null)" : instruction.SdShape.ToString()) + " at " +
                        FormatVector(instruction.Position), true);
                    // A shape's effects are listed under it; an invalid range yields an empty view
                    // and no lines.
                    var effects = GetEffects(mesh, instruction.EffectRange);
                    for (var effect = 0; effect < effects.Count; effect++)
                        DrawKeyValue(gui, "", effects[effect].ToString(), gui.GetDebuggerColors().textMuted, true);
                }
                if (command.Count > 12)
                    DebuggerViewUi.DrawMutedLine(gui, $"+ {(command.Count - 12).ToString(CultureInfo.InvariantCulture)} more; see the Shapes buffer.");
                break;

            case BufferType.GlyphRect:
                for (var i = 0; i < command.Count && drawn < 12; i++, drawn++)
                {
                    var index = command.Start + i;
                    if (index >= mesh.GlyphRectBuffer.Count)
                        break;
                    ref readonly var glyph = ref mesh.GlyphRectBuffer[index];
                    DrawKeyValue(gui, $"glyph {index.ToString(CultureInfo.InvariantCulture)}",
                        "id " + glyph.FontGlyphIndex.ToString(CultureInfo.InvariantCulture) + " " +
                        FormatRect(glyph.GetWorldBounds()), true);
                }
                if (command.Count > 12)
                    DebuggerViewUi.DrawMutedLine(gui, $"+ {(command.Count - 12).ToString(CultureInfo.InvariantCulture)} more; see the Glyphs buffer.");
                break;
        }
    }

    /// <summary>
    /// Draws the overlay on the inspected GUI and handles pick mode. Pick mode finds the command
    /// under the mouse and selects it on click. Outlines, dirty marks and removed commands are
    /// drawn next, then the hovered or picked command, the hovered mesh's commands and finally the
    /// selected command on top. HoveredMeshRow is consumed and reset here.
    /// </summary>
    private static void DrawOverlay(ref FrameDebugger debugger, Gui gui, Gui inspected, PgRect screenRect)
    {
        var inspectedRect = inspected.Rect;
        var overlay = debugger.Overlay;
        var pickMode = (overlay & FrameOverlayFlags.Pick) != 0;
        var selectedRow = FindSelectedCommandRow(ref debugger);
        // The picked row is recomputed every frame from the mouse, so it is valid only during pick
        // mode.
        debugger.PickedCommandRow = -1;
        var pickInteractable = default(Interactable);

        if (pickMode)
        {
            // Ignoring propagation lets the pick area take clicks over the inspected GUI, whose
            // own controls sit under this rect.
            pickInteractable = gui.GetInteractable(inspectedRect, "frame-debugger-pick");
            pickInteractable.IgnorePropagation();
            var mouse = gui.Input.MousePosition;
            if (inspectedRect.Contains(mouse))
            {
                gui.State.Cursor = PgCursor.Hand;
                // The smallest containing command wins.
                var bestArea = float.MaxValue;
                // Only visible rows can be picked, so filtered-out kinds are ignored. The strict
                // less-than keeps the first of equal areas found, which is the later row since the
                // loop runs backwards.
                for (var i = debugger.VisibleCommandRows.Count - 1; i >= 0; i--)
                {
                    var rowIndex = debugger.VisibleCommandRows[i];
                    ref var row = ref debugger.CommandRows[rowIndex];
                    if (!row.HasBounds || !row.HasResources || !row.ScreenBounds.Contains(mouse))
                        continue;
                    // Smaller area wins: a 40 by 40 command (1600) beats a 100 by 20 one (2000)
                    // when both contain the mouse.
                    var area = row.ScreenBounds.Width * row.ScreenBounds.Height;
                    if (area < bestArea)
                    {
                        bestArea = area;
                        debugger.PickedCommandRow = rowIndex;
                    }
                }
            }

            // A click selects the picked command, leaves pick mode and scrolls the command table
            // to it; a click over empty space does nothing.
            if (pickInteractable.OnClick(MouseButtons.Left) && debugger.PickedCommandRow >= 0)
            {
                SelectCommandRow(ref debugger, debugger.PickedCommandRow);
                debugger.Overlay &= ~FrameOverlayFlags.Pick;
                ScrollCommandTableTo(ref debugger, debugger.PickedCommandRow);
            }
        }

        // Draws from the base state clipped to the inspected rect at z-index 1000, so settings
        // from the debugger's own layout do not leak into the overlay.
        using var _state = gui.EnterStateScope(gui.State.BaseState);
        gui.SetClipRect(inspectedRect, true);
        gui.SetZIndex(1000);
        var colors = gui.GetDebuggerColors();
        var drawOutlines = (overlay & FrameOverlayFlags.Outlines) != 0;
        // Dirty marks need a diff; without one only plain outlines can be drawn.
        var drawDirty = (overlay & FrameOverlayFlags.Dirty) != 0 && debugger.HasDiff;
        var drawLabels = (overlay & FrameOverlayFlags.Labels) != 0;

        var drawn = 0;
        if (drawOutlines || drawDirty)
        {
            // At most MaxOverlayCommands rows are drawn, counting only rows actually drawn. The
            // selected row is skipped here because it is drawn last with its own highlight.
            for (var visible = 0; visible < debugger.VisibleCommandRows.Count && drawn < MaxOverlayCommands; visible++)
            {
                var rowIndex = debugger.VisibleCommandRows[visible];
                ref var row = ref debugger.CommandRows[rowIndex];
                if (!row.HasBounds || !row.HasResources || rowIndex == selectedRow)
                    continue;

                // Unknown and Unchanged do not count as changed, so with only Dirty on, those rows
                // are not drawn.
                var changed = row.Change != FrameChangeKind.Unchanged && row.Change != FrameChangeKind.Unknown;
                if (!drawOutlines && !(drawDirty && changed))
                    continue;

                // Changed rows under Dirty use the change color with a stronger fill (0.1) and
                // border (0.85); other rows use the kind color with a faint fill (0.025) and
                // border (0.45).
                var color = drawDirty && changed ? ChangeColor(gui, row.Change) : KindColor(gui, row);
                var fill = drawDirty && changed ? 0.1f : 0.025f;
                gui.DrawRect(row.ScreenBounds, color.WithAlpha(fill));
                gui.DrawBorders(row.ScreenBounds, color.WithAlpha(drawDirty && changed ? 0.85f : 0.45f), 1);
                if (drawLabels)
                    DrawLabel(gui, row.ScreenBounds.TopLeft, row.CommandIndex.ToString(CultureInfo.InvariantCulture), color);
                drawn++;
            }

            // Removed commands are drawn as red boxes with both diagonals. They are not limited by
            // MaxOverlayCommands or the kind filter.
            if (drawDirty)
            {
                for (var i = 0; i < debugger.RemovedRows.Count; i++)
                {
                    ref readonly var row = ref debugger.RemovedRows[i];
                    gui.DrawBorders(row.ScreenBounds, colors.error.WithAlpha(0.7f), 1);
                    gui.DrawLine(row.ScreenBounds.TopLeft, row.ScreenBounds.BottomRight, colors.error.WithAlpha(0.5f), 1);
                    gui.DrawLine(new Vector2(row.ScreenBounds.Right, row.ScreenBounds.Top),
                        new Vector2(row.ScreenBounds.Left, row.ScreenBounds.Bottom), colors.error.WithAlpha(0.5f), 1);
                }
            }
        }

        // The selected command is drawn last with a strong frame.
        var highlightedRow = debugger.PickedCommandRow >= 0 ? debugger.PickedCommandRow : debugger.HoveredCommandRow;
        // The picked row takes priority over the hovered one. It is skipped when it is the
        // selected row, which gets the stronger highlight below.
        if (highlightedRow >= 0 && highlightedRow != selectedRow)
            DrawCommandHighlight(gui, debugger.CommandRows[highlightedRow], colors.accent, false,
                (overlay & FrameOverlayFlags.Clips) != 0);
        // Hovering a mesh row outlines every command of that mesh that has screen bounds.
        if (debugger.HoveredMeshRow >= 0 && debugger.HoveredMeshRow < debugger.MeshRows.Count)
        {
            ref readonly var mesh = ref debugger.MeshRows[debugger.HoveredMeshRow];
            for (var i = 0; i < mesh.CommandRowCount; i++)
            {
                ref readonly var row = ref debugger.CommandRows[mesh.CommandRowStart + i];
                if (row.HasBounds && row.HasResources)
                    gui.DrawBorders(row.ScreenBounds, colors.accent.WithAlpha(0.7f), 1);
            }
        }
        // The clip rect is drawn only when the Clips flag is on.
        if (selectedRow >= 0)
            DrawCommandHighlight(gui, debugger.CommandRows[selectedRow], colors.accent, true,
                (overlay & FrameOverlayFlags.Clips) != 0);

        // A thick accent border and a status label near the bottom show that pick mode is active
        // and how to leave it.
        if (pickMode)
        {
            gui.DrawBorders(inspectedRect, colors.accent.WithAlpha(0.8f), 2);
            DrawLabel(gui, new Vector2(inspectedRect.Left + 8, inspectedRect.Bottom - SectionHeaderHeight),
                debugger.PickedCommandRow >= 0
                    ? "Pick: command " + debugger.CommandRows[debugger.PickedCommandRow].CommandIndex.ToString(CultureInfo.InvariantCulture) +
                      " (click to select, Esc to cancel)"
                    : "Pick: hover a draw command, Esc to cancel", colors.accent);
        }

        // Reset after use; DrawMeshCell sets it again during the next Draw before this method
        // runs.
        debugger.HoveredMeshRow = -1;
    }

    /// <summary>
    /// Finds where the command row sits in the visible list and scrolls there. A row hidden by the
    /// filter is not found, and the table does not scroll.
    /// </summary>
    private static void ScrollCommandTableTo(ref FrameDebugger debugger, int commandRow)
    {
        for (var i = 0; i < debugger.VisibleCommandRows.Count; i++)
        {
            if (debugger.VisibleCommandRows[i] != commandRow)
                continue;
            debugger.CommandTable.State.ScrollToRowIndex = i;
            break;
        }
    }

    /// <summary>
    /// Fills and outlines a command's screen bounds and labels it with its kind, index and size.
    /// The selected command gets a stronger fill and a 2-pixel border against 1.5 for hover. With
    /// showClip, the clip rect is outlined in the warning color and labeled 16 pixels above its
    /// bottom.
    /// </summary>
    private static void DrawCommandHighlight(Gui gui, in CommandRow row, PgColor color, bool selected,
        bool showClip)
    {
        if (!row.HasBounds || !row.HasResources)
            return;
        gui.DrawRect(row.ScreenBounds, color.WithAlpha(selected ? 0.14f : 0.1f));
        gui.DrawBorders(row.ScreenBounds, color.WithAlpha(0.95f), selected ? 2 : 1.5f);
        DrawLabel(gui, row.ScreenBounds.TopLeft, KindName(row.Command.BufferType) + " " +
                                            row.CommandIndex.ToString(CultureInfo.InvariantCulture) + "  " +
                                            FormatSize(row.ScreenBounds), color);
        if (showClip)
        {
            var clip = row.Resources.ClipArea.ScreenClipRect;
            gui.DrawBorders(clip, gui.GetDebuggerColors().warning.WithAlpha(0.8f), 1);
            DrawLabel(gui, new Vector2(clip.Left, clip.Bottom - 16), "clip " + FormatSize(clip),
                gui.GetDebuggerColors().warning);
        }
    }

    /// <summary>
    /// Places a small label at an absolute position relative to the root, so it can sit anywhere
    /// over the inspected GUI regardless of the current layout node.
    /// </summary>
    private static void DrawLabel(Gui gui, Vector2 position, string text, PgColor color)
    {
        using var _ = gui.Node(Size.Fit, 16)
            .PositionRelativeToRoot()
            .SelfOffset(position.X, position.Y)
            .PaddingX(4)
            .ContentAlignY(0.5f)
            .Enter();
        gui.DrawSdRect(gui.CurrentNode.Rect, 2)
            .SolidColor(gui.GetDebuggerColors().background.WithAlpha(0.85f))
            .Stroke(color.WithAlpha(0.6f), 1);
        gui.SetTextSize(9);
        gui.SetTextColor(color);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.DrawText(text);
    }

    /// <summary>
    /// Header bar with a title and a muted value, bottom divider, SectionHeaderHeight tall.
    /// </summary>
    private static void DrawSectionHeader(Gui gui, string title, string value)
    {
        var node = gui.Node(Size.Expand(), SectionHeaderHeight).FlowX().PaddingX(10).Gap(6).ContentAlignY(0.5f);
        using var _ = node.Enter();
        gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().surface);
        gui.DrawRect(gui.CurrentNode.Rect.AlignBottom(1), gui.GetDebuggerColors().divider);
        gui.SetTextSize(11);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
        gui.DrawText(title);
        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
        gui.DrawText(value);
    }

    /// <summary>
    /// Key column is 110 wide; the value uses the secondary text color unless the other overload
    /// passes a color.
    /// </summary>
    private static void DrawKeyValue(Gui gui, string key, string value, bool wrap = false)
    {
        DebuggerViewUi.DrawKeyValueRow(gui, key, value, gui.GetDebuggerColors().textSecondary, wrap, 110);
    }

    private static void DrawKeyValue(Gui gui, string key, string value, PgColor color, bool wrap = false)
    {
        DebuggerViewUi.DrawKeyValueRow(gui, key, value, color, wrap, 110);
    }

    private static void DrawColorKeyValue(Gui gui, string key, PgColor color)
    {
        using var _row = gui.Node(Size.Expand(), 22).FlowX().PaddingX(10).Gap(6).ContentAlignY(0.5f).Enter();
        gui.SetTextSize(10);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        using (gui.Node(110, Size.Expand()).ContentAlignY(0.5f).Enter())
        {
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.DrawText(key);
        }
        using (gui.Node(12, 12).Enter())
            gui.DrawSdRect(gui.CurrentNode.Rect, 2).SolidColor(color).Stroke(gui.GetDebuggerColors().borderStrong, 1);
        gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
        gui.DrawText(color.ToString());
    }

    /// <summary>
    /// Clips the text to the cell so long values do not spill into the next column; null text is
    /// drawn as empty.
    /// </summary>
    private static void DrawCellText(Gui gui, Interactable rowInteractable, string text, bool muted = false)
    {
        gui.SetTextSize(10);
        gui.SetTextColor(muted ? gui.GetDebuggerColors().textMuted : gui.GetDebuggerColors().textSecondary);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetClipRect(gui.CurrentNode.Rect, false);
        DebuggerText.DrawSelectableCellText(gui, text ?? string.Empty, rowInteractable);
    }

    /// <summary>
    /// Color swatch followed by the color's text form.
    /// </summary>
    private static void DrawColorCell(Gui gui, Interactable rowInteractable, PgColor color)
    {
        var node = gui.Node(Size.Expand(), Size.Expand()).FlowX().Gap(6).ContentAlignY(0.5f);
        using var _ = node.Enter();
        using (gui.Node(10, 10).Enter())
            gui.DrawSdRect(gui.CurrentNode.Rect, 2).SolidColor(color).Stroke(gui.GetDebuggerColors().borderStrong, 1);
        DrawCellText(gui, rowInteractable, color.ToString());
    }

    /// <summary>
    /// Fit-width pill with a tinted fill and stroke in the text color.
    /// </summary>
    private static void DrawBadge(Gui gui, string text, PgColor color)
    {
        using var _ = gui.Node(Size.Fit, 16).PaddingX(5).ContentAlignY(0.5f).Enter();
        gui.DrawSdRect(gui.CurrentNode.Rect, 3)
            .SolidColor(color.WithAlpha(0.18f))
            .Stroke(color.WithAlpha(0.55f), 1);
        gui.SetTextSize(9);
        gui.SetTextColor(color);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.DrawText(text);
    }

    /// <summary>
    /// Glyph-rect commands are named "text", so searching "text" finds them; unknown types use
    /// their enum name.
    /// </summary>
    private static string KindName(BufferType type)
    {
        return type switch
        {
            BufferType.Geometry => "geometry",
            BufferType.Shape => "shape",
            BufferType.GlyphRect => "text",
            _ => type.ToString(),
        };
    }

    /// <summary>
    /// Geometry counts indices, not triangles, matching how the Range line reads Start and Count.
    /// </summary>
    private static string PrimitiveUnit(BufferType type)
    {
        return type switch
        {
            BufferType.Geometry => "indices",
            BufferType.Shape => "shapes",
            BufferType.GlyphRect => "glyphs",
            _ => "elements",
        };
    }

    /// <summary>
    /// Uses the same order of checks as IsKindVisible: render effects first, then render-target
    /// textures, then the buffer type.
    /// </summary>
    private static PgColor KindColor(Gui gui, in CommandRow row)
    {
        if (row.Command.RenderEffectCount > 0)
            return new PgColor(0.95f, 0.40f, 0.90f, 1);
        if (row.HasResources && row.Resources.Texture.Kind == PgTextureRefKind.RenderTarget)
            return new PgColor(0.35f, 0.90f, 0.95f, 1);
        return row.Command.BufferType switch
        {
            BufferType.Geometry => new PgColor(0.40f, 0.60f, 1.00f, 1),
            BufferType.Shape => new PgColor(0.40f, 0.90f, 0.50f, 1),
            BufferType.GlyphRect => new PgColor(1.00f, 0.75f, 0.30f, 1),
            _ => gui.GetDebuggerColors().textSecondary,
        };
    }

    /// <summary>
    /// Resource and effect changes share one color, so only the label tells them apart.
    /// </summary>
    private static PgColor ChangeColor(Gui gui, FrameChangeKind change)
    {
        var colors = gui.GetDebuggerColors();
        return change switch
        {
            FrameChangeKind.Added => colors.success,
            FrameChangeKind.Removed => colors.error,
            FrameChangeKind.ResourcesChanged => new PgColor(0.95f, 0.55f, 0.95f, 1),
            FrameChangeKind.EffectsChanged => new PgColor(0.95f, 0.55f, 0.95f, 1),
            FrameChangeKind.PrimitivesChanged => colors.warning,
            _ => colors.textMuted,
        };
    }

    /// <summary>
    /// Short change names used by the change badge and by the search in MatchesSearch.
    /// </summary>
    private static string ChangeName(FrameChangeKind change)
    {
        return change switch
        {
            FrameChangeKind.Added => "added",
            FrameChangeKind.Removed => "removed",
            FrameChangeKind.ResourcesChanged => "resources",
            FrameChangeKind.EffectsChanged => "effects",
            FrameChangeKind.PrimitivesChanged => "changed",
            FrameChangeKind.Unchanged => "same",
            _ => "-",
        };
    }

    private static string ChangeDescription(in CommandRow row)
    {
        return row.Change switch
        {
            FrameChangeKind.Added => "added this frame (no command at this position in the previous frame)",
            FrameChangeKind.ResourcesChanged => "snapshot or its resources differ (texture, transform, clip, blend, or target)",
            FrameChangeKind.EffectsChanged => "render effect chain or its arguments differ",
            FrameChangeKind.PrimitivesChanged => "primitives differ; the renderer redraws the changed ones",
            FrameChangeKind.Unchanged => "identical to the previous frame; nothing is redrawn for it",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Builds a sentence from the dirty flags. Added meshes and flags without Computed
    /// short-circuit; otherwise names are joined with commas and the trailing ", " trimmed.
    /// VertBuffer plus IndexBuffer gives "vertices, indices upload".
    /// </summary>
    private static string DescribeDirtyFlags(UiMeshBufferDirtyFlags flags, FrameChangeKind change)
    {
        if (change == FrameChangeKind.Added)
            return "new mesh, every buffer uploads";
        if ((flags & UiMeshBufferDirtyFlags.Computed) == 0)
            return "not computed yet";
        if ((flags & UiMeshBufferDirtyFlags.All) == 0)
            return "clean, no uploads";

        var names = "";
        if ((flags & UiMeshBufferDirtyFlags.VertBuffer) != 0) names += "vertices, ";
        if ((flags & UiMeshBufferDirtyFlags.IndexBuffer) != 0) names += "indices, ";
        if ((flags & UiMeshBufferDirtyFlags.SdBuffers) != 0) names += "shapes, ";
        if ((flags & UiMeshBufferDirtyFlags.GlyphRectBuffer) != 0) names += "glyphs, ";
        if ((flags & UiMeshBufferDirtyFlags.DrawCommandBuffer) != 0) names += "commands, ";
        if ((flags & UiMeshBufferDirtyFlags.RenderEffects) != 0) names += "render effects, ";
        return names.TrimEnd(',', ' ') + " upload";
    }

    /// <summary>
    /// Same pattern for the resource table flags: Textures plus Snapshots gives "textures,
    /// snapshots changed".
    /// </summary>
    private static string DescribeResourceDirtyFlags(FrameResourceTableDirtyFlags flags)
    {
        if ((flags & FrameResourceTableDirtyFlags.Computed) == 0)
            return "not computed yet";
        if ((flags & FrameResourceTableDirtyFlags.All) == 0)
            return "clean";

        var names = "";
        if ((flags & FrameResourceTableDirtyFlags.Textures) != 0) names += "textures, ";
        if ((flags & FrameResourceTableDirtyFlags.Transforms) != 0) names += "transforms, ";
        if ((flags & FrameResourceTableDirtyFlags.ClipAreas) != 0) names += "clip areas, ";
        if ((flags & FrameResourceTableDirtyFlags.BlendColors) != 0) names += "blend colors, ";
        if ((flags & FrameResourceTableDirtyFlags.Snapshots) != 0) names += "snapshots, ";
        if ((flags & FrameResourceTableDirtyFlags.RenderTargets) != 0) names += "render targets, ";
        return names.TrimEnd(',', ' ') + " changed";
    }

    /// <summary>
    /// Render targets show "RT #" plus the id; textures show their text form or "(disposed)" when
    /// no longer alive.
    /// </summary>
    private static string FormatTextureRef(PgTextureRef texture)
    {
        if (texture.Kind == PgTextureRefKind.RenderTarget)
            return "RT #" + texture.RenderTargetId.ToString(CultureInfo.InvariantCulture);
        return texture.Texture.IsAlive ? texture.Texture.ToString() : "(disposed)";
    }

    private static string FormatFont(PgFont font)
    {
        return font.IsAlive ? font.Name : "(none)";
    }

    /// <summary>
    /// Formats as "x, y  w x h" with at most one decimal: a rect at (12, 4.5) sized 100 by 20 gives
    /// "12, 4.5  100 x 20".
    /// </summary>
    private static string FormatRect(PgRect r)
    {
        return $"{r.X.ToString("0.#", CultureInfo.InvariantCulture)}, {r.Y.ToString("0.#", CultureInfo.InvariantCulture)}  {r.Width.ToString("0.#", CultureInfo.InvariantCulture)} x {r.Height.ToString("0.#", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Whole-number size text used in overlay labels, such as "100 x 20".
    /// </summary>
    private static string FormatSize(PgRect r)
    {
        return $"{r.Width.ToString("0", CultureInfo.InvariantCulture)} x {r.Height.ToString("0", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// One decimal by default; any other decimals value gives up to three, as used for UVs.
    /// </summary>
    private static string FormatVector(Vector2 v, int decimals = 1)
    {
        var format = decimals == 1 ? "0.#" : "0.###";
        return $"({v.X.ToString(format, CultureInfo.InvariantCulture)}, {v.Y.ToString(format, CultureInfo.InvariantCulture)})";
    }

    /// <summary>
    /// Prints identity as "identity" and a matrix with unit scale and no 2D shear as "translate (x,
    /// y)". Anything else shows the 2x2 part and the translation, such as "[2 0 / 0 2] + (5, 10)".
    /// </summary>
    private static string FormatMatrix(Matrix4x4 m)
    {
        if (m == Matrix4x4.Identity)
            return "identity";
        // Pure 2D translations show the translation only.
        if (m.M12 == 0 && m.M21 == 0 && m.M11 == 1 && m.M22 == 1 && m.M33 == 1)
            return "translate " + FormatVector(new Vector2(m.M41, m.M42));
        return
            $"[{m.M11.ToString("0.##", CultureInfo.InvariantCulture)} {m.M12.ToString("0.##", CultureInfo.InvariantCulture)} / {m.M21.ToString("0.##", CultureInfo.InvariantCulture)} {m.M22.ToString("0.##", CultureInfo.InvariantCulture)}] + {FormatVector(new Vector2(m.M41, m.M42))}";
    }

    /// <summary>
    /// Height of a table showing between 1 and visibleRows rows, plus header and 6 pixels of
    /// padding. Zero rows still reserve one row's height.
    /// </summary>
    private static float TableHeight(int rowCount, int visibleRows)
    {
        return Math.Clamp(rowCount, 1, visibleRows) * RowHeight + SectionHeaderHeight + 6;
    }
}
