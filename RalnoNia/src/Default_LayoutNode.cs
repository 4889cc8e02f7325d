/*
 * Thin handles over raw node data: a node's parent is rebuilt from its hierarchy pointer, and an
 * entered scope exposes its node and exits by disposing.
 */
using System.Numerics;

namespace RalnoNia;

public unsafe partial struct LayoutNode
{
    public LayoutNode Parent => new() { DataPtr = DataPtr->Props.HierarchyParent };

    public LayoutNode(LayoutNodeData* dataPtr)
    {
        DataPtr = dataPtr;
    }
}

public unsafe partial struct EnteredLayoutNodeScope : IDisposable
{
    public LayoutNode Node => new(Internal.DataPtr);

    public void Exit()
    {
        Dispose();
    }
}
