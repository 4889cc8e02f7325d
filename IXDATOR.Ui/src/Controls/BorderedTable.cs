using System.Runtime.CompilerServices;
using RalnoNia;

namespace IXDATOR.Ui.Controls;

public struct TableBorderStyle
{
    public static TableBorderStyle None => default;

    public float Width;
    public PgColor Color;
    public bool Outer;
    public bool BetweenColumns;
    public bool BetweenRows;

    public static TableBorderStyle Grid(float width = 1) =>
        new() { Width = width, Color = Colors.Gray10, Outer = true, BetweenColumns = true, BetweenRows = true };

    public static TableBorderStyle Rows(float width = 1) =>
        new() { Width = width, Color = Colors.Gray10, Outer = true, BetweenRows = true };
}

public struct BorderedTable
{
    public Gui Gui;
    public int NumColumns;
    public int NumRows;
    public View<Size> ColumnSizes;
    public View<TableBorderStyle> RowStyles;
    /// <summary>
    /// The intrinsic content width measured for each cell on the previous retained table pass,
    /// indexed by row * <see cref="NumColumns"/> + column. Fit-width columns publish a resolved
    /// value once all rows have had a chance to update this storage.
    /// </summary>
    public View<float> RetainedContentWidth;
    public View<float> ResolvedFitWidth;
    public View<byte> FitWidthIsResolved;

    public ref TableBorderStyle RowStyle(int row) => ref RowStyles[row];

    /// <summary>
    /// The borders of the cell at (<paramref name="column"/>, <paramref name="row"/>) given the
    /// row's <see cref="TableBorderStyle"/> — the outer edges where <see cref="TableBorderStyle.Outer"/>
    /// is set, the interior ones where <see cref="TableBorderStyle.BetweenColumns"/> /
    /// <see cref="TableBorderStyle.BetweenRows"/> are.
    /// </summary>
    public Edge DefaultSidesFor(int column, int row)
    {
        var style = RowStyles[row];

        var sides = Edge.None;
        if (style.Width <= 0)
            return sides;
        if (style.Outer && column == 0)
            sides |= Edge.Left;
        if (style.Outer && row == 0)
            sides |= Edge.Top;
        if (column == NumColumns - 1 ? style.Outer : style.BetweenColumns)
            sides |= Edge.Right;
        if (row == NumRows - 1 ? style.Outer : style.BetweenRows)
            sides |= Edge.Bottom;
        return sides;
    }

    /// <summary>
    /// The width the given cell's left and right borders add to its column, which a fit-to-content
    /// column reserves on top of the cell's content width.
    /// </summary>
    public float HorizontalBorderWidthOf(int column, int row)
    {
        var sides = DefaultSidesFor(column, row);
        var w = 0f;
        if (sides.HasFlag(Edge.Left))
            w += RowStyles[row].Width;
        if (sides.HasFlag(Edge.Right))
            w += RowStyles[row].Width;
        return w;
    }

    /// <summary>Opens a full-width row within the table; leave it before starting the next row.</summary>
    public EnteredLayoutNodeScope EnterRow() =>
        Gui.Node().Width(Size.Expand()).FlowX().Enter();

    /// <summary>
    /// Opens one cell using its row's own <see cref="TableBorderStyle"/> (see
    /// <see cref="DefaultSidesFor"/>). Column sizes and <see cref="RetainedContentWidth"/> are
    /// shared across rows. <c>Size.Fit</c> columns reserve the retained maximum width for their own
    /// borders; fixed and expanding sizes use their requested width unchanged.
    /// </summary>
    public CellScope EnterCell(int column, int row) => EnterCell(column, row, DefaultSidesFor(column, row));

    /// <summary>
    /// <see cref="EnterCell(int,int)"/>, but with <paramref name="sides"/> given explicitly — for a
    /// cell that spans several columns or rows, where the edge between two spanned cells would
    /// otherwise be drawn twice (see <see cref="DefaultSidesFor"/>).
    /// </summary>
    public CellScope EnterCell(int column, int row, Edge sides) =>
        EnterCell(column, row, sides, RowStyles[row].Color);

