using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Internal;
using RalnoNia.Memory;
namespace RalnoNia;

public static class LayoutNodeExtensions
{
    /// <summary>
    /// Construct a new <see cref="LayoutNode"/> with width and height
    /// </summary>
    /// <param name="gui">The <see cref="Gui"/> instance to construct the node on</param>
    /// <returns>The newly constructed <see cref="LayoutNode"/></returns>
    public static LayoutNode Node(this Gui gui, Size widthAndHeight) => gui.Node().Width(widthAndHeight).Height(widthAndHeight);
    /// <summary>
    /// Construct a new <see cref="LayoutNode"/> with width and height
    /// </summary>
    /// <param name="gui">The <see cref="Gui"/> instance to construct the node on</param>
    /// <returns>The newly constructed <see cref="LayoutNode"/></returns>
    public static LayoutNode Node(this Gui gui, Size width, Size height) => gui.Node().Width(width).Height(height);
    /// <summary>
    /// Construct a new <see cref="LayoutNode"/> as a child of the current node
    /// </summary>
    public static unsafe LayoutNode Node(this Gui gui)
    {
        var node = gui.InternalData.DataScopeSystem.CurrentScope->GetNextLayoutNode();
        var parent = gui.CurrentNode;
        var state = gui.State.GetState();
        node->Props.HierarchyParent = parent.DataPtr;
        node->Props.ChildOrder = parent.DataPtr->ChildOrderCounter++;
        node->StateAtCreation = state;
        node->StateToRestoreTo = state;
        return new LayoutNode(node);
    }

    public static unsafe LayoutNode Name(this LayoutNode node, TagId id)
    {
        node.DataPtr->Name = id;
        return node;
    }

    public static unsafe LayoutNode AppendNode(this LayoutNode node)
    {
        var system = node.DataPtr->System;
        var newNode = system->ScopeSystem->CurrentScope->GetNextLayoutNode();
        var state = system->Gui.State.GetState();
        newNode->Props.HierarchyParent = node.DataPtr;
        newNode->Props.ChildOrder = node.DataPtr->ChildOrderCounter++;
        newNode->StateAtCreation = state;
        newNode->StateToRestoreTo = state;
        return new LayoutNode(newNode);
    }
    public static unsafe LayoutNode AppendNode(this LayoutNode node, out LayoutNode newNode)
    {
        var system = node.DataPtr->System;
        var nodeOut = system->ScopeSystem->CurrentScope->GetNextLayoutNode();
        var state = system->Gui.State.GetState();
        nodeOut->Props.HierarchyParent = node.DataPtr;
        nodeOut->Props.ChildOrder = node.DataPtr->ChildOrderCounter++;
        nodeOut->StateAtCreation = state;
        nodeOut->StateToRestoreTo = state;
        newNode = new LayoutNode(nodeOut);
        return node;
    }
    
    public static unsafe View<LayoutNode> AppendNodes(this LayoutNode node, int numNodes)
    {
        if (numNodes == 0)
            return default;
        var system = node.DataPtr->System;
        var addedNodes = system->Gui.InternalData.ScratchArena.PushArray<LayoutNode>(numNodes);
        for (var i = 0; i < numNodes; ++i)
        {
            addedNodes[i] = node.AppendNode();
        }
        return addedNodes;
    }
    
    public static LayoutNode AppendNode(this LayoutNode node, Size width, Size height) => node.AppendNode().Width(width).Height(height);
    public static LayoutNode AppendNode(this LayoutNode node, Size widthAndHeight) => node.AppendNode().Width(widthAndHeight).Height(widthAndHeight);

