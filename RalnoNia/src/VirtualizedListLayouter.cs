/*
 * Lays out long lists so that only rows near the visible clip area get layout nodes. Used in a
 * foreach, ClippedListIterator first adds one row to measure the row height and sizes the
 * container to that height times the element count. It then appends rows from just above the
 * visible band to a few rows below it, setting a data scope for each row and jumping back to a
 * saved scope at the end. ClippedListSlice places rows at fixed steps of ElementHeight by index,
 * and both scope structs exit their node scope before disposing their data scope.
 */
using System;
using System.Runtime.CompilerServices;
using RalnoNia.Internal;

namespace RalnoNia;

public ref partial struct ClippedListIterator
{
    public unsafe struct InternalState
    {
        public Gui Gui;
        public int NumElements;
        public DataScope* ScopeToResetTo;
        public LayoutNode FirstItem;
        public (int i, LayoutNode rowNode) Current;
        public int EndIndex;
    }

    public LayoutNode Container;
    public InternalState Internal;
    public ScopeCleanup ScopeCleanupStrategy;

    public ClippedListIterator GetEnumerator() => this;

    public (int i, LayoutNode rowNode) Current => Internal.Current;

    public unsafe bool MoveNext()
    {
        if (Internal.NumElements <= 0) return false;

        // A first item with no data pointer marks the first call, which adds the measuring row and
        // sizes the container from it.
        if (Internal.FirstItem.DataPtr == null)
        {
            Internal.FirstItem = Container.AppendNode(Size.Expand(), Size.Fit);
            Internal.Current = (0, Internal.FirstItem);

            Container.Height(Size.PercentOf(Internal.FirstItem, Internal.NumElements));

            var cr = Internal.Gui.State.ClipArea.InverseClipRect;

            // a and b are the row indexes at the top and bottom of the clip area: with the first
            // row at Y 0, a height of 20 and a clip from 100 to 300, a is 5 and b is 15.
            var a = (int)((cr.Y - Internal.FirstItem.Rect.Y) / Internal.FirstItem.Rect.Height);
            var b = (int)((cr.Bottom - Internal.FirstItem.Rect.Y) / Internal.FirstItem.Rect.Height);

            // Index 0 is the measuring row, so later rows start at 1 or above; with a at 5 and b
            // at 15, later calls append rows 4 through 17 when NumElements is at least 18.
            var renderFrom = PgMath.Max(1, PgMath.Min(a - 1, Internal.NumElements - 1));
            Internal.EndIndex = PgMath.Min(PgMath.Max(a, b + 3), Internal.NumElements);

            Internal.Current.i = renderFrom - 1;

            Internal.Gui.SetDataScope(Current.i, ScopeCleanupStrategy);

            return true;
        }
        else if (++Internal.Current.i < Internal.EndIndex)
        {
            Internal.Gui.SetDataScope(Current.i, ScopeCleanupStrategy);

            Internal.Current.rowNode = Container.AppendNode()
                .Width(Size.Expand())
                .Height(Size.PercentOf(Internal.FirstItem, 1))
                .PositionRelativeTo(Internal.FirstItem, 0, Internal.Current.i, 0, 0);

            return true;
        }
        else
        {
            // Once the range runs out, the data scope goes back to ScopeToResetTo.
            Internal.Gui.InternalData.DataScopeSystem.JumpScope(Internal.ScopeToResetTo);
            return false;
        }
    }
}

public partial struct ClippedNodeScope : IDisposable
{
    public EnteredLayoutNodeScope Node;
    public DataScopeScope DataScope;

    public void Exit()
    {
        Node.Exit();
        DataScope.Dispose();
    }

    public void Dispose()
    {
        Exit();
    }
}

public partial struct VirtualCullScope : IDisposable
{
    public EnteredLayoutNodeScope Node;
    public DataScopeScope DataScope;

    public void Exit()
    {
        Node.Exit();
        DataScope.Dispose();
    }

    public void Dispose()
    {
        Exit();
    }
}

public ref partial struct ClippedListSlice
{
    public LayoutNode ContainerNode;
    public int StartIndex;
    public int EndIndex;
    public float ElementHeight;

    public LayoutNode GetRowLayoutNode(int index) 
        => ContainerNode
            .AppendNode(Size.Expand(), ElementHeight)
            .PositionRelativeToParent()
            .SelfOffsetY(index * ElementHeight);

    public PgRect GetRowRect(int index)
    {
        // Index 3 with a height of 20 starts 60 below the container's top.
        float y = index * ElementHeight;

        var result = ContainerNode.Rect;
        result.Y += y;
        result.Height = ElementHeight;

        return result;
    }
}
