/*
 * Shows a GUI's captured drawing-state snapshots as a table, with one row per snapshot and one
 * column per state property, next to a resizable details panel. On each Draw call it does these
 * steps in order. It resets the selection if a different GUI is being inspected. It trims the
 * column bitmask to the supported properties and splits it into single-bit properties. In
 * changes-only mode it also builds a list of visible rows that cache change masks. The table calls
 * static callbacks that receive a pointer to a context on the stack; they map display rows to
 * snapshot rows and write the selection back through it. Column visibility lives both in the
 * Columns bitmask and in the table's column flags, copied one way before drawing and back
 * afterwards.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Inspector for the selected GUI's state history.
/// </summary>
public unsafe partial struct StateDebugger
{
    private readonly partial struct StateCellValue
    {
        /// <summary>
        /// Readable is false only for placeholder text (empty for an out-of-range row,
        /// "(unavailable)" for data that can't be read); callers draw such cells in the warning
        /// colour and the row filter treats them as changed.
        /// </summary>
        public StateCellValue(string text, bool readable)
        {
            Text = text;
            Readable = readable;
        }
    }

    /// <summary>
    /// Creates the table model and default state columns.
    /// </summary>
    public static StateDebugger Create(ref DebuggerCreateContext context)
    {
        // SelectedSnapshotIndex starts at -1 (no selection); NormalizeSelectedSnapshot later moves
        // it to the last snapshot once rows exist.
        StateDebugger debugger = new()
        {
            Columns = GetDefaultColumns(),
            SelectedSnapshotIndex = -1,
            DetailsPanelWidth = DetailsDefaultWidth
        };

        // The table has to exist before the columns are added. Column order matters: index 0 is
        // the index column, and the next thirty AddStateColumn calls must stay in the same order
        // as the cases in GetStatePropForTableColumn.
        debugger.StateTable = context.CreateTable();

        ref Table table = ref debugger.StateTable;
        // Column 0 shows the snapshot's index. It is never tied to a property, and the visibility
        // sync always keeps it visible.
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"state.index" },
            Title = (TagId)"Index",
            Width = 70,
            MinWidth = 50
        });

        // Each call here adds table column n+1 for the property that GetStatePropForTableColumn
        // returns for n+1. For example, "Text color" is the eighth call here, so it becomes column
        // 7, which maps back to TextColor.
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ZIndex, "Z-index");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ClipArea, "Clip area");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.BlendColor, "Blend color");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.Transform, "Transform");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TextFontSize, "Text size");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TextFontHintingConfig, "Font hinting");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TextColor, "Text color");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ParagraphAdvanceAlign, "Para adv align");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ParagraphCrossAlign, "Para cross align");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TextAdvanceOffset, "Text adv offset");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TextCrossOffset, "Text cross offset");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.GlyphAdvanceOffset, "Glyph adv offset");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.WhitespaceAdvanceOffset, "Whitespace adv offset");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.BaselineCrossOffset, "Baseline cross offset");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ParagraphFirstLineAdvanceOffset, "Para first-line indent");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ParagraphBodyLineAdvanceOffset, "Para body indent");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TabAdvanceSize, "Tab advance size");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ParagraphCrossGap, "Para cross gap");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ParagraphJustifyMode, "Para justify");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.LineCrossSize, "Line cross size");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.LineLeadingTrimMode, "Leading trim");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.LineTruncation, "Line truncation");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.LineOverflowMode, "Line overflow");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TextFont, "Text font");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.TextLineBreakMode, "Line break mode");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.GuiMode, "GUI mode");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ScrollView, "Scroll view");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.InteractableNotificationGroup, "Interactable group");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.FocusNavigationScope, "Focus scope");
        AddStateColumn(ref debugger.StateTable, GuiState.StateProp.ScopeNodePointer, "Scope node pointer");

        // Hides every table column whose property is not in the default bitmask, so a new debugger
        // starts with the twelve default properties plus the index column.
        SyncTableVisibilityFromColumns(ref debugger);
        return debugger;
    }

    public void Dispose()
    {
        StateTable.Dispose();
        // Resetting the whole struct after disposing the table clears the columns, selection and
        // panel width as well. A later Draw then sees a null column pointer, and the visibility
        // syncs return early.
        this = default;
    }

    public static void DrawToolbar(ref StateDebugger debugger, Gui gui)
    {
        // Only the flag is flipped here. The visible-row list and the selection are rebuilt from
        // it on the next Draw.
        debugger.ShowOnlyChanges = PgDebuggerState.DrawToolbarToggle(gui, "Changes only", debugger.ShowOnlyChanges);
    }

    public static void Draw(ref StateDebugger debugger, Gui gui, Gui inspected)
    {
        // Runs before the allocation check, so switching to another GUI, or to none, always clears
        // the selection first.
        NormalizeInspectedGui(ref debugger, inspected);
        NormalizeColumnSettings(ref debugger);

        if (!inspected.IsAllocated)
        {
            // Clears the selection so that a stale snapshot index is not carried over once a GUI
            // becomes available again.
            debugger.SelectedSnapshotIndex = -1;
            DebuggerViewUi.DrawEmptyState(gui, "No selected GUI is available.");
            return;
        }

        // Computed once per draw. The header chip counts its set bits, and DrawStateRows expands
        // it into the list of single-property columns.
        GuiState.StateProp renderableColumns = GetRenderableColumns(debugger.Columns);
        using (gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter())
        {
            DebuggerViewUi.DrawInspectorHeader(gui,
                new DebuggerViewUi.InspectorHeaderArgs
                {
                    Title = "State",
                    ChipCount = 2,
                    Chip0 = new DebuggerViewUi.InspectorHeaderChipArgs
                    {
                        Label = "Snapshots",
                        Value = inspected.State.Snapshots.Count.ToString(),
                        ValueColor = gui.GetDebuggerColors().textPrimary
                    },
                    Chip1 = new DebuggerViewUi.InspectorHeaderChipArgs
                    {
                        Label = "Columns",
                        Value = DebuggerViewUi.CountBits((ulong)renderableColumns).ToString(),
                        ValueColor = gui.GetDebuggerColors().accent
                    }
                });

            // Returning inside the using block still leaves the layout node through its Dispose,
            // so the header stays and only the table area is replaced by the message.
            if (ShouldDrawEmptySnapshotState((int)inspected.State.Snapshots.Count))
            {
                DebuggerViewUi.DrawEmptyState(gui, "No state snapshots have been captured.");
                return;
            }

            // Checked after the snapshot count, so "no snapshots" wins when both are empty.
            if (ShouldDrawEmptyColumnState(renderableColumns))
            {
                DebuggerViewUi.DrawEmptyState(gui, "No state columns are selected.");
                return;
            }

            // Runs only when there is at least one snapshot and at least one supported column
            // selected.
            DrawStateRows(ref debugger, gui, inspected, renderableColumns);
        }
    }

    private static bool ShouldDrawEmptySnapshotState(int snapshotCount)
    {
        return snapshotCount <= 0;
    }

    private static bool ShouldDrawEmptyColumnState(GuiState.StateProp columns)
    {
        return GetRenderableColumns(columns) == 0;
    }

    private static void NormalizeInspectedGui(ref StateDebugger debugger, Gui inspected)
    {
        // Selection persists while the same GUI stays inspected. Any change of GUI drops it,
        // because snapshot indices of different GUIs are unrelated.
        if (debugger.InspectedGui == inspected)
            return;

        debugger.InspectedGui = inspected;
        debugger.SelectedSnapshotIndex = -1;
    }

    private static void DrawStateRows(ref StateDebugger debugger, Gui gui, Gui inspected, GuiState.StateProp renderableColumns)
    {
        // The capacity of 64 covers every bit the 64-bit mask can hold. Count is reset because the
        // storage may hand back an array that was filled earlier.
        View<GuiState.StateProp> props = gui.Storage.GetArray<GuiState.StateProp>(64);
        props.Count = 0;
        // Peels off set bits from lowest to highest. ~mask + 1 is the two's-complement negation,
        // so mask & -mask isolates the lowest bit, and mask &= mask - 1 clears it. For example,
        // mask 0b1101000 yields 0b1000, then 0b100000, then 0b1000000. Props therefore come out in
        // ascending bit order.
        for (ulong mask = (ulong)renderableColumns; mask != 0UL; mask &= mask - 1UL)
        {
            ulong bit = mask & (~mask + 1UL);
            props[props.Count++] = (GuiState.StateProp)bit;
        }

        View<StateVisibleRow> visibleRows = default;
        // Without changes-only mode every snapshot is a display row, and a display row index
        // equals a snapshot index.
        int displayRowCount = (int)inspected.State.Snapshots.Count;
        if (ShouldBuildVisibleRowIndex(debugger.ShowOnlyChanges))
        {
            // Sized for the worst case, where every snapshot has a change. Each entry records the
            // snapshot it stands for plus masks of properties already compared and found changed;
            // DrawStateCell reuses these masks.
            visibleRows = gui.Storage.GetArray<StateVisibleRow>((int)inspected.State.Snapshots.Count);
            visibleRows.Count = 0;
            for (int snapshotRow = 0; snapshotRow < inspected.State.Snapshots.Count; ++snapshotRow)
            {
                StateVisibleRow visibleRow = BuildVisibleStateRow(inspected, props, snapshotRow, debugger.ShowOnlyChanges);
                if (visibleRow.ShouldDraw)
                    visibleRows[visibleRows.Count++] = visibleRow;
            }

            displayRowCount = (int)visibleRows.Count;
        }

        // Must run after the visible rows are built, so that in changes-only mode the selection
        // can be moved onto a row that is actually shown.
        NormalizeSelectedSnapshot(ref debugger, (int)inspected.State.Snapshots.Count, visibleRows, debugger.ShowOnlyChanges);
        // Pushes the Columns bitmask into the table before drawing, so the table lays out only the
        // selected columns.
        SyncTableVisibilityFromColumns(ref debugger);
        // The callbacks reach the debugger through a raw pointer, so it is pinned for the whole
        // table draw. The context lives on this stack frame and is valid only while Draw runs,
        // which is why its address can go into UserData.
        fixed (StateDebugger* debuggerPtr = &debugger)
        {
            StateTableDrawContext tableContext = new()
            {
                Debugger = debuggerPtr,
                Inspected = inspected,
                Props = props,
                VisibleRows = visibleRows
            };
            using (gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter())
            {
                float availableWidth = gui.CurrentNode.Rect.Width;
                // Below 648 pixels of width the details panel and its splitter are left out and
                // the table takes the whole row.
                bool showDetails = availableWidth >= 648f;
                // The width is fixed before the nodes are created, because the details node is
                // sized in pixels while the table node expands into whatever remains.
                float detailsWidth = showDetails ? ResolveDetailsPanelWidth(ref debugger, availableWidth) : 0f;
                LayoutNode tableNode = gui.Node(Size.Expand(), Size.Expand());
                LayoutNode splitterNode = showDetails ? DebuggerVerticalSplitter.Node(gui) : default;
                LayoutNode detailsNode = showDetails ? gui.Node(Size.Pixels(detailsWidth), Size.Expand()) : default;

                using (tableNode.Enter())
                {
                    // The callbacks run during this call and may change SelectedSnapshotIndex
                    // through the pinned pointer. The details panel below is drawn after it and
                    // reads the updated selection in the same frame.
                    debugger.StateTable.Draw(gui,
                        new Table.DrawArgs
                        {
                            UserData = (nint)Unsafe.AsPointer(ref tableContext),
                            RowCount = displayRowCount,
                            RowHeight = RowHeight,
                            AlternatingRows = true,
                            IsRowSelected = &IsStateRowSelected,
                            OnRowPressed = &OnStateRowPressed,
                            DrawCell = &DrawStateCell,
                            OnKeyDown = &OnStateTableKeyDown
                        });
                }

                if (showDetails)
                {
                    // Drawn after the table so that a resize changes DetailsPanelWidth.
                    // ResolveDetailsPanelWidth clamps that new width on the next draw.
                    DrawDetailsSplitter(gui, splitterNode, ref debugger, availableWidth);
                    using (detailsNode.Enter())
                    using (DebuggerScrollView.EnterVertical(gui, gui.GetDebuggerColors().surface))
                        DrawStateDetails(gui, inspected, props, debugger.SelectedSnapshotIndex);
                }
            }
        }

        // Reads visibility back after drawing, so column toggles made through the table during
        // this frame end up in the Columns bitmask.
        SyncColumnsFromTableVisibility(ref debugger);
    }

    private static float ResolveDetailsPanelWidth(ref StateDebugger debugger, float availableWidth)
    {
        // Leaves TableMinWidth plus 8 pixels for the table, the same 8 that DrawDetailsSplitter
        // subtracts, and never goes below zero.
        float maxBySpace = MathF.Max(0f, availableWidth - TableMinWidth - 8f);
        float maxWidth = MathF.Min(DetailsMaxWidth, maxBySpace);
        // Caps the minimum at 70% of the width after the 8 pixels. At the 648-pixel threshold this
        // is 640 * 0.7 = 448, so the minimum becomes DetailsMinWidth or 448, whichever is smaller.
        float minWidth = MathF.Min(DetailsMinWidth, MathF.Max(0f, availableWidth - 8f) * 0.7f);
        // When the space is too tight for both limits, the minimum wins, so the panel keeps at
        // least minWidth even if the table gets less than TableMinWidth.
        if (maxWidth < minWidth)
            maxWidth = minWidth;

        // A zero or negative width, such as the one left after Dispose resets the struct, falls
        // back to the default before clamping.
        if (debugger.DetailsPanelWidth <= 0f)
            debugger.DetailsPanelWidth = DetailsDefaultWidth;

        // The clamped value is written back, so the stored width always fits the last known
        // available width.
        debugger.DetailsPanelWidth = PgMath.Clamp(debugger.DetailsPanelWidth, minWidth, maxWidth);
        return debugger.DetailsPanelWidth;
    }

    private static void DrawDetailsSplitter(Gui gui, LayoutNode splitter, ref StateDebugger debugger, float availableWidth)
    {
        // Both values are measured on the table side of the splitter. The first is the table's
        // current width (the space left after the panel and 8 pixels). The second is the smallest
        // table width allowed, which is TableMinWidth, or larger when DetailsMaxWidth would
        // otherwise be exceeded.
        float maxDetailsWidth = MathF.Max(0f, availableWidth - 8f - debugger.DetailsPanelWidth);
        float minDetailsWidth = MathF.Max(TableMinWidth, availableWidth - 8f - DetailsMaxWidth);
        if (DebuggerVerticalSplitter.Draw(
                gui,
                splitter,
                "StateDebuggerSplitter",
                gui.CurrentNode.Rect,
                maxDetailsWidth,
                minDetailsWidth,
                DetailsMinWidth,
                out float resizedDetailsWidth))
        {
            // The splitter returns a table-side width, which is turned back into a panel width.
            // For example, with 1000 available and a result of 700, the panel becomes 1000 - 8 -
            // 700 = 292.
            debugger.DetailsPanelWidth = availableWidth - 8f - resizedDetailsWidth;
        }
    }

    private static void NormalizeSelectedSnapshot(ref StateDebugger debugger, int snapshotCount, View<StateVisibleRow> visibleRows, bool showOnlyChanges)
    {
        // With no snapshots, -1 is the only valid selection.
        if (snapshotCount <= 0)
        {
            debugger.SelectedSnapshotIndex = -1;
            return;
        }

        // An out-of-range or cleared selection moves to the newest snapshot. With 5 snapshots, -1
        // becomes 4.
        if (debugger.SelectedSnapshotIndex < 0 || debugger.SelectedSnapshotIndex >= snapshotCount)
            debugger.SelectedSnapshotIndex = snapshotCount - 1;

        // In full mode every snapshot is a row, so any in-range index is visible. In changes-only
        // mode the index must also be one of the listed rows.
        if (!showOnlyChanges || ContainsSnapshotRow(visibleRows, debugger.SelectedSnapshotIndex))
            return;

        // A hidden selection moves to the last visible snapshot. For example, if rows {0, 2} are
        // visible and 4 is selected, the selection becomes 2. Snapshot 0 is always listed, so the
        // fallback to the last snapshot only applies to an empty list.
        debugger.SelectedSnapshotIndex = visibleRows.Count > 0 ? visibleRows[visibleRows.Count - 1].SnapshotRow : snapshotCount - 1;
    }

    private static bool ShouldBuildVisibleRowIndex(bool showOnlyChanges)
    {
        return showOnlyChanges;
    }

    private static bool ShouldReadStateValueForCell(bool showOnlyChanges, bool changed)
    {
        // In changes-only mode an unchanged cell is drawn empty without reading its value, which
        // skips formatting strings for most cells.
        return !showOnlyChanges || changed;
    }

    /// <summary>
    /// Linear search over the visible rows. They are in ascending snapshot order, but nothing here
    /// relies on that.
    /// </summary>
    private static bool ContainsSnapshotRow(View<StateVisibleRow> visibleRows, int snapshotRow)
    {
        for (int i = 0; i < visibleRows.Count; ++i)
        {
            if (visibleRows[i].SnapshotRow == snapshotRow)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Maps a table row to a snapshot index and returns -1 for a missing context, a negative row,
    /// or a row past the visible list. Full mode is an identity map; changes-only mode looks the
    /// row up in the visible rows.
    /// </summary>
    private static int ResolveSnapshotRow(StateTableDrawContext* context, int rowIndex)
    {
        if (context == null || context->Debugger == null || rowIndex < 0)
            return -1;

        if (context->Debugger->ShowOnlyChanges)
        {
            if (rowIndex >= context->VisibleRows.Count)
                return -1;

            return context->VisibleRows[rowIndex].SnapshotRow;
        }

        return rowIndex;
    }

    /// <summary>
    /// The inverse of ResolveSnapshotRow. It returns -1 when the snapshot is hidden in changes-only
    /// mode, which the key handler treats as "start from the last row".
    /// </summary>
    private static int FindDisplayRowForSnapshot(StateTableDrawContext* context, int snapshotRow)
    {
        if (context == null || context->Debugger == null || snapshotRow < 0)
            return -1;

        if (!context->Debugger->ShowOnlyChanges)
            return snapshotRow;

        for (int i = 0; i < context->VisibleRows.Count; ++i)
        {
            if (context->VisibleRows[i].SnapshotRow == snapshotRow)
                return i;
        }

        return -1;
    }

    private static bool IsStateRowSelected(nint userData, int rowIndex)
    {
        StateTableDrawContext* context = (StateTableDrawContext*)userData;
        int snapshotRow = ResolveSnapshotRow(context, rowIndex);
        // A row that resolves to -1 never matches, because NormalizeSelectedSnapshot never leaves
        // the selection negative while snapshots exist.
        return context != null && context->Debugger != null && snapshotRow == context->Debugger->SelectedSnapshotIndex;
    }

    private static void OnStateRowPressed(nint userData, int rowIndex)
    {
        StateTableDrawContext* context = (StateTableDrawContext*)userData;
        int snapshotRow = ResolveSnapshotRow(context, rowIndex);
        if (context == null || context->Debugger == null || snapshotRow < 0)
            return;

        // Stores the snapshot index, not the display row, so the selection survives toggling
        // changes-only mode as long as that snapshot stays visible.
        context->Debugger->SelectedSnapshotIndex = snapshotRow;
    }

    private static void OnStateTableKeyDown(nint userData, Key key, bool shift)
    {
        StateTableDrawContext* context = (StateTableDrawContext*)userData;
        if (context == null || context->Debugger == null)
            return;

        // Navigation works in display rows. In changes-only mode this is the size of the filtered
        // list, otherwise the snapshot count.
        int displayRowCount = context->Debugger->ShowOnlyChanges ? (int)context->VisibleRows.Count : (int)context->Inspected.State.Snapshots.Count;
        if (displayRowCount <= 0)
            return;

        int displayRow = FindDisplayRowForSnapshot(context, context->Debugger->SelectedSnapshotIndex);
        // A selection that is not shown moves from the last display row, so ArrowDown then stays
        // on the last row.
        if (displayRow < 0)
            displayRow = displayRowCount - 1;

        switch (key)
        {
            case Key.ArrowUp: displayRow -= 1; break;
            case Key.ArrowDown: displayRow += 1; break;
            case Key.PageUp: displayRow -= 10; break;
            case Key.PageDown: displayRow += 10; break;
            case Key.Home: displayRow = 0; break;
            case Key.End: displayRow = displayRowCount - 1; break;
            // Any other key leaves the selection unchanged.
            default: return;
        }

        // The clamp keeps jumps inside the rows. For example, with 3 visible rows and display row
        // 1, PageDown gives 11, which clamps to 2.
        displayRow = PgMath.Clamp(displayRow, 0, displayRowCount - 1);
        int snapshotRow = ResolveSnapshotRow(context, displayRow);
        if (snapshotRow >= 0)
            context->Debugger->SelectedSnapshotIndex = snapshotRow;
    }

    private static StateVisibleRow BuildVisibleStateRow(Gui inspected, View<GuiState.StateProp> props, int rowIndex, bool showOnlyChanges)
    {
        StateVisibleRow visibleRow = new() { SnapshotRow = rowIndex };
        // Snapshot 0 has no predecessor, so it is always drawn. Full mode draws every row without
        // comparing anything, and leaves both masks empty for later lazy filling.
        if (!showOnlyChanges || rowIndex == 0)
        {
            visibleRow.ShouldDraw = true;
            if (rowIndex == 0)
            {
                // The first snapshot counts every supported property as both computed and changed,
                // so all of its cells read and show their value highlighted as changed.
                visibleRow.ComputedChangeProps = GetRenderableColumns(GuiState.StateProp.ZIndex
                    | GuiState.StateProp.ClipArea
                    | GuiState.StateProp.BlendColor
                    | GuiState.StateProp.Transform
                    | GuiState.StateProp.TextFontSize
                    | GuiState.StateProp.TextFontHintingConfig
                    | GuiState.StateProp.TextColor
                    | GuiState.StateProp.ParagraphAdvanceAlign
                    | GuiState.StateProp.ParagraphCrossAlign
                    | GuiState.StateProp.TextFont
                    | GuiState.StateProp.InteractableNotificationGroup
                    | GuiState.StateProp.FocusNavigationScope
                    | GuiState.StateProp.TextLineBreakMode
                    | GuiState.StateProp.GuiMode
                    | GuiState.StateProp.ScrollView
                    | GuiState.StateProp.TextAdvanceOffset
                    | GuiState.StateProp.TextCrossOffset
                    | GuiState.StateProp.GlyphAdvanceOffset
                    | GuiState.StateProp.WhitespaceAdvanceOffset
                    | GuiState.StateProp.BaselineCrossOffset
                    | GuiState.StateProp.ParagraphFirstLineAdvanceOffset
                    | GuiState.StateProp.ParagraphBodyLineAdvanceOffset
                    | GuiState.StateProp.TabAdvanceSize
                    | GuiState.StateProp.ParagraphCrossGap
                    | GuiState.StateProp.ParagraphJustifyMode
                    | GuiState.StateProp.LineCrossSize
                    | GuiState.StateProp.LineLeadingTrimMode
                    | GuiState.StateProp.LineTruncation
                    | GuiState.StateProp.LineOverflowMode
                    | GuiState.StateProp.ScopeNodePointer);
                visibleRow.ChangedProps = visibleRow.ComputedChangeProps;
            }
            return visibleRow;
        }

        // Compares every selected property eagerly. The row is kept if any one differs from the
        // previous snapshot. Marking each property as computed lets DrawStateCell reuse the result
        // instead of comparing again.
        for (int i = 0; i < props.Count; i++)
        {
            GuiState.StateProp prop = props[i];
            bool changed = HasSnapshotValueChanged(inspected, rowIndex, prop);
            visibleRow.ComputedChangeProps |= prop;
            if (changed)
            {
                visibleRow.ChangedProps |= prop;
                visibleRow.ShouldDraw = true;
            }
        }

        return visibleRow;
    }

    /// <summary>
    /// Gives the same answer as the ShouldDraw flag from BuildVisibleStateRow, but without caching
    /// any change masks.
    /// </summary>
    private static bool ShouldDrawStateRow(Gui inspected, View<GuiState.StateProp> props, int rowIndex, bool showOnlyChanges)
    {
        if (!showOnlyChanges || rowIndex == 0)
            return true;

        for (int i = 0; i < props.Count; ++i)
        {
            if (HasSnapshotValueChanged(inspected, rowIndex, props[i]))
                return true;
        }

        return false;
    }

    private static bool ShouldDrawStateRow(int rowIndex, ReadOnlySpan<string> currentValues, ReadOnlySpan<string> previousValues, bool showOnlyChanges)
    {
        if (!showOnlyChanges || rowIndex == 0)
            return true;

        // Only positions present in both spans are compared, so extra trailing values in the
        // longer span never make a row visible.
        int count = PgMath.Min(currentValues.Length, previousValues.Length);
        for (int i = 0; i < count; ++i)
        {
            if (!string.Equals(currentValues[i], previousValues[i], StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static bool ShouldDrawStateRow(int rowIndex, ReadOnlySpan<StateCellValue> currentValues, ReadOnlySpan<StateCellValue> previousValues, bool showOnlyChanges)
    {
        if (!showOnlyChanges || rowIndex == 0)
            return true;

        int count = PgMath.Min(currentValues.Length, previousValues.Length);
        for (int i = 0; i < count; ++i)
        {
            StateCellValue currentValue = currentValues[i];
            StateCellValue previousValue = previousValues[i];
            // A value that can't be read on either side counts as a change, so rows with damaged
            // or missing data stay visible when filtering.
            if (!currentValue.Readable || !previousValue.Readable || !string.Equals(currentValue.Text, previousValue.Text, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static StateCellValue SafeReadValue(Gui inspected, int rowIndex, GuiState.StateProp prop)
    {
        // An out-of-range row yields an empty, unreadable cell instead of indexing past the list.
        if (rowIndex < 0 || rowIndex >= inspected.State.Snapshots.Count)
            return new StateCellValue(string.Empty, readable: false);

        GuiStateSnapShot snapshot = inspected.State.Snapshots[rowIndex];
        // Checks the property's stored range against the bytes actually written to the shared
        // snapshot buffer before formatting anything.
        if (!IsSnapshotValueReadable(snapshot, prop, inspected.State.SnapshotDataBuffer.Position))
            return new StateCellValue("(unavailable)", readable: false);

        return new StateCellValue(snapshot.GetValueStringForProperty(inspected.State, prop), readable: true);
    }

    private static void DrawStateDetails(Gui gui, Gui inspected, View<GuiState.StateProp> props, int snapshotIndex)
    {
        // The selection is checked again here because the GUI's snapshot list can hold fewer
        // entries than the stored index.
        if (snapshotIndex < 0 || snapshotIndex >= inspected.State.Snapshots.Count)
        {
            DebuggerViewUi.DrawEmptyState(gui, "Select a state snapshot to inspect.");
            return;
        }

        DebuggerViewUi.DrawDetailSectionHeader(gui, "Selected snapshot");
        DebuggerViewUi.DrawKeyValueRow(gui, "Index", snapshotIndex.ToString());
        DebuggerViewUi.DrawKeyValueRow(gui, "Properties", props.Count.ToString());

        // Counts changes against the previous snapshot across the columns shown in the table.
        // Snapshot 0 counts all of them as changed.
        int changedCount = CountChangedProps(inspected, props, snapshotIndex);
        DebuggerViewUi.DrawKeyValueRow(gui, "Changed", $"{changedCount} / {props.Count}");

        DebuggerViewUi.DrawDetailSectionHeader(gui, "Values");
        if (props.Count == 0)
        {
            DebuggerViewUi.DrawMutedLine(gui, "No state properties are visible.");
            return;
        }

        for (int p = 0; p < props.Count; ++p)
        {
            GuiState.StateProp prop = props[p];
            bool changed = HasSnapshotValueChanged(inspected, snapshotIndex, prop);
            StateCellValue cell = SafeReadValue(inspected, snapshotIndex, prop);
            // The colour priority is: unreadable shows as a warning, changed shows as success, and
            // anything else uses the secondary text colour. The table cells follow the same order.
            PgColor color = !cell.Readable ? gui.GetDebuggerColors().warning
                : changed ? gui.GetDebuggerColors().success
                : gui.GetDebuggerColors().textSecondary;
            DebuggerViewUi.DrawKeyValueRow(gui, GetStatePropLabel(prop), cell.Text, color, keyWidth: 122f);
        }
    }

    private static int CountChangedProps(Gui inspected, View<GuiState.StateProp> props, int snapshotIndex)
    {
        int result = 0;
        for (int p = 0; p < props.Count; ++p)
        {
            if (HasSnapshotValueChanged(inspected, snapshotIndex, props[p]))
                result++;
        }

        return result;
    }

    private static void DrawStateCell(
        Gui gui,
        nint userData,
        int rowIndex,
        int columnIndex,
        bool rowHovered,
        bool rowSelected,
        Interactable rowInteractable)
    {
        // The context pointer comes from DrawStateRows and is used without a null check, unlike
        // the other callbacks.
        StateTableDrawContext* context = (StateTableDrawContext*)userData;
        _ = rowHovered;
        _ = rowSelected;

        if (rowIndex < 0)
            return;

        StateVisibleRow* visibleRow = null;
        int snapshotRow = ResolveSnapshotRow(context, rowIndex);
        if (snapshotRow < 0 || snapshotRow >= context->Inspected.State.Snapshots.Count)
            return;

        // In changes-only mode rowIndex is a display row, so the cached masks are looked up by
        // rowIndex, while the values are read through snapshotRow.
        if (context->Debugger->ShowOnlyChanges)
            visibleRow = context->VisibleRows.GetPtr(rowIndex);

        if (columnIndex == 0)
        {
            DrawStateTableCell(gui, rowInteractable, snapshotRow.ToString(), gui.GetDebuggerColors().textMuted);
            return;
        }

        // Columns beyond the thirty mapped properties yield 0 and draw nothing.
        GuiState.StateProp prop = GetStatePropForTableColumn(columnIndex);
        if (prop == 0)
            return;

        // Changes-only mode reuses the masks that BuildVisibleStateRow already filled. Full mode
        // compares the bytes on every draw.
        bool changed = visibleRow != null
            ? GetOrComputeSnapshotValueChanged(context->Inspected, visibleRow, prop)
            : HasSnapshotValueChanged(context->Inspected, snapshotRow, prop);
        if (!ShouldReadStateValueForCell(context->Debugger->ShowOnlyChanges, changed))
        {
            DrawStateTableCell(gui, rowInteractable, string.Empty, gui.GetDebuggerColors().textMuted);
            return;
        }

        StateCellValue cell = SafeReadValue(context->Inspected, snapshotRow, prop);
        DrawStateTableCell(gui, rowInteractable, cell.Text, !cell.Readable ? gui.GetDebuggerColors().warning
            : changed ? gui.GetDebuggerColors().success
            : gui.GetDebuggerColors().textSecondary);
    }

    private static void DrawStateTableCell(Gui gui, Interactable rowInteractable, string text, PgColor color)
    {
        // Cells use a fixed 10-point size without wrapping or breaking, so long values are cut at
        // the column edge and don't grow the row.
        gui.SetTextSize(10f);
        gui.SetTextColor(color);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        DebuggerText.DrawSelectableCellText(gui, text ?? string.Empty, rowInteractable);
    }

    private static void AddStateColumn(ref Table table, GuiState.StateProp prop, string title)
    {
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)$"state.{prop}" },
            Title = (TagId)title,
            Width = 180,
            MinWidth = 96
        });
    }

    private static string GetStatePropLabel(GuiState.StateProp prop)
    {
        // Labels repeat the column titles from Create. Anything unlisted falls back to the enum's
        // name.
        return prop switch
        {
            GuiState.StateProp.ZIndex => "Z-index",
            GuiState.StateProp.ClipArea => "Clip area",
            GuiState.StateProp.BlendColor => "Blend color",
            GuiState.StateProp.Transform => "Transform",
            GuiState.StateProp.TextFontSize => "Text size",
            GuiState.StateProp.TextFontHintingConfig => "Font hinting",
            GuiState.StateProp.TextColor => "Text color",
            GuiState.StateProp.ParagraphAdvanceAlign => "Para adv align",
            GuiState.StateProp.ParagraphCrossAlign => "Para cross align",
            GuiState.StateProp.TextAdvanceOffset => "Text adv offset",
            GuiState.StateProp.TextCrossOffset => "Text cross offset",
            GuiState.StateProp.GlyphAdvanceOffset => "Glyph adv offset",
            GuiState.StateProp.WhitespaceAdvanceOffset => "Whitespace adv offset",
            GuiState.StateProp.BaselineCrossOffset => "Baseline cross offset",
            GuiState.StateProp.ParagraphFirstLineAdvanceOffset => "Para first-line indent",
            GuiState.StateProp.ParagraphBodyLineAdvanceOffset => "Para body indent",
            GuiState.StateProp.TabAdvanceSize => "Tab advance size",
            GuiState.StateProp.ParagraphCrossGap => "Para cross gap",
            GuiState.StateProp.ParagraphJustifyMode => "Para justify",
            GuiState.StateProp.LineCrossSize => "Line cross size",
            GuiState.StateProp.LineLeadingTrimMode => "Leading trim",
            GuiState.StateProp.LineTruncation => "Line truncation",
            GuiState.StateProp.LineOverflowMode => "Line overflow",
            GuiState.StateProp.TextFont => "Text font",
            GuiState.StateProp.TextLineBreakMode => "Line break mode",
            GuiState.StateProp.GuiMode => "GUI mode",
            GuiState.StateProp.ScrollView => "Scroll view",
            GuiState.StateProp.InteractableNotificationGroup => "Interactable group",
            GuiState.StateProp.FocusNavigationScope => "Focus scope",
            GuiState.StateProp.ScopeNodePointer => "Scope node pointer",
            _ => prop.ToString()
        };
    }

    private static void SyncTableVisibilityFromColumns(ref StateDebugger debugger)
    {
        // A null column pointer means the table was never created or has been disposed, so there
        // is nothing to sync.
        if (debugger.StateTable.Columns.Ptr == null)
            return;

        for (int column = 0; column < debugger.StateTable.Columns.Count; ++column)
        {
            GuiState.StateProp prop = GetStatePropForTableColumn(column);
            // Column 0 always stays visible. Any column whose index maps to no property is hidden.
            debugger.StateTable.Columns[column].IsVisible = column == 0 || (prop != 0 && (debugger.Columns & prop) != 0);
        }
    }

    private static void SyncColumnsFromTableVisibility(ref StateDebugger debugger)
    {
        if (debugger.StateTable.Columns.Ptr == null)
            return;

        GuiState.StateProp columns = 0;
        // Starts at 1 to skip the index column. The rebuilt mask is then trimmed to the supported
        // properties.
        for (int column = 1; column < debugger.StateTable.Columns.Count; ++column)
        {
            if (!debugger.StateTable.Columns[column].IsVisible)
                continue;

            columns |= GetStatePropForTableColumn(column);
        }

        debugger.Columns = NormalizeColumns(columns);
    }

    private static GuiState.StateProp GetStatePropForTableColumn(int columnIndex)
    {
        // Must match the order in which Create adds the columns. Index 0 (the index column) and
        // out-of-range indices return 0.
        return columnIndex switch
        {
            1 => GuiState.StateProp.ZIndex,
            2 => GuiState.StateProp.ClipArea,
            3 => GuiState.StateProp.BlendColor,
            4 => GuiState.StateProp.Transform,
            5 => GuiState.StateProp.TextFontSize,
            6 => GuiState.StateProp.TextFontHintingConfig,
            7 => GuiState.StateProp.TextColor,
            8 => GuiState.StateProp.ParagraphAdvanceAlign,
            9 => GuiState.StateProp.ParagraphCrossAlign,
            10 => GuiState.StateProp.TextAdvanceOffset,
            11 => GuiState.StateProp.TextCrossOffset,
            12 => GuiState.StateProp.GlyphAdvanceOffset,
            13 => GuiState.StateProp.WhitespaceAdvanceOffset,
            14 => GuiState.StateProp.BaselineCrossOffset,
            15 => GuiState.StateProp.ParagraphFirstLineAdvanceOffset,
            16 => GuiState.StateProp.ParagraphBodyLineAdvanceOffset,
            17 => GuiState.StateProp.TabAdvanceSize,
            18 => GuiState.StateProp.ParagraphCrossGap,
            19 => GuiState.StateProp.ParagraphJustifyMode,
            20 => GuiState.StateProp.LineCrossSize,
            21 => GuiState.StateProp.LineLeadingTrimMode,
            22 => GuiState.StateProp.LineTruncation,
            23 => GuiState.StateProp.LineOverflowMode,
            24 => GuiState.StateProp.TextFont,
            25 => GuiState.StateProp.TextLineBreakMode,
            26 => GuiState.StateProp.GuiMode,
            27 => GuiState.StateProp.ScrollView,
            28 => GuiState.StateProp.InteractableNotificationGroup,
            29 => GuiState.StateProp.FocusNavigationScope,
            30 => GuiState.StateProp.ScopeNodePointer,
            _ => 0
        };
    }

    private static GuiState.StateProp GetDefaultColumns()
    {
        // Twelve of the thirty supported properties are shown by default. The rest can be turned
        // on through the table's column visibility.
        return GuiState.StateProp.ZIndex
            | GuiState.StateProp.ClipArea
            | GuiState.StateProp.BlendColor
            | GuiState.StateProp.Transform
            | GuiState.StateProp.TextFontSize
            | GuiState.StateProp.TextColor
            | GuiState.StateProp.TextFont
            | GuiState.StateProp.InteractableNotificationGroup
            | GuiState.StateProp.FocusNavigationScope
            | GuiState.StateProp.GuiMode
            | GuiState.StateProp.ScrollView
            | GuiState.StateProp.ScopeNodePointer;
    }

    private static GuiState.StateProp GetRenderableColumns(GuiState.StateProp columns)
    {
        return NormalizeColumns(columns);
    }

    private static GuiState.StateProp GetSupportedColumns()
    {
        // The same thirty properties that have table columns. NormalizeColumns masks with this
        // set, so bits for anything else are dropped.
        return GuiState.StateProp.ZIndex
            | GuiState.StateProp.ClipArea
            | GuiState.StateProp.BlendColor
            | GuiState.StateProp.Transform
            | GuiState.StateProp.TextFontSize
            | GuiState.StateProp.TextFontHintingConfig
            | GuiState.StateProp.TextColor
            | GuiState.StateProp.ParagraphAdvanceAlign
            | GuiState.StateProp.ParagraphCrossAlign
            | GuiState.StateProp.TextFont
            | GuiState.StateProp.InteractableNotificationGroup
            | GuiState.StateProp.FocusNavigationScope
            | GuiState.StateProp.TextLineBreakMode
            | GuiState.StateProp.GuiMode
            | GuiState.StateProp.ScrollView
            | GuiState.StateProp.TextAdvanceOffset
            | GuiState.StateProp.TextCrossOffset
            | GuiState.StateProp.GlyphAdvanceOffset
            | GuiState.StateProp.WhitespaceAdvanceOffset
            | GuiState.StateProp.BaselineCrossOffset
            | GuiState.StateProp.ParagraphFirstLineAdvanceOffset
            | GuiState.StateProp.ParagraphBodyLineAdvanceOffset
            | GuiState.StateProp.TabAdvanceSize
            | GuiState.StateProp.ParagraphCrossGap
            | GuiState.StateProp.ParagraphJustifyMode
            | GuiState.StateProp.LineCrossSize
            | GuiState.StateProp.LineLeadingTrimMode
            | GuiState.StateProp.LineTruncation
            | GuiState.StateProp.LineOverflowMode
            | GuiState.StateProp.ScopeNodePointer;
    }

    private static void NormalizeColumnSettings(ref StateDebugger debugger)
    {
        debugger.Columns = NormalizeColumns(debugger.Columns);
    }

    private static GuiState.StateProp NormalizeColumns(GuiState.StateProp columns)
    {
        return columns & GetSupportedColumns();
    }

    private static bool IsSnapshotValueReadable(GuiStateSnapShot snapshot, GuiState.StateProp prop, long snapshotDataBytes)
    {
        return DebuggerViewShared.IsSnapshotValueReadableForDisplay(snapshot, prop, snapshotDataBytes);
    }

    private static bool IsSnapshotValueRangeReadable(uint offset, int size, long snapshotDataBytes)
    {
        // Rejects the range when the buffer length is negative or the offset lies past the written
        // bytes. The subtraction in long then can't go negative. For example, offset 100 and size
        // 16 with 120 bytes gives 16 <= 20, which is readable; offset 110 gives 16 <= 10, which is
        // not.
        if (snapshotDataBytes < 0 || offset > (ulong)snapshotDataBytes)
            return false;

        return size <= snapshotDataBytes - offset;
    }

    private static bool HasSnapshotValueChanged(Gui inspected, int rowIndex, GuiState.StateProp prop)
    {
        // Snapshot 0 and any out-of-range index count as changed, so they are always treated as
        // worth showing.
        if (rowIndex <= 0 || rowIndex >= inspected.State.Snapshots.Count)
            return true;

        GuiStateSnapShot current = inspected.State.Snapshots[rowIndex];
        GuiStateSnapShot previous = inspected.State.Snapshots[rowIndex - 1];
        // A missing range on either side, or a different byte size, counts as a change without
        // comparing bytes.
        if (!TryGetSnapshotValueRange(current, prop, out uint currentOffset, out int currentSize)
            || !TryGetSnapshotValueRange(previous, prop, out uint previousOffset, out int previousSize)
            || currentSize != previousSize)
        {
            return true;
        }

        ArenaByteBuffer buffer = inspected.State.SnapshotDataBuffer;
        // Both ranges are checked against the written length of the shared buffer before any byte
        // is read.
        if (!IsSnapshotValueRangeReadable(currentOffset, currentSize, buffer.Position)
            || !IsSnapshotValueRangeReadable(previousOffset, previousSize, buffer.Position))
        {
            return true;
        }

        byte* currentPtr = (byte*)buffer.Ptr + currentOffset;
        byte* previousPtr = (byte*)buffer.Ptr + previousOffset;
        // Compares byte by byte, so two values are equal only if their stored bytes are identical.
        for (int i = 0; i < currentSize; ++i)
        {
            if (currentPtr[i] != previousPtr[i])
                return true;
        }

        return false;
    }

    private static bool GetOrComputeSnapshotValueChanged(Gui inspected, StateVisibleRow* row, GuiState.StateProp prop)
    {
        // ComputedChangeProps records which properties were already compared, and ChangedProps
        // records which of those differed. Each property is compared at most once per visible row
        // while that row list lives.
        if ((row->ComputedChangeProps & prop) == 0)
        {
            row->ComputedChangeProps |= prop;
            if (HasSnapshotValueChanged(inspected, row->SnapshotRow, prop))
                row->ChangedProps |= prop;
        }

        return (row->ChangedProps & prop) != 0;
    }

    private static bool TryGetSnapshotValueRange(GuiStateSnapShot snapshot, GuiState.StateProp prop, out uint offset, out int size)
    {
        return DebuggerViewShared.TryGetSnapshotValueRangeForDisplay(snapshot, prop, out offset, out size);
    }
}
