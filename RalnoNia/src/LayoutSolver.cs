using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia;

public static partial class LayoutSolver
{
    /// <summary>
    /// Working record for one expanding dimension, filled by InitializeExpanderData and consumed by
    /// CalculateSizesForConstrainedExpander. The BasePx* fields hold only the non-expand parts of
    /// size, min and max. The expand share is added later from the remaining space.
    /// </summary>
    public unsafe struct ExpanderData
    {
        /// <summary>
        /// Points into node memory owned by the layout system; the record does not own it.
        /// </summary>
        public DimData* Dim;
        /// <summary>
        /// Weight used to split the remaining space among expanders; 0 means this dimension takes
        /// no share.
        /// </summary>
        public float ContributingExpandWeight;
        /// <summary>
        /// Holds float.MinValue when no min is defined, so a clamp against it has no effect.
        /// </summary>
        public float BasePxMinSize;
        /// <summary>
        /// Holds float.MaxValue when no max is defined, so a clamp against it has no effect.
        /// </summary>
        public float BasePxMaxSize;
        /// <summary>
        /// Excludes the expand share and, when IsFitContentDependingOnExpand is set, also the
        /// fit-content share, which is measured later against the expanded max.
        /// </summary>
        public float BasePxSize;
        /// <summary>
        /// InitializeExpanderData always sets this to false.
        /// </summary>
        public bool IsCommitted;
        /// <summary>
        /// Set when the size contains fit content and the max contains an expand. Content must then
        /// be measured only after the max has received its expand share.
        /// </summary>
        public bool IsFitContentDependingOnExpand;
        /// <summary>
        /// Multiplier for the measured content: the blend's FitContent fraction, 1 for pure fit
        /// content, or 0 when IsFitContentDependingOnExpand is false.
        /// </summary>
        public float FitContentAmount;
    }

    /// <summary>
    /// Every member is marked required, so each object initializer must assign all of them.
    /// </summary>
    public unsafe struct PositioningArgs
    {
        public required DimData* FlowDim;
        public required DimData* PerpendicularDim;

        public required float CurrFlowDirPos;
        public required float CurrPerpendicularToFlowDirPos;
        public required float FlowGap;
        public required (float EdgeSpace, float BetweenSpace) BaseContentSize;
        public required float FlowPaddingTotal;
        public required bool FlowReverse;
        public required uint FlowDimOffset;
        public required uint PerpendicularDimOffset;
        public required float PerpendicularDimContextSize;

        public required Vector2 ContentOffset;
        public required PgRect* ContentRect;
        public required bool ShallowContentRect;
    }

    /// <summary>
    /// If the remaining size changes beyond this threshold, the expander will be marked dirty and recomputed in the next iteration.
    /// This value is in pixels.
    /// </summary>
    public const float EXPAND_ITERATION_DIRTY_DELTA = 0.1f;

    #region Dim Data Resolution

