/*
 * Lays out and paints a debugger data table whose columns live in an arena list, and keeps its
 * per-table interaction state in `State` between frames. Draw first builds the whole layout tree:
 * a header row and a body row, each split into a fixed-width pinned pane and a scrollable
 * viewport, plus a 10-pixel vertical scrollbar column and a bottom strip for the horizontal bar.
 * It then paints the scrollable body, which yields the `ScrollView`. That view drives the side
 * scrollbar, the pinned body's vertical offset and the header's horizontal translation. Which
 * pinned columns actually stay pinned is recomputed from the viewport width on every Draw, and all
 * pinned-width calculations depend on that update running first.
 */
using System;
using System.Numerics;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct Table
{
    /// <summary>
    /// Bumps the caller's counter before using it, so each table made from the same counter gets a
    /// distinct scope id. The -1 values mark "no column", "no row" or "no sort". Columns start with
    /// room for 8 entries.
    /// </summary>
    public static Table Create(AllocationContext allocator, ref int nextScopeId)
    {
        nextScopeId += 1;
        return new Table
        {
            Columns = ArenaList<Column>.Create(allocator, 8L),
            ScopeId = nextScopeId,
            HeaderContextColumnIndex = -1,
            State = new LocalState
            {
                HoveredRowIndex = -1,
                ScrollToRowIndex = -1,
                SortColumnIndex = -1,
                SortAscending = true,
                LastEffectivePinnedColumnIndex = -1,
            },
        };
    }

    public void Dispose()
    {
        Columns.Dispose();
        // Resets the whole struct after freeing the list, so `Columns` and `State` read as empty
        // defaults afterwards.
        this = default;
    }

    public unsafe void AddColumn(in ColumnArgs args)
    {
        // A width below the minimum is raised to it, e.g. Width 40 with MinWidth 60 gives 60 for
        // both the default and the current width.
        var width = PgMath.Max(args.Width, args.MinWidth);

        Columns.Add(new Column
        {
            Id = args.Id,
            Title = args.Title,
            MinWidth = args.MinWidth,
            DefaultWidth = width,
            MenuGroup = args.MenuGroup,
            IsVisible = !args.IsHiddenByDefault,
            Width = width,
        });
    }

    public bool SetColumnPinned(ColumnId id, bool isPinned = true)
    {
        var columnIndex = FindColumnIndex(id);
        // Returns false only when no column has the id; the index overload itself always reports
        // success.
        return columnIndex >= 0 && SetColumnPinned(columnIndex, isPinned);
    }

    public unsafe void Draw(Gui gui, in DrawArgs args)
    {
        // Keys all widget ids under this table's scope id, so several tables drawn in one frame do
        // not share interaction state.
        using var dataScope = gui.EnterDataScope(ScopeId);

        // Copies per-call arguments into `State` so helper methods can read them without taking
        // `args`.
        State.UserData = args.UserData;
        State.IsColumnDetached = args.IsColumnDetached;
        State.OnToggleColumnDetached = args.OnToggleColumnDetached;

        var root = gui.Node(Size.Expand(), Size.Expand()).FlowY();
        using var rootScope = root.Enter();
        // The viewport width has to be stored before `UpdateEffectivePinnedColumns`, which derives
        // the pinned cutoff from it; `CalcPinnedColumnWidth` then returns that fresh result.
        State.ViewportWidth = root.Rect.Width;
        UpdateEffectivePinnedColumns();
        var pinnedWidth = CalcPinnedColumnWidth();

        // The pinned nodes stay default when nothing is pinned and are only used under the
        // `pinnedWidth > 0` checks below.
        LayoutNode pinnedHeader = default;
        LayoutNode headerViewport;
        LayoutNode pinnedBody = default;
        LayoutNode bodyViewport;
        LayoutNode pinnedBodySizer;
        LayoutNode scrollableBodySizer;

        using (var verticalContent = gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter())
        {
            using (var pinnedColumn = gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter())
            {
                using (var pinnedHeaderRow = gui.Node(Size.Expand(), Size.Pixels(24.0f)).FlowX().Enter())
                {
                    if (pinnedWidth > 0)
                    {
                        using (gui.Node(Size.Pixels(pinnedWidth), Size.Expand()).Enter())
                        {
                            pinnedHeader = gui.CurrentNode;
                        }
                    }

                    using (gui.Node(Size.Expand(), Size.Expand()).Enter())
                    {
                        headerViewport = gui.CurrentNode;
                    }
                }

                using (var pinnedBodyRow = gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter())
                {
                    if (pinnedWidth > 0)
                    {
                        using (gui.Node(Size.Pixels(pinnedWidth), Size.Expand()).Enter())
                        {
                            pinnedBody = gui.CurrentNode;
                        }
                    }

                    using (gui.Node(Size.Expand(), Size.Expand()).Enter())
                    {
                        bodyViewport = gui.CurrentNode;
                    }
                }
            }

            // Despite its name, this node is the 10-pixel vertical scrollbar column beside the
            // whole table.
            using (var scrollbarColumn = gui.Node(Size.Pixels(10.0f), Size.Expand()).Enter())
            {
                pinnedBodySizer = gui.CurrentNode;
            }
        }

        // The bottom strip repeats the pinned width as a spacer, so the horizontal bar lines up
        // with the scrollable viewport; its last 10-pixel node fills the corner under the vertical
        // bar.
        using (var bottomStrip = gui.Node(Size.Expand(), Size.Pixels(10.0f)).FlowX().Enter())
        {
            if (pinnedWidth > 0)
            {
                gui.Node(Size.Pixels(pinnedWidth), Size.Expand());
            }

            using (gui.Node(Size.Expand(), Size.Expand()).Enter())
            {
                scrollableBodySizer = gui.CurrentNode;
            }

            using (gui.Node(Size.Pixels(10.0f), Size.Expand()).Enter())
            {
            }
        }

        // Shared by reference between the scrollable and pinned body passes, so a hover in either
        // pane keeps `HoveredRowIndex` alive.
        var rowHoveredThisPass = false;
        State.ScrollableViewportWidth = bodyViewport.Rect.Width;
        var scrollableBody = DrawScrollableBody(gui, bodyViewport, in args, ref rowHoveredThisPass);

        using (pinnedBodySizer.Enter())
        {
            var pinnedScrollBarTrackRect = DebuggerScrollView.DrawVerticalTrack(gui, pinnedBodySizer.Rect);
            if (scrollableBody.IsValid() && scrollableBody.TryGetVerticalScrollBarArgs(10.0f, out var pinnedScrollBarArgs))
            {
                var trackStart = pinnedScrollBarTrackRect.Y;
                var trackLength = pinnedScrollBarTrackRect.Height;
                // The handle is at least 20 pixels long unless the track itself is shorter. For a
                // track at Y 100 with height 200, a reported handle height of 8 becomes 20, and
                // ScrollT 0.5 places it at 100 + 0.5 * 180 = 190.
                var handleLength = PgMath.Min(20.0f, trackLength);
                var handleOffset = PgMath.Clamp(pinnedScrollBarArgs.HandleRect.Height, handleLength, trackLength);
                var handleStart = trackStart + pinnedScrollBarArgs.ScrollT * (trackLength - handleOffset);
                var forceVisibleHandleRect = new PgRect(
                    pinnedScrollBarTrackRect.X,
                    handleStart,
                    pinnedScrollBarTrackRect.Width,
                    handleOffset);
                // The track covers the whole sizer node, while the handle keeps the position
                // computed inside the drawn track rect.
                var forceVisibleArgs = new ControlCore.ScrollBarArgs
                {
                    TrackRect = pinnedBodySizer.Rect,
                    HandleRect = forceVisibleHandleRect,
                    Overflow = pinnedScrollBarArgs.Overflow,
                    ScrollT = pinnedScrollBarArgs.ScrollT,
                };

                // Input on this separate scrollbar is handed to the scrollable body's own vertical
                // scroll handling, so dragging here moves the same scroll view.
                var pinnedTrackInteractable = InteractableElementUtils.GetInteractable(gui, pinnedBodySizer.Rect);
                var pinnedHandleInteractable = InteractableElementUtils.GetInteractable(gui, forceVisibleHandleRect);
                scrollableBody.HandleVerticalScrollBarInput(gui, in forceVisibleArgs, pinnedTrackInteractable, pinnedHandleInteractable);

                ref readonly var pinnedScrollBarThemeColors = ref gui.GetDebuggerColors();
                var pinnedScrollBarHandleColor = pinnedHandleInteractable.OnHover() || pinnedHandleInteractable.OnHold(MouseButtons.Left)
                    ? pinnedScrollBarThemeColors.textSecondary
                    : pinnedScrollBarThemeColors.textMuted;

                // A corner radius of half the track width rounds the handle's ends fully.
                gui.DrawSdRect(forceVisibleHandleRect, pinnedScrollBarTrackRect.Width / 2.0f)
                    .SolidColor(pinnedScrollBarHandleColor);
            }
        }

        DebuggerScrollView.DrawHorizontalBar(gui, scrollableBody, scrollableBodySizer);
        // Snapshot taken after the scrollable rows were painted; if the pinned pass or the reset
        // below changes the hover, those rows show stale hover colours.
        var hoveredRowIndexBeforeBodyPass = State.HoveredRowIndex;

        if (pinnedWidth > 0)
        {
            // The pinned body takes the scrollable body's `ScrollView`, so both panes share one
            // vertical offset.
            DrawPinnedBody(gui, pinnedBody, scrollableBody, in args, ref rowHoveredThisPass);
            DrawHeader(gui, pinnedHeader, in args, drawPinnedColumns: true);
        }

        if (!rowHoveredThisPass)
        {
            // Clears the hover only when neither body pass reported a hovered row.
            State.HoveredRowIndex = -1;
        }

        // Only the scrollable header gets the horizontal scroll offset; the pinned header stays
        // fixed.
        DrawHeader(gui, headerViewport, in args, drawPinnedColumns: false, scrollableBody.CurrentScrollPosition.X);

        if (pinnedWidth > 0)
        {
            var pinnedRect = pinnedHeader.Rect;
            var pinnedBodyRect = pinnedBody.Rect;
            // The edge spans the pinned header and pinned body heights together, so the divider
            // and shadow run the full table height.
            var pinnedEdgeRect = new PgRect(
                pinnedRect.Left,
                pinnedRect.Top,
                pinnedRect.Width,
                pinnedRect.Height + pinnedBodyRect.Height);
            DrawPinnedEdge(gui, pinnedEdgeRect);
        }

        if (State.HoveredRowIndex != hoveredRowIndexBeforeBodyPass)
        {
            // Asks for another pass so the rows painted earlier redraw with the final hover state.
            gui.RequestPass("Table hover state changed after scrollable rows were painted");
        }
        DrawHeaderContextMenu(gui);
    }

    private void DrawPinnedBody(
        Gui gui,
        LayoutNode bodyViewport,
        ScrollView scrollView,
        in DrawArgs args,
        ref bool rowHoveredThisPass)
    {
        // Draws the pinned pane's body, clipped and shifted by the shared vertical scroll, over a
        // background that also fills the empty area below the data.
        using var bodyScope = bodyViewport.Enter();
        gui.DrawRect(bodyViewport.Rect, gui.GetDebuggerColors().surface);

        var bodyInteractable = bodyViewport.GetInteractable();
        // This extra interactable ignores propagation and passes it through, and is given with the
        // scroll view to `HandleAdditionalScrollInput` alongside the node's own interactable.
        var forwardingInteractable = InteractableElementUtils
            .GetInteractable(gui, bodyViewport.Rect)
            .IgnorePropagation()
            .PassThroughPropagation();
        HandleAdditionalScrollInput(gui, bodyInteractable, forwardingInteractable, scrollView);

        gui.ClipContent();
        // Empty rows are drawn before the translation and take the scroll Y explicitly; the
        // translation after them shifts only the real rows.
        DrawEmptyBodyRows(gui, bodyViewport.Rect, in args, scrollView.CurrentScrollPosition.Y);
        gui.SetTranslation(new Vector2(0.0f, scrollView.CurrentScrollPosition.Y), multiplyInCurrentTransform: true);

        var pinnedWidth = CalcPinnedColumnWidth();
        // The content node is at least as wide as the pane and never narrower than one pixel.
        var pinnedContentWidth = PgMath.Max(bodyViewport.Rect.Width, pinnedWidth);
        using var pinnedContent = gui.Node(
            Size.Pixels(PgMath.Max(1.0f, pinnedContentWidth)),
            Size.Fit).Enter();
        DrawBodyRows(gui, in args, drawPinnedColumns: true, ref rowHoveredThisPass);
    }

    private void ApplyScrollToRowRequest(Gui gui, LayoutNode bodyViewport, in DrawArgs args, ScrollView scrollView)
    {
        // The request is consumed only after these checks pass, so with no row height or, below, a
        // zero-height viewport it stays pending for a later frame.
        if (State.ScrollToRowIndex < 0 || args.RowHeight <= 0.0f)
        {
            return;
        }

        var viewportRect = bodyViewport.Rect;

        if (viewportRect.Height <= 0.0f)
        {
            return;
        }

        // The row's rectangle in scrolled content, e.g. row 5 at height 20 starts 100 pixels below
        // the viewport top. X subtracts the horizontal scroll and the width is one pixel.
        var rectToShow = new PgRect(
            viewportRect.X - scrollView.CurrentScrollPosition.X,
            viewportRect.Y + State.ScrollToRowIndex * args.RowHeight,
            1.0f,
            args.RowHeight);

        // Cleared before scrolling, so the request runs once even if no scrolling was needed.
        State.ScrollToRowIndex = -1;
        var targetBefore = scrollView.TargetScrollPosition;
        scrollView.ScrollLeastAmountToMakeRectVisible(rectToShow);
        // A new pass is requested only if the scroll target actually moved.
        if (scrollView.TargetScrollPosition != targetBefore)
        {
            gui.RequestPass("Table scrolled to requested row");
        }
    }

    /// <summary>
    /// Fills the viewport below the last data row with placeholder rows. With scroll 0, top 0, 3
    /// rows of height 20 and bottom 90, it draws a row at 60 (height 20) and one at 80 clipped to
    /// height 10.
    /// </summary>
    private void DrawEmptyBodyRows(Gui gui, PgRect viewportRect, in DrawArgs args, float scrollY)
    {
        if (args.RowHeight <= 0.0f)
        {
            return;
        }

        var firstEmptyRowY = viewportRect.Top + scrollY + args.RowCount * args.RowHeight;
        // Numbering continues from the row count, so alternating stripes keep their pattern past
        // the data.
        var rowIndex = args.RowCount;
        while (firstEmptyRowY < viewportRect.Bottom)
        {
            var height = PgMath.Min(args.RowHeight, viewportRect.Bottom - firstEmptyRowY);
            if (height > 0.0f)
            {
                var rowRect = new PgRect(viewportRect.Left, firstEmptyRowY, viewportRect.Width, height);
                gui.DrawRect(
                    rowRect,
                    GetRowColor(gui, rowIndex, isHovered: false, isSelected: false, args.AlternatingRows));
                gui.DrawRect(rowRect.AlignBottom(1.0f), gui.GetDebuggerColors().dividerSubtle);
            }

            firstEmptyRowY += args.RowHeight;
            rowIndex++;
        }
    }

    private void DrawHeader(Gui gui, LayoutNode headerViewport, in DrawArgs args, bool drawPinnedColumns, float scrollX = 0.0f)
    {
        // Draws one half of the header: the pinned columns in a fixed pane, or the scrollable
        // columns shifted by the horizontal scroll.
        using var headerScope = headerViewport.Enter();
        var headerInteractable = headerViewport.GetInteractable().PassThroughPropagation();
        gui.DrawRect(headerViewport.Rect, gui.GetDebuggerColors().surfaceElevated);
        gui.DrawRect(headerViewport.Rect.AlignBottom(1.0f), gui.GetDebuggerColors().borderStrong);

        // A context click on empty header space clears the column selection, so the menu opens
        // without a per-column section.
        if (headerInteractable.OnContextClick())
        {
            HeaderContextColumnIndex = -1;
            HeaderMenu.Open(gui);
        }

        gui.ClipContent();
        if (!drawPinnedColumns)
        {
            gui.SetTranslation(new Vector2(scrollX, 0.0f), multiplyInCurrentTransform: true);
        }

        // The content node is as wide as the visible columns on this side, so the columns are laid
        // out across that width.
        var visibleColumnWidth = CalcColumnWidth(drawPinnedColumns);
        using var columnsContent = gui.Node(Size.Pixels(visibleColumnWidth), Size.Expand()).FlowX().Enter();
        for (long i = 0; i < Columns.Count; i++)
        {
            ref var column = ref Columns[i];

            if (!ShouldDrawColumn(ref column, i, drawPinnedColumns))
            {
                continue;
            }

            // Keys each cell by its column index; the unchecked cast truncates indices beyond the
            // int range.
            using var columnScope = gui.EnterDataScope(unchecked((int)i));
            DrawHeaderCell(gui, in args, ref column, i);
        }
    }

    private static void DrawPinnedEdge(Gui gui, PgRect pinnedRect)
    {
        var edgeLeft = pinnedRect.Right;
        // A 1-pixel border just inside the pinned pane's right edge, then a 6-pixel shadow outside
        // it fading to transparent.
        gui.DrawRect(new PgRect(edgeLeft - 1.0f, pinnedRect.Top, 1.0f, pinnedRect.Height), gui.GetDebuggerColors().borderStrong);

        var shadowColor = gui.GetDebuggerColors().ShadowLight().WithAlpha(PinnedEdgeShadowAlpha);
        gui.DrawSdRect(new PgRect(edgeLeft, pinnedRect.Top, 6.0f, pinnedRect.Height))
            .LinearGradient(
                shadowColor,
                shadowColor.WithAlpha(0.0f),
                6.0f,
                Angle.FromDegrees(90.0f));
    }

    /// <summary>
    /// Builds the menu in sections: the right-clicked column with grouped actions, the ungrouped
    /// columns, then each named group in the order of its first column. The selected column is left
    /// out of the later lists.
    /// </summary>
    private void DrawHeaderContextMenu(Gui gui)
    {
        var menuArgs = new ContextMenuEnterArgs
        {
            Width = Size.Pixels(HeaderMenuWidth),
            Height = Size.Pixels(HeaderMenuHeight),
        };
        if (!HeaderMenu.TryEnter(gui, in menuArgs, out var menuScope))
        {
            return;
        }

        using var menu = menuScope;

        var selectedColumnIndex = HeaderContextColumnIndex;
        if (selectedColumnIndex >= 0 && selectedColumnIndex < Columns.Count)
        {
            DrawColumnMenuItem(gui, selectedColumnIndex, allowGroupedActions: true);
            ContextMenu.Divider(gui);
        }

        using var columnMenu = DebuggerScrollView.EnterVertical(gui, gui.GetDebuggerColors().surface);
        DrawColumnMenuGroup(gui, default(TagId), selectedColumnIndex);

        // Records whether a section already exists, so dividers appear only between sections.
        var drewAnyColumns = HasColumnMenuGroup(default(TagId), selectedColumnIndex);
        for (long i = 0; i < Columns.Count; i++)
        {
            var group = Columns[i].MenuGroup;
            if (group == default(TagId))
            {
                continue;
            }

            var firstGroupOccurrence = true;
            // Only a group's first column opens its section; this scan makes the loop quadratic in
            // the column count.
            for (long previousColumnIndex = 0; previousColumnIndex < i; previousColumnIndex++)
            {
                if (Columns[previousColumnIndex].MenuGroup == group)
                {
                    firstGroupOccurrence = false;
                    break;
                }
            }

            // Skips groups whose only member is the excluded selected column.
            if (!firstGroupOccurrence || !HasColumnMenuGroup(group, selectedColumnIndex))
            {
                continue;
            }

            if (drewAnyColumns)
            {
                ContextMenu.Divider(gui);
            }

            DrawColumnMenuGroupHeader(gui, group);
            DrawColumnMenuGroup(gui, group, selectedColumnIndex);
            drewAnyColumns = true;
        }
    }

    private static void DrawColumnMenuGroupHeader(Gui gui, TagId group)
    {
        using var headerScope = gui.Node(Size.Expand(), Size.Pixels(20.0f)).PaddingX(Padding.Pixels(6.0f)).ContentAlignY(0.5f).Enter();
        gui.SetTextSize(10.0f);
        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
        gui.DrawText(group.ToString());
    }

    private static void DrawInlineButton(Gui gui, string label, bool enabled, out bool clicked, float width)
    {
        // A disabled button is not made focusable and never reports a click, but it is still
        // drawn.
        var button = gui.Node(Size.Pixels(width), Size.Pixels(22)).PaddingX(Padding.Pixels(8)).ContentAlign(0.5f, 0.5f);
        var interactable = button.GetInteractable();
        if (enabled)
        {
            interactable.MakeFocusable(Interactions.PointerDown);
        }

        clicked = enabled && interactable.OnInteract();
        DebuggerViewUi.DrawInlineActionButton(gui, button, interactable, label, enabled);
    }

    private void DrawColumnMenuGroup(Gui gui, TagId menuGroup, long excludedColumnIndex)
    {
        for (long i = 0; i < Columns.Count; i++)
        {
            // Passing -1 as the excluded index excludes no column.
            if (i == excludedColumnIndex || Columns[i].MenuGroup != menuGroup)
            {
                continue;
            }

            DrawColumnMenuItem(gui, i, allowGroupedActions: false);
        }
    }

    private bool HasColumnMenuGroup(TagId menuGroup, long excludedColumnIndex)
    {
        for (long i = 0; i < Columns.Count; i++)
        {
            if (i != excludedColumnIndex && Columns[i].MenuGroup == menuGroup)
            {
                return true;
            }
        }

        return false;
    }

    private bool SetColumnPinned(long columnIndex, bool isPinned)
    {
        // Always returns true and does no range check; the public overload rejects a missing id
        // first.
        ref var column = ref Columns[columnIndex];
        if (column.IsPinned == isPinned)
        {
            return true;
        }

        column.IsPinned = isPinned;
        return true;
    }

    private bool SetColumnVisible(long columnIndex, bool isVisible)
    {
        ref var column = ref Columns[columnIndex];
        if (column.IsVisible == isVisible)
        {
            return true;
        }

        column.IsVisible = isVisible;
        return true;
    }

    public static bool ShouldDrawColumnForHorizontalViewport(in ColumnViewportArgs args)
    {
        // Columns or viewports with no width are never drawn.
        if (args.ViewportWidth <= 0.0f || args.ColumnWidth <= 0.0f)
        {
            return false;
        }

        var columnRight = args.ColumnLeft + args.ColumnWidth;
        // A negative scroll is treated as 0. A column at 100 with width 50, scroll 120 and
        // viewport 200 overlaps the range 120 to 320, so it is drawn.
        var viewportLeft = PgMath.Max(0.0f, args.ScrollX);
        var viewportRight = viewportLeft + args.ViewportWidth;
        return columnRight > viewportLeft && args.ColumnLeft < viewportRight;
    }

    private bool ShouldDrawColumn(ref Column column, long columnIndex, bool drawPinnedColumns)
    {
        // A column belongs to the pass whose pinned flag matches its effective pin state, so each
        // visible column is drawn in exactly one pane.
        return column.IsVisible && IsColumnEffectivelyPinned(ref column, columnIndex) == drawPinnedColumns;
    }

    private bool IsColumnEffectivelyPinned(ref Column column, long columnIndex)
    {
        // A pinned column after the cutoff found by `UpdateEffectivePinnedColumns` falls back to
        // the scrollable area.
        return column.IsPinned && columnIndex <= State.LastEffectivePinnedColumnIndex;
    }

    /// <summary>
    /// Takes visible pinned columns in order until one would overflow, then stops, so no later
    /// pinned column is pinned either. With a limit of 300 and pinned widths 120, 150 and 60, the
    /// total reaches 270 with the second and the 60-wide third stays scrollable.
    /// </summary>
    private void UpdateEffectivePinnedColumns()
    {
        State.LastEffectivePinnedColumnIndex = -1;
        State.EffectivePinnedWidth = 0.0f;

        var maxPinnedWidth = GetMaxPinnedWidth(State.ViewportWidth);
        for (long i = 0; i < Columns.Count; i++)
        {
            ref var column = ref Columns[i];
            if (!column.IsVisible || !column.IsPinned)
            {
                continue;
            }

            if (State.EffectivePinnedWidth + column.Width > maxPinnedWidth)
            {
                break;
            }

            State.EffectivePinnedWidth += column.Width;
            State.LastEffectivePinnedColumnIndex = i;
        }
    }

    private static float GetMaxPinnedWidth(float viewportWidth)
    {
        // Keeps at least `MinScrollableViewportWidth` for the scrollable area and never returns a
        // negative width.
        return PgMath.Max(0.0f, viewportWidth - MinScrollableViewportWidth);
    }

    private PgColor GetRowColor(Gui gui, int rowIndex, bool isHovered, bool isSelected, bool alternatingRows)
    {
        ref readonly var themeColors = ref gui.GetDebuggerColors();
        // Selection wins over hover, and hover wins over striping; odd rows get `rowOdd` only when
        // alternating rows are on.
        if (isSelected)
        {
            return themeColors.rowSelected;
        }

        if (isHovered)
        {
            return themeColors.rowHover;
        }

        if (!alternatingRows || (rowIndex & 1) == 0)
        {
            return themeColors.rowEven;
        }

        return themeColors.rowOdd;
    }

    private float CalcPinnedColumnWidth()
    {
        // This is the cached result of `UpdateEffectivePinnedColumns`, so it is valid only after
        // that has run in the current Draw.
        return State.EffectivePinnedWidth;
    }

    private float CalcScrollableColumnWidth()
    {
        return CalcColumnWidth(pinned: false);
    }

    /// <summary>
    /// Sums the widths of visible columns whose effective pin state matches `pinned`.
    /// </summary>
    private float CalcColumnWidth(bool pinned)
    {
        var width = 0.0f;
        for (long i = 0; i < Columns.Count; i++)
        {
            ref var column = ref Columns[i];
            if (column.IsVisible && IsColumnEffectivelyPinned(ref column, i) == pinned)
            {
                width += column.Width;
            }
        }

        return width;
    }

    private long FindColumnIndex(ColumnId id)
    {
        // Linear search on the id value; with duplicate ids the first match wins, and -1 means
        // none.
        for (long i = 0; i < Columns.Count; i++)
        {
            if (Columns[i].Id.Value == id.Value)
            {
                return i;
            }
        }

        return -1;
    }
}
