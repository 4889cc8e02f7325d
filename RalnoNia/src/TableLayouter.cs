using System;

namespace RalnoNia;

public partial struct TableLayouter
{
    public Gui Gui;
    public long NumColumns;
    public long NumRows;
    public View<Size> ColumnSizes;
    /// <summary>The content width of every cell from the last pass, row after row (kept in storage).</summary>
    public View<float> RetainedCellContentWidth;
    /// <summary>Per column: the widest retained cell of a fit-content column, zero for the others.</summary>
    public View<float> ComputedWidthFromRetainedCellsContentWidth;

    public LayoutNode GetCellNode(int x, int y)
    {
        x = PgMath.Clamp(x, 0, (int)ComputedWidthFromRetainedCellsContentWidth.Count - 1);
        y = PgMath.Clamp(y, 0, (int)RetainedCellContentWidth.Count - 1);
        var index = y * NumColumns + x;
        var cell = Gui.Node().Width(ColumnSizes[x].Type == SizeMode.FitContent ? Size.Pixels(ComputedWidthFromRetainedCellsContentWidth[x]) : ColumnSizes[x]);
        RetainedCellContentWidth[index] = cell.ContentRect.Width;
        if (ColumnSizes[x].Type == SizeMode.FitContent)
        {
            return cell.AppendNode();
        }
        return cell;
    }
}