    /// <summary>
    /// Resolves all layout-related dimension fields.
    /// This forces evaluation of all related values
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void ResolveDim(DimData* dim)
    {
        // Mask of the six Resolved bits that ResolveDim forces; min and max are not in it and are
        // only resolved as a side effect of size.
        var allValuesToResolve = DimensionPropertyFlags.SizeResolved
            | DimensionPropertyFlags.GapResolved
            | DimensionPropertyFlags.PaddingBeginResolved
            | DimensionPropertyFlags.PaddingEndResolved
            | DimensionPropertyFlags.MarginBeginResolved
            | DimensionPropertyFlags.MarginEndResolved;

        // Leaves the bits of the mask that are not yet set in the dimension's flags.
        var unresolvedFlags = (uint)(~dim->Properties.Flags & allValuesToResolve);

        while (unresolvedFlags != 0)
        {
            // x & -x isolates the lowest set bit; for example 0b0110 gives 0b0010. Unary minus on
            // a uint widens it to long in C#, and the isolation still works.
            var nextFlag = (DimensionPropertyFlags)(unresolvedFlags & -unresolvedFlags);
            // Each branch calls the matching getter, which on its slow path sets that value's
            // Resolved bit.
            switch (nextFlag)
            {
                case DimensionPropertyFlags.SizeResolved:
                    _ = GetOrResolveSize(dim);
                    break;
                case DimensionPropertyFlags.GapResolved:
                    _ = GetOrResolveGap(dim);
                    break;
                case DimensionPropertyFlags.PaddingBeginResolved:
                    _ = GetOrResolvePaddingBegin(dim);
                    break;
                case DimensionPropertyFlags.PaddingEndResolved:
                    _ = GetOrResolvePaddingEnd(dim);
                    break;
                case DimensionPropertyFlags.MarginBeginResolved:
                    _ = GetOrResolveMarginBegin(dim);
                    break;
                case DimensionPropertyFlags.MarginEndResolved:
                    _ = GetOrResolveMarginEnd(dim);
                    break;
                default:
                    break;
            }

            // Re-reads the flags instead of clearing one bit, so bits set by nested resolution
            // (for example size resolution caching margins) are skipped. The loop ends only once
            // all six Resolved bits are set.
            unresolvedFlags = (uint)(~dim->Properties.Flags & allValuesToResolve);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolveSize(DimData* dim)
    {
        // Fast path: the cached value is returned with no dependency work.
        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.SizeResolved))
        {
            return dim->Computed.Size;
        }
        else
        {
            // The slow path lives in a non-inlined local function, which keeps this aggressively
            // inlined getter small.
            return ResolveSize(dim);

            [MethodImpl(MethodImplOptions.NoInlining)]
            static float ResolveSize(DimData* d)
            {
                // Resolving set while Resolved is still clear means this size is being computed
                // further up the call stack, so the dependency is circular. An issue is recorded
                // and 0 is returned so layout can continue.
                if (d->Properties.Flags.HasFlag(DimensionPropertyFlags.SizeResolving))
                {
                    RegisterDependencyRecursion(d, DimensionPropertyFlags.SizeResolving);
                    return 0;
                }

                // Expanding sizes depend on the space siblings leave, so they are solved as a
                // group. That solve writes Computed.Size, and the value is returned as-is, with no
                // clamp here.
                if (d->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
                {
                    TriggerSolveExpandOnSiblings(d);
                    return d->Computed.Size;
                }

                // The Resolving bit is set before any dependency is evaluated, so a nested request
                // for this size is caught by the check above.
                MarkResolving(d, DimensionPropertyFlags.SizeResolving);

                // Max is resolved before min because min is computed with max as its context size.
                var max = GetOrResolveMax(d);
                var min = GetOrResolveMin(d, max);

                // Max is passed as the context size, and allowUseContextSizeForPercentage is
                // false, so percentages go through the parent basis in ComputePercentage.
                var size = ComputeDesiredSizeWithoutExpand(d, d->Properties.Size, max, allowUseContextSizeForPercentage: false);
                // With no min or max defined the bounds are float.MinValue and float.MaxValue, so
                // the size passes through unchanged. Size 250 with max 200 gives 200.
                size = PgMath.Clamp(size, min, max);
                d->Computed.Size = size;
                MarkResolved(d, DimensionPropertyFlags.SizeResolved);
                return size;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolveMax(DimData* dim)
    {
        // An undefined max is reported as float.MaxValue and is neither cached nor flagged.
        if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined))
        {
            return float.MaxValue;
        }
        else if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxResolved))
        {
            return dim->Computed.Max;
        }
        else
        {
            return ResolveMax(dim);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ResolveMax(DimData* b)
        {
            // Same cycle guard as for size; the returned 0 stands in for the max.
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxResolving))
            {
                RegisterDependencyRecursion(b, DimensionPropertyFlags.MaxResolving);
                return 0;
            }

            // An expanding max, like an expanding size, is written by the sibling expand solve.
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
            {
                TriggerSolveExpandOnSiblings(b);
                return b->Computed.Max;
            }

            MarkResolving(b, DimensionPropertyFlags.MaxResolving);

            // The max is evaluated with an unbounded context.
            var max = ComputeDesiredSizeWithoutExpand(b, b->Properties.Max, float.MaxValue, allowUseContextSizeForPercentage: false);
            b->Computed.Max = max;
            MarkResolved(b, DimensionPropertyFlags.MaxResolved);
            return max;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolveMin(DimData* dim, float max)
    {
        // An undefined min is reported as float.MinValue and is neither cached nor flagged.
        if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined))
        {
            return float.MinValue;
        }
        else if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinResolved))
        {
            return dim->Computed.Min;
        }
        else
        {
            return ResolveMin(dim, max);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ResolveMin(DimData* b, float max)
        {
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.MinResolving))
            {
                RegisterDependencyRecursion(b, DimensionPropertyFlags.MinResolving);
                return 0;
            }

            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
            {
                TriggerSolveExpandOnSiblings(b);
                return b->Computed.Min;
            }

            MarkResolving(b, DimensionPropertyFlags.MinResolving);

            // The min is evaluated with the resolved max as context, as passed in by
            // GetOrResolveSize.
            var min = ComputeDesiredSizeWithoutExpand(b, b->Properties.Min, max, allowUseContextSizeForPercentage: false);
            b->Computed.Min = min;
            MarkResolved(b, DimensionPropertyFlags.MinResolved);
            return min;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolvePaddingBegin(DimData* dim)
    {
        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.PaddingBeginResolved))
        {
            return dim->Computed.PaddingBegin;
        }
        else
        {
            return ResolvePaddingBegin(dim);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ResolvePaddingBegin(DimData* b)
        {
            // Cycle guard; a padding that depends on itself resolves to 0.
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.PaddingBeginResolving))
            {
                RegisterDependencyRecursion(b, DimensionPropertyFlags.PaddingBeginResolving);
                return 0;
            }

            MarkResolving(b, DimensionPropertyFlags.PaddingBeginResolving);

            // Evaluates Properties.PaddingBegin directly without consulting PaddingBeginIsDefined.
            // Context 0 with allowUse false routes percentages through ComputePercentage's parent
            // basis.
            var paddingBegin = ComputeDesiredPadding(b, b->Properties.PaddingBegin, 0, false);
            MarkResolved(b, DimensionPropertyFlags.PaddingBeginResolved);
            b->Computed.PaddingBegin = paddingBegin;
            return paddingBegin;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolvePaddingEnd(DimData* dim)
    {
        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.PaddingEndResolved))
        {
            return dim->Computed.PaddingEnd;
        }
        else
        {
            return ResolvePaddingEnd(dim);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ResolvePaddingEnd(DimData* b)
        {
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.PaddingEndResolving))
            {
                RegisterDependencyRecursion(b, DimensionPropertyFlags.PaddingEndResolving);
                return 0;
            }

            MarkResolving(b, DimensionPropertyFlags.PaddingEndResolving);

            // Resolved the same way as the begin padding, with context 0 and no use of the context
            // size.
            var paddingEnd = ComputeDesiredPadding(b, b->Properties.PaddingEnd, 0, false);
            MarkResolved(b, DimensionPropertyFlags.PaddingEndResolved);
            b->Computed.PaddingEnd = paddingEnd;
            return paddingEnd;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolveMarginBegin(DimData* dim)
    {
        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginBeginResolved))
        {
            return dim->Computed.MarginBegin;
        }
        else
        {
            return ResolveMarginBegin(dim);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ResolveMarginBegin(DimData* b)
        {
            // Cycle guard for the begin margin.
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginBeginResolving))
            {
                RegisterDependencyRecursion(b, DimensionPropertyFlags.MarginBeginResolving);
                return 0;
            }

            MarkResolving(b, DimensionPropertyFlags.MarginBeginResolving);

            // Margins have no expand path here; Blend margins add only their fixed and percentage
            // parts.
            var marginBegin = ComputeDesiredMarginWithoutExpand(b, b->Properties.MarginBegin, 0, false);
            b->Computed.MarginBegin = marginBegin;
            MarkResolved(b, DimensionPropertyFlags.MarginBeginResolved);
            return marginBegin;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolveMarginEnd(DimData* dim)
    {
        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginEndResolved))
        {
            return dim->Computed.MarginEnd;
        }
        else
        {
            return ResolveMarginEnd(dim);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ResolveMarginEnd(DimData* b)
        {
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginEndResolving))
            {
                RegisterDependencyRecursion(b, DimensionPropertyFlags.MarginEndResolving);
                return 0;
            }

            MarkResolving(b, DimensionPropertyFlags.MarginEndResolving);

            // Resolved the same way as the begin margin.
            var marginEnd = ComputeDesiredMarginWithoutExpand(b, b->Properties.MarginEnd, 0, false);
            b->Computed.MarginEnd = marginEnd;
            MarkResolved(b, DimensionPropertyFlags.MarginEndResolved);
            return marginEnd;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolveGap(DimData* dim)
    {
        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.GapResolved))
        {
            return dim->Computed.Gap;
        }
        else
        {
            return ResolveGap(dim);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static float ResolveGap(DimData* b)
        {
            // Cycle guard for the gap.
            if (b->Properties.Flags.HasFlag(DimensionPropertyFlags.GapResolving))
            {
                RegisterDependencyRecursion(b, DimensionPropertyFlags.GapResolving);
                return 0;
            }

            MarkResolving(b, DimensionPropertyFlags.GapResolving);

            // The gap is read from the dimension's own Properties.Gap, with context 0.
            var gap = ComputeDesiredGap(b, 0, false);
            b->Computed.Gap = gap;
            MarkResolved(b, DimensionPropertyFlags.GapResolved);
            return gap;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float GetOrResolveTotalPadding(DimData* dim)
    {
        // Resolves both paddings (each cached separately) and returns their sum.
        var paddingBegin = GetOrResolvePaddingBegin(dim);
        var paddingEnd = GetOrResolvePaddingEnd(dim);
        return paddingBegin + paddingEnd;
    }
    #endregion

    #region Wrap

    /// <summary>
    /// Measures the node's children into wrap lines and solves expanders both along each line and
    /// across the lines. The result is stored on the node, and the flags follow the same
    /// Resolving/Resolved cycle protocol as the dimension getters.
    /// </summary>
    public static unsafe void ResolveWrap(LayoutNodeData* node)
    {
        // Re-entry while the wrap is being computed is recorded as a recursion issue, and the
        // method returns without a result.
        if (node->Props.Flags.HasFlag(NodePropertyFlags.WrapResolving))
        {
            RegisterDependencyRecursion(node, NodePropertyFlags.WrapResolving);
            return;
        }

        // A node with no layout children has nothing to wrap. Both bits are set and
        // ComputedWrapResult is left untouched.
        if (node->ComputedHierarchy.FirstLayoutChild == null)
        {
            MarkResolving(node, NodePropertyFlags.WrapResolving);
            MarkResolved(node, NodePropertyFlags.WrapResolved);
            return;
        }

        MarkResolving(node, NodePropertyFlags.WrapResolving);

        var flowDim = GetFlowDirDim(node);

        // Every line is measured against the size of the flow dimension.
        var contextSize = GetOrResolveSize(flowDim);

        // Bit 0 of a dimension's flags says which of the node's two dimensions it is; the same bit
        // is used by GetNodeFromDim and GetOtherDim.
        var isVertical = (uint)flowDim->Properties.Flags & 1; // Flow dir bit

        /* There are dependency issue sources here:
         * - Size of flow dim
         * - Size of perpendicular dim
         * 
         * These flags are checked and resolved accordingly
         */
        var wrapResult = ComputeChildWrapWithoutExpand(node, contextSize, true);
        var hasPerpendicularExpand = false; // optimization when no perpendicular expander is used
        var wrapLine = wrapResult->FirstLine;

        while (wrapLine != null)
        {
            if (wrapLine->HasExpander)
            {
                // all expanders in this wrap line span, so we can resolve the expand sizes directly without looping over all nodes first
                ResolveExpandOnSiblingsFromTo(node->System, isVertical, wrapLine->FirstNode, wrapLine->LastNode, contextSize);
            }

            // Records whether any line needs perpendicular expand solving, so the perpendicular
            // pass can be skipped otherwise.
            hasPerpendicularExpand |= wrapLine->HasPerpendicularExpander;

            wrapLine = wrapLine->NextLine;
        }


        // Perpendicular space is only needed when at least one line has a perpendicular expander.
        if (hasPerpendicularExpand)
        {
            // if size on perpendicular dim needed for expanding, resolve it 
            var perpendicularDim = GetOtherDim(flowDim);

            float perpendicularSize;

            if (perpendicularDim->Properties.Flags.HasFlag(DimensionPropertyFlags.SizeResolved))
            {
                perpendicularSize = perpendicularDim->Computed.Size;
            }
            else
            {
                // The perpendicular size is computed inline rather than through GetOrResolveSize,
                // so the HasAnyExpand path (which can call back into this wrap) is not taken. Max
                // and min are evaluated with context 0 and are not cached.
                var max = perpendicularDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined) ? (perpendicularDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxResolved)
                    ? perpendicularDim->Computed.Max : ComputeDesiredMaxWithoutExpand(perpendicularDim, 0, false)) : float.MaxValue;

                var min = perpendicularDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined) ? (perpendicularDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinResolved)
                    ? perpendicularDim->Computed.Min : ComputeDesiredMinWithoutExpand(perpendicularDim, max, false)) : float.MinValue;

                perpendicularSize = ComputeDesiredSizeWithoutExpand(perpendicularDim, perpendicularDim->Properties.Size, max, allowUseContextSizeForPercentage: false);
                perpendicularSize = PgMath.Clamp(perpendicularSize, min, max);
                // Setting Resolving and Resolved together makes later getters return this cached
                // size and keeps the cycle check from firing on it.
                perpendicularDim->Properties.Flags |= DimensionPropertyFlags.SizeResolving | DimensionPropertyFlags.SizeResolved;
                perpendicularDim->Computed.Size = perpendicularSize;
            }
            // Shares the perpendicular space between the lines, using this size as the context.
            ResolvePerpendicularExpandOnWrapLines(node, perpendicularDim, wrapResult, perpendicularSize);
        }

        // The result is published only after both the flow and the perpendicular expanders have
        // been applied.
        node->ComputedWrapResult = wrapResult;
        MarkResolved(node, NodePropertyFlags.WrapResolved);
    }

    /// <summary>
    /// Shares the perpendicular space of a wrap between its lines. Lines whose expanders use a
    /// partial blend need repeated solving, because their constraints shift as the space left by
    /// others changes. The other expanding lines then split what remains in proportion to their
    /// weights.
    /// </summary>
    public unsafe static void ResolvePerpendicularExpandOnWrapLines(LayoutNodeData* node, DimData* perpendicularDim, WrapResult* wrapResult, float contextSize)
    {
        var system = node->System;

        var scratchArena = system->ScratchArena;

        // Bit 0 of the perpendicular dimension selects the axis the line expanders are sized in.
        var isVertical = (uint)perpendicularDim->Properties.Flags & 1; // Perpendicular dim bit

        // Both lists allocate from the system's scratch arena. Lines with a partial blend go to
        // the Desc list, which is solved iteratively; all other expanding lines go to the Asc
        // list, which is shared out proportionally at the end.
        ScratchLinkedValueList<ExpanderLine> expanderNodesOrderedAsc = new() { Scratch = scratchArena }, expanderNodesOrderedDesc = new() { Scratch = scratchArena };

        var remainingSize = contextSize;
        remainingSize -= GetOrResolveTotalPadding(perpendicularDim);
        // Padding and the gaps between lines come off first. For context 300, padding 10+10, gap 5
        // and 3 lines: 300 − 20 − 10 = 270.
        remainingSize -= GetOrResolveGap(perpendicularDim) * (wrapResult->LineCount - 1);

        var totalExpandWeightSum = 0f;
        int hasTodoCount = 0;

        ExpanderLine expanderLine = default;

        var line = wrapResult->FirstLine;
        while (line != null)
        {
            if (line->HasPerpendicularExpander)
            {
                expanderLine.Line = line;

                // Fills the line's base size and weight; each line starts out consuming exactly
                // its base size.
                InitializeExpanderData(system, line, isVertical, contextSize, out expanderLine.BasePxSize, out expanderLine.ContributingExpandWeight, out var hasBlend);
                expanderLine.CurrentlyConsumingSize = expanderLine.BasePxSize;
                totalExpandWeightSum += expanderLine.ContributingExpandWeight;
                if (hasBlend)
                {
                    // Each line with a partial blend raises the iteration budget of the fix-up
                    // loop by one.
                    hasTodoCount++;
                    expanderNodesOrderedDesc.Add(expanderLine);
                }
                else
                {
                    expanderNodesOrderedAsc.Add(expanderLine);
                }
                // Invariant from here on: remainingSize equals the context minus padding, gaps and
                // the current consumption of every line.
                remainingSize -= expanderLine.BasePxSize;
            }
            else
            {
                // Lines without perpendicular expanders still consume their base size, and their
                // weight is ignored.
                InitializeExpanderData(system, line, isVertical, contextSize, out var basePxSize, out var sizeContributed, out _);
                remainingSize -= basePxSize;
            }

            line = line->NextLine;
        }

        var overrideCount = 0L;

        // fixup pass for fit_content and blend expanders
        while (true)
        {
            var dirty = false;
            // The loop is allowed hasTodoCount + 100 passes before it is treated as
            // non-converging.
            if (overrideCount++ > hasTodoCount + 100)
            {
                if (Debugger.IsAttached)
                {
                    // Breaks into an attached debugger and re-runs the whole distribution so it
                    // can be stepped through; without a debugger an exception is thrown.
                    Debugger.Break();
                    ResolvePerpendicularExpandOnWrapLines(node, perpendicularDim, wrapResult, contextSize);
                }
                else
                {
                    throw new Exception("Infinite loop detected in layout solver.");
                }
            }

            foreach (var lineExpander in expanderNodesOrderedDesc)
            {
                // The space this line could take if the others keep their current sizes:
                // everything remaining plus what it already holds.
                var preConstraintSize = remainingSize + lineExpander->CurrentlyConsumingSize;

                var afterConstraintSize = CalculateSize(
                    system, lineExpander, isVertical, preConstraintSize, contextSize, totalExpandWeightSum);

                // Only changes above EXPAND_ITERATION_DIRTY_DELTA mark the pass dirty, so
                // sub-tenth-pixel oscillation cannot keep the loop running. Updating remainingSize
                // by old minus new keeps the invariant above.
                if (PgMath.Abs(afterConstraintSize - lineExpander->CurrentlyConsumingSize) > EXPAND_ITERATION_DIRTY_DELTA)
                {
                    lineExpander->CurrentlyConsumingSize = afterConstraintSize;
                    dirty = true;

                    // recompute remaining space based on the new size for this expander
                    remainingSize = preConstraintSize - afterConstraintSize;
                }
            }

            // A full pass with no change means every partial-blend line is stable.
            if (!dirty)
                break;
        }

        // Commits the converged sizes of the partial-blend lines.
        foreach (var lineExpander in expanderNodesOrderedDesc)
        {
            var afterConstraint = lineExpander->CurrentlyConsumingSize;

            ApplyExpandedSize(system, lineExpander, isVertical, afterConstraint, contextSize);

            // Their weights are removed from the total, so the remaining lines divide the space by
            // their own weights only.
            totalExpandWeightSum -= lineExpander->ContributingExpandWeight;
        }

        foreach (var lineExpander in expanderNodesOrderedAsc)
        {
            // Weights 1 and 3 with 120 px remaining give 30 and 90 px, each added to the line's
            // base size.
            var expandConsumePart = lineExpander->ContributingExpandWeight / totalExpandWeightSum * remainingSize;
            var totalConsumingSize = lineExpander->BasePxSize + expandConsumePart;

            ApplyExpandedSize(system, lineExpander, isVertical, totalConsumingSize, contextSize);
        }
    }
    #endregion

    #region Dimension Information Resolution


    /// <summary>
    /// Computes a size based on the <see cref="DimData.Properties"/> for this given node
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredSizeWithoutExpand(DimData* dim, Size size, float contextSize, bool allowUseContextSizeForPercentage,
        bool includeFitContent = true, bool includePercentage = true)
    {
        // Expand parts count as 0 in every mode; they are added only by expander solving. Fit
        // content and percentages can be switched off by the include flags.
        switch (size.Type)
        {
            // Pure fit content measures the content with contextSize as the bound.
            case SizeMode.FitContent:
                if (includeFitContent)
                    return ComputeContentSizeWithoutExpandOrPercentage(dim, contextSize, allowUseContextSizeForPercentage);
                else
                    return 0;
            case SizeMode.FitLargestContentElement:
                if (includeFitContent)
                    return ComputeLargestContentElementWithoutPercentage(dim, contextSize, allowUseContextSizeForPercentage);
                else
                    return 0;
            // A pure expand has no non-expand part, so it contributes 0 here.
            case SizeMode.Expand:
                return 0;
            case SizeMode.Pixels:
                return size.Value;
            // A percentage is taken of the basis worked out in ComputePercentage.
            case SizeMode.Percentage:
                if (!includePercentage)
                    return 0;
                return ComputePercentage(dim, size.Value, contextSize, allowUseContextSizeForPercentage);
            // Ratio sizes this dimension from the node's other dimension. A ratio that leads back
            // to itself is caught by the size cycle guard and yields 0.
            case SizeMode.Ratio:
                {
                    var otherDim = GetOtherDim(dim);
                    var otherDimSize = GetOrResolveSize(otherDim);
                    return otherDimSize * size.Value;
                }
            // PercentOf looks up an entry in the system table and scales the target node's size in
            // the same dimension.
            case SizeMode.PercentOf:
                {
                    var entry = GetNodeFromDim(dim)->System->NodeData.PercentOfEntries.GetPtr(size.IndexOfProportions);
                    var targetDim = GetCorrespondingDimOnOtherNode(entry->TargetNode, dim);

                    var targetSize = GetOrResolveSize(targetDim);
                    return targetSize * entry->Percentage;
                }
            case SizeMode.Blend:
                {
                    // A blend sums every non-expand component it holds.
                    var proportions = GetProportions(dim, size);
                    // add desired non-expander values together
                    var result = proportions->FixedPixels;
                    if (includePercentage && proportions->Percentage != 0)
                    {
                        result += ComputePercentage(dim, proportions->Percentage, contextSize, allowUseContextSizeForPercentage);
                    }
                    if (proportions->PercentOfCount > 0)
                    {
                        var curNode = GetNodeFromDim(dim);
                        for (int i = 0; i < proportions->PercentOfCount; i++)
                        {
                            var entry = curNode->System->NodeData.PercentOfEntries.GetPtr(proportions->PercentOfStartIndex + i);

                            var targetDim = GetCorrespondingDimOnOtherNode(entry->TargetNode, dim);
                            var targetSize = GetOrResolveSize(targetDim);
                            result += targetSize * entry->Percentage;
                        }
                    }
                    if (includeFitContent)
                    {
                        // The fit-content share is recorded so ComputePercentage can subtract it
                        // later. It is reset only when fit content is included, so a call with
                        // includeFitContent false leaves the previous record in place.
                        proportions->LastFitContentContributedSizeOfBlend = 0;

                        if (proportions->FitContent != 0)
                        {
                            // For example, content of 40 px with FitContent 0.5 adds 20 px to the
                            // blend and records 20.
                            var cS = ComputeContentSizeWithoutExpandOrPercentage(dim, contextSize, allowUseContextSizeForPercentage) * proportions->FitContent;
                            result += cS;
                            proportions->LastFitContentContributedSizeOfBlend += cS;
                        }
                        if (proportions->LargestFitContent != 0)
                        {
                            var cS = ComputeLargestContentElementWithoutPercentage(dim, contextSize, allowUseContextSizeForPercentage) * proportions->LargestFitContent;
                            result += cS;
                            proportions->LastFitContentContributedSizeOfBlend += cS;
                        }
                    }

                    // The ratio component reads the resolved size of the other dimension.
                    if (proportions->Ratio != 0)
                    {
                        var otherDim = GetOtherDim(dim);
                        var otherDimSize = GetOrResolveSize(otherDim);
                        result += otherDimSize * proportions->Ratio;
                    }

                    return result;
                }
            default:
                // Unknown modes panic and yield 0.
                PgDebug.Panic($"Unimplemented size type: {size.Type}");
                return 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredMaxWithoutExpand(DimData* dim, float contextSize, bool allowUseContextSizeForPercentage, bool includeFitContent = true, bool includePercentage = true)
    {
        // An undefined max gives float.MaxValue, so callers can clamp without checking the flag.
        if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined))
            return float.MaxValue;

        return ComputeDesiredSizeWithoutExpand(dim, dim->Properties.Max, contextSize, allowUseContextSizeForPercentage, includeFitContent, includePercentage);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredMinWithoutExpand(DimData* dim, float contextSize, bool allowUseContextSizeForPercentage, bool includeFitContent = true, bool includePercentage = true)
    {
        // An undefined min gives float.MinValue for the same reason.
        if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined))
            return float.MinValue;

        return ComputeDesiredSizeWithoutExpand(dim, dim->Properties.Min, contextSize, allowUseContextSizeForPercentage, includeFitContent, includePercentage);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredMarginWithoutExpand(DimData* dim, Margin margin, float contextSize, bool allowUseContextSizeForPercentage,
        bool includePercentage = true)
    {
        // Margins support pixels, a percentage of the parent basis, or a blend of both.
        switch (margin.Type)
        {
            case MarginMode.Pixels:
                return margin.Value;
            case MarginMode.Percentage:
                if (!includePercentage)
                    return 0;
                return ComputePercentage(dim, margin.Value, contextSize, allowUseContextSizeForPercentage);
            case MarginMode.Blend:
                var proportions = GetProportions(dim, margin);

                var result = proportions->FixedPixels;
                if (includePercentage && proportions->Percentage != 0)
                {
                    result += ComputePercentage(dim, proportions->Percentage, contextSize, allowUseContextSizeForPercentage);
                }
                return result;
            default:
                PgDebug.Panic($"Unimplemented margin type: {margin.Type}");
                return 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredGap(DimData* dim, float contextSize, bool allowUseContextSizeForPercentage, bool includePercentage = true)
    {
        // Same scheme as margins, read from the dimension's own gap setting.
        switch (dim->Properties.Gap.Type)
        {
            case GapMode.Pixels:
                return dim->Properties.Gap.Value;
            case GapMode.Percentage:
                if (!includePercentage)
                    return 0;
                return ComputePercentage(dim, dim->Properties.Gap.Value, contextSize, allowUseContextSizeForPercentage);
            case GapMode.Blend:
                var proportions = GetProportions(dim, dim->Properties.Gap);

                var result = proportions->FixedPixels;

                if (includePercentage && proportions->Percentage != 0)
                {
                    result += ComputePercentage(dim, proportions->Percentage, contextSize, allowUseContextSizeForPercentage);
                }
                return result;
            default:
                PgDebug.Panic($"Unimplemented gap type: {dim->Properties.Gap.Type}");
                return 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeSizeAndMarginsWithoutExpandForWrap(DimData* dim, float contextSize,
        bool allowUseContextSizeForPercentage, bool allowResolveBasedOnContextSize, bool includePercentage)
    {
        // Measures the element's outer size (clamped size plus margins) for line breaking, without
        // any expand share.
        var max = ComputeDesiredMaxWithoutExpand(dim, contextSize, allowUseContextSizeForPercentage, true, includePercentage);
        // An expand in the max contributes 0 above, which would understate the max. When it falls
        // below the context size it is lifted to the context size, so the clamp does not cut the
        // element below what the expanding max could allow.
        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined) && max < contextSize
            && SizeHasExpand(GetNodeFromDim(dim)->System, dim->Properties.Max))
        {
            max = contextSize;
        }
        // Unlike GetOrResolveSize, the min is evaluated with the context size rather than the max.
        var min = ComputeDesiredMinWithoutExpand(dim, contextSize, allowUseContextSizeForPercentage, true, includePercentage);

        var size = ComputeDesiredSizeWithoutExpand(dim, dim->Properties.Size, contextSize, allowUseContextSizeForPercentage, true, includePercentage);

        size = PgMath.Clamp(size, min, max);

        // Margins that are not defined count as 0.
        var marginBegin = dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginBeginIsDefined) ? ComputeDesiredMarginWithoutExpand(dim, dim->Properties.MarginBegin, contextSize, allowUseContextSizeForPercentage, includePercentage) : 0;
        var marginEnd = dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MarginEndIsDefined) ? ComputeDesiredMarginWithoutExpand(dim, dim->Properties.MarginEnd, contextSize, allowUseContextSizeForPercentage, includePercentage) : 0;

        // When allowed and no expand is involved, the measurement is cached as final. All five
        // values get both Resolving and Resolved bits, so later getters take the fast path.
        if (allowResolveBasedOnContextSize && (dim->Properties.Flags & DimensionPropertyFlags.HasAnyExpand) == 0)
        {//PERF reorder setting resolved flags
            dim->Computed.Size = size;
            dim->Computed.Max = max;
            dim->Computed.Min = min;

            dim->Computed.MarginBegin = marginBegin;
            dim->Computed.MarginEnd = marginEnd;

            dim->Properties.Flags |= DimensionPropertyFlags.MinResolving | DimensionPropertyFlags.MinResolved |
                DimensionPropertyFlags.MaxResolving | DimensionPropertyFlags.MaxResolved |
                DimensionPropertyFlags.MarginBeginResolving | DimensionPropertyFlags.MarginBeginResolved |
                DimensionPropertyFlags.MarginEndResolving | DimensionPropertyFlags.MarginEndResolved |
                DimensionPropertyFlags.SizeResolving | DimensionPropertyFlags.SizeResolved;
        }

        // Size 100 with margins 5 and 10 reports 115.
        return size + marginBegin + marginEnd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredPaddingBegin(DimData* dim, float contextSize, bool allowUseContextSizeForPercentage, bool includePercentage = true)
    {
        // Undefined padding counts as 0, unlike GetOrResolvePaddingBegin, which evaluates the
        // property directly.
        if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.PaddingBeginIsDefined))
            return 0;

        return ComputeDesiredPadding(dim, dim->Properties.PaddingBegin, contextSize, allowUseContextSizeForPercentage, includePercentage);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredPaddingEnd(DimData* dim, float contextSize, bool allowUseContextSizeForPercentage, bool includePercentage = true)
    {
        if (!dim->Properties.Flags.HasFlag(DimensionPropertyFlags.PaddingEndIsDefined))
            return 0;

        return ComputeDesiredPadding(dim, dim->Properties.PaddingEnd, contextSize, allowUseContextSizeForPercentage, includePercentage);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float ComputeDesiredPadding(DimData* dim, Padding padding, float contextSize, bool allowUseContextSizeForPercentage, bool includePercentage = true)
    {
        // Same pixel, percentage and blend scheme as margins and gaps.
        switch (padding.Type)
        {
            case PaddingMode.Pixels:
                return padding.Value;
            case PaddingMode.Percentage:
                if (!includePercentage)
                    return 0;
                return ComputePercentage(dim, padding.Value, contextSize, allowUseContextSizeForPercentage);
            case PaddingMode.Blend:
                var proportions = GetProportions(dim, padding);

                var result = proportions->FixedPixels;

                if (includePercentage && proportions->Percentage != 0)
                {
                    result += ComputePercentage(dim, proportions->Percentage, contextSize, allowUseContextSizeForPercentage);
                }
                return result;
            default:
                PgDebug.Panic($"Unimplemented padding type: {padding.Type}");
                return 0;
        }
    }

    public static unsafe float ComputeUnconstrainedContentSizeWithoutExpand(DimData* dim)
    {
        /*
         * - Here we must never accept any constraints from fit-content flags, instead only from min and max
         * - For sorting of the sizes, we can just throw in the fit-content and expandWeight in the input sizes
         */
        return ComputeContentSizeWithoutExpandOrPercentage(dim, float.MaxValue, false);
    }

    /// <summary>
    /// Turns a percentage into pixels. When allowed, it uses the supplied context size; otherwise
    /// it uses the size of the hierarchy parent in the matching dimension, minus that parent's
    /// padding.
    /// </summary>
    public static unsafe float ComputePercentage(DimData* dim, float percentage, float contextSize, bool allowUseContextSizeForPercentage)
    {
        // Works out the parent's size for its children's percentages, leaving out any part the
        // parent got from measuring its own content.
        float ComputePercentageBasisSizeForChildOfParent(DimData* parentDim)
        {
            // An unresolved expanding parent is solved first, which may leave its size resolved.
            if (!parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.SizeResolved)
                && parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.HasAnyExpand))
            {
                TriggerSolveExpandOnSiblings(parentDim);
            }

            float size, max, min;

            if (parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.SizeResolved))
            {
                var system = GetNodeFromDim(parentDim)->System;

                size = parentDim->Computed.Size;

                // A pure fit-content max puts no bound on the basis; a blend max loses the
                // fit-content share it last recorded.
                if (!parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined))
                    max = float.MaxValue;
                else if (SizeHasFitContent(system, parentDim->Properties.Max))
                {
                    if (parentDim->Properties.Max.Type == SizeMode.FitContent ||
                        parentDim->Properties.Max.Type == SizeMode.FitLargestContentElement)
                        max = float.MaxValue;
                    else
                    {
                        var proportions = GetProportions(system, parentDim->Properties.Max);
                        max = parentDim->Computed.Max - proportions->LastFitContentContributedSizeOfBlend;
                    }
                }
                else
                    max = parentDim->Computed.Max;

                // Min is treated the same way; a pure fit-content min places no lower bound.
                if (!parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined))
                    min = float.MinValue;
                else if (SizeHasFitContent(system, parentDim->Properties.Min))
                {
                    if (parentDim->Properties.Min.Type == SizeMode.FitContent ||
                        parentDim->Properties.Min.Type == SizeMode.FitLargestContentElement)
                        min = float.MinValue;
                    else
                    {
                        var proportions = GetProportions(system, parentDim->Properties.Min);
                        min = parentDim->Computed.Min - proportions->LastFitContentContributedSizeOfBlend;
                    }
                }
                else
                    min = parentDim->Computed.Min;

                // A pure fit-content parent gives a basis of 0; a blend parent gives its size
                // minus the recorded fit-content share.
                if (SizeHasFitContent(system, parentDim->Properties.Size))
                {
                    if (parentDim->Properties.Size.Type == SizeMode.FitContent ||
                        parentDim->Properties.Size.Type == SizeMode.FitLargestContentElement)
                        size = 0;
                    else
                    {
                        var proportions = GetProportions(system, parentDim->Properties.Size);
                        size = parentDim->Computed.Size - proportions->LastFitContentContributedSizeOfBlend;
                    }
                }
                else
                {
                    size = parentDim->Computed.Size;
                }

                // Max is applied before min, so when they conflict the min wins.
                if (size > max) size = max;
                if (size < min) size = min;
                return size;
            }
            else
            {
                // Unresolved parent: the basis is estimated from its properties with context 0 and
                // fit content left out, so content measurement is not triggered.
                max = ComputeDesiredMaxWithoutExpand(parentDim, 0, false, false);
                min = ComputeDesiredMinWithoutExpand(parentDim, max, false, false);

                size = ComputeDesiredSizeWithoutExpand(parentDim, parentDim->Properties.Size, 0, false, false);
                size = PgMath.Clamp(size, min, max);
                return size;
            }
        }

        var thisNode = GetNodeFromDim(dim);
        var hierarchyParent = GetSizePercentageParent(dim);
        // Compares the percentage parent with the node's hierarchy parent.
        var percentageParentIsDirectParent = hierarchyParent == thisNode->Props.HierarchyParent;

        // The fast path needs a bounded context; float.MaxValue is the unbounded marker passed by
        // ComputeUnconstrainedContentSizeWithoutExpand.
        if (allowUseContextSizeForPercentage && percentageParentIsDirectParent && contextSize != float.MaxValue
            // percentage size refers to direct parent
            && hierarchyParent == thisNode->Props.HierarchyParent)
        {
            var parentDim = GetCorrespondingDimOnOtherNode(hierarchyParent, dim);
            // For context 400, parent padding 20+20 and 25%: (400 − 40) × 0.25 = 90.
            return (contextSize - GetOrResolveTotalPadding(parentDim)) * percentage;
        }
        else
        {
            var pDim = GetCorrespondingDimOnOtherNode(hierarchyParent, dim);
            float basis;
            // For a node with a positioning parent, the basis is the hierarchy parent's fully
            // resolved size minus its padding, not the fit-content-stripped basis.
            if (thisNode->Props.PosParent != null)
            {
                basis = GetOrResolveSize(pDim) - GetOrResolveTotalPadding(pDim);
            }
            else if (!percentageParentIsDirectParent)
                basis = GetOrResolveSize(pDim) - GetOrResolveTotalPadding(pDim);
            else
                basis = ComputePercentageBasisSizeForChildOfParent(pDim) - GetOrResolveTotalPadding(pDim);

            return basis * percentage;
        }
    }

    /// <summary>
    /// Solves the expand of an unresolved dimension by choosing the group of nodes that share space
    /// with it: the node alone under a positioning parent, the parent's wrap lines, all layout
    /// children along the parent's flow, or the node alone across it.
    /// </summary>
    public static unsafe void TriggerSolveExpandOnSiblings(DimData* dim)
    {
        var node = GetNodeFromDim(dim);
        var parent = node->Props.HierarchyParent;
        var parentDim = GetCorrespondingDimOnOtherNode(parent, dim);

        // A positioned node is sized against its positioning parent's matching dimension and
        // shares space with no sibling.
        if (node->Props.PosParent != null)
        {
            var posParent = node->Props.PosParent;
            var contextSize = GetOrResolveSize(GetCorrespondingDimOnOtherNode(posParent, dim));
            ResolveExpandOnSiblingsFromTo(posParent->System, (uint)dim->Properties.Flags & 1, node, node, contextSize);
            return;
        }

        // A wrapping parent solves its expanders line by line inside ResolveWrap.
        if (parent->Props.WrapData.IsWrap())
        {
            ResolveWrap(parent);
        }
        else if (IsFlowingInDim(parentDim))
        {//PERF cache flow dir size query when resolving wrap
            // The ChildFlowDirExpandResolving bit on the parent dimension guards against
            // re-entering the sibling solve. The issue is recorded on the child that asked.
            if (parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.ChildFlowDirExpandResolving))
            {
                RegisterDependencyRecursion(dim, DimensionPropertyFlags.ChildFlowDirExpandResolving);
                return;
            }

            // flowing in this parent dimension
            MarkResolving(parentDim, DimensionPropertyFlags.ChildFlowDirExpandResolving);

            // All siblings along the flow split the parent's size, so they are solved together
            // from the first to the last layout child.
            var contextSize = GetOrResolveSize(parentDim);

            var isVertical = (uint)dim->Properties.Flags & 1; // Flow dir bit

            ResolveExpandOnSiblingsFromTo(parent->System, isVertical, parent->ComputedHierarchy.FirstLayoutChild, parent->ComputedHierarchy.LastLayoutChild, contextSize);
            MarkResolved(parentDim, DimensionPropertyFlags.ChildFlowDirExpandResolved);
        }
        else
        {
            // not flowing in this parent dimension, meaning we can resolve directly
            var contextSize = GetOrResolveSize(parentDim);
            var isVertical = (uint)dim->Properties.Flags & 1; // Flow dir bit

            // Across the flow each child has the whole parent size to itself, so only this node is
            // solved.
            ResolveExpandOnSiblingsFromTo(parent->System, isVertical, node, node, contextSize);
        }
    }

    /// <summary>
    /// Builds the expander record for one dimension and returns it, also writing it to data. The
    /// base sizes and the share weight are derived from the size, min and max properties.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe ExpanderData InitializeExpanderData(LayoutSystem* system, float contextSize, DimData* dim, out bool hasBlend, out ExpanderData data)
    {
        hasBlend = false;

        var hasMinDefined = dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined);
        var hasMaxDefined = dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined);

        var expandMinActive = hasMinDefined && SizeHasExpand(system, dim->Properties.Min);
        var expandMaxActive = hasMaxDefined && SizeHasExpand(system, dim->Properties.Max);

        data = new ExpanderData();
        data.Dim = dim;

        data.IsCommitted = false;

        // The max is measured with the real context and percentages allowed; any expand part of it
        // counts as 0 here.
        data.BasePxMaxSize = hasMaxDefined ? ComputeDesiredSizeWithoutExpand(dim, dim->Properties.Max, contextSize, true) : float.MaxValue;
        var effectiveContextSize = contextSize;
        // A fit-content min with a finite max measures its content within the smaller of the
        // context and that max.
        if (hasMinDefined && data.BasePxMaxSize < float.MaxValue && SizeHasFitContent(system, dim->Properties.Min))
        {
            effectiveContextSize = PgMath.Min(contextSize, data.BasePxMaxSize);
        }

        data.BasePxMinSize = hasMinDefined ? ComputeDesiredSizeWithoutExpand(dim, dim->Properties.Min, effectiveContextSize, true) : float.MinValue;

        var xSizeHasFitContent = SizeHasFitContent(system, dim->Properties.Size);

        // determines the potential of eating "remaining space"
        var xContributingExpandWeight = 0f;

        // other fixups
        if (xSizeHasFitContent && expandMaxActive)
        {
            // Fit content is left out of the base size and measured later against the expanded
            // max; FitContentAmount scales that later measurement.
            data.IsFitContentDependingOnExpand = true;
            data.FitContentAmount = dim->Properties.Size.Type == SizeMode.Blend ? GetProportions(system, dim->Properties.Size)->FitContent : 1;
            // includeFitContent false, so a pure fit-content size starts from a base of 0.
            data.BasePxSize = ComputeDesiredSizeWithoutExpand(dim, dim->Properties.Size, 0, false, false);
        }
        else
        {
            data.IsFitContentDependingOnExpand = false;
            data.FitContentAmount = 0;
            // Context 0 with allowUse false sends percentages through the parent basis.
            data.BasePxSize = ComputeDesiredSizeWithoutExpand(dim, dim->Properties.Size, 0, false);
        }

        var minSizeExpand = 0f;
        if (hasMinDefined && expandMinActive)
        {
            GetSizeExpandValuesOrZero(system, dim->Properties.Min, out minSizeExpand, out _);
        }

        var maxSizeExpand = 0f;
        if (hasMaxDefined && expandMaxActive)
        {
            // Only the weight is used; the blend fraction of the max is read again in
            // CalculateSizesForConstrainedExpander.
            GetSizeExpandValuesOrZero(system, dim->Properties.Max, out maxSizeExpand, out _);
        }
        else
            maxSizeExpand = float.MaxValue;

        GetSizeExpandValuesOrZero(system, dim->Properties.Size, out var sizeSizeExpand, out var sizeExpandBlend);

        // The expand weight for an element is determined as such:
        // The own expand must be defined. If not, the element will not expand.
        // From there, we will calculate the weight based on the nesting of the expand values.
        if (sizeExpandBlend != 0)
        {
            // The size's own weight is raised to the min's weight and capped by the max's. Size
            // weight 2 with min weight 3 and no max expand gives 3.
            xContributingExpandWeight = PgMath.Min(maxSizeExpand, PgMath.Max(minSizeExpand, sizeSizeExpand));
            // A blend fraction other than 1 marks the dimension for iterative solving.
            if (sizeExpandBlend != 1)
            {
                hasBlend = true;
            }
        }
        else if (expandMaxActive)
        {
            // With no expand of its own, the weight comes from the expanding min or max; with
            // both, the larger one is used.
            if (expandMinActive)
            {
                xContributingExpandWeight = PgMath.Max(minSizeExpand, maxSizeExpand);
            }
            else
            {
                xContributingExpandWeight = maxSizeExpand;
            }
        }
        else if (expandMinActive)
        {
            xContributingExpandWeight = minSizeExpand;
        }
        else
        {
            xContributingExpandWeight = 0;
        }
        data.ContributingExpandWeight = xContributingExpandWeight;
        return data;
    }
    #endregion

    /// <summary>
    /// Calculates the size that should be consumed based on a maximum consumable size
    /// </summary>
    public static unsafe void CalculateSizesForConstrainedExpander(LayoutSystem* system, ExpanderData* node, DimData* dim, float expandSumWithoutSelf, float remainingSpaceWithoutSelf,
        out float size, out float maxSizeComputed, out float minSizeComputed, out bool commit)
    {
        // Combines the base sizes with shares of the remaining space. Each share is weight /
        // (others' weights + weight) × remaining × blend fraction, and the size is then clamped
        // into the resulting min and max.
        size = node->BasePxSize;

        var max = node->BasePxMaxSize;

        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined) && SizeHasExpand(system, dim->Properties.Max))
        {
            GetSizeExpandValuesOrZero(system, dim->Properties.Max, out var maxSizeExpand, out var maxSizeExpandBlend);
            // Max weight 1, other weights 3, remaining 200 and blend 1: 1/4 × 200 = 50 px added to
            // the base max.
            var maxMaxSize = maxSizeExpand / (expandSumWithoutSelf + maxSizeExpand) * remainingSpaceWithoutSelf * maxSizeExpandBlend;

            max += maxMaxSize;
        }

        var min = node->BasePxMinSize;

        if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined) && SizeHasExpand(system, dim->Properties.Min))
        {
            GetSizeExpandValuesOrZero(system, dim->Properties.Min, out var minSizeExpand, out var minSizeExpandBlend);
            var minMinSize = minSizeExpand / (expandSumWithoutSelf + minSizeExpand) * remainingSpaceWithoutSelf * minSizeExpandBlend;
            min += minMinSize;
        }

        // The outputs report min and max before the reconciliation below.
        maxSizeComputed = max;
        minSizeComputed = min;

        // When the bounds conflict the min wins, because max is raised to it.
        max = PgMath.Max(min, max);

        // Content is measured with the expanded max as its bound, and the share is recorded in the
        // blend for later percentage bases.
        if (node->IsFitContentDependingOnExpand)
        {
            var addSize = ComputeContentSizeWithoutExpandOrPercentage(dim, max, true) * node->FitContentAmount;
            size += addSize;
            if (dim->Properties.Size.Type == SizeMode.Blend)
            {
                var proportions = GetProportions(system, dim->Properties.Size);
                proportions->LastFitContentContributedSizeOfBlend = addSize;
            }
        }

        // A nonzero non-expand size commits the expander.
        commit = size != 0;

        if (SizeHasExpand(system, dim->Properties.Size))
        {
            GetSizeExpandValuesOrZero(system, dim->Properties.Size, out var sizeSizeExpand, out var sizeExpandBlend);
            var xSize = sizeSizeExpand / (expandSumWithoutSelf + sizeSizeExpand) * remainingSpaceWithoutSelf * sizeExpandBlend;

            size += xSize;

            // A partial expand blend also commits.
            commit |= sizeExpandBlend != 1;
        }


        // Hitting either bound commits at that bound.
        if (size < min)
        {
            commit = true;
            size = min;
        }
        else if (size > max)
        {
            commit = true;
            size = max;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculateAlignment(Spacing spacing, float gap, float align, float remainingPixels,
        int childCount, out float spaceEdge, out float spaceBetween)
    {
        // Splits the free pixels along a line into edge space and the space between children.
        // remainingPixels excludes the minimum gaps, which are added back before sharing.
        switch (spacing)
        {
            case Spacing.SpaceAround:
                // Each child gets one slot, with half a slot at each edge. Remaining 90, gap 10, 3
                // children: 110/3 ≈ 36.67 between and ≈ 18.33 at the edges.
                var gapForSpaceAround = PgMath.Max((remainingPixels + gap * (childCount - 1)) / childCount, 0);
                spaceBetween = PgMath.Max(gap, gapForSpaceAround);
                // When space is short, the edge shifts by the overflow scaled by align; when there
                // is space, it takes at most half of the free pixels.
                spaceEdge = PgMath.Min(gapForSpaceAround * 0.5f, PgMath.Min(0, remainingPixels) * align + PgMath.Max(0, remainingPixels) * 0.5f);
                break;
            case Spacing.SpaceBetween:
                // Edges get space only on overflow, shifted by align; all free space goes between
                // children.
                spaceEdge = PgMath.Min(remainingPixels, 0) * align;
                spaceBetween = PgMath.Max(gap, (remainingPixels + gap * (childCount - 1)) / (childCount - 1));
                break;
            case Spacing.SpaceEvenly:
                // n + 1 equal slots. Remaining 90, gap 10, 3 children: 110/4 = 27.5 at each edge
                // and between.
                var gapForSpaceEvenly = PgMath.Max((remainingPixels + gap * (childCount - 1)) / (childCount + 1), 0);
                spaceBetween = PgMath.Max(gap, gapForSpaceEvenly);
                spaceEdge = PgMath.Min(gapForSpaceEvenly, PgMath.Min(remainingPixels, 0) * align + PgMath.Max(remainingPixels, 0) * 0.5f);
                break;
            default:
                // Other modes keep the plain gap and place the whole block by align. Remaining 100
                // with align 0.5 puts 50 px before the first child.
                spaceBetween = gap;
                spaceEdge = remainingPixels * align;
                break;
        }

    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float CalculateOffset(LayoutSystem* system, Offset offset, float contextSize)
    {
        // Percentages are fractions of contextSize, so 0.1 of 300 gives 30 px.
        switch (offset.Type)
        {
            case OffsetMode.Pixels:
                return offset.Value;
            case OffsetMode.Percentage:
                return offset.Value * contextSize;
            case OffsetMode.Blend:
                var proportions = GetProportions(system, offset);
                // A blend adds fixed pixels to its percentage share.
                return proportions->FixedPixels + proportions->Percentage * contextSize;
            default:
                PgDebug.NotImplemented($"Unimplemented offset type ");
                return 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe float CalculateRelativePos(LayoutSystem* system, DimData* dim, float selfSize, float parentPos, float parentSize)
    {
        // Reads margins from Computed, so they must already be resolved.
        var nodeComputedSizeWithMargin = selfSize + dim->Computed.MarginBegin + dim->Computed.MarginEnd;

        var relativeToParent = parentSize * dim->Properties.RelativePos.ParentPercentageOffset;
        var relativeToSelf = nodeComputedSizeWithMargin * dim->Properties.RelativePos.PivotPercentageOffset; // x== 0.5 is in the middle, 0 is at the start, 1 is at the end

        var offset = CalculateOffset(system, dim->Properties.SelfOffset, selfSize);

        // Parent at 0 with size 200, ParentPercentageOffset 0.5, self 50, no margins,
        // PivotPercentageOffset 0.5: 100 − 25 = 75, which centers the node.
        return parentPos + relativeToParent - relativeToSelf
            + offset + dim->Computed.MarginBegin;
    }

    #region GetProportions

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe SizeBlendProportions* GetProportions(DimData* dim, Size size)
    {
        // Overloads taking a DimData find the system through the owning node; the others take it
        // directly. Each indexes the system table for its value kind.
        return GetNodeFromDim(dim)->System->NodeData.SizeBlendProportionsValues.GetPtr(size.IndexOfProportions);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe SizeBlendProportions* GetProportions(LayoutSystem* system, Size size)
    {
        return system->NodeData.SizeBlendProportionsValues.GetPtr(size.IndexOfProportions);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe MarginBlendProportions* GetProportions(DimData* dim, Margin margin)
    {
        return GetNodeFromDim(dim)->System->NodeData.MarginBlendProportionsValues.GetPtr(margin.IndexOfProportions);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe MarginBlendProportions* GetProportions(LayoutSystem* system, Margin margin)
    {
        return system->NodeData.MarginBlendProportionsValues.GetPtr(margin.IndexOfProportions);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe PaddingBlendProportions* GetProportions(DimData* dim, Padding padding)
    {
        return GetNodeFromDim(dim)->System->NodeData.PaddingBlendProportionsValues.GetPtr(padding.IndexOfProportions);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe PaddingBlendProportions* GetProportions(LayoutSystem* system, Padding padding)
    {
        return system->NodeData.PaddingBlendProportionsValues.GetPtr(padding.IndexOfProportions);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe GapBlendProportions* GetProportions(DimData* dim, Gap gap)
    {
        return GetNodeFromDim(dim)->System->NodeData.GapBlendProportionsValues.GetPtr(gap.IndexOfProportions);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe GapBlendProportions* GetProportions(LayoutSystem* system, Gap gap)
    {
        return system->NodeData.GapBlendProportionsValues.GetPtr(gap.IndexOfProportions);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe OffsetBlendProportions* GetProportions(DimData* dim, Offset offset)
    {
        return GetNodeFromDim(dim)->System->NodeData.OffsetBlendProportionsValues.GetPtr(offset.IndexOfProportions);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe OffsetBlendProportions* GetProportions(LayoutSystem* system, Offset offset)
    {
        return system->NodeData.OffsetBlendProportionsValues.GetPtr(offset.IndexOfProportions);
    }
    #endregion

    #region Flag management
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void MarkResolving(LayoutNodeData* node, NodePropertyFlags flag)
    {
        // Flags are only ever ORed in; no call here clears one. That is why every getter checks
        // Resolved before Resolving.
        node->Props.Flags |= flag;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void MarkResolving(DimData* dim, DimensionPropertyFlags flag)
    {
        dim->Properties.Flags |= flag;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void MarkResolved(LayoutNodeData* node, NodePropertyFlags flag)
    {
        node->Props.Flags |= flag;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void MarkResolved(DimData* dim, DimensionPropertyFlags flag)
    {
        dim->Properties.Flags |= flag;
    }
    #endregion

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe LayoutNodeData* GetNodeFromDim(DimData* dim)
    {
        // The node begins with its two DimData values in order, and bit 0 of a dimension's flags
        // is its index. The vertical dimension (bit 1) therefore sits one DimData past the node's
        // start.
        var dimIndex = (long)((uint)dim->Properties.Flags & 1); // Flow dir bit is 0 bit
        return (LayoutNodeData*)((nint)dim - dimIndex * sizeof(DimData));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe DimData* GetOtherDim(DimData* dim)
    {
        var dimension = (int)((uint)dim->Properties.Flags & 1); // flowDir bit
        // Bit 0 gives offset −1, so dim + 1; bit 1 gives offset 1, so dim − 1.
        var offset = ((dimension) << 1) - 1;

        return dim - offset;
    }


    public static unsafe float GetNonFitContentSizeEstimate(DimData* dim)
    {//PERF cache result?
        // A cheap estimate that never measures content.
        switch (dim->Properties.Size.Type)
        {
            case SizeMode.Pixels:
                return dim->Properties.Size.Value;
            case SizeMode.FitContent:
            case SizeMode.FitLargestContentElement:
                if (dim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined) && dim->Properties.Min.Type == SizeMode.Pixels)
                    return dim->Properties.Min.Value;
                return 0;
            default:
                return 0; // Not the biggest, but also not pixels, very hard task to compute something that makes sense.
                          // Maybe later use this to assign expands first.
        }
    }

    /// <summary>
    /// Returns the size for potential percentage computation on children.
    /// </summary>
    public static unsafe float GetPercentageBasisSize(DimData* parentDim)
    {
        // The parent's size is resolved (possibly triggering an expand solve) but is used only for
        // expand and other modes.
        var contextSize = GetOrResolveSize(parentDim);

        float max = float.MaxValue;
        // Only a pixel max caps the basis.
        if (parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MaxIsDefined) && parentDim->Properties.Max.Type == SizeMode.Pixels)
            max = parentDim->Properties.Max.Value;

        switch (parentDim->Properties.Size.Type)
        {
            case SizeMode.Pixels:
                return PgMath.Min(parentDim->Properties.Size.Value, max);
            case SizeMode.FitLargestContentElement:
            case SizeMode.FitContent:
                // Fit-content parents fall back to a pixel min, or to 0.
                if (parentDim->Properties.Flags.HasFlag(DimensionPropertyFlags.MinIsDefined) && parentDim->Properties.Min.Type == SizeMode.Pixels)
                    return PgMath.Min(parentDim->Properties.Min.Value, max);
                else
                    return 0;
            case SizeMode.Expand:
                return PgMath.Min(contextSize, max);
            default:
                return contextSize;
        }


    }

    public static unsafe bool IsFlowingInDim(DimData* dim)
    {
        var node = GetNodeFromDim(dim);
        // True when the node's bit 0 differs from the dimension's bit 0.
        var nodeFlags = ((uint)node->Props.Flags & 1); // flowDir bit
        var dimFlags = ((uint)dim->Properties.Flags & 1); // Flow dir bit
        var isSameDirection = nodeFlags == dimFlags;

        return !isSameDirection;
    }

    public static unsafe LayoutNodeData* GetSizePercentageParent(DimData* dim)
    {
        var node = GetNodeFromDim(dim);
        // Always the direct hierarchy parent.
        return node->Props.HierarchyParent;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void GetSizeExpandValuesOrZero(LayoutSystem* system, Size size, out float weight, out float blend)
    {
        // Expand gives its value with blend 1, Blend gives its stored proportions, and every other
        // mode gives 0 and 0.
        switch (size.Type)
        {
            case SizeMode.Expand:
                weight = size.Value;
                blend = 1;
                return;
            case SizeMode.Blend:
                var proportions = GetProportions(system, size);
                weight = proportions->ExpandWeight;
                blend = proportions->ExpandBlend;
                return;
        }

        weight = 0;
        blend = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe bool SizeHasExpand(LayoutSystem* system, Size size)
    {
        // A blend counts only when its ExpandBlend is nonzero.
        return size.Type == SizeMode.Expand || (size.Type == SizeMode.Blend && GetProportions(system, size)->ExpandBlend != 0);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe bool SizeHasFitContent(LayoutSystem* system, Size size)
    {
        // Only pure FitContent and blends with a nonzero FitContent share count;
        // FitLargestContentElement is not matched.
        return size.Type == SizeMode.FitContent || (size.Type == SizeMode.Blend && GetProportions(system, size)->FitContent != 0);
    }


    public static unsafe WrapResult* GetCachedWrapResultOrNull(LayoutSystem* system, LayoutNodeData* node, float contextSize)
    {
        // Linear scan over every cache slot.
        var span = system->CachedWrapResults;
        uint i = 0;
        var ptr = span.GetPtr(i);
        while (i < span.Count)
        {
            //use node AND size
            if (ptr->Node == node && ptr->ContextSize == contextSize)
                return ptr->Result;
            ptr++;
            i++;
        }

        return null;
    }

    public static unsafe void SetCachedWrapResult(LayoutSystem* system, LayoutNodeData* node, float contextSize, WrapResult* result)
    {
        // A ring buffer that overwrites the slot after the last one written. With 4 slots, writing
        // slot 3 moves the index back to 0.
        int rotIndex = system->CachedWrapResultsRotatingSetIndex;

        system->CachedWrapResults[rotIndex] = new CachedWrapResult
        {
            Node = node,
            ContextSize = contextSize,
            Result = result
        };
        rotIndex++;
        if (rotIndex >= system->CachedWrapResults.Count)
            rotIndex = 0;

        system->CachedWrapResultsRotatingSetIndex = rotIndex;
    }
    /// <summary>
    /// Registers a dependency recursion error for recovery.
    /// </summary>
    public static unsafe void RegisterDependencyRecursion(DimData* dim, DimensionPropertyFlags flag)
    {
        // Attaches the issue to the node that owns the dimension; the caller then continues with 0
        // in place of the value.
        var node = GetNodeFromDim(dim);
        node->System->IssueContext.AddIssue(IssueKind.Error, "Layout dependency recursion detected.", out int issueId);
        node->IssueId = issueId;

    }

    /// <summary>
    /// Registers a dependency recursion error for recovery.
    /// </summary>
    public static unsafe void RegisterDependencyRecursion(LayoutNodeData* node, NodePropertyFlags flag)
    {
        node->System->IssueContext.AddIssue(IssueKind.Error, "Layout dependency recursion detected.", out int issueId);
        node->IssueId = issueId;
    }
}
