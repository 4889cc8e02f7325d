/*
 * The debugger's table: its columns and local state, the arguments that callers hand it, and the
 * parts of Draw that lay out the rows. Rows have one fixed height; only those inside the viewport
 * are laid out, between two spacers. Each row's cells are drawn by the caller's DrawCell, with the
 * row's hover and selection; pressing a row calls OnRowPressed, and arrow keys on a focused body
 * go to OnKeyDown. A header click sorts a Sortable table by that column (the caller orders its
 * rows from State.SortColumnIndex and State.SortAscending); a right click opens the column menu.
 */
using System.Numerics;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct Table
{
    /// <summary>
    /// Fixed pixel sizes of the header menu box, the header row and the narrowest scrollable
    /// viewport, plus the alpha of the shadow at the pinned columns' edge.
    /// </summary>
    const float HeaderMenuWidth = 220.0f;
    const float HeaderMenuHeight = 320.0f;
    const float PinnedEdgeShadowAlpha = 0.35f;
    const float MinScrollableViewportWidth = 120.0f;
    const float HeaderHeight = 24.0f;

    /// <summary>
    /// A column's index in this list is the column index that DrawCell receives and that sorting
    /// and the header menu use. Hidden columns keep their slot, so an index stays tied to the same
    /// column whether or not it is drawn.
    /// </summary>
    public ArenaList<Column> Columns;
    public int ScopeId;
    /// <summary>
    /// Written by a right click on a header cell just before HeaderMenu opens, so the menu knows
    /// which column was clicked.
    /// </summary>
    public long HeaderContextColumnIndex;
    public ContextMenu HeaderMenu;
    public LocalState State;

    public struct ColumnId
    {
        public TagId Value;
    }

    public struct ColumnArgs
    {
        public ColumnId Id;
        public TagId Title;
        public float Width;
        public float MinWidth;
        public TagId MenuGroup;
        public bool IsHiddenByDefault;
    }

    public struct Column
    {
        public ColumnId Id;
        public TagId Title;
        public float MinWidth;
        /// <summary>
        /// The width that "Reset width" in the header menu restores. The item is offered only while
        /// Width differs from it.
        /// </summary>
        public float DefaultWidth;
        public float Width;
        public TagId MenuGroup;
        public bool IsVisible;
        public bool IsPinned;
    }

    public struct ColumnViewportArgs
    {
        public float ColumnLeft;
        public float ColumnWidth;
        public float ScrollX;
        public float ViewportWidth;
    }

    /// <summary>
    /// UserData is passed unchanged as the first argument of every callback. A null callback
    /// switches its feature off: no arrow-key handling, no row presses, no selection highlight or
    /// no cell content. A RowCount or RowHeight of zero or less lays out no rows.
    /// </summary>
    public struct DrawArgs
    {
        public nint UserData;
        public int RowCount;
        public float RowHeight;
        public bool AlternatingRows;
        public bool Sortable;
        public delegate*<nint, int, bool> IsRowSelected;
        public delegate*<nint, int, void> OnRowPressed;
        public delegate*<Gui, nint, int, int, bool, bool, Interactable, void> DrawCell;
        public delegate*<nint, Key, bool, void> OnKeyDown;
        public delegate*<nint, ColumnId, bool> IsColumnDetached;
        public delegate*<nint, ColumnId, void> OnToggleColumnDetached;
    }

    /// <summary>
    /// Persists across passes. BodyScrollY and BodyViewportHeight are stored by the scrollable
    /// body, and every DrawBodyRows call reads them, so they must be written before rows are laid
    /// out. HoveredRowIndex is written only when a row reports hover.
    /// </summary>
    public struct LocalState
    {
        public nint UserData;
        public delegate*<nint, ColumnId, bool> IsColumnDetached;
        public delegate*<nint, ColumnId, void> OnToggleColumnDetached;
        public int HoveredRowIndex;
        public int ScrollToRowIndex;
        public int SortColumnIndex;
        public bool SortAscending;
        public long LastEffectivePinnedColumnIndex;
        public float EffectivePinnedWidth;
        public float ViewportWidth;
        public float ScrollableViewportWidth;
        public float BodyScrollY;
        public float BodyViewportHeight;
    }

    /// <summary>
    /// Lays out the scrollable part of the body: a scroll view with hidden bars and no smoothing,
    /// arrow-key forwarding, and the rows offset by the horizontal scroll. It returns the scroll
    /// view so the caller can feed it extra scroll input.
    /// </summary>
    private ScrollView DrawScrollableBody(Gui gui, LayoutNode bodyViewport, in DrawArgs args, ref bool rowHoveredThisPass)
    {
        using var bodyScope = bodyViewport.Enter();
        gui.DrawRect(bodyViewport.Rect, gui.GetDebuggerColors().surface);

        // Focusable on pointer down, so clicking the body gives it keyboard focus and arrow keys
        // then reach OnKeyDown.
        var bodyInteractable = bodyViewport.GetInteractable().MakeFocusable(Interactions.PointerDown);
        var scrollView = ControlCore.SetupScrollView(gui, bodyViewport, bodyInteractable, new ScrollViewArgs
        {
            Flags = ScrollViewFlags.Vertical | ScrollViewFlags.Horizontal,
            VerticalBarVisibility = ScrollBarVisibility.Never,
            HorizontalBarVisibility = ScrollBarVisibility.Never,
            SmoothScrollSpeed = 0.0f,
        });

        if (args.OnKeyDown != null)
        {
            var altHeld = gui.Input.OnKeyHold(Key.LeftAlt) || gui.Input.OnKeyHold(Key.RightAlt);
            // Key repeat means that holding an arrow key calls OnKeyDown again on each repeat.
            // Whether Alt is held is passed along so the caller can choose a different step.
            if (bodyInteractable.OnKeyDownWithRepeat(Key.ArrowUp))
                args.OnKeyDown(args.UserData, Key.ArrowUp, altHeld);
            if (bodyInteractable.OnKeyDownWithRepeat(Key.ArrowDown))
                args.OnKeyDown(args.UserData, Key.ArrowDown, altHeld);
        }

        // A scroll-to-row request is applied before the scroll position is read, so the rows laid
        // out this pass already match the requested position.
        ApplyScrollToRowRequest(gui, bodyViewport, in args, scrollView);
        // Scroll positions are negated wherever they are used, so this value becomes zero or
        // negative as content moves up. DrawBodyRows turns it back into a row count.
        State.BodyScrollY = scrollView.CurrentScrollPosition.Y;
        State.BodyViewportHeight = bodyViewport.Rect.Height;
        DrawEmptyBodyRows(gui, bodyViewport.Rect, in args, scrollView.CurrentScrollPosition.Y);

        // The content is at least as wide as the viewport and at least 1 pixel wide, so narrow
        // column sets still fill the body and a zero-width node is never made.
        var contentWidth = PgMath.Max(bodyViewport.Rect.Width, CalcScrollableColumnWidth());
        using var content = gui.Node(Size.Pixels(PgMath.Max(1.0f, contentWidth)), Size.Fit).Enter();
        // The negated X scroll tells DrawBodyRows how far the columns are shifted, so it can skip
        // cells outside the visible band.
        DrawBodyRows(gui, in args, drawPinnedColumns: false, ref rowHoveredThisPass, -scrollView.CurrentScrollPosition.X);
        return scrollView;
    }

    /// <summary>
    /// Virtualises the rows. Only the rows in the window computed from the stored scroll offset and
    /// viewport height are laid out. Two spacer nodes stand in for the rows above and below, so the
    /// total height stays RowCount * RowHeight and scrolling keeps working.
    /// </summary>
    private void DrawBodyRows(Gui gui, in DrawArgs args, bool drawPinnedColumns, ref bool rowHoveredThisPass, float scrollX = 0.0f)
    {
        if (args.RowCount <= 0 || args.RowHeight <= 0.0f)
            return;

        // Example: a stored scroll of -110 with RowHeight 22 gives firstRow 5. The result is
        // clamped to [0, RowCount].
        var firstRow = PgMath.Clamp((int)(-State.BodyScrollY / args.RowHeight), 0, args.RowCount);
        // Two extra rows cover the partly visible rows at the top and bottom edges. Example:
        // viewport 300 with RowHeight 22 gives 13 + 2 = 15 rows, so endRow is 20, capped at
        // RowCount.
        var endRow = PgMath.Clamp(firstRow + (int)(State.BodyViewportHeight / args.RowHeight) + 2, firstRow, args.RowCount);
        var rowWidth = CalcColumnWidth(drawPinnedColumns);

        // The top spacer takes the place of the skipped rows: 5 rows of 22 give 110 pixels.
        if (firstRow > 0)
            gui.Node(Size.Expand(), Size.Pixels(firstRow * args.RowHeight));

        for (var rowIndex = firstRow; rowIndex < endRow; rowIndex++)
        {
            // A data scope per row index keeps each row's interactable and retained data apart
            // from the other rows.
            using var rowDataScope = gui.EnterDataScope(rowIndex);
            var row = gui.Node(Size.Pixels(PgMath.Max(1.0f, rowWidth)), Size.Pixels(args.RowHeight)).FlowX();
            var rowInteractable = row.GetInteractable();
            if (rowInteractable.OnHover())
            {
                State.HoveredRowIndex = rowIndex;
                rowHoveredThisPass = true;
            }

            if (args.OnRowPressed != null && rowInteractable.OnClick(MouseButtons.Left))
                args.OnRowPressed(args.UserData, rowIndex);

            var isSelected = args.IsRowSelected != null && args.IsRowSelected(args.UserData, rowIndex);
            // Hover comes from the stored index rather than this pass's test, so a row hovered on
            // an earlier pass stays highlighted until another row reports hover.
            var isHovered = State.HoveredRowIndex == rowIndex;

            using var rowScope = row.Enter();
            gui.DrawRect(row.Rect, GetRowColor(gui, rowIndex, isHovered, isSelected, args.AlternatingRows));
            gui.DrawRect(row.Rect.AlignBottom(1.0f), gui.GetDebuggerColors().dividerSubtle);

            var columnLeft = 0.0f;
            // i counts every column, including those ShouldDrawColumn skips, so DrawCell gets the
            // column's list index and not its visible position.
            for (long i = 0; i < Columns.Count; i++)
            {
                ref var column = ref Columns[i];
                if (!ShouldDrawColumn(ref column, i, drawPinnedColumns))
                    continue;

                // The cell node is created even when its content is skipped below, so off-screen
                // columns still take their width in the row's layout.
                var cell = gui.Node(Size.Pixels(column.Width), Size.Expand()).PaddingX(Padding.Pixels(6.0f)).ContentAlignY(0.5f);
                // Pinned columns are always drawn. Scrollable ones are tested against the
                // horizontal viewport using the column's left edge within the row.
                var visible = drawPinnedColumns || ShouldDrawColumnForHorizontalViewport(new ColumnViewportArgs
                {
                    ColumnLeft = columnLeft,
                    ColumnWidth = column.Width,
                    ScrollX = scrollX,
                    ViewportWidth = State.ScrollableViewportWidth,
                });
                // Advanced before the visibility check, so every later column gets its true left
                // edge even when this one is skipped.
                columnLeft += column.Width;
                if (!visible || args.DrawCell == null)
                    continue;

                using var cellScope = cell.Enter();
                gui.ClipContent();
                // The long index is narrowed to the int that DrawCell takes. The row's
                // interactable is passed so cell content can respond to the row's hover and
                // clicks.
                args.DrawCell(gui, args.UserData, rowIndex, unchecked((int)i), isHovered, isSelected, rowInteractable);
            }
        }

        // The bottom spacer covers the rows after the window. Example: 100 rows with endRow 20
        // gives 80 * 22 = 1760 pixels.
        if (endRow < args.RowCount)
            gui.Node(Size.Expand(), Size.Pixels((args.RowCount - endRow) * args.RowHeight));
    }

    /// <summary>
    /// Draws one header cell with its title, its sort arrow, and a 6-pixel resize strip on its
    /// right edge. It handles the cell's right click (column menu), left click (sort) and drag
    /// (resize).
    /// </summary>
    private void DrawHeaderCell(Gui gui, in DrawArgs args, ref Column column, long columnIndex)
    {
        var cell = gui.Node(Size.Pixels(column.Width), Size.Expand()).FlowX().PaddingX(Padding.Pixels(6.0f)).ContentAlignY(0.5f);
        var interactable = cell.GetInteractable();

        if (interactable.OnContextClick())
        {
            HeaderContextColumnIndex = columnIndex;
            HeaderMenu.Open(gui);
        }

        if (args.Sortable && interactable.OnClick(MouseButtons.Left))
        {
            // Clicking another column sorts it ascending. Clicking the current sort column flips
            // the direction: ascending becomes descending and back.
            State.SortAscending = State.SortColumnIndex != columnIndex || !State.SortAscending;
            State.SortColumnIndex = (int)columnIndex;
        }

        using (cell.Enter())
        {
            if (interactable.OnHover())
                gui.DrawRect(cell.Rect, gui.GetDebuggerColors().surfaceHover);
            gui.DrawRect(cell.Rect.AlignRight(1.0f), gui.GetDebuggerColors().divider);

            using (gui.Node(Size.Expand(), Size.Expand()).ContentAlignY(0.5f).Enter())
            {
                gui.ClipContent();
                gui.SetTextSize(11.0f);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                gui.DrawText(column.Title.ToString());
            }

            if (args.Sortable && State.SortColumnIndex == columnIndex)
            {
                using (gui.Node(Size.Pixels(10.0f), Size.Expand()).ContentAlign(0.5f, 0.5f).Enter())
                {
                    // The triangle is drawn with rotation 0 for ascending and rotated by pi (half
                    // a turn) for descending.
                    gui.DrawSdShape(gui.CurrentNode.Rect.Center,
                            SdShape.EquilateralTriangle(6.0f, State.SortAscending ? 0.0f : MathF.PI))
                        .SolidColor(gui.GetDebuggerColors().textMuted);
                }
            }
        }

        // The handle overlaps the cell's last 6 pixels, so pressing there resizes the column.
        var resizeHandle = InteractableElementUtils.GetInteractable(gui, cell.Rect.AlignRight(6.0f));
        if (resizeHandle.OnHover() || resizeHandle.OnHold(MouseButtons.Left))
            gui.State.Cursor = PgCursor.ResizeWE;
        // While the handle is held, each pass adds the mouse's horizontal delta to the width and
        // never lets it drop below MinWidth. Example: width 100, MinWidth 60, delta -50 gives 60.
        if (resizeHandle.OnHold(MouseButtons.Left))
            column.Width = PgMath.Max(column.MinWidth, column.Width + gui.Input.MouseDelta.X);
    }

    /// <summary>
    /// Adds one column's items to the header menu. Without grouped actions there is a single
    /// show/hide toggle. With them there are pin, hide, reset-width and, when both detach callbacks
    /// are set, attach/detach items.
    /// </summary>
    private void DrawColumnMenuItem(Gui gui, long columnIndex, bool allowGroupedActions)
    {
        ref var column = ref Columns[columnIndex];
        var title = column.Title.ToString();

        if (!allowGroupedActions)
        {
            // The item's third argument is false for column 0, so the first column is handled
            // differently from the others for hiding.
            if (ContextMenu.Item(gui, (column.IsVisible ? "Hide " : "Show ") + title, columnIndex != 0))
                SetColumnVisible(columnIndex, !column.IsVisible);
            return;
        }

        // Pin, hide and attach/detach close the menu once chosen. "Reset width" leaves it open.
        if (ContextMenu.Item(gui, column.IsPinned ? "Unpin " + title : "Pin " + title))
        {
            SetColumnPinned(columnIndex, !column.IsPinned);
            HeaderMenu.Close();
        }

        if (ContextMenu.Item(gui, "Hide " + title, columnIndex != 0 && column.IsVisible))
        {
            SetColumnVisible(columnIndex, false);
            HeaderMenu.Close();
        }

        if (ContextMenu.Item(gui, "Reset width", column.Width != column.DefaultWidth))
            column.Width = column.DefaultWidth;

        // The detach item appears only when both callbacks were stored in State. Its label follows
        // the caller's current answer for this column's id.
        if (State.IsColumnDetached != null && State.OnToggleColumnDetached != null &&
            ContextMenu.Item(gui, State.IsColumnDetached(State.UserData, column.Id) ? "Attach " + title : "Detach " + title))
        {
            State.OnToggleColumnDetached(State.UserData, column.Id);
            HeaderMenu.Close();
        }
    }

    /// <summary>
    /// Gives the scroll view wheel input that lands on either the body or a forwarding
    /// interactable, such as the pinned columns, so scrolling over them also moves the body. Only
    /// the vertical part is used.
    /// </summary>
    private static void HandleAdditionalScrollInput(Gui gui, Interactable bodyInteractable, Interactable forwardingInteractable, ScrollView scrollView)
    {
        if (!scrollView.IsValid())
            return;

        if (bodyInteractable.OnScrollXY(out var delta) || forwardingInteractable.OnScrollXY(out delta))
        {
            // Each wheel unit moves 60 pixels, and the target is rounded to whole pixels. A new
            // pass is requested so the move shows without waiting for other input.
            scrollView.TargetScrollPosition.Y = PgMath.Round(scrollView.TargetScrollPosition.Y + delta.Y * 60.0f);
            gui.RequestPass("Table scrolled from its pinned columns");
        }
    }
}
