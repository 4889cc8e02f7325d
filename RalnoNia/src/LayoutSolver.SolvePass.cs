/*
 * The second half of the layout solver: the pass that builds the tree of the nodes made in a pass
 * and places them, content sizes, wrapping into lines, sharing the space left in a parent among
 * expanding children, and the positions that come of the sizes.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RalnoNia;

public static partial class LayoutSolver
{
    #region Pass

    /// <summary>
    /// Builds the hierarchy of the nodes made this pass, solves their sizes and positions from the
    /// root down, and writes Rect and ContentRect. Returns whether a rect differs from the last solve.
    /// </summary>
    public static unsafe bool SolvePass(LayoutSystem* system)
    {
        var count = (int)system->PassNodes.Count;
        // Wrap results cached by an earlier solve are cleared and the rotating index restarts at
        // 0, so ComputeChildWrapWithoutExpand cannot hand back lines built for the previous pass's
        // tree.
        for (int i = 0; i < system->CachedWrapResults.Count; i++)
            system->CachedWrapResults[i] = default;
        system->CachedWrapResultsRotatingSetIndex = 0;

        // Every node is prepared before any is linked. PrepareNode resets ComputedHierarchy, so
        // preparing a parent after one of its children had been inserted would drop that child
        // from the parent's lists.
        for (int i = 0; i < count; i++)
            PrepareNode(system, (LayoutNodeData*)system->PassNodes[i]);

        // Nodes are linked in PassNodes order, but InsertChild keeps each parent's list sorted by
        // ChildOrder, so the order of PassNodes does not decide child order. Nodes with no
        // HierarchyParent stay unlinked.
        for (int i = 0; i < count; i++)
        {
            var node = (LayoutNodeData*)system->PassNodes[i];
            var parent = node->Props.HierarchyParent;
            if (parent != null)
                InsertChild(parent, node);
        }

        var root = system->RootNode;
        // With no root nothing is placed and the result is false, though preparation and linking
        // have already run.
        if (root == null)
            return false;

        var changed = false;
        // Resolving both root dims first gives CalculateRelativePos and the rect a final
        // Computed.Size to read.
        ResolveDim(&root->X);
        ResolveDim(&root->Y);
        // The root is placed against itself: parent origin 0 and parent size equal to its own
        // resolved size on each axis, so only its own size and position properties decide where it
        // goes.
        changed |= SetRect(root, new PgRect(
            CalculateRelativePos(system, &root->X, root->X.Computed.Size, 0, root->X.Computed.Size),
            CalculateRelativePos(system, &root->Y, root->Y.Computed.Size, 0, root->Y.Computed.Size),
            root->X.Computed.Size, root->Y.Computed.Size));
        // Flagging the root as placed lets the loop below skip it, and lets nodes whose PosParent
        // is the root go ahead in the first sweep.
        MarkResolved(root, NodePropertyFlags.PositionResolving | NodePropertyFlags.PositionResolved);
        // This places every layout descendant of the root. Nodes with a PosParent are not layout
        // children, so they are left for the loop below.
        changed |= PositionSubtree(root);

        // Nodes placed relative to another node follow once that node has its place.
        bool progress = true;
        // Sweeps repeat until one places nothing, so a chain such as A relative to B relative to C
        // settles in any PassNodes order. Each sweep that makes progress flags at least one more
        // node as resolved, so the loop ends. A node whose PosParent never gets placed, such as in
        // a cycle or outside the root's tree, is never placed.
        while (progress)
        {
            progress = false;
            for (int i = 0; i < count; i++)
            {
                var node = (LayoutNodeData*)system->PassNodes[i];
                var posParent = node->Props.PosParent;
                if (posParent == null || node == root || node->Props.Flags.HasFlag(NodePropertyFlags.PositionResolved)
                    || !posParent->Props.Flags.HasFlag(NodePropertyFlags.PositionResolved)
                    || !IsInTree(root, node))
                    continue;

                changed |= PositionRelative(node, posParent);
                // Once the relative node has its rect, its own layout children are placed inside
                // it, which can in turn free nodes that are relative to them on the next sweep.
                changed |= PositionSubtree(node);
                progress = true;
            }
        }

        return changed;
    }

    static unsafe void PrepareNode(LayoutSystem* system, LayoutNodeData* node)
    {
        // Clearing the sibling and child links here is what lets InsertChild rebuild the tree from
        // empty each pass.
        node->ComputedHierarchy = default;
        node->ComputedWrapResult = null;
        // The node's AlgorithmFlags bits are cleared so per-pass solver state starts cleared.
        node->Props.Flags &= ~NodePropertyFlags.AlgorithmFlags;

        // This default only fills limits the user left unset. A defined max skips the whole block,
        // and a defined min is kept as it is. The result is an expanding max with a Fit min.
        if (node->Props.Flags.HasFlag(NodePropertyFlags.SetTextLayoutMaxSizeDefaultX)
            && !node->X.Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined))
        {
            // Wrapping text is as wide as its content, at most as wide as the space its parent has left
            // (and, unless told otherwise, at least as wide as its widest word).
            node->X.Properties.Flags |= DimensionPropertyFlags.MaxIsDefined;
            node->X.Properties.Max = Size.Expand();
            if (!node->X.Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined))
            {
                node->X.Properties.Flags |= DimensionPropertyFlags.MinIsDefined;
                node->X.Properties.Min = Size.Fit;
            }
        }

        // The flag passed for Y is what PrepareDim turns into IsYDimension, and the axis-picking
        // helpers read that bit later.
        PrepareDim(system, &node->X, false);
        PrepareDim(system, &node->Y, true);
    }

    static unsafe void PrepareDim(LayoutSystem* system, DimData* dim, bool isY)
    {
        ref var p = ref dim->Properties;
        // This clears the dimension's per-pass bits; IsYDimension is set again just after for the
        // Y dim.
        p.Flags &= ~DimensionPropertyFlags.AlgorithmFlags;
        if (isY)
            p.Flags |= DimensionPropertyFlags.IsYDimension;

        // HasAnyExpand is set when the size, or a defined min or max, holds an expand part.
        // Wrapping, line sizing and expand sharing all branch on this one flag rather than
        // re-checking the properties.
        if (SizeHasExpand(system, p.Size)
            || (p.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined) && SizeHasExpand(system, p.Min))
            || (p.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined) && SizeHasExpand(system, p.Max)))
            p.Flags |= DimensionPropertyFlags.HasAnyExpand;

        dim->Computed = default;
        // A value of -1 marks the content-size cache as empty.
        // ComputeContentSizeWithoutExpandOrPercentage only trusts values of 0 or more.
        dim->Computed.LastContentSize = -1;
    }

    /// <summary>
    /// Links a node into its parent's children, kept in child order; layout children are those
    /// that flow in the parent.
    /// </summary>
    static unsafe void InsertChild(LayoutNodeData* parent, LayoutNodeData* node)
    {
        ref var h = ref parent->ComputedHierarchy;
        // The walk goes back from the last child past children with a greater ChildOrder, so the
        // new node lands after the last one whose order is less than or equal to its own. Equal
        // orders therefore keep insertion order. Example: with orders 1,3,5, inserting another 3
        // stops at the existing 3 and gives 1,3,3,5.
        var after = h.LastChild;
        while (after != null && after->Props.ChildOrder > node->Props.ChildOrder)
            after = after->ComputedHierarchy.PrevSibling;

        // When no earlier child qualifies, the node goes first, ahead of the old first child.
        var before = after == null ? h.FirstChild : after->ComputedHierarchy.NextSibling;
        node->ComputedHierarchy.PrevSibling = after;
        node->ComputedHierarchy.NextSibling = before;
        if (after == null) h.FirstChild = node; else after->ComputedHierarchy.NextSibling = node;
        if (before == null) h.LastChild = node; else before->ComputedHierarchy.PrevSibling = node;
        h.ChildCount++;

        // Nodes with a PosParent are hierarchy children but not layout children: they don't flow
        // in the parent and get no layout links.
        if (node->Props.PosParent != null)
            return;

        // The nearest earlier sibling that does flow is found by walking back past relative
        // siblings. Its next layout sibling becomes the new node's next, so the layout list keeps
        // the same order as the full child list.
        var layoutAfter = after;
        while (layoutAfter != null && layoutAfter->Props.PosParent != null)
            layoutAfter = layoutAfter->ComputedHierarchy.PrevSibling;
        var layoutBefore = layoutAfter == null ? h.FirstLayoutChild : layoutAfter->ComputedHierarchy.NextLayoutSibling;
        node->ComputedHierarchy.PrevLayoutSibling = layoutAfter;
        node->ComputedHierarchy.NextLayoutSibling = layoutBefore;
        if (layoutAfter == null) h.FirstLayoutChild = node; else layoutAfter->ComputedHierarchy.NextLayoutSibling = node;
        if (layoutBefore == null) h.LastLayoutChild = node; else layoutBefore->ComputedHierarchy.PrevLayoutSibling = node;
        h.LayoutChildCount++;
    }

    static unsafe bool IsInTree(LayoutNodeData* root, LayoutNodeData* node)
    {
        // The walk includes the node itself, so the root counts as in its own tree.
        for (var n = node; n != null; n = n->Props.HierarchyParent)
            if (n == root)
                return true;
        return false;
    }

    #endregion

    #region Dims

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe DimData* GetFlowDirDim(LayoutNodeData* node)
        => node->Props.Flags.HasFlag(NodePropertyFlags.FlowX) ? &node->X : &node->Y;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe DimData* GetCorrespondingDimOnOtherNode(LayoutNodeData* other, DimData* dim)
        => ((uint)dim->Properties.Flags & 1) != 0 ? &other->Y : &other->X;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe DimData* GetDim(LayoutNodeData* node, uint isVertical) => isVertical != 0 ? &node->Y : &node->X;

    /// <summary>
    /// The sum of both margins on this axis, each resolved on demand.
    /// </summary>
    static unsafe float GetOrResolveMargins(DimData* dim) => GetOrResolveMarginBegin(dim) + GetOrResolveMarginEnd(dim);

    #endregion

    #region Content size

    /// <summary>
    /// The size a node needs on an axis for its content (measured by its content size delegate, or
    /// its layout children), its padding included. Children count without their expand and
    /// percentage parts, an expanding child at least as its own content.
    /// </summary>
    public static unsafe float ComputeContentSizeWithoutExpandOrPercentage(DimData* dim, float contextSize, bool allowUseContextSizeForPercentage)
    {
        // The cache holds only for the same context size and the same percentage setting. Asking
        // with a different context, for example during wrap probing, recomputes the value and
        // overwrites the cache.
        if (dim->Computed.LastContentSize >= 0 && dim->Computed.ContextSizeForLastContentSize == contextSize
            && dim->Computed.AllowUseContextSizeForPercentageForLastContentSize == allowUseContextSizeForPercentage)
            return dim->Computed.LastContentSize;

        var node = GetNodeFromDim(dim);
        // Padding is resolved against the same context, leaving out expand parts. It is added once
        // at the end whatever the content source.
        var padding = ComputeDesiredPaddingBegin(dim, contextSize, false, false) + ComputeDesiredPaddingEnd(dim, contextSize, false, false);
        float content;

        // A content size delegate takes priority over layout children.
        if (node->Props.ContentSizeDelegate != null)
        {
            content = MeasureWithDelegate(dim, contextSize, padding, ContentSizeDelegateRequestKind.ContentSize);
        }
        else if (node->ComputedHierarchy.FirstLayoutChild == null)
        {
            // With no layout children, the content is zero and the result is just the padding.
            content = 0;
        }
        else if (node->Props.WrapData.IsWrap())
        {
            var flowDim = GetFlowDirDim(node);
            // Across the flow, lines are broken at the node's own resolved flow size, so a
            // wrapping row's height follows its resolved width.
            var wrapContext = dim == flowDim ? contextSize : GetOrResolveSize(flowDim);
            var wrap = ComputeChildWrapWithoutExpand(node, wrapContext, false);
            if (dim == flowDim)
            {
                content = wrap->MaxLineSize;
            }
            else
            {
                content = wrap->TotalPerpendicularSize;
                if (wrap->LineCount > 1)
                    content += ComputeDesiredGap(dim, contextSize, false, false) * (wrap->LineCount - 1);
            }
        }
        else
        {
            // Without wrapping, the flow axis sums the children plus gaps, and the cross axis
            // takes the largest child. Example: children 10, 20 and 30 with gap 4 give 68 along
            // the flow and 30 across it.
            var flowing = IsFlowingInDim(dim);
            content = 0;
            int childCount = 0;
            for (var child = node->ComputedHierarchy.FirstLayoutChild; child != null; child = child->ComputedHierarchy.NextLayoutSibling)
            {
                var childSize = ComputeChildSizeAndMarginsForContent(GetCorrespondingDimOnOtherNode(child, dim), contextSize, allowUseContextSizeForPercentage);
                content = flowing ? content + childSize : PgMath.Max(content, childSize);
                childCount++;
            }

            if (flowing && childCount > 1)
                content += ComputeDesiredGap(dim, contextSize, false, false) * (childCount - 1);
        }

        var result = content + padding;
        // The result is stored with its padding, together with the two keys the cache check above
        // compares.
        dim->Computed.LastContentSize = result;
        dim->Computed.ContextSizeForLastContentSize = contextSize;
        dim->Computed.AllowUseContextSizeForPercentageForLastContentSize = allowUseContextSizeForPercentage;
        return result;
    }

    /// <summary>
    /// The size of the largest layout child on an axis (or what the content size delegate reports
    /// as its largest element), padding included.
    /// </summary>
    public static unsafe float ComputeLargestContentElementWithoutPercentage(DimData* dim, float contextSize, bool allowUseContextSizeForPercentage)
    {
        var node = GetNodeFromDim(dim);
        var padding = ComputeDesiredPaddingBegin(dim, contextSize, false, false) + ComputeDesiredPaddingEnd(dim, contextSize, false, false);

        if (node->Props.ContentSizeDelegate != null)
        {
            // The delegate is asked for the largest element's height or width depending on the
            // axis. Padding is added on top of what it reports.
            var isY = ((uint)dim->Properties.Flags & 1) != 0;
            return padding + MeasureWithDelegate(dim, contextSize, padding,
                isY ? ContentSizeDelegateRequestKind.LargestElementHeight : ContentSizeDelegateRequestKind.LargestElementWidth);
        }

        // This value is not cached. With no layout children, the result is just the padding.
        var largest = 0f;
        for (var child = node->ComputedHierarchy.FirstLayoutChild; child != null; child = child->ComputedHierarchy.NextLayoutSibling)
        {
            largest = PgMath.Max(largest, ComputeChildSizeAndMarginsForContent(GetCorrespondingDimOnOtherNode(child, dim), contextSize, allowUseContextSizeForPercentage));
        }

        return largest + padding;
    }

    /// <summary>
    /// The size (margins included) a layout child takes in its parent's content. An expanding child
    /// counts no expand part, but it needs at least the room of its own content (within its max),
    /// so a parent that fits its content has that room to give it.
    /// </summary>
    static unsafe float ComputeChildSizeAndMarginsForContent(DimData* childDim, float contextSize, bool allowUseContextSizeForPercentage)
    {
        // The child's base size with its margins, leaving out expand parts.
        var size = ComputeSizeAndMarginsWithoutExpandForWrap(childDim, contextSize, allowUseContextSizeForPercentage, false, false);
        var system = GetNodeFromDim(childDim)->System;
        // Only an expand part in the size itself raises the floor. A child whose expand sits only
        // in its min or max counts at its base size.
        if (!SizeHasExpand(system, childDim->Properties.Size))
            return size;

        var max = ComputeDesiredMaxWithoutExpand(childDim, contextSize, allowUseContextSizeForPercentage, true, false);
        // An expanding max places no limit below the context size, so a child's content may use up
        // to the whole context.
        if (childDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined) && SizeHasExpand(system, childDim->Properties.Max))
            max = PgMath.Max(max, contextSize);
        // Only the margins that are defined count here.
        var margins = (childDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginBeginIsDefined) ? ComputeDesiredMarginWithoutExpand(childDim, childDim->Properties.MarginBegin, contextSize, allowUseContextSizeForPercentage, false) : 0)
            + (childDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginEndIsDefined) ? ComputeDesiredMarginWithoutExpand(childDim, childDim->Properties.MarginEnd, contextSize, allowUseContextSizeForPercentage, false) : 0);
        var content = PgMath.Min(ComputeContentSizeWithoutExpandOrPercentage(childDim, contextSize, allowUseContextSizeForPercentage), max);
        // The child counts as at least its clamped content plus margins. Example: base size with
        // margins 4, content 50 and max 40 give min(50, 40) + 4 = 44, and max(4, 44) = 44.
        return PgMath.Max(size, content + margins);
    }

    /// <summary>
    /// Asks the node's content size delegate. The inline axis (width, or height when the node says
    /// so) is measured within the space given; the other axis within the node's inline size.
    /// </summary>
    static unsafe float MeasureWithDelegate(DimData* dim, float contextSize, float padding, ContentSizeDelegateRequestKind request)
    {
        var node = GetNodeFromDim(dim);
        var isY = ((uint)dim->Properties.Flags & 1) != 0;
        var inlineIsY = node->Props.Flags.HasFlag(NodePropertyFlags.ContentSizeDelegateRequiresContextHeightInsteadOfWidth);

        float context;
        // On the inline axis the delegate gets the given space less padding, clamped at 0.
        // float.MaxValue passes through unchanged as unbounded space.
        if (isY == inlineIsY)
        {
            context = contextSize == float.MaxValue ? float.MaxValue : PgMath.Max(0, contextSize - padding);
        }
        else
        {
            // On the other axis, the context is the node's resolved inline size less its padding,
            // so for example a text's height is measured at its resolved width.
            var inlineDim = GetOtherDim(dim);
            context = PgMath.Max(0, GetOrResolveSize(inlineDim) - GetOrResolveTotalPadding(inlineDim));
        }

        var size = node->Props.ContentSizeDelegate(new ContentSizeParameters
        {
            UserData = node->Props.ContentSizeDelegateUserData,
            ContextSize = context,
            Request = request,
        });
        // Only the component on the asked axis is used, though the delegate returns both.
        return isY ? size.Y : size.X;
    }

    #endregion

    #region Wrap lines

    /// <summary>
    /// Breaks the layout children of a wrapping node into lines: a line ends when the next child
    /// would pass the flow size given (less padding), or when it holds the node's wrap count.
    /// </summary>
    public static unsafe WrapResult* ComputeChildWrapWithoutExpand(LayoutNodeData* node, float contextSize, bool allowResolveBasedOnContextSize)
    {
        var system = node->System;
        // Results are cached per node and context size, and that cache is cleared at the start of
        // every SolvePass.
        var cached = GetCachedWrapResultOrNull(system, node, contextSize);
        if (cached != null)
            return cached;

        var flowDim = GetFlowDirDim(node);
        var perpendicularDim = GetOtherDim(flowDim);
        // An unbounded context leaves available unbounded too, so then only a wrap count can break
        // lines.
        var available = contextSize == float.MaxValue
            ? float.MaxValue
            : contextSize - ComputeDesiredPaddingBegin(flowDim, contextSize, false) - ComputeDesiredPaddingEnd(flowDim, contextSize, false);
        var gap = ComputeDesiredGap(flowDim, contextSize, false, false);
        var wrapCount = node->Props.WrapData.GetCount();

        // The result and its lines are zeroed allocations in the scratch arena, and so live only
        // as long as that arena does.
        var result = system->ScratchArena.PushStructZeroed<WrapResult>();
        WrapLine* line = null;

        for (var child = node->ComputedHierarchy.FirstLayoutChild; child != null; child = child->ComputedHierarchy.NextLayoutSibling)
        {
            var childFlow = GetCorrespondingDimOnOtherNode(child, flowDim);
            var childPerpendicular = GetCorrespondingDimOnOtherNode(child, perpendicularDim);
            // Flow sizes are measured against the context given. Perpendicular sizes use an
            // unbounded context with no percentages, since the line heights are not known yet.
            var size = ComputeSizeAndMarginsWithoutExpandForWrap(childFlow, contextSize, true, allowResolveBasedOnContextSize, true);
            var perpendicularSize = ComputeSizeAndMarginsWithoutExpandForWrap(childPerpendicular, float.MaxValue, false, false, false);

            // The first child always opens a line, so a child wider than the space still gets a
            // line of its own. With a wrap count, lines break only on count. Otherwise a child
            // starts a new line when line + gap + child would pass the space, with
            // EXPAND_ITERATION_DIRTY_DELTA as slack. Example: space 100, gap 10, children 40, 40,
            // 30: 40 + 10 + 40 = 90 fits, then 90 + 10 + 30 = 130 opens a second line.
            var startLine = line == null
                || (wrapCount > 0
                    ? line->NodeCount >= wrapCount
                    : line->SizeWithoutExpand + gap + size > available + EXPAND_ITERATION_DIRTY_DELTA);

            if (startLine)
            {
                var newLine = system->ScratchArena.PushStructZeroed<WrapLine>();
                newLine->FirstNode = child;
                if (line == null) result->FirstLine = newLine; else line->NextLine = newLine;
                result->LastLine = newLine;
                result->LineCount++;
                line = newLine;
            }
            else
            {
                // A gap is only counted between nodes sharing a line, never ahead of a line's
                // first node.
                line->SizeWithoutExpand += gap;
            }

            line->LastNode = child;
            line->NodeCount++;
            line->SizeWithoutExpand += size;
            // A line is as tall as its tallest node, margins included.
            line->FinalPerpendicularSize = PgMath.Max(line->FinalPerpendicularSize, perpendicularSize);
            // These flags record whether any node in the line expands on each axis, for the later
            // expand and positioning steps.
            line->HasExpander |= childFlow->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand);
            line->HasPerpendicularExpander |= childPerpendicular->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand);
        }

        // The widest line and the summed line heights are what
        // ComputeContentSizeWithoutExpandOrPercentage reads back.
        for (var l = result->FirstLine; l != null; l = l->NextLine)
        {
            result->MaxLineSize = PgMath.Max(result->MaxLineSize, l->SizeWithoutExpand);
            result->TotalPerpendicularSize += l->FinalPerpendicularSize;
        }

        SetCachedWrapResult(system, node, contextSize, result);
        return result;
    }

    /// <summary>
    /// A line's base size across the flow (its largest node with margins, expanders at their base
    /// size) and the weight it grows with (its largest expander's weight).
    /// </summary>
    public static unsafe void InitializeExpanderData(LayoutSystem* system, WrapLine* line, uint isVertical, float contextSize,
        out float basePxSize, out float contributingExpandWeight, out bool hasBlend)
    {
        basePxSize = 0;
        contributingExpandWeight = 0;
        hasBlend = false;

        // A line runs from FirstNode along layout siblings up to and including LastNode.
        for (var n = line->FirstNode; n != null; n = n == line->LastNode ? null : n->ComputedHierarchy.NextLayoutSibling)
        {
            var dim = GetDim(n, isVertical);
            var margins = GetOrResolveMargins(dim);
            if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
            {
                // Expanders count at their base size, and the line grows with its single largest
                // weight, not the sum of them.
                InitializeExpanderData(system, contextSize, dim, out var blend, out var data);
                basePxSize = PgMath.Max(basePxSize, data.BasePxSize + margins);
                contributingExpandWeight = PgMath.Max(contributingExpandWeight, data.ContributingExpandWeight);
                hasBlend |= blend;
            }
            else
            {
                // Nodes that don't expand count at their resolved size plus margins.
                basePxSize = PgMath.Max(basePxSize, GetOrResolveSize(dim) + margins);
            }
        }
    }

    /// <summary>The size a line takes when it may take the size given, as its nodes' limits allow.</summary>
    public static unsafe float CalculateSize(LayoutSystem* system, ExpanderLine* expander, uint isVertical, float preConstraintSize, float contextSize, float totalExpandWeightSum)
    {
        var line = expander->Line;
        // The line never shrinks below its base size.
        var size = expander->BasePxSize;
        for (var n = line->FirstNode; n != null; n = n == line->LastNode ? null : n->ComputedHierarchy.NextLayoutSibling)
        {
            var dim = GetDim(n, isVertical);
            if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
                continue;
            var margins = GetOrResolveMargins(dim);
            InitializeExpanderData(system, contextSize, dim, out _, out var data);
            // Each expander takes the offered size less its margins, clamped between its min and
            // max, with min winning if it is above max. Example: offer 100, margins 10, min 20,
            // max 60 gives clamp(90, 20, 60) = 60, so 70; a base of 80 would still give 80.
            var nodeSize = PgMath.Clamp(preConstraintSize - margins, PgMath.Max(0, data.BasePxMinSize), PgMath.Max(data.BasePxMinSize, data.BasePxMaxSize));
            size = PgMath.Max(size, nodeSize + margins);
        }

        return size;
    }

    /// <summary>Gives a line its size across the flow, and its expanding nodes the size within it.</summary>
    public static unsafe void ApplyExpandedSize(LayoutSystem* system, ExpanderLine* expander, uint isVertical, float size, float contextSize)
    {
        var line = expander->Line;
        // The line's cross size is set to the size given, which PositionSubtree uses for lines
        // that have a perpendicular expander.
        line->FinalPerpendicularSize = size;
        for (var n = line->FirstNode; n != null; n = n == line->LastNode ? null : n->ComputedHierarchy.NextLayoutSibling)
        {
            var dim = GetDim(n, isVertical);
            if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
                continue;
            InitializeExpanderData(system, contextSize, dim, out _, out var data);
            var max = PgMath.Max(data.BasePxMinSize, data.BasePxMaxSize);
            // The same clamp as in CalculateSize; each expander in the line is committed at its
            // clamped size.
            var nodeSize = PgMath.Clamp(size - GetOrResolveMargins(dim), PgMath.Max(0, data.BasePxMinSize), max);
            CommitExpandedSize(dim, nodeSize, data.BasePxMinSize, max);
        }
    }

    #endregion

    #region Expand

    /// <summary>
    /// Shares the space a parent has left (its size less padding, gaps, margins and the sizes of
    /// the siblings that don't expand) among the expanding nodes from <paramref name="from"/> to
    /// <paramref name="to"/>, by weight and within their min and max; then each has its size. Nodes
    /// that fit their content within an expanding max (wrapping text) share that space among
    /// themselves only, and the other expanders share what they leave.
    /// </summary>
    public static unsafe void ResolveExpandOnSiblingsFromTo(LayoutSystem* system, uint isVertical, LayoutNodeData* from, LayoutNodeData* to, float contextSize)
    {
        // Relative siblings share their PosParent's size with no padding taken off. Flowing
        // siblings share their HierarchyParent's size less its padding.
        var relative = from->Props.PosParent != null;
        var parent = relative ? from->Props.PosParent : from->Props.HierarchyParent;
        var parentDim = GetDim(parent, isVertical);

        var used = relative ? 0 : GetOrResolveTotalPadding(parentDim);
        int count = 0, expanderCount = 0;
        // This pass counts the nodes from from to to inclusive, following layout siblings, to size
        // the gaps and the scratch array of expanders.
        for (var n = from; n != null; n = n == to ? null : n->ComputedHierarchy.NextLayoutSibling)
        {
            count++;
            if (GetDim(n, isVertical)->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
                expanderCount++;
        }

        if (count > 1)
            used += GetOrResolveGap(parentDim) * (count - 1);

        var expanders = system->ScratchArena.PushArray<ExpanderData>(expanderCount);
        var weightSum = 0f;
        var contentWeightSum = 0f;
        int e = 0;
        for (var n = from; n != null; n = n == to ? null : n->ComputedHierarchy.NextLayoutSibling)
        {
            var dim = GetDim(n, isVertical);
            // Used space is built from the margins of every node, the base size of each expander
            // and the resolved size of every other node.
            used += GetOrResolveMargins(dim);
            if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
            {
                InitializeExpanderData(system, contextSize, dim, out _, out var data);
                *expanders.GetPtr(e) = data;
                used += data.BasePxSize;
                // weightSum covers all expanders. contentWeightSum only covers those sized by
                // their content within an expanding max.
                weightSum += data.ContributingExpandWeight;
                if (data.IsFitContentDependingOnExpand)
                    contentWeightSum += data.ContributingExpandWeight;
                e++;
            }
            else
            {
                used += GetOrResolveSize(dim);
            }
        }

        // remaining never drops below 0, so crowded siblings leave expanders at their base sizes.
        var remaining = PgMath.Max(0, contextSize - used);

        // Expanders that meet a limit (or that are sized in part by their content) take their
        // size first; the rest share what is left.
        for (int round = 0; round <= expanderCount; round++)
        {
            var anyCommitted = false;
            for (int i = 0; i < expanderCount; i++)
            {
                var expander = expanders.GetPtr(i);
                if (expander->IsCommitted)
                    continue;

                // Content-sized expanders weigh themselves only against the other content-sized
                // ones; the rest weigh themselves against all uncommitted weight.
                var othersWeight = (expander->IsFitContentDependingOnExpand ? contentWeightSum : weightSum) - expander->ContributingExpandWeight;
                CalculateSizesForConstrainedExpander(system, expander, expander->Dim, othersWeight, remaining,
                    out var size, out var max, out var min, out var commit);
                if (!commit)
                    continue;

                size = PgMath.Max(0, size);
                expander->IsCommitted = true;
                CommitExpandedSize(expander->Dim, size, min, max);
                // The base size was already counted in used, so only the growth beyond it comes
                // out of remaining. Example: remaining 100, base 20, committed at 50 leaves 70.
                remaining = PgMath.Max(0, remaining - (size - expander->BasePxSize));
                weightSum -= expander->ContributingExpandWeight;
                if (expander->IsFitContentDependingOnExpand)
                    contentWeightSum -= expander->ContributingExpandWeight;
                anyCommitted = true;
            }

            if (!anyCommitted)
                break;
        }

        // Expanders that never hit a limit share what is left by weight against all uncommitted
        // weight.
        for (int i = 0; i < expanderCount; i++)
        {
            var expander = expanders.GetPtr(i);
            if (expander->IsCommitted)
                continue;

            CalculateSizesForConstrainedExpander(system, expander, expander->Dim, weightSum - expander->ContributingExpandWeight, remaining,
                out var size, out var max, out var min, out _);
            CommitExpandedSize(expander->Dim, PgMath.Max(0, size), min, max);
        }
    }

    static unsafe void CommitExpandedSize(DimData* dim, float size, float min, float max)
    {
        // Size, min and max are stored, and each is flagged as both resolving and resolved for the
        // rest of the pass.
        dim->Computed.Size = size;
        dim->Computed.Min = min;
        dim->Computed.Max = max;
        dim->Properties.Flags |= DimensionPropertyFlags.SizeResolving | DimensionPropertyFlags.SizeResolved
            | DimensionPropertyFlags.MinResolving | DimensionPropertyFlags.MinResolved
            | DimensionPropertyFlags.MaxResolving | DimensionPropertyFlags.MaxResolved;
    }

    #endregion

    #region Positions

    static unsafe bool SetRect(LayoutNodeData* node, PgRect rect)
    {
        // The result is true if any rect component differs from the stored one. This is the change
        // flag that SolvePass ORs together.
        var changed = node->Rect.X != rect.X || node->Rect.Y != rect.Y || node->Rect.Width != rect.Width || node->Rect.Height != rect.Height;
        node->Rect = rect;
        return changed;
    }

    static unsafe bool PositionRelative(LayoutNodeData* node, LayoutNodeData* posParent)
    {
        var system = node->System;
        // The node's own size is resolved before it is placed against the PosParent's full rect,
        // not its content area.
        ResolveDim(&node->X);
        ResolveDim(&node->Y);
        var width = node->X.Computed.Size;
        var height = node->Y.Computed.Size;
        var changed = SetRect(node, new PgRect(
            CalculateRelativePos(system, &node->X, width, posParent->Rect.X, posParent->Rect.Width),
            CalculateRelativePos(system, &node->Y, height, posParent->Rect.Y, posParent->Rect.Height),
            width, height));
        // Flagging the node as placed is what lets SolvePass's loop skip it and free nodes that
        // are relative to it.
        MarkResolved(node, NodePropertyFlags.PositionResolving | NodePropertyFlags.PositionResolved);
        return changed;
    }

    /// <summary>
    /// Places the layout children of a placed node along its flow (in lines when it wraps), then
    /// their children, and sets the node's content rect.
    /// </summary>
    static unsafe bool PositionSubtree(LayoutNodeData* node)
    {
        var system = node->System;
        var changed = false;
        var flowDim = GetFlowDirDim(node);
        var perpendicularDim = GetOtherDim(flowDim);
        var flowIsX = flowDim == &node->X;

        // The inner area is the rect less padding on each side. Its sizes are clamped at 0 when
        // padding is larger than the rect.
        var innerX = node->Rect.X + GetOrResolvePaddingBegin(&node->X);
        var innerY = node->Rect.Y + GetOrResolvePaddingBegin(&node->Y);
        var innerWidth = PgMath.Max(0, node->Rect.Width - GetOrResolveTotalPadding(&node->X));
        var innerHeight = PgMath.Max(0, node->Rect.Height - GetOrResolveTotalPadding(&node->Y));
        // ContentOffset shifts all children together, scaled against the inner size.
        var contentOffset = new Vector2(
            CalculateOffset(system, node->X.Properties.ContentOffset, innerWidth),
            CalculateOffset(system, node->Y.Properties.ContentOffset, innerHeight));
        var innerFlow = flowIsX ? innerWidth : innerHeight;
        var innerPerpendicular = flowIsX ? innerHeight : innerWidth;
        var reverse = node->Props.Flags.HasFlag(NodePropertyFlags.FlowReverse);
        var flowGap = GetOrResolveGap(flowDim);

        WrapResult* wrap = null;
        // The wrap is resolved only once per pass, and the lines stored on the node are used.
        if (node->Props.WrapData.IsWrap() && node->ComputedHierarchy.FirstLayoutChild != null)
        {
            if (!node->Props.Flags.HasFlag(NodePropertyFlags.WrapResolved))
                ResolveWrap(node);
            wrap = node->ComputedWrapResult;
        }

        // Each outer iteration places one line. Without wrapping there is one iteration with every
        // layout child and a null line.
        var linePerpendicularPos = 0f;
        var first = node->ComputedHierarchy.FirstLayoutChild;
        var line = wrap != null ? wrap->FirstLine : null;
        while (first != null)
        {
            var last = line != null ? line->LastNode : node->ComputedHierarchy.LastLayoutChild;

            int count = 0;
            var total = 0f;
            var lineSize = 0f;
            // Flow sizes with margins are summed for the line's free space. Cross sizes with
            // margins give the line height.
            for (var c = first; c != null; c = c == last ? null : c->ComputedHierarchy.NextLayoutSibling)
            {
                var cFlow = GetCorrespondingDimOnOtherNode(c, flowDim);
                var cPerpendicular = GetCorrespondingDimOnOtherNode(c, perpendicularDim);
                total += GetOrResolveSize(cFlow) + GetOrResolveMargins(cFlow);
                lineSize = PgMath.Max(lineSize, GetOrResolveSize(cPerpendicular) + GetOrResolveMargins(cPerpendicular));
                count++;
            }

            // Without wrapping, the line fills the whole inner cross size. A wrapping line with a
            // perpendicular expander takes at least the size ApplyExpandedSize gave it.
            if (wrap == null)
                lineSize = innerPerpendicular;
            else if (line->HasPerpendicularExpander)
                lineSize = PgMath.Max(lineSize, line->FinalPerpendicularSize);

            // The free flow space is the inner size less the children and the gaps between them;
            // the alignment turns it into edge and in-between spacing. count is at least 1, since
            // first is not null here.
            CalculateAlignment(flowDim->Properties.Spacing, flowGap, flowDim->Properties.ContentAlign,
                innerFlow - total - flowGap * (count - 1), count, out var spaceEdge, out var spaceBetween);

            var pos = spaceEdge;
            for (var c = first; c != null; c = c == last ? null : c->ComputedHierarchy.NextLayoutSibling)
            {
                var cFlow = GetCorrespondingDimOnOtherNode(c, flowDim);
                var cPerpendicular = GetCorrespondingDimOnOtherNode(c, perpendicularDim);
                var flowSize = GetOrResolveSize(cFlow);
                var perpendicularSize = GetOrResolveSize(cPerpendicular);
                var outerFlow = flowSize + GetOrResolveMargins(cFlow);
                var outerPerpendicular = perpendicularSize + GetOrResolveMargins(cPerpendicular);

                // Reverse flow mirrors each start across the inner size. Example: inner 200, pos
                // 10, outer size 50 gives a start of 140.
                var flowStart = reverse ? innerFlow - pos - outerFlow : pos;
                var flowPos = flowStart + GetOrResolveMarginBegin(cFlow) + CalculateOffset(system, cFlow->Properties.SelfOffset, flowSize);
                var perpendicularPos = linePerpendicularPos + (lineSize - outerPerpendicular) * perpendicularDim->Properties.ContentAlign
                    + GetOrResolveMarginBegin(cPerpendicular) + CalculateOffset(system, cPerpendicular->Properties.SelfOffset, perpendicularSize);

                // Flow and cross positions are mapped back to X and Y depending on the flow axis.
                var rect = flowIsX
                    ? new PgRect(innerX + contentOffset.X + flowPos, innerY + contentOffset.Y + perpendicularPos, flowSize, perpendicularSize)
                    : new PgRect(innerX + contentOffset.X + perpendicularPos, innerY + contentOffset.Y + flowPos, perpendicularSize, flowSize);
                changed |= SetRect(c, rect);
                MarkResolved(c, NodePropertyFlags.PositionResolving | NodePropertyFlags.PositionResolved);

                pos += outerFlow + spaceBetween;
            }

            // The next line starts after this one plus the cross-axis gap.
            linePerpendicularPos += lineSize + GetOrResolveGap(perpendicularDim);
            first = last->ComputedHierarchy.NextLayoutSibling;
            line = line != null ? line->NextLine : null;
        }

        // Children's subtrees are placed only after all children have rects. They run before the
        // bounds below because those bounds read each child's ContentRect.
        for (var c = node->ComputedHierarchy.FirstLayoutChild; c != null; c = c->ComputedHierarchy.NextLayoutSibling)
            changed |= PositionSubtree(c);

        // The content rect bounds the children (with margins), or the content area where there are none.
        var shallow = node->Props.Flags.HasFlag(NodePropertyFlags.ComputeShallowContentRect);
        var hasContent = false;
        float minX = 0, minY = 0, maxX = 0, maxY = 0;
        for (var c = node->ComputedHierarchy.FirstLayoutChild; c != null; c = c->ComputedHierarchy.NextLayoutSibling)
        {
            var r = c->Rect;
            // A child's margins are read from its computed values and widen its box on each side.
            var left = r.X - c->X.Computed.MarginBegin;
            var top = r.Y - c->Y.Computed.MarginBegin;
            var right = r.X + r.Width + c->X.Computed.MarginEnd;
            var bottom = r.Y + r.Height + c->Y.Computed.MarginEnd;
            // Only children with layout children add their ContentRect; a childless child's
            // ContentRect is its inner area, already inside its rect.
            if (!shallow && c->ComputedHierarchy.FirstLayoutChild != null)
            {
                var cr = c->ContentRect;
                left = PgMath.Min(left, cr.X);
                top = PgMath.Min(top, cr.Y);
                right = PgMath.Max(right, cr.X + cr.Width);
                bottom = PgMath.Max(bottom, cr.Y + cr.Height);
            }

            // The first child sets the bounds, and later children only widen them.
            minX = hasContent ? PgMath.Min(minX, left) : left;
            minY = hasContent ? PgMath.Min(minY, top) : top;
            maxX = hasContent ? PgMath.Max(maxX, right) : right;
            maxY = hasContent ? PgMath.Max(maxY, bottom) : bottom;
            hasContent = true;
        }

        // With no layout children, the content rect starts at the inner origin. It fills the inner
        // area when a delegate measures the content, and otherwise has zero size.
        node->ContentRect = hasContent
            ? new PgRect(minX, minY, maxX - minX, maxY - minY)
            : new PgRect(innerX, innerY, node->Props.ContentSizeDelegate != null ? innerWidth : 0, node->Props.ContentSizeDelegate != null ? innerHeight : 0);
        return changed;
    }

    #endregion
}
