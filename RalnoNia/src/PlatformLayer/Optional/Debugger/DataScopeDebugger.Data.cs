/*
 * The Data Scopes tab's state, tree rows and details. The tree lists a gui's data scopes with what
 * each owns (layout nodes, interactables, storage entries, text layouts, memory); a row's counts are
 * worked out the first time a cell needs them. Observations remember, per scope, when it was first
 * and last seen and when it last became active or inactive, across frames. Pressing a row selects
 * its scope, pressing the selected row again opens or closes it; the arrow keys move the selection
 * and open or close the selected scope.
 */
using System.Runtime.InteropServices;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct DataScopeDebugger
{
    /// <summary>
    /// Row height and indent are in layout units; the name cell pushes each row's content right by
    /// Depth * IndentWidth, so a scope at depth 3 starts 42 units in.
    /// </summary>
    const float RowHeight = 22f;
    const float IndentWidth = 14f;
    const float TreeMinWidth = 320f;
    const float DetailsMinWidth = 280f;
    const int TempEntryLimit = 64;
    /// <summary>
    /// The same limit is passed to FormatScopeId for the tree's name column and the details Id row,
    /// so both show a long id cut the same way.
    /// </summary>
    const int MaxScopeBreadcrumbDisplayChars = 160;
    const string ScopeUnnamedText = "(unnamed)";

    public AllocationContext Allocator;
    public Gui InspectedGui;
    /// <summary>
    /// Both dictionaries are keyed by a scope's address, cast from its DataScope pointer.
    /// SetExpanded and DrawDetails touch them only once they are allocated.
    /// </summary>
    public ArenaDictionary<long, ScopeObservation> Observations;
    public ArenaDictionary<long, bool> ExpandedScopes;
    public Table ScopeTable;
    public Table TempEntryTable;
    public Table TextLayoutTable;
    public float SplitRatio;
    public bool ShowInactiveScopes;
    public bool ShowLayoutOverlay;
    public bool ShowInteractableOverlay;
    public bool IncludeDescendantsInOverlay;
    /// <summary>
    /// Holds the selected scope's address. It is matched against each row's Scope pointer, and zero
    /// or an address no row has selects nothing in the table.
    /// </summary>
    public nint SelectedScopePtr;
    /// <summary>
    /// DrawTableCell writes this whenever a cell of a hovered row is drawn.
    /// </summary>
    public nint HoveredScopePtr;

    /// <summary>
    /// Table callbacks get this struct's address as their userData and cast it back. Rows and
    /// RowCount must describe the rows the table is drawing, because rowIndex indexes Rows
    /// directly.
    /// </summary>
    struct DrawContext
    {
        public DataScopeDebugger* Debugger;
        public ScopeTreeRow* Rows;
        public int RowCount;
        public Gui Gui;
        public Gui Inspected;
    }

    delegate void TempEntryVisitor(ValueEntryHeader* header, uint sizeWithFooter, int regionIndex, long offset);

    private readonly partial struct TempEntrySummary
    {
        public readonly int ReadableEntryCount;
        public readonly int CorruptEntryCount;
        public readonly int TruncatedEntryCount;
        public readonly int FirstUnreadableRegionIndex;
        public readonly long FirstUnreadableOffset;
        public readonly uint FirstUnreadableSizeWithFooter;
    }

    /// <summary>
    /// The toggle is checked before the selection is written, so the first press on a row only
    /// selects it. A second press on the already selected row expands or collapses it, and only if
    /// it has children.
    /// </summary>
    private static void OnRowPressed(nint userData, int rowIndex)
    {
        var context = (DrawContext*)userData;
        ref var row = ref context->Rows[rowIndex];
        if (context->Debugger->SelectedScopePtr == (nint)row.Scope && row.HasChildren)
            SetExpanded(ref *context->Debugger, row.Scope, !row.IsExpanded);
        context->Debugger->SelectedScopePtr = (nint)row.Scope;
    }

    /// <summary>
    /// Finds the selected row by a linear scan over the rows. If the selected scope is not among
    /// them, row 0 is used as the starting point, so ArrowDown then selects row 1 and ArrowUp
    /// selects row 0.
    /// </summary>
    private static void OnKeyDown(nint userData, Key key, bool modifierHeld)
    {
        var context = (DrawContext*)userData;
        if (context->RowCount == 0)
            return;

        var selected = 0;
        for (var i = 0; i < context->RowCount; i++)
        {
            if ((nint)context->Rows[i].Scope == context->Debugger->SelectedScopePtr)
            {
                selected = i;
                break;
            }
        }

        ref var row = ref context->Rows[selected];
        switch (key)
        {
            case Key.ArrowUp:
                // Up and Down clamp at the ends, so ArrowUp on row 0 and ArrowDown on the last row
                // keep the same selection.
                context->Debugger->SelectedScopePtr = (nint)context->Rows[PgMath.Max(0, selected - 1)].Scope;
                break;
            case Key.ArrowDown:
                context->Debugger->SelectedScopePtr = (nint)context->Rows[PgMath.Min(context->RowCount - 1, selected + 1)].Scope;
                break;
            case Key.ArrowLeft:
                // Left first collapses an expanded row. Only on a collapsed or childless row does
                // it move the selection to the parent, and the root, whose parent is null, stays
                // selected.
                if (row.HasChildren && row.IsExpanded)
                    SetExpanded(ref *context->Debugger, row.Scope, false);
                else if (row.Scope->HierarchyParent != null)
                    context->Debugger->SelectedScopePtr = (nint)row.Scope->HierarchyParent;
                break;
            case Key.ArrowRight:
                // Right only expands; the selection stays on the same row.
                if (row.HasChildren)
                    SetExpanded(ref *context->Debugger, row.Scope, true);
                break;
        }
    }

    /// <summary>
    /// Set overwrites any earlier entry for the scope. If the dictionary was never allocated, the
    /// change is dropped and nothing is remembered.
    /// </summary>
    private static void SetExpanded(ref DataScopeDebugger debugger, DataScope* scope, bool expanded)
    {
        if (debugger.ExpandedScopes.IsAllocated)
            debugger.ExpandedScopes.Set((nint)scope, expanded, out _);
    }

    /// <summary>
    /// Text size, wrapping and colour are set before the switch, so every column uses them except
    /// the name cell, which sets its own. Inactive scopes draw in the muted colour. A column index
    /// above 9 draws nothing.
    /// </summary>
    private static void DrawTableCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered, bool rowSelected, Interactable rowInteractable)
    {
        var context = (DrawContext*)userData;
        ref var row = ref context->Rows[rowIndex];
        var scope = row.Scope;
        var colors = gui.GetDebuggerColors();
        if (rowHovered)
            context->Debugger->HoveredScopePtr = (nint)scope;

        gui.SetTextSize(10f);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetTextColor(IsActive(scope) ? colors.textSecondary : colors.textMuted);
        switch (columnIndex)
        {
            case 0:
                DrawScopeNameCell(gui, ref row, rowInteractable);
                return;
            case 1: DrawText(GetScopeState(scope)); return;
            case 2: DrawText(GetRowLayoutNodeCount(ref row).ToString()); return;
            case 3: DrawText(GetRowInteractableCount(ref row).ToString()); return;
            case 4: DrawText(GetRowTempEntryCount(ref row).ToString()); return;
            case 5: DrawText(GetRowTextLayoutCount(ref row).ToString()); return;
            case 6: DrawText(FormatBytes(GetRowMemoryBytes(ref row))); return;
            case 7: DrawText(GetRowChildCount(ref row).ToString()); return;
            case 8: DrawText(DescribeCleanup(scope)); return;
            // The age is clamped at zero, so an entered time ahead of the elapsed time shows 0.0s.
            // For example, elapsed 12.34 and last entered 10.0 give "2.3s ago".
            case 9: DrawText($"{PgMath.Max(0, context->Inspected.Time.Elapsed - scope->LastEnteredTime):0.0}s ago"); return;
        }

        void DrawText(string value) => DebuggerText.DrawSelectableCellText(gui, value, rowInteractable);
    }

    /// <summary>
    /// Lays the cell out left to right: guides, an indent spacer, the toggle or an empty 8x8 node,
    /// the status dot, an optional badge, then the name. The empty node keeps names of leaf rows
    /// aligned with those that have toggles.
    /// </summary>
    private static void DrawScopeNameCell(Gui gui, ref ScopeTreeRow row, Interactable rowInteractable)
    {
        using var cell = gui.Node(Size.Expand(), Size.Expand()).FlowX().Gap(4f).ContentAlignY(0.5f).Enter();
        DrawTreeGuides(gui, ref row, IndentWidth);
        gui.Node(row.Depth * IndentWidth, Size.Expand());
        if (row.HasChildren)
        {
            LayoutNode toggleCell = gui.Node(8f, 8f);
            using (toggleCell.Enter())
            {
                // The expanded and collapsed triangles are a quarter turn apart (5π/4 versus
                // 3π/4). Each is shifted by its own offset before rotating, so it sits in the 8x8
                // cell.
                SdShape shape = SdShape.RightTriangle(5.5f, 5.5f)
                    .Move(-1.2f, row.IsExpanded ? -1.9f : -1.5f)
                    .Rotate((Angle)(row.IsExpanded ? 5f * MathF.PI / 4f : 3f * MathF.PI / 4f));
                gui.DrawSdShape(toggleCell.Rect.Center, shape).SolidColor(gui.GetDebuggerColors().textMuted.WithAlpha(0.65f));
            }
        }
        else
        {
            gui.Node(8f, 8f);
        }

        DrawStatusDot(gui, row.Scope);
        if (row.Scope->StorageIsFaulty)
            DrawInlineBadge(gui, "faulty", gui.GetDebuggerColors().warning);
        gui.SetTextSize(11f);
        gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
        // The root scope, which has no parent, is shown as "Root" instead of its id.
        DebuggerText.DrawSelectableCellText(gui,
            row.Scope->HierarchyParent == null ? "Root" : FormatScopeId(row.Scope->Id.ToString(), MaxScopeBreadcrumbDisplayChars),
            rowInteractable);
    }

    /// <summary>
    /// With no scope selected, only the empty-state message is drawn.
    /// </summary>
    private static void DrawDetails(Gui gui, Gui inspected, ref DataScopeDebugger debugger, DataScope* scope)
    {
        if (scope == null)
        {
            DrawEmptyState(gui, "Select a data scope.");
            return;
        }

        using var _details = gui.Node(Size.Expand(), Size.Fit).FlowY().Padding(10f).Gap(4f).Enter();
        DrawSectionHeader(gui, "Data scope");
        DrawKeyValue(gui, "Path", BuildScopeBreadcrumb(scope), true);
        DrawKeyValue(gui, "Id", scope->HierarchyParent == null ? "Root" : FormatScopeId(scope->Id.ToString(), MaxScopeBreadcrumbDisplayChars));
        DrawKeyValue(gui, "Cleanup", DescribeCleanup(scope));
        DrawKeyValue(gui, "Children", scope->RB_ChildLookupTree->Count.ToString());
        DrawKeyValue(gui, "Memory", FormatBytes(ComputeScopeMemory(scope)));

        // The observation stays null when no observations are allocated or this scope has none
        // yet. DrawScopeStatusRows then receives null, and the Seen and Peak rows are left out.
        ScopeObservation* observation = null;
        if (debugger.Observations.IsAllocated)
            debugger.Observations.TryGetValue((nint)scope, out observation);
        DrawScopeStatusRows(gui, inspected, scope, observation);
        if (observation != null)
        {
            DrawKeyValue(gui, "Seen", $"{observation->SeenCount} frames, first at {observation->FirstSeenTime:0.###}s");
            DrawKeyValue(gui, "Peak memory", FormatBytes(observation->MaxObservedMemoryBytes));
            DrawKeyValue(gui, "Peak children", observation->MaxObservedChildren.ToString());
        }

        DrawOwnership(gui, scope);
        DrawTempData(gui, ref debugger, scope);
        DrawTextLayouts(gui, ref debugger, scope);
    }
}

