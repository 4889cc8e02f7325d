/*
 * Walks the children of a layout node along their sibling pointers, taking either all children or
 * only the layouted ones as chosen at construction. It supports foreach and lookup by position.
 */
namespace RalnoNia;

public unsafe partial struct ChildNodeIterator
{
    LayoutNodeData* first;
    LayoutNodeData* next;
    LayoutNodeData* curr;
    public bool OnlyIncludeLayoutedChildren;

    /// <summary>
    /// Returns a copy, so a foreach advances only that copy while this value keeps its starting
    /// position. Reset does nothing, so an iterator that has run to the end stays there.
    /// </summary>
    public ChildNodeIterator GetEnumerator() => this;

    public ChildNodeIterator(LayoutNode node, bool onlyIncludeLayoutedChildren)
    {
        var first = onlyIncludeLayoutedChildren
            ? node.DataPtr->ComputedHierarchy.FirstLayoutChild
            : node.DataPtr->ComputedHierarchy.FirstChild;

        next = first;
        this.first = first;
        curr = null;
        OnlyIncludeLayoutedChildren = onlyIncludeLayoutedChildren;
    }

    public LayoutNode this[int index] => FindNode(index);

    public LayoutNode FindNode(int index)
    {
        var curr = first;
        var counter = 0;

        while (curr != null)
        {
            if (counter == index)
            {
                return new LayoutNode { DataPtr = curr };
            }

            curr = OnlyIncludeLayoutedChildren
                ? curr->ComputedHierarchy.NextLayoutSibling
                : curr->ComputedHierarchy.NextSibling;
            counter++;
        }

        // An index past the last child gives the layout system's InvalidNode, reached through the
        // first child. With no children there is no node to reach the system through, so the
        // default node is returned.
        return first != null ? first->System->InvalidNode : default;
    }

    public bool MoveNext()
    {
        curr = next;

        if (curr != null)
        {
            next = OnlyIncludeLayoutedChildren
                ? curr->ComputedHierarchy.NextLayoutSibling
                : curr->ComputedHierarchy.NextSibling;
            return true;
        }

        return false;
    }

    public void Reset()
    {
    }

    public void Dispose()
    {
    }

    public LayoutNode Current => new() { DataPtr = curr };
}