    /// <summary><inheritdoc cref="EnterCell(int,int,Edge)"/> — also overriding this row's default border color</summary>
    public CellScope EnterCell(int column, int row, Edge sides, PgColor color)
    {
        var editableColumnSize = ColumnSizes[column];
        var isFitColumn = editableColumnSize.Type == SizeMode.FitContent;
        var width = RowStyles[row].Width;

        var node = Gui.Node().Width(isFitColumn
            ? Size.Pixels(ResolveFitWidth(column))
            : editableColumnSize);
        if (sides.HasFlag(Edge.Left))
            node.PaddingLeft(width);
        if (sides.HasFlag(Edge.Top))
            node.PaddingTop(width);
        if (sides.HasFlag(Edge.Right))
            node.PaddingRight(width);
        if (sides.HasFlag(Edge.Bottom))
            node.PaddingBottom(width);

        var cell = node.Enter();
        DrawBorders(node.Rect, sides, width, color);

        var content = isFitColumn ? Gui.Node() : Gui.Node().Width(Size.Expand());
        if (isFitColumn)
            RetainedContentWidth[row * NumColumns + column] = content.Rect.Width;
        return new CellScope { Cell = cell, Content = content.Enter() };
    }

    private float ResolveFitWidth(int column)
    {
        if (FitWidthIsResolved[column] != 0)
            return ResolvedFitWidth[column];

        var maxCellWidth = 0f;
        for (var r = 0; r < NumRows; r++)
        {
            var cellWidth = RetainedContentWidth[r * NumColumns + column] +
                            HorizontalBorderWidthOf(column, r);
            maxCellWidth = MathF.Max(maxCellWidth, cellWidth);
        }

        ResolvedFitWidth[column] = maxCellWidth;
        FitWidthIsResolved[column] = 1;
        return maxCellWidth;
    }

    /// <summary>
    /// Paints <paramref name="sides"/>' strips over <paramref name="rect"/> — the outer rect of
    /// the node <c>EnterCell</c> opened (its "cell"), whose padding already pushed <c>Content</c>
    /// in by exactly these strips' width, so they tile it.
    /// </summary>
    private void DrawBorders(PgRect rect, Edge sides, float width, PgColor color)
    {
        if (sides.HasFlag(Edge.Left))
            Drawing.DrawRect(Gui, rect.Left, rect.Top, width, rect.Height, ref color);
        if (sides.HasFlag(Edge.Right))
            Drawing.DrawRect(Gui, rect.Right - width, rect.Top, width, rect.Height, ref color);
        if (sides.HasFlag(Edge.Top))
            Drawing.DrawRect(Gui, rect.Left, rect.Top, rect.Width, width, ref color);
        if (sides.HasFlag(Edge.Bottom))
            Drawing.DrawRect(Gui, rect.Left, rect.Bottom - width, rect.Width, width, ref color);
    }

    public struct CellScope : IDisposable
    {
        public EnteredLayoutNodeScope Cell;
        public EnteredLayoutNodeScope Content;

        public void Dispose()
        {
            Content.Dispose();
            Cell.Dispose();
        }
    }
}

public static class BorderedTableExtensions
{
    /// <summary>
    /// Creates a table grid with the given column sizes and bordered cells
    /// </summary>
    /// <param name="gui">Gui context</param>
    /// <param name="numRows">The number of rows of the table</param>
    /// <param name="border">One style applied to every row of the table unless a row overrides
    /// it via <see cref="BorderedTable.RowStyle"/>.</param>
    /// <param name="columnSizes">All the column sizes that you want</param>
    /// <returns>The table data to use</returns>
    public static BorderedTable GetBorderedTable(
        this Gui gui, int numRows,
        TableBorderStyle border,
        params ReadOnlySpan<Size> columnSizes)
    {
        using var scope = gui.EnterDataScope("bordered table");

        var table = new BorderedTable
        {
            Gui = gui,
            NumColumns = columnSizes.Length,
            NumRows = numRows,
            ColumnSizes = gui.Storage.Scratch.PushArray(columnSizes),
            RetainedContentWidth = gui.Storage.GetArray<float>(columnSizes.Length * numRows),
            ResolvedFitWidth = gui.Storage.Scratch.PushArrayZeroed<float>(columnSizes.Length),
            FitWidthIsResolved = gui.Storage.Scratch.PushArrayZeroed<byte>(columnSizes.Length),
            RowStyles = gui.Storage.Scratch.PushArray<TableBorderStyle>(numRows)
        };

        for (var row = 0; row < numRows; row++)
            table.RowStyles[row] = border;

        return table;
    }
}