/// <summary>
/// Each bit marks one count field of ScopeTreeRow whose value has been filled in. None means no
/// count has been worked out yet.
/// </summary>
[Flags]
public enum ScopeTreeRowMetrics
{
    None = 0,
    LayoutNodeCount = 1 << 0,
    InteractableCount = 1 << 1,
    TempEntryCount = 1 << 2,
    TextLayoutCount = 1 << 3,
    MemoryBytes = 1 << 4,
    ChildCount = 1 << 5,
}

public unsafe struct ScopeTreeRow
{
    public DataScope* Scope;
    public int Depth;
    public bool HasChildren;
    public bool HasNextSibling;
    public ulong AncestorContinuationMask;
    public bool IsExpanded;
    /// <summary>
    /// Holds the ScopeTreeRowMetrics bits of the count fields below that hold a computed value;
    /// fields whose bit is clear are not yet filled.
    /// </summary>
    public ScopeTreeRowMetrics CachedMetrics;
    public int LayoutNodeCount;
    public int InteractableCount;
    public int TempEntryCount;
    public int TextLayoutCount;
    public long MemoryBytes;
    public int ChildCount;
}

public struct ScopeObservation
{
    public double FirstSeenTime;
    public double LastSeenTime;
    public double LastBecameActiveTime;
    public double LastBecameInactiveTime;
    public int SeenCount;
    public bool WasActive;
    public bool LastMarkedForCleanup;
    public long MaxObservedMemoryBytes;
    public int MaxObservedChildren;
}

public struct ScopeStats
{
    public int TotalScopes;
    public int ActiveScopes;
    public int InactiveScopes;
    public int MarkedForCleanupScopes;
    public long TotalMemoryBytes;
}

public unsafe struct TempEntryTableRow
{
    public ValueEntryHeader* Header;
    public uint SizeWithFooter;
    public int RegionIndex;
    public long Offset;
}

public unsafe struct TempEntryTableContext
{
    public TempEntryTableRow* Rows;
    public int RowCount;
}

public unsafe struct TextLayoutTableContext
{
    public DataScope* Scope;
    public int RowCount;
}