    public static unsafe LayoutNode SetParent(this LayoutNode node, LayoutNode parent)
    {
        // setting parent to null freaks some things out for now, maybe we want to allow it as a way to orphan, but honestly that is unlikely to be useful as-is
        if (parent.DataPtr is not null)
        {
            node.DataPtr->Props.HierarchyParent = parent.DataPtr;
            node.DataPtr->Props.ChildOrder = parent.DataPtr->ChildOrderCounter++;
        }
        return node;
    }
    public static ChildNodeIterator GetLayoutedChildNodesIterator(this LayoutNode node) => new(node, true);
    public static ChildNodeIterator GetChildNodesIterator(this LayoutNode node) => new(node, false);
    public static unsafe bool TryGetFirstChild(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.FirstChild is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.FirstChild);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetLastChild(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.LastChild is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.LastChild);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetFirstLayoutChild(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.FirstLayoutChild is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.FirstLayoutChild);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetLastLayoutChild(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.LastLayoutChild is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.LastLayoutChild);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetNextSibling(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.NextSibling is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.NextSibling);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetPrevSibling(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.PrevSibling is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.PrevSibling);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetNextLayoutSibling(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.NextLayoutSibling is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.NextLayoutSibling);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetPrevLayoutSibling(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->ComputedHierarchy.PrevLayoutSibling is not null)
        {
            result = new LayoutNode(node.DataPtr->ComputedHierarchy.PrevLayoutSibling);
            return true;
        }
        result = default;
        return false;
    }
    public static unsafe bool TryGetParent(this LayoutNode node, out LayoutNode result)
    {
        if (node.DataPtr is not null && node.DataPtr->Props.HierarchyParent is not null)
        {
            result = new LayoutNode(node.DataPtr->Props.HierarchyParent);
            return true;
        }
        result = default;
        return false;
    }
    
    public static unsafe LayoutNode SetParentToRoot(this LayoutNode node)
    {
        var system = node.DataPtr->System;
        node.DataPtr->Props.HierarchyParent = system->RootNode;
        node.DataPtr->Props.ChildOrder = system->RootNode->ChildOrderCounter++;
        return node;
    }

    public static unsafe PgRect ComputeOuterRect(this LayoutNode node)
    {
        var rect = node.DataPtr->Rect;
        ref var dataX = ref node.DataPtr->X.Computed;
        ref var dataY = ref node.DataPtr->Y.Computed;
        rect.X -= dataX.MarginBegin;
        rect.Y -= dataY.MarginBegin;
        rect.Width += dataX.MarginBegin + dataX.MarginEnd;
        rect.Height += dataY.MarginBegin + dataY.MarginEnd;
        return rect;
    }
    public static unsafe PgRect ComputeInnerRect(this LayoutNode node)
    {
        var rect = node.DataPtr->Rect;
        ref var dataX = ref node.DataPtr->X.Computed;
        ref var dataY = ref node.DataPtr->Y.Computed;
        rect.X += dataX.PaddingBegin;
        rect.Y += dataY.PaddingBegin;
        rect.Width -= dataX.PaddingBegin + dataX.PaddingEnd;
        rect.Height -= dataY.PaddingBegin + dataY.PaddingEnd;
        return rect;
    }

    public static unsafe bool IsFirstChild(this LayoutNode node)
    {
        if (node.DataPtr->Props.HierarchyParent == null)
            return false;
        return node.DataPtr->Props.HierarchyParent->ComputedHierarchy.FirstLayoutChild == node.DataPtr;
    }

    public static unsafe bool IsLastChild(this LayoutNode node)
    {
        if (node.DataPtr->Props.HierarchyParent == null)
            return false;
        return node.DataPtr->Props.HierarchyParent->ComputedHierarchy.LastLayoutChild == node.DataPtr;
    }

    /// <summary>
    /// Get and construct the <see cref="Interactable"/> leaf, defined as the one with the same label and the same hierarchy
    /// This is the only way to get a <see cref="Interactable"/>
    /// </summary>
    public static unsafe Interactable GetInteractable(this LayoutNode node)
    {
        ref var interactable = ref node.DataPtr->InteractableElement;
        if (interactable.DataPtr is null)
        {
            interactable = InteractableElementUtils.GetInteractable(node.DataPtr->System->Gui, node);
            interactable.DataPtr->ParentLayoutNodePtr = node.DataPtr;
        }
        return interactable;
    }
    /// <summary>
    /// Get and construct the <see cref="Interactable"/> leaf, defined as the one with the same label and the same hierarchy
    /// This is the only way to get a <see cref="Interactable"/>
    /// </summary>
    /// <param name="id">Identifying label of the <see cref="Interactable"/></param>
    public static unsafe Interactable GetInteractable(this LayoutNode node, TagId id)
    {
        ref var interactable = ref node.DataPtr->InteractableElement;
        if (interactable.DataPtr is null)
            interactable = InteractableElementUtils.GetInteractable(node.DataPtr->System->Gui, node, id);
        return interactable;
    }

    // Sizing

    /// <summary>
    /// Set Width to the given size.
    /// </summary>
    public static unsafe LayoutNode Width(this LayoutNode node, Size size)
    {
        node.DataPtr->X.Properties.Size = size;
        return node;
    }
    /// <summary>
    /// Set Height to the given size.
    /// </summary>
    public static unsafe LayoutNode Height(this LayoutNode node, Size size)
    {
        node.DataPtr->Y.Properties.Size = size;
        return node;
    }

    /// <summary>
    /// Set min width size.
    /// </summary>
    public static unsafe LayoutNode MinWidth(this LayoutNode node, Size minWidth)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MinIsDefined;
        node.DataPtr->X.Properties.Min = minWidth;
        return node;
    }
    
    /// <summary>
    /// Set min height size.
    /// </summary>
    public static unsafe LayoutNode MinHeight(this LayoutNode node, Size minHeight)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MinIsDefined;
        node.DataPtr->Y.Properties.Min = minHeight;
        return node;
    }
    
    /// <summary>
    /// Set max width size.
    /// </summary>
    public static unsafe LayoutNode MaxWidth(this LayoutNode node, Size maxWidth)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MaxIsDefined;
        node.DataPtr->X.Properties.Max = maxWidth;
        return node;
    }
    
    /// <summary>
    /// Set max height size.
    /// </summary>
    public static unsafe LayoutNode MaxHeight(this LayoutNode node, Size maxHeight)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MaxIsDefined;
        node.DataPtr->Y.Properties.Max = maxHeight;
        return node;
    }

    // Gap

    /// <summary>
    /// Set gap in pixels between consecutive children in X axis when doing flow layout (doesn't have effect children are not considered during layout)
    /// </summary>
    public static unsafe LayoutNode GapX(this LayoutNode node, Gap gap)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.GapIsDefined;
        node.DataPtr->X.Properties.Gap = gap;
        return node;
    }

    /// <summary>
    /// Set gap in pixels between consecutive children in Y axis when doing flow layout (doesn't have effect children are not considered during layout)
    /// </summary>
    public static unsafe LayoutNode GapY(this LayoutNode node, Gap gap)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.GapIsDefined;
        node.DataPtr->Y.Properties.Gap = gap;
        return node;
    }

    /// <summary>
    /// Set x and y gap in pixels between consecutive children when doing flow layout (doesn't have effect children are not considered during layout)
    /// </summary>
    public static LayoutNode Gap(this LayoutNode node, Gap gap) => node.GapX(gap).GapY(gap);

    // Spacing

    // Pixel size of space between bounds and children when doing count based flow wrap (doesn't have effect children are not considered during layout)
    public static unsafe LayoutNode SpacingX(this LayoutNode node, Spacing spacing)
    {
        node.DataPtr->X.Properties.Spacing = spacing;
        return node;
    }

    /// <summary>
    /// Set y axis spacing in pixels between bounds and children when doing count based flow wrap (doesn't have effect children are not considered during layout)
    /// </summary>
    public static unsafe LayoutNode SpacingY(this LayoutNode node, Spacing spacing)
    {
        node.DataPtr->Y.Properties.Spacing = spacing;
        return node;
    }

    /// <summary>
    /// Set x and y axis spacing in pixels between bounds and children when doing count based flow wrap (doesn't have effect children are not considered during layout)
    /// </summary>
    public static LayoutNode Spacing(this LayoutNode node, Spacing spacing) => node.SpacingX(spacing).SpacingY(spacing);

    // Margin

    /// <summary>
    /// Set X and Y axis margin in pixels
    /// </summary>
    public static unsafe LayoutNode Margin(this LayoutNode node, Margin margin)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->X.Properties.MarginBegin = margin;
        node.DataPtr->X.Properties.MarginEnd = margin;
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->Y.Properties.MarginBegin = margin;
        node.DataPtr->Y.Properties.MarginEnd = margin;
        return node;
    }
    
    /// <summary>
    /// Set X and Y axis margin in pixels
    /// </summary>
    public static unsafe LayoutNode Margin(this LayoutNode node, Margin left, Margin right, Margin top, Margin bottom)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->X.Properties.MarginBegin = left;
        node.DataPtr->X.Properties.MarginEnd = right;
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->Y.Properties.MarginBegin = top;
        node.DataPtr->Y.Properties.MarginEnd = bottom;
        return node;
    }

    /// <summary>
    /// Set X axis margin in pixels
    /// </summary>
    public static unsafe LayoutNode MarginX(this LayoutNode node, Margin margin)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->X.Properties.MarginBegin = margin;
        node.DataPtr->X.Properties.MarginEnd = margin;
        return node;
    }

    /// <summary>
    /// Set Y axis margin in pixels
    /// </summary>
    public static unsafe LayoutNode MarginY(this LayoutNode node, Margin margin)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->Y.Properties.MarginBegin = margin;
        node.DataPtr->Y.Properties.MarginEnd = margin;
        return node;
    }
    
    /// <summary>
    /// Set X and Y axis margin in pixels
    /// </summary>
    public static unsafe LayoutNode Margin(this LayoutNode node, Margin marginX, Margin marginY)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->X.Properties.MarginBegin = marginX;
        node.DataPtr->X.Properties.MarginEnd = marginX;
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined | DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->Y.Properties.MarginBegin = marginY;
        node.DataPtr->Y.Properties.MarginEnd = marginY;
        return node;
    }

    /// <summary>
    /// Set X axis margin begin in pixels
    /// </summary>
    public static unsafe LayoutNode MarginLeft(this LayoutNode node, Margin marginLeft)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined;
        node.DataPtr->X.Properties.MarginBegin = marginLeft;
        return node;
    }
    
    /// <summary>
    /// Set X axis margin end in pixels
    /// </summary>
    public static unsafe LayoutNode MarginRight(this LayoutNode node, Margin marginRight)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->X.Properties.MarginEnd = marginRight;
        return node;
    }

    /// <summary>
    /// Set Y axis margin begin in pixels
    /// </summary>
    public static unsafe LayoutNode MarginTop(this LayoutNode node, Margin marginTop)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined;
        node.DataPtr->Y.Properties.MarginBegin = marginTop;
        return node;
    }

    /// <summary>
    /// Set Y axis margin end in pixels
    /// </summary>
    public static unsafe LayoutNode MarginBottom(this LayoutNode node, Margin marginBottom)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginEndIsDefined;
        node.DataPtr->Y.Properties.MarginEnd = marginBottom;
        return node;
    }
    
    // Padding

    // Same as margin, but in the opposite direction to move the start of the children relative to the node
    /// <summary>
    /// Set X and Y axis padding in like margin, but in the opposite direction to move the start of the children relative to the node
    /// </summary>
    public static unsafe LayoutNode Padding(this LayoutNode node, Padding padding)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->X.Properties.PaddingBegin = padding;
        node.DataPtr->X.Properties.PaddingEnd = padding;
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->Y.Properties.PaddingBegin = padding;
        node.DataPtr->Y.Properties.PaddingEnd = padding;
        return node;
    }

    /// <summary>
    /// Set X and Y axis padding in like margin, but in the opposite direction to move the start of the children relative to the node
    /// </summary>
    public static unsafe LayoutNode Padding(this LayoutNode node, Padding left = default, Padding right = default, Padding top = default, Padding bottom = default)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->X.Properties.PaddingBegin = left;
        node.DataPtr->X.Properties.PaddingEnd = right;
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->Y.Properties.PaddingBegin = top;
        node.DataPtr->Y.Properties.PaddingEnd = bottom;
        return node;
    }
    /// <summary>
    /// Set X axis padding in same way as margin, but moves the start of the children instead of the start of this node
    /// </summary>
    public static unsafe LayoutNode PaddingX(this LayoutNode node, Padding padding)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->X.Properties.PaddingBegin = padding;
        node.DataPtr->X.Properties.PaddingEnd = padding;
        return node;
    }
    /// <summary>
    /// Set Y axis padding in same way as margin, but moves the start of the children instead of the start of this node
    /// </summary>
    public static unsafe LayoutNode PaddingY(this LayoutNode node, Padding padding)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->Y.Properties.PaddingBegin = padding;
        node.DataPtr->Y.Properties.PaddingEnd = padding;
        return node;
    }
    /// <summary>
    /// Set X and Y axis padding in same way as margin, but moves the start of the children instead of the start of this node
    /// </summary>
    public static unsafe LayoutNode Padding(this LayoutNode node, Padding paddingX, Padding paddingY)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->X.Properties.PaddingBegin = paddingX;
        node.DataPtr->X.Properties.PaddingEnd = paddingX;
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined | DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->Y.Properties.PaddingBegin = paddingY;
        node.DataPtr->Y.Properties.PaddingEnd = paddingY;
        return node;
    }
    /// <summary>
    /// Set X axis padding in same way as margin, but moves the start of the children instead of the start of this node
    /// </summary>
    public static unsafe LayoutNode PaddingLeft(this LayoutNode node, Padding paddingLeft)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined;
        node.DataPtr->X.Properties.PaddingBegin = paddingLeft;
        return node;
    }
    /// <summary>
    /// Set X axis padding in same way as margin, but moves the start of the children instead of the start of this node
    /// </summary>
    public static unsafe LayoutNode PaddingRight(this LayoutNode node, Padding paddingRight)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->X.Properties.PaddingEnd = paddingRight;
        return node;
    }
    /// <summary>
    /// Set Y axis padding in same way as margin, but moves the start of the children instead of the start of this node
    /// </summary>
    public static unsafe LayoutNode PaddingTop(this LayoutNode node, Padding paddingTop)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined;
        node.DataPtr->Y.Properties.PaddingBegin = paddingTop;
        return node;
    }
    /// <summary>
    /// Set Y axis padding in same way as margin, but moves the start of the children instead of the start of this node
    /// </summary>
    public static unsafe LayoutNode PaddingBottom(this LayoutNode node, Padding paddingBottom)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingEndIsDefined;
        node.DataPtr->Y.Properties.PaddingEnd = paddingBottom;
        return node;
    }

    // Offset

    /// <summary>
    /// Offset children after final placement post layout, a convenience method to offset x and y by a vector
    /// </summary>
    public static unsafe LayoutNode ContentOffset(this LayoutNode node, Vector2 offset)
    {
        node.DataPtr->X.Properties.ContentOffset = offset.X;
        node.DataPtr->Y.Properties.ContentOffset = offset.Y;
        return node;
    }
    /// <summary>
    /// Offset children after final placement post layout
    /// </summary>
    public static unsafe LayoutNode ContentOffset(this LayoutNode node, Offset offsetX, Offset offsetY)
    {
        node.DataPtr->X.Properties.ContentOffset = offsetX;
        node.DataPtr->Y.Properties.ContentOffset = offsetY;
        return node;
    }
    /// <summary>
    /// Offset children after final placement post layout
    /// </summary>
    public static unsafe LayoutNode ContentOffsetX(this LayoutNode node, Offset offsetX)
    {
        node.DataPtr->X.Properties.ContentOffset = offsetX;
        return node;
    }
    /// <summary>
    /// Offset children after final placement post layout
    /// </summary>
    public static unsafe LayoutNode ContentOffsetY(this LayoutNode node, Offset offsetY)
    {
        node.DataPtr->Y.Properties.ContentOffset = offsetY;
        return node;
    }
    /// <summary>
    /// Offset self after final placement post layout
    /// </summary>
    public static unsafe LayoutNode SelfOffsetX(this LayoutNode node, Offset offsetX)
    {
        node.DataPtr->X.Properties.SelfOffset = offsetX;
        return node;
    }
    /// <summary>
    /// Offset self after final placement post layout
    /// </summary>
    public static unsafe LayoutNode SelfOffsetY(this LayoutNode node, Offset offsetY)
    {
        node.DataPtr->Y.Properties.SelfOffset = offsetY;
        return node;
    }
    /// <summary>
    /// Offset self after final placement post layout
    /// </summary>
    public static unsafe LayoutNode SelfOffset(this LayoutNode node, Offset x, Offset y)
    {
        node.DataPtr->X.Properties.SelfOffset = x;
        node.DataPtr->Y.Properties.SelfOffset = y;
        return node;
    }
    /// <summary>
    /// Offset self after final placement post layout, a convenience method to offset x and y by a vector
    /// </summary>
    public static unsafe LayoutNode SelfOffset(this LayoutNode node, Vector2 pixels)
    {
        node.DataPtr->X.Properties.SelfOffset = pixels.X;
        node.DataPtr->Y.Properties.SelfOffset = pixels.Y;
        return node;
    }
    
    // ContentAlign
    /// <summary>
    /// Align children in additional free space after final layout, allowing for negative free space effects
    /// </summary>
    public static unsafe LayoutNode ContentAlignX(this LayoutNode node, float x = 0.5f)
    {
        node.DataPtr->X.Properties.ContentAlign = x;
        return node;
    }

    /// <summary>
    /// Align children in additional free space after final layout, allowing for negative free space effects
    /// </summary>
    public static unsafe LayoutNode ContentAlignY(this LayoutNode node, float y = 0.5f)
    {
        node.DataPtr->Y.Properties.ContentAlign = y;
        return node;
    }

    /// <summary>
    /// Align children in additional free space after final layout, allowing for negative free space effects
    /// </summary>
    public static unsafe LayoutNode ContentAlign(this LayoutNode node, float x, float y)
    {
        node.DataPtr->X.Properties.ContentAlign = x;
        node.DataPtr->Y.Properties.ContentAlign = y;
        return node;
    }

    /// <summary>
    /// Align children in free space after final layout in x and y by the same amount
    /// </summary>
    public static unsafe LayoutNode ContentAlign(this LayoutNode node, float xy)
    {
        node.DataPtr->X.Properties.ContentAlign = xy;
        node.DataPtr->Y.Properties.ContentAlign = xy;
        return node;
    }

    /// <summary>
    /// Align children in additional free space after final layout in x and y by the same amount, allowing for negative free space effects
    /// </summary>
    public static unsafe LayoutNode ContentAlign(this LayoutNode node, Vector2 xy)
    {
        node.DataPtr->X.Properties.ContentAlign = xy.X;
        node.DataPtr->Y.Properties.ContentAlign = xy.Y;
        return node;
    }
    
    // Relative pos
    /// <summary>
    /// Clear the relative position and specify to no longer be relative to a particular node
    /// </summary>
    /// <param name="node">current node</param>
    public static unsafe LayoutNode PositionRelativeToRoot(this LayoutNode node)
    {
        node.DataPtr->X.Properties.RelativePos = default;
        node.DataPtr->Y.Properties.RelativePos = default;
        node.DataPtr->Props.PosParent = node.DataPtr->System->RootNode;
        return node;
    }
    /// <summary>
    /// Position relative to the root.
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="parentPercentageOffset">vector by which the parent node's Size is multiplied, used to offset the position when transformed</param>
    public static LayoutNode PositionRelativeToRoot(this LayoutNode node, Vector2 parentPercentageOffset)
        => node.PositionRelativeToRoot(parentPercentageOffset.X, parentPercentageOffset.Y);

    /// <summary>
    /// Position relative to the root
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="parentPercentageOffset">vector by which the parent node's Size is multiplied, used to offset the position when transformed</param>
    /// <param name="pivotPercentageOffsetX">X multiplied by this node's size, used to offset position when transformed</param>
    /// <param name="pivotPercentageOffsetY">Y multiplied by this node's size, used to offset position when transformed</param>
    public static LayoutNode PositionRelativeToRoot(this LayoutNode node, Vector2 parentPercentageOffset, float pivotPercentageOffsetX, float pivotPercentageOffsetY)
        => node.PositionRelativeToRoot(parentPercentageOffset.X, parentPercentageOffset.Y, pivotPercentageOffsetX, pivotPercentageOffsetY);

    /// <summary>
    /// Position relative to the root
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="parentPercentageOffset">vector by which the parent node's Size is multiplied, used to offset the position when transformed</param>
    /// <param name="pivotPercentageOffset">vector multiplied by this node's size, used to offset position when transformed</param>
    public static LayoutNode PositionRelativeToRoot(this LayoutNode node, Vector2 parentPercentageOffset, Vector2 pivotPercentageOffset)
        => node.PositionRelativeToRoot(parentPercentageOffset.X, parentPercentageOffset.Y, pivotPercentageOffset.X, pivotPercentageOffset.Y);

    /// <summary>
    /// Position relative to the root.
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="parentPercentageOffsetX">X multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="parentPercentageOffsetY">Y multiplied by the parent node's size, used to offset the position when transformed</param>
    public static unsafe LayoutNode PositionRelativeToRoot(this LayoutNode node, float parentPercentageOffsetX, float parentPercentageOffsetY)
    {
        node.DataPtr->X.Properties.RelativePos = new RelativePos(parentPercentageOffsetX, parentPercentageOffsetX);
        node.DataPtr->Y.Properties.RelativePos = new RelativePos(parentPercentageOffsetY, parentPercentageOffsetY);
        node.DataPtr->Props.PosParent = node.DataPtr->System->RootNode;
        return node;
    }

    /// <summary>
    /// Position relative to the root
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="parentPercentageOffsetX">X multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="parentPercentageOffsetY">Y multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="pivotPercentageOffsetX">X multiplied by this node's size, used to offset position when transformed</param>
    /// <param name="pivotPercentageOffsetY">Y multiplied by this node's size, used to offset position when transformed</param>
    public static unsafe LayoutNode PositionRelativeToRoot(this LayoutNode node, float parentPercentageOffsetX, float parentPercentageOffsetY, float pivotPercentageOffsetX, float pivotPercentageOffsetY)
    {
        node.DataPtr->X.Properties.RelativePos = new RelativePos(parentPercentageOffsetX, pivotPercentageOffsetX);
        node.DataPtr->Y.Properties.RelativePos = new RelativePos(parentPercentageOffsetY, pivotPercentageOffsetY);
        node.DataPtr->Props.PosParent = node.DataPtr->System->RootNode;
        return node;
    }

    /// <summary>
    /// Position relative to the node's parent
    /// </summary>
    /// <param name="node">current node</param>
    public static unsafe LayoutNode PositionRelativeToParent(this LayoutNode node)
    {
        node.DataPtr->X.Properties.RelativePos = default;
        node.DataPtr->Y.Properties.RelativePos = default;
        node.DataPtr->Props.PosParent = node.DataPtr->Props.HierarchyParent;
        return node;
    }

    /// <summary>
    /// Position relative to the node's parent
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="parentPercentageOffsetX">X multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="parentPercentageOffsetY">Y multiplied by the parent node's size, used to offset the position when transformed</param>
    public static unsafe LayoutNode PositionRelativeToParent(this LayoutNode node, float parentPercentageOffsetX, float parentPercentageOffsetY)
    {
        node.DataPtr->X.Properties.RelativePos = new RelativePos(parentPercentageOffsetX, parentPercentageOffsetX);
        node.DataPtr->Y.Properties.RelativePos = new RelativePos(parentPercentageOffsetY, parentPercentageOffsetY);
        node.DataPtr->Props.PosParent = node.DataPtr->Props.HierarchyParent;
        return node;
    }

    /// <summary>
    /// Position relative to the node's parent
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="parentPercentageOffsetX">X multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="parentPercentageOffsetY">Y multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="pivotPercentageOffsetX">X multiplied by this node's size, used to offset position when transformed</param>
    /// <param name="pivotPercentageOffsetY">Y multiplied by this node's size, used to offset position when transformed</param>
    public static unsafe LayoutNode PositionRelativeToParent(this LayoutNode node, float parentPercentageOffsetX, float parentPercentageOffsetY, float pivotPercentageOffsetX, float pivotPercentageOffsetY)
    {
        node.DataPtr->X.Properties.RelativePos = new RelativePos(parentPercentageOffsetX, pivotPercentageOffsetX);
        node.DataPtr->Y.Properties.RelativePos = new RelativePos(parentPercentageOffsetY, pivotPercentageOffsetY);
        node.DataPtr->Props.PosParent = node.DataPtr->Props.HierarchyParent;
        return node;
    }

    /// <summary>
    /// Position relative to a node
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="relativeTo">node to position relative to</param>
    public static unsafe LayoutNode PositionRelativeTo(this LayoutNode node, LayoutNode relativeTo)
    {
        node.DataPtr->X.Properties.RelativePos = default;
        node.DataPtr->Y.Properties.RelativePos = default;
        node.DataPtr->Props.PosParent = relativeTo.DataPtr;
        return node;
    }

    /// <summary>
    /// Position relative to a node
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="relativeTo">node to position relative to</param>
    /// <param name="parentPercentageOffsetX">X multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="parentPercentageOffsetY">Y multiplied by the parent node's size, used to offset the position when transformed</param>
    public static unsafe LayoutNode PositionRelativeTo(this LayoutNode node, LayoutNode relativeTo, float parentPercentageOffsetX, float parentPercentageOffsetY)
    {
        node.DataPtr->X.Properties.RelativePos = new RelativePos(parentPercentageOffsetX, parentPercentageOffsetX);
        node.DataPtr->Y.Properties.RelativePos = new RelativePos(parentPercentageOffsetY, parentPercentageOffsetY);
        node.DataPtr->Props.PosParent = relativeTo.DataPtr;
        return node;
    }

    /// <summary>
    /// Position relative to a node
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="relativeTo">node to position relative to</param>
    /// <param name="parentPercentageOffsetX">X multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="parentPercentageOffsetY">Y multiplied by the parent node's size, used to offset the position when transformed</param>
    /// <param name="pivotPercentageOffsetX">X multiplied by this node's size, used to offset position when transformed</param>
    /// <param name="pivotPercentageOffsetY">Y multiplied by this node's size, used to offset position when transformed</param>
    public static unsafe LayoutNode PositionRelativeTo(this LayoutNode node, LayoutNode relativeTo, float parentPercentageOffsetX, float parentPercentageOffsetY, float pivotPercentageOffsetX, float pivotPercentageOffsetY)
    {
        node.DataPtr->X.Properties.RelativePos = new RelativePos(parentPercentageOffsetX, pivotPercentageOffsetX);
        node.DataPtr->Y.Properties.RelativePos = new RelativePos(parentPercentageOffsetY, pivotPercentageOffsetY);
        node.DataPtr->Props.PosParent = relativeTo.DataPtr;
        return node;
    }

    /// <summary>
    /// Position relative to a node
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="relativeTo">node to position relative to</param>
    /// <param name="parentPercentageOffset">vector by which the parent node's Size is multiplied, used to offset the position when transformed</param>
    /// <param name="pivotPercentageOffset">vector multiplied by this node's size, used to offset position when transformed</param>
    public static unsafe LayoutNode PositionRelativeTo(this LayoutNode node, LayoutNode relativeTo, Vector2 parentPercentageOffset, Vector2 pivotPercentageOffset)
    {
        node.DataPtr->X.Properties.RelativePos = new RelativePos(parentPercentageOffset.X, pivotPercentageOffset.X);
        node.DataPtr->Y.Properties.RelativePos = new RelativePos(parentPercentageOffset.Y, pivotPercentageOffset.Y);
        node.DataPtr->Props.PosParent = relativeTo.DataPtr;
        return node;
    }

    // Flow direction

    // If used, children are optimized for count based direction wrapping (as opposed to size), sizing depends on this, reading may never be valid this frame, very easy to mistake given how easy this usage is
    /// <summary>
    /// Specify whether this node should use wrap layout, this is only useful larger, flat layouts as most other use cases are size based.
    /// </summary>
    /// <param name="node">the current node</param>
    public static unsafe LayoutNode Wrap(this LayoutNode node)
    {
        node.DataPtr->Props.WrapData.SetWrap(true);
        node.DataPtr->Props.WrapData.SetCount(0);
        return node;
    }
    /// <summary>
    /// Specify whether this node should use wrap layout, this is only useful larger, flat layouts as most other use cases are size based.
    /// </summary>
    /// <param name="node">the current node</param>
    /// <param name="wrapCount">count of children before wrapping occurs</param>
    public static unsafe LayoutNode Wrap(this LayoutNode node, uint wrapCount)
    {
        node.DataPtr->Props.WrapData.SetWrap(true);
        node.DataPtr->Props.WrapData.SetCount(wrapCount);
        return node;
    }

    /// <summary>
    /// Specify the direction that children are placed within this node. Knowing the size directions of your layout this is most easily avoided, but may be necessary with complex wrapped layouts.
    /// </summary>
    /// <param name="node">current node</param>
    /// <param name="flowDir">the <see cref="Axis"/> in which to flow children, X corresponds to left to right, Y corresponds to top to bottom</param>
    /// <param name="reverse">if true, then the flow direction becomes right to left and bottom to top, the node's left and top boundaries remain the same</param>
    public static unsafe LayoutNode FlowDir(this LayoutNode node, Axis flowDir, bool reverse = false)
    {
        var flags = (NodePropertyFlags)((flowDir == Axis.X ? 1u : 0u) | (reverse ? (uint)NodePropertyFlags.FlowReverse : 0u));
        node.DataPtr->Props.Flags = (node.DataPtr->Props.Flags & ~NodePropertyFlags.FlowAnyMask) | flags;
        return node;
    }
    /// <summary>
    /// Sets the direction that children are placed within this node. Knowing the size directions of your layout this is most easily avoided, but may be necessary with complex wrapped layouts.
    /// </summary>
    /// <param name="node">current node</param>
    public static unsafe LayoutNode FlowX(this LayoutNode node)
    {
        node.DataPtr->Props.Flags = (node.DataPtr->Props.Flags & ~NodePropertyFlags.FlowAnyMask) | NodePropertyFlags.FlowX;
        return node;
    }
    /// <summary>
    /// Sets the direction that children are placed within this node. Knowing the size directions of your layout this is most easily avoided, but may be necessary with complex wrapped layouts.
    /// </summary>
    /// <param name="node">current node</param>
    public static unsafe LayoutNode FlowY(this LayoutNode node)
    {
        node.DataPtr->Props.Flags = (node.DataPtr->Props.Flags & ~NodePropertyFlags.FlowAnyMask);
        return node;
    }
    /// <summary>
    /// Sets the direction that children are placed within this node. Knowing the size directions of your layout this is most easily avoided, but may be necessary with complex wrapped layouts.
    /// </summary>
    /// <param name="node">current node</param>
    public static unsafe LayoutNode FlowXReverse(this LayoutNode node)
    {
        node.DataPtr->Props.Flags = (node.DataPtr->Props.Flags & ~NodePropertyFlags.FlowAnyMask) | NodePropertyFlags.FlowX | NodePropertyFlags.FlowReverse;
        return node;
    }
    /// <summary>
    /// Sets the direction that children are placed within this node. Knowing the size directions of your layout this is most easily avoided, but may be necessary with complex wrapped layouts.
    /// </summary>
    /// <param name="node">current node</param>
    public static unsafe LayoutNode FlowYReverse(this LayoutNode node)
    {
        node.DataPtr->Props.Flags = (node.DataPtr->Props.Flags & ~NodePropertyFlags.FlowAnyMask) | NodePropertyFlags.FlowReverse;
        return node;
    }
    
    /// <summary>
    /// This modifier, when on, ensures that the node will consider children positions, bounds, vs their clip regions when determining the Inner most content rect
    /// Children bounds are still considered, just clipped to the parents bounds to avoid massive bounding boxes, works usually, but not guaranteed
    /// This has an obvious recomputation cost when children sizes change, most helpful for virtualized lists or something that wants to know whether any of its children could be shown
    /// </summary>
    /// <param name="node">current node</param>
    public static unsafe LayoutNode SetComputeShallowContentRect(this LayoutNode node)
    {
        node.DataPtr->Props.Flags |= NodePropertyFlags.ComputeShallowContentRect;
        return node;
    }
    
    /// <summary>
    /// Syntactic sugar to make the intent clearer when doing horizontal flow layout.
    /// </summary>
    /// <param name="node">current node</param>
    public static LayoutNode HorizontalLayout(this LayoutNode node)
    {
        return node.FlowDir(Axis.X, false);
    }
    
    // Lerp methods - blend current value toward target by factor t (0 = current, 1 = target)
    // When called multiple times in one frame, values accumulate toward the target
    
    /// <summary>
    /// Lerp width toward <paramref name="target"/> by factor t.
    /// When called multiple times in one frame, values accumulate toward target.
    /// </summary>
    public static unsafe LayoutNode LerpWidth(this LayoutNode node, Size target, float t)
    {
        node.LerpSize(ref node.DataPtr->X.Properties.Size, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp height toward <paramref name="target"/> by factor t.
    /// When called multiple times in one frame, values accumulate toward target.
    /// </summary>
    public static unsafe LayoutNode LerpHeight(this LayoutNode node, Size target, float t)
    {
        node.LerpSize(ref node.DataPtr->Y.Properties.Size, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp min width toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMinWidth(this LayoutNode node, Size target, float t)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MinIsDefined;
        node.LerpSize(ref node.DataPtr->X.Properties.Min, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp min height toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMinHeight(this LayoutNode node, Size target, float t)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MinIsDefined;
        node.LerpSize(ref node.DataPtr->Y.Properties.Min, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp max width toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMaxWidth(this LayoutNode node, Size target, float t)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MaxIsDefined;
        node.LerpSize(ref node.DataPtr->X.Properties.Max, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp max height toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMaxHeight(this LayoutNode node, Size target, float t)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MaxIsDefined;
        node.LerpSize(ref node.DataPtr->Y.Properties.Max, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp the given <see cref="Size"/> toward <paramref name="target"/> by factor t.
    /// When called multiple times in one frame, values accumulate toward target.
    /// </summary>
    public static unsafe void LerpSize(this LayoutNode node, ref Size current, Size target, float t)
    {
        // t=1: set to target (no accumulation)
        if (t == 1)
        {
            current = target;
            return;
        }
        
        ref var blended = ref node.DataPtr->System->NodeData.SizeBlendProportionsValues;
        ref var percentBuffer = ref node.DataPtr->System->NodeData.PercentOfEntries;
        var scale = 1.0f - t;
        
        if (current.Type == SizeMode.Blend)
        {
            // Scale down current proportions by (1-t)
            var proportions = blended.GetPtr(current.IndexOfProportions);
            proportions->ExpandWeight *= scale;
            proportions->FixedPixels *= scale;
            proportions->Percentage *= scale;
            proportions->Ratio *= scale;
            proportions->LargestFitContent *= scale;
            proportions->FitContent *= scale;
            proportions->ExpandBlend *= scale;
            for (var i = 0; i < proportions->PercentOfCount; ++i)
                percentBuffer.GetPtr(proportions->PercentOfStartIndex + i)->Percentage *= scale;

            // Add target contribution multiplied by t
            if (target.Type == SizeMode.Expand)
            {
                proportions->ExpandWeight += target.Value * t;
                proportions->ExpandBlend += t;
            }
            else if (target.Type == SizeMode.PercentOf)
            {
                var contributionPercentOfEntry = percentBuffer.GetPtr(target.IndexOfProportions);
                var percentOfEnd = proportions->PercentOfStartIndex + proportions->PercentOfCount;
                var percentOfCount = proportions->PercentOfCount;
                if ((percentOfCount == 0) || (percentOfEnd == (int)percentBuffer.Count))
                {
                    if (percentOfCount == 0)
                        proportions->PercentOfStartIndex = (int)percentBuffer.Count;
                    percentBuffer.Add(new PercentOfEntry
                    {
                        TargetNode = contributionPercentOfEntry->TargetNode,
                        Percentage = contributionPercentOfEntry->Percentage * t
                    });
                    proportions->PercentOfCount++;
                }
                else
                {
                    var startIndex = (int)percentBuffer.Count;
                    // Copy entries to end of buffer
                    for (var i = 0; i < proportions->PercentOfCount; ++i)
                        percentBuffer.Add(*percentBuffer.GetPtr(proportions->PercentOfStartIndex + i));
                    // Add target entry
                    percentBuffer.Add(new PercentOfEntry
                    {
                        TargetNode = contributionPercentOfEntry->TargetNode,
                        Percentage = contributionPercentOfEntry->Percentage * t
                    });
                    proportions->PercentOfStartIndex = startIndex;
                    proportions->PercentOfCount++;
                }
            }
            else
            {
                var sizeModeTypeOffset = BitOperations.TrailingZeroCount((int)target.Type);
                ref var blendedValueField = ref Unsafe.Add(ref Unsafe.As<int, float>(ref Unsafe.As<SizeBlendProportions, int>(ref *proportions)), sizeModeTypeOffset);
                blendedValueField += target.Value * t;
            }
        }
        else
        {
            // Convert current to Blend with (1-t) scaling
            var newProportionsIndex = (int)blended.Count;
            var newProportions = blended.AddZeroed();
            
            // Set current contribution scaled by (1-t)
            if (current.Type == SizeMode.Expand)
            {
                newProportions->ExpandWeight = current.Value * scale;
                newProportions->ExpandBlend = scale;
            }
            else if (current.Type == SizeMode.PercentOf)
            {
                var currentPercentOf = percentBuffer.GetPtr(current.IndexOfProportions);
                newProportions->PercentOfStartIndex = (int)percentBuffer.Count;
                newProportions->PercentOfCount = 1;
                percentBuffer.Add(new PercentOfEntry
                {
                    TargetNode = currentPercentOf->TargetNode,
                    Percentage = currentPercentOf->Percentage * scale
                });
            }
            else
            {
                var sizeModeTypeOffset = BitOperations.TrailingZeroCount((int)current.Type);
                var contributionValue = current.Value * scale;
                Unsafe.Add(ref Unsafe.As<int, float>(ref Unsafe.As<SizeBlendProportions, int>(ref *newProportions)), sizeModeTypeOffset) = contributionValue;
            }
            
            // Add target contribution multiplied by t
            if (target.Type == SizeMode.Expand)
            {
                newProportions->ExpandWeight += target.Value * t;
                newProportions->ExpandBlend += t;
            }
            else if (target.Type == SizeMode.PercentOf)
            {
                var targetPercentOf = percentBuffer.GetPtr(target.IndexOfProportions);
                if (newProportions->PercentOfCount == 0)
                    newProportions->PercentOfStartIndex = (int)percentBuffer.Count;
                percentBuffer.Add(new PercentOfEntry
                {
                    TargetNode = targetPercentOf->TargetNode,
                    Percentage = targetPercentOf->Percentage * t
                });
                newProportions->PercentOfCount++;
            }
            else
            {
                var sizeModeTypeOffset = BitOperations.TrailingZeroCount((int)target.Type);
                ref var targetValueField = ref Unsafe.Add(ref Unsafe.As<int, float>(ref Unsafe.As<SizeBlendProportions, int>(ref *newProportions)), sizeModeTypeOffset);
                targetValueField += target.Value * t;
            }
            
            current.Type = SizeMode.Blend;
            current.IndexOfProportions = newProportionsIndex;
        }
    }
    
    /// <summary>
    /// Add width to <see cref="Size"/> by a fixed weight. Primarily helpful when called repeatedly each frame to determine a relative displacement of size. To animate size changes prefer lerps.
    /// This is analagous to UE's maybe deprecated add [size type]
    /// The weighting part is analagous to UE's slate free space or just "free" in other unit-like systems
    /// </summary>
    public static unsafe LayoutNode AddWidth(this LayoutNode node, Size contribution, float weight)
    {
        node.AddSize(ref node.DataPtr->X.Properties.Size, contribution, weight);
        return node;
    }
    /// <summary>
    /// Add height to <see cref="Size"/> by a fixed weight. Primarily helpful when called repeatedly each frame to determine a relative displacement of size. To animate size changes prefer lerps.
    /// This is analagous to UE's maybe deprecated add [size type]
    /// The weighting part is analagous to UE's slate free space or just "free" in other unit-like systems
    /// </summary>
    public static unsafe LayoutNode AddHeight(this LayoutNode node, Size contribution, float weight)
    {
        node.AddSize(ref node.DataPtr->Y.Properties.Size, contribution, weight);
        return node;
    }

    /// <summary>
    /// Add to <see cref="Size"/> by a fixed weight. Primarily helpful when called repeatedly each frame to determine a relative displacement of size.To animate size changes prefer lerps.
    /// This is analagous to UE's maybe deprecated add [size type]
    /// The weighting part is analagous to UE's slate free space or just "free" in other unit-like systems
    /// </summary>
    public static unsafe void AddSize(this LayoutNode node, ref Size current, Size contribution, float weight)
    {
        // weight=0: no change (skip)
        if (weight == 0)
            return;

        ref var blended = ref node.DataPtr->System->NodeData.SizeBlendProportionsValues;
        ref var percentBuffer = ref node.DataPtr->System->NodeData.PercentOfEntries;
        if (current.Type != SizeMode.Blend)
        {
            // Convert current into a new blend
            // Create new weighted sizes, copying things over
            var idx = (int)blended.Count;
            var newProportions = blended.AddZeroed();
            if (current.Type == SizeMode.Expand)
            {
                newProportions->ExpandWeight = current.Value;
                newProportions->ExpandBlend = 1;
            }
            else if (current.Type == SizeMode.PercentOf)
            {
                var currentPercentOf = percentBuffer.GetPtr(current.IndexOfProportions);
                newProportions->PercentOfStartIndex = (int)percentBuffer.Count;
                newProportions->PercentOfCount = 1;
                percentBuffer.Add(new PercentOfEntry { TargetNode = currentPercentOf->TargetNode, Percentage = currentPercentOf->Percentage });
            }
            else
            {
                var sizeModeTypeOffset = BitOperations.TrailingZeroCount((int)current.Type);
                Unsafe.Add(ref Unsafe.As<int, float>(ref Unsafe.As<SizeBlendProportions, int>(ref *newProportions)), sizeModeTypeOffset) = current.Value;
            }
            
            AddBlendContribution(newProportions, contribution, weight, ref percentBuffer);
            current.Type = SizeMode.Blend;
            current.IndexOfProportions = idx;
        }
        else
        {
            // If already a blend, update
            AddBlendContribution(blended.GetPtr(current.IndexOfProportions), contribution, weight, ref percentBuffer);
        }
    }
    
    /// <summary>
    /// Lerp margin begin toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMarginLeft(this LayoutNode node, Margin target, float t)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined;
        node.LerpMargin(ref node.DataPtr->X.Properties.MarginBegin, target, t);
        return node;
    }

    /// <summary>
    /// Lerp margin end toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMarginRight(this LayoutNode node, Margin target, float t)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.MarginEndIsDefined;
        node.LerpMargin(ref node.DataPtr->X.Properties.MarginEnd, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp margin begin toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMarginTop(this LayoutNode node, Margin target, float t)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginBeginIsDefined;
        node.LerpMargin(ref node.DataPtr->Y.Properties.MarginBegin, target, t);
        return node;
    }

    /// <summary>
    /// Lerp margin end toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpMarginBottom(this LayoutNode node, Margin target, float t)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.MarginEndIsDefined;
        node.LerpMargin(ref node.DataPtr->Y.Properties.MarginEnd, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp padding begin toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpPaddingLeft(this LayoutNode node, Padding target, float t)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined;
        node.LerpPadding(ref node.DataPtr->X.Properties.PaddingBegin, target, t);
        return node;
    }

    /// <summary>
    /// Lerp padding end toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpPaddingRight(this LayoutNode node, Padding target, float t)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.PaddingEndIsDefined;
        node.LerpPadding(ref node.DataPtr->X.Properties.PaddingEnd, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp padding begin toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpPaddingTop(this LayoutNode node, Padding target, float t)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingBeginIsDefined;
        node.LerpPadding(ref node.DataPtr->Y.Properties.PaddingBegin, target, t);
        return node;
    }

    /// <summary>
    /// Lerp padding end toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpPaddingBottom(this LayoutNode node, Padding target, float t)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.PaddingEndIsDefined;
        node.LerpPadding(ref node.DataPtr->Y.Properties.PaddingEnd, target, t);
        return node;
    }

    /// <summary>
    /// Lerp gap X toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpGapX(this LayoutNode node, Gap target, float t)
    {
        node.DataPtr->X.Properties.Flags |= DimensionPropertyFlags.GapIsDefined;
        node.LerpGap(ref node.DataPtr->X.Properties.Gap, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp gap Y toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpGapY(this LayoutNode node, Gap target, float t)
    {
        node.DataPtr->Y.Properties.Flags |= DimensionPropertyFlags.GapIsDefined;
        node.LerpGap(ref node.DataPtr->Y.Properties.Gap, target, t);
        return node;
    }

    /// <summary>
    /// Lerp content offset X toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpContentOffsetX(this LayoutNode node, Offset target, float t)
    {
        node.LerpOffset(ref node.DataPtr->X.Properties.ContentOffset, target, t);
        return node;
    }
    
    /// <summary>
    /// Lerp content offset Y toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpContentOffsetY(this LayoutNode node, Offset target, float t)
    {
        node.LerpOffset(ref node.DataPtr->Y.Properties.ContentOffset, target, t);
        return node;
    }
    /// <summary>
    /// Lerp self offset X toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpSelfOffsetX(this LayoutNode node, Offset target, float t)
    {
        node.LerpOffset(ref node.DataPtr->X.Properties.SelfOffset, target, t);
        return node;
    }

    /// <summary>
    /// Lerp self offset Y toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe LayoutNode LerpSelfOffsetY(this LayoutNode node, Offset target, float t)
    {
        node.LerpOffset(ref node.DataPtr->Y.Properties.SelfOffset, target, t);
        return node;
    }

    /// <summary>
    /// Lerp the given margin toward <paramref name="target"/> by factor t.
    /// </summary>
    public static unsafe void LerpMargin(this LayoutNode node, ref Margin current, Margin target, float t)
    {
        // t=1: set to target (no accumulation)
        if (t == 1)
        {
            current = target;
            return;
        }
        
        ref var blended = ref node.DataPtr->System->NodeData.MarginBlendProportionsValues;
        var scale = 1.0f - t;
        
        if (current.Type == MarginMode.Blend)
        {
            var proportions = blended.GetPtr(current.IndexOfProportions);
            proportions->FixedPixels *= scale;
            proportions->Percentage *= scale;

            if (target.Type == MarginMode.Pixels)
                proportions->FixedPixels += target.Value * t;
            else if (target.Type == MarginMode.Percentage)
                proportions->Percentage += target.Value * t;
        }
        else
        {
            var newProportionsIndex = (int)blended.Count;
            var newProportions = blended.AddZeroed();

            if (current.Type == MarginMode.Pixels)
                newProportions->FixedPixels = current.Value * scale;
            else if (current.Type == MarginMode.Percentage)
                newProportions->Percentage = current.Value * scale;

            if (target.Type == MarginMode.Pixels)
                newProportions->FixedPixels += target.Value * t;
            else if (target.Type == MarginMode.Percentage)
                newProportions->Percentage += target.Value * t;

            current.Type = MarginMode.Blend;
            current.IndexOfProportions = newProportionsIndex;
        }
    }

    public static unsafe void LerpPadding(this LayoutNode node, ref Padding current, Padding target, float t)
    {
        // t=1: set to target (no accumulation)
        if (t == 1)
        {
            current = target;
            return;
        }
        
        ref var blended = ref node.DataPtr->System->NodeData.PaddingBlendProportionsValues;
        var scale = 1.0f - t;
        
        if (current.Type == PaddingMode.Blend)
        {
            var proportions = blended.GetPtr(current.IndexOfProportions);
            proportions->FixedPixels *= scale;
            proportions->Percentage *= scale;

            if (target.Type == PaddingMode.Pixels)
                proportions->FixedPixels += target.Value * t;
            else if (target.Type == PaddingMode.Percentage)
                proportions->Percentage += target.Value * t;
        }
        else
        {
            var newProportionsIndex = (int)blended.Count;
            var newProportions = blended.AddZeroed();

            if (current.Type == PaddingMode.Pixels)
                newProportions->FixedPixels = current.Value * scale;
            else if (current.Type == PaddingMode.Percentage)
                newProportions->Percentage = current.Value * scale;

            if (target.Type == PaddingMode.Pixels)
                newProportions->FixedPixels += target.Value * t;
            else if (target.Type == PaddingMode.Percentage)
                newProportions->Percentage += target.Value * t;

            current.Type = PaddingMode.Blend;
            current.IndexOfProportions = newProportionsIndex;
        }
    }

    public static unsafe void LerpGap(this LayoutNode node, ref Gap current, Gap target, float t)
    {
        // t=1: set to target (no accumulation)
        if (t == 1)
        {
            current = target;
            return;
        }
        
        ref var blended = ref node.DataPtr->System->NodeData.GapBlendProportionsValues;
        var scale = 1.0f - t;
        
        if (current.Type == GapMode.Blend)
        {
            var proportions = blended.GetPtr(current.IndexOfProportions);
            proportions->FixedPixels *= scale;
            proportions->Percentage *= scale;

            if (target.Type == GapMode.Pixels)
                proportions->FixedPixels += target.Value * t;
            else if (target.Type == GapMode.Percentage)
                proportions->Percentage += target.Value * t;
        }
        else
        {
            var newProportionsIndex = (int)blended.Count;
            var newProportions = blended.AddZeroed();

            if (current.Type == GapMode.Pixels)
                newProportions->FixedPixels = current.Value * scale;
            else if (current.Type == GapMode.Percentage)
                newProportions->Percentage = current.Value * scale;

            if (target.Type == GapMode.Pixels)
                newProportions->FixedPixels += target.Value * t;
            else if (target.Type == GapMode.Percentage)
                newProportions->Percentage += target.Value * t;

            current.Type = GapMode.Blend;
            current.IndexOfProportions = newProportionsIndex;
        }
    }

    public static unsafe void LerpOffset(this LayoutNode node, ref Offset current, Offset target, float t)
    {
        // t=1: set to target (no accumulation)
        if (t == 1)
        {
            current = target;
            return;
        }
        
        ref var blended = ref node.DataPtr->System->NodeData.OffsetBlendProportionsValues;
        var scale = 1.0f - t;
        
        if (current.Type == OffsetMode.Blend)
        {
            var proportions = blended.GetPtr(current.IndexOfProportions);
            proportions->FixedPixels *= scale;
            proportions->Percentage *= scale;

            if (target.Type == OffsetMode.Pixels)
                proportions->FixedPixels += target.Value * t;
            else if (target.Type == OffsetMode.Percentage)
                proportions->Percentage += target.Value * t;
        }
        else
        {
            var newProportionsIndex = (int)blended.Count;
            var newProportions = blended.AddZeroed();

            if (current.Type == OffsetMode.Pixels)
                newProportions->FixedPixels = current.Value * scale;
            else if (current.Type == OffsetMode.Percentage)
                newProportions->Percentage = current.Value * scale;

            if (target.Type == OffsetMode.Pixels)
                newProportions->FixedPixels += target.Value * t;
            else if (target.Type == OffsetMode.Percentage)
                newProportions->Percentage += target.Value * t;

            current.Type = OffsetMode.Blend;
            current.IndexOfProportions = newProportionsIndex;
        }
    }

    internal static unsafe void AddBlendContribution(SizeBlendProportions* p, Size contribution, float weight, ref ArenaList<PercentOfEntry> percentOfBuffer)
    {
        if (contribution.Type == SizeMode.Expand)
        {
            p->ExpandWeight += contribution.Value * weight;
            p->ExpandBlend += weight;
        }
        else if (contribution.Type == SizeMode.PercentOf)
        {
            var contributionPercentOfEntry = percentOfBuffer.GetPtr(contribution.IndexOfProportions);
            var percentOfEnd = p->PercentOfStartIndex + p->PercentOfCount;
            var percentOfCount = p->PercentOfCount;

            if ((percentOfCount == 0) || (percentOfEnd == (int)percentOfBuffer.Count))
            {
                if (percentOfCount == 0)
                    p->PercentOfStartIndex = (int)percentOfBuffer.Count;
                percentOfBuffer.Add(new PercentOfEntry
                {
                    TargetNode = contributionPercentOfEntry->TargetNode,
                    Percentage = contributionPercentOfEntry->Percentage * weight // Add contribution multiplied by weight.
                });
                p->PercentOfCount += 1;
            }
            else
            {
                var startIndex = (int)percentOfBuffer.Count;

                // Copy existing entries to end of buffer
                for (var i = 0; i < p->PercentOfCount; ++i)
                    percentOfBuffer.Add(*percentOfBuffer.GetPtr(p->PercentOfStartIndex + i));

                // Add contribution entry
                percentOfBuffer.Add(new PercentOfEntry
                {
                    TargetNode = contributionPercentOfEntry->TargetNode,
                    Percentage = contributionPercentOfEntry->Percentage * weight // Add contribution multiplied by weight.
                });

                p->PercentOfStartIndex = startIndex;
                p->PercentOfCount += 1;
            }
        }
        else
        {
            var sizeModeTypeOffset = BitOperations.TrailingZeroCount((int)contribution.Type);
            ref var blendedValueField = ref Unsafe.Add(ref Unsafe.As<int, float>(ref Unsafe.As<SizeBlendProportions, int>(ref *p)), sizeModeTypeOffset);
            blendedValueField += contribution.Value * weight;
        }
    }

    /// <summary><see cref="LayoutNode.Enter"/>, for callers that import this class statically.</summary>
    public static EnteredLayoutNodeScope Enter(LayoutNode node) => node.Enter();
}
