/*
 * Splits the current layout node along one axis into three children: a primary pane, a drag handle
 * and a secondary pane. Their sizes come from expand weights. Create advances the open/close
 * animation, clamps the stored ratio to the minimum pane sizes, appends the three nodes and
 * returns a ResizableSplitResult. The caller then draws the panes it is told to and calls
 * DrawHandle, which turns drags into a new ratio. The ResizableSplitState is owned by the caller,
 * persists across frames and is passed by ref to both calls, so they must use the same instance
 * within a frame.
 */
using IXDATOR.Ui;
using RalnoNia;

namespace IXDATOR.Client.Ui.Shared;

/// <summary>Which side have an explicit width constraint.</summary>
internal enum ResizableSplitSide
{
    /// <summary>
    /// The first pane in flow order: left for Axis.X, top for Axis.Y.
    /// </summary>
    Primary,
    /// <summary>
    /// The second pane in flow order: right for Axis.X, bottom for Axis.Y.
    /// </summary>
    Secondary,
}

/// <summary>
/// Persists state between frames. <see cref="Ratio"/> is the controlled side's share of the whole content (0–1), not of the visible width alone.
/// <see cref="OpenT"/> animates between 0 (fully closed) and 1 (fully open), allowing the handle to be fully hidden.
/// </summary>
internal struct ResizableSplitState
{
    public float Ratio;
    /// <summary>Controlled-side width when a drag began; stable while dragging.</summary>
    public float DragStartControlledWidth;
    /// <summary>Animated visibility [0, 1].</summary>
    public float OpenT;
    /// <summary>Target for <see cref="OpenT"/>.</summary>
    public float AnimationTargetOpenT;

    public ResizableSplitState(float ratio, bool initiallyOpen = true)
    {
        Ratio = ratio;
        DragStartControlledWidth = 0f;
        OpenT = initiallyOpen ? 1f : 0f;
        AnimationTargetOpenT = OpenT;
    }

    public readonly bool IsVisible(float epsilon = 1e-3f) => OpenT > epsilon;

    public readonly bool IsFullyOpen(float epsilon = 1e-3f) => OpenT >= 1f - epsilon;
}

/// <summary>
/// Optional sizing + style overrides for <see cref="ResizableSplit"/>.
/// </summary>
internal struct ResizableSplitOptions
{
    /// <summary>
    /// Create falls back to the Default handle width and animation duration when these are zero or
    /// negative. ClampControlledRatio treats negative minimum widths as zero.
    /// </summary>
    public float HandleWidth;
    public float MinPrimaryWidth;
    public float MinSecondaryWidth;
    public float AnimationDurationSeconds;
    public ResizableSplitSide ControlledSide;
    public PgColor HandleColor;
    public PgColor HandleHoverColor;

    /// <summary>
    /// Every access builds a fresh value: a 10-unit handle, 100-unit minimums for both panes, and
    /// an 0.18 s animation with the primary side controlled.
    /// </summary>
    public static ResizableSplitOptions Default =>
        new()
        {
            HandleWidth = 10f,
            MinPrimaryWidth = 100f,
            MinSecondaryWidth = 100f,
            AnimationDurationSeconds = 0.18f,
            ControlledSide = ResizableSplitSide.Primary,
            HandleColor = Colors.Gray12,
            HandleHoverColor = Colors.HoverBlue,
        };
}

/// <summary>
/// Node layout for <see cref="ResizableSplit"/>.
/// </summary>
internal readonly struct ResizableSplitResult
{
    public readonly Axis Axis;
    public readonly LayoutNode Primary;
    public readonly LayoutNode Handle;
    public readonly LayoutNode Secondary;
    public readonly bool ShouldDrawHandle;
    public readonly bool ShouldDrawPrimary;
    public readonly bool ShouldDrawSecondary;

    /// <summary>
    /// This is the length along the split axis left after the handle, captured in Create.
    /// DrawHandle uses it to convert drag distances into ratios, so it reflects the layout of the
    /// frame in which Create ran.
    /// </summary>
    readonly float availableWidth;
    readonly ResizableSplitOptions options;

    public ResizableSplitResult(
        Axis axis,
        LayoutNode primary,
        LayoutNode handle,
        LayoutNode secondary,
        bool shouldDrawHandle,
        bool shouldDrawPrimary,
        bool shouldDrawSecondary,
        float availableWidth,
        ResizableSplitOptions options)
    {
        Axis = axis;
        Primary = primary;
        Handle = handle;
        Secondary = secondary;
        ShouldDrawHandle = shouldDrawHandle;
        ShouldDrawPrimary = shouldDrawPrimary;
        ShouldDrawSecondary = shouldDrawSecondary;
        this.availableWidth = availableWidth;
        this.options = options;
    }

    /// <summary>
    /// Enters the handle node, handles dragging and hover, and draws the grip line. Ratio changes
    /// from a drag are written back through state and applied to the panes at once.
    /// </summary>
    public void DrawHandle(Gui gui, ref ResizableSplitState state)
    {
        using var entered = Handle.Enter();

        // The handle is raised ten z-levels above the current level before its interactable is
        // fetched.
        var z = gui.State.ZIndex + 10;
        gui.SetZIndex(ref z);
        
        var handle = gui.CurrentNode.GetInteractable();
        // Drag and hover are ignored unless the split is fully open, so a handle that is animating
        // or closed cannot change the ratio.
        var openForInteraction = state.IsFullyOpen();

        var dragArgs = default(DragArgs);
        var isDragging = openForInteraction && handle.OnDrag(out dragArgs);
        if (openForInteraction && handle.OnDragStart())
        {
            // The controlled width is captured once per drag. Later frames add the accumulated
            // delta to this width rather than to the current ratio, so the result depends only on
            // the total pointer travel since the drag began.
            state.DragStartControlledWidth = state.Ratio * availableWidth;
        }

        if (isDragging && availableWidth > 0f)
        {
            var delta = Axis == Axis.X
                ? dragArgs.AccumulatedDragDelta.X
                : dragArgs.AccumulatedDragDelta.Y;

            // Dragging toward positive coordinates widens the primary pane, so the delta is
            // negated when the secondary side is controlled. For example, with availableWidth 500
            // and Ratio 0.3 the start width is 150, and a drag of +50 gives 200/500 = 0.4 for a
            // controlled primary, or 100/500 = 0.2 for a controlled secondary.
            var controlledWidth = options.ControlledSide == ResizableSplitSide.Primary
                ? delta
                : -delta;
            var controlledWidthTargetUnclamped = state.DragStartControlledWidth + controlledWidth;

            state.Ratio = ResizableSplit.ClampControlledRatio(
                controlledWidthTargetUnclamped / availableWidth, availableWidth, options);
            // Weights are reapplied here so the panes show the drag in this frame rather than
            // waiting for the next Create.
            ResizableSplit.ApplyWeights(Axis, Primary, Secondary, state, options);
        }

        // && binds tighter than ||, so an active drag keeps the handle hot even after the pointer
        // leaves it.
        var isHot = openForInteraction && handle.OnHover() || isDragging;
        if (isHot)
        {
            gui.SetCursor(Axis == Axis.X ? PgCursor.ResizeWE : PgCursor.ResizeNS);
        }

        var rect = gui.CurrentNode.Rect;
        var dragSize = Axis == Axis.X
            ? new System.Numerics.Vector2(2f, rect.Height)
            : new System.Numerics.Vector2(rect.Width, 2f);
        gui.DrawRect(PgRect.FromCenterPoint(rect.Center, dragSize), isHot ? options.HandleHoverColor : options.HandleColor);
    }
}

internal static class ResizableSplit
{
    /// <summary>
    /// Horizontal split. Primary and secondary content are left-to-right.
    /// Request <see cref="ResizableSplitResult.ShouldDrawPrimary"/> when <see cref="ResizableSplitResult.ShouldDrawSecondary"/> for that side, and <see cref="ResizableSplitResult.DrawHandle"/> while <see cref="ResizableSplitResult.ShouldDrawHandle"/>.
    /// </summary>
    public static ResizableSplitResult Horizontal(
        Gui gui,
        ref ResizableSplitState state,
        ResizableSplitOptions options
        ) => Create(gui, Axis.X, ref state, true, options);

    /// <inheritdoc cref="Horizontal(Gui,ref ResizableSplitState,ResizableSplitOptions)" />
    public static ResizableSplitResult Horizontal(
        Gui gui,
        ref ResizableSplitState state,
        bool isOpen,
        ResizableSplitOptions options
    ) => Create(gui, Axis.X, ref state, isOpen, options);

    /// <inheritdoc cref="Horizontal(Gui,ref ResizableSplitState,ResizableSplitOptions)" />
    public static ResizableSplitResult Vertical(
        Gui gui,
        ref ResizableSplitState state,
        ResizableSplitOptions options
        ) => Create(gui, Axis.Y, ref state, true, options);

    /// <inheritdoc cref="Horizontal(Gui,ref ResizableSplitState,ResizableSplitOptions)" />
    public static ResizableSplitResult Vertical(
        Gui gui,
        ref ResizableSplitState state,
        bool isOpen,
        ResizableSplitOptions options
    ) => Create(gui, Axis.Y, ref state, isOpen, options);

    /// <inheritdoc cref="Horizontal(Gui,ref ResizableSplitState,ResizableSplitOptions)" />
    public static ResizableSplitResult Create(
        Gui gui,
        Axis axis,
        ref ResizableSplitState state,
        bool isOpen,
        ResizableSplitOptions options
    )
    {
        // Animate open/close toward the target.
        var target = isOpen ? 1f : 0f;
        // A zero or negative duration falls back to the default so that the step below never
        // divides by zero.
        var animDuration = options.AnimationDurationSeconds > 0f
            ? options.AnimationDurationSeconds
            : ResizableSplitOptions.Default.AnimationDurationSeconds;
        var targetChanged = false;

        // On the frame the target flips, OpenT is not stepped; movement starts on the next frame.
        if (state.AnimationTargetOpenT != target)
        {
            state.AnimationTargetOpenT = target;
            targetChanged = true;
        }

        if (!targetChanged && gui.Time.DeltaTime > 0f)
        {
            var step = gui.Time.DeltaTime / animDuration;
            var diff = Math.Abs(state.AnimationTargetOpenT - state.OpenT);
            if (diff > 0f)
            {
                // Lerp with the factor step/diff moves OpenT by exactly step toward the target,
                // and Lerp's clamp snaps it to the target once step ≥ diff. With 0.18 s and 16 ms
                // frames, step is about 0.089, so a full open or close takes about twelve frames.
                state.OpenT = MathHelper.Lerp(state.OpenT, state.AnimationTargetOpenT, step / diff);
            }
        }

        // Another pass is requested while OpenT has not reached its target, so the animation keeps
        // running without input.
        if (Math.Abs(state.OpenT - target) > 1e-3f && gui.Time.DeltaTime > 0f)
        {
            gui.RequestPass("Resizable split animation");
        }

        gui.CurrentNode.FlowDir(axis);

        var handleBaseWidth = options.HandleWidth > 0f
            ? options.HandleWidth
            : ResizableSplitOptions.Default.HandleWidth;
        // The handle shrinks with the animation: at OpenT 0.5 a 10-unit handle takes 5 units, and
        // at 0 it takes none.
        var handleWidth = handleBaseWidth * state.OpenT;
        
        var totalWidth = axis == Axis.X
            ? gui.CurrentNode.Rect.Width
            : gui.CurrentNode.Rect.Height;
        // "Width" here and throughout means length along the split axis, which is the height for
        // Axis.Y.
        var availableWidth = Math.Max(0f, totalWidth - handleWidth);

        // The ratio is reclamped every frame because availableWidth changes with the container
        // size and with the handle animation.
        state.Ratio = ClampControlledRatio(state.Ratio, availableWidth, options);

        // Primary
        var primary = gui.CurrentNode.AppendNode(Size.Expand(), Size.Expand());
        // Handle
        var handle = axis == Axis.X
            ? gui.CurrentNode.AppendNode(handleWidth, Size.Expand())
            : gui.CurrentNode.AppendNode(Size.Expand(), handleWidth);
        // Secondary
        var secondary = gui.CurrentNode.AppendNode(Size.Expand(), Size.Expand());

        // These weights replace the plain Expand() sizes the panes were appended with.
        ApplyWeights(axis, primary, secondary, state, options);

        var shouldDrawHandle = state.IsVisible();
        // A pane is skipped only when it is the controlled side and the split is effectively
        // closed (OpenT ≤ 0.001). The uncontrolled pane is always drawn.
        var shouldDrawPrimary = options.ControlledSide != ResizableSplitSide.Primary || shouldDrawHandle;
        var shouldDrawSecondary = options.ControlledSide != ResizableSplitSide.Secondary || shouldDrawHandle;

        return new ResizableSplitResult(
            axis,
            primary,
            handle,
            secondary,
            shouldDrawHandle: shouldDrawHandle,
            shouldDrawPrimary,
            shouldDrawSecondary,
            availableWidth,
            options
        );
    }

    public static void ApplyWeights(
        Axis axis,
        LayoutNode primary,
        LayoutNode secondary,
        in ResizableSplitState state,
        ResizableSplitOptions options
        )
    {
        // OpenT scales the controlled share: the controlled pane gets animatedRatio and the other
        // gets 1 − animatedRatio. For example, Ratio 0.3 fully open gives 0.3 and 0.7, while OpenT
        // 0 gives 0 and 1, collapsing the controlled pane.
        var animatedRatio = state.Ratio * state.OpenT;
        var primaryExpand = options.ControlledSide == ResizableSplitSide.Primary
            ? animatedRatio
            : 1f - animatedRatio;
        var secondaryExpand = options.ControlledSide == ResizableSplitSide.Secondary
            ? animatedRatio
            : 1f - animatedRatio;
        if (axis == Axis.X)
        {
            primary.Width(Size.Expand(primaryExpand));
            secondary.Width(Size.Expand(secondaryExpand));
        }
        else
        {
            primary.Height(Size.Expand(primaryExpand));
            secondary.Height(Size.Expand(secondaryExpand));
        }
    }

    public static float ClampControlledRatio(
        float ratio,
        float availableWidth,
        ResizableSplitOptions options
    )
    {
        // With no space, or with minimums that cannot both fit, the ratio is only kept within
        // 0..1.
        if (availableWidth <= 0f)
        {
            return Math.Clamp(ratio, 0f, 1f);
        }

        var primaryMin = Math.Max(0f, options.MinPrimaryWidth);
        var secondaryMin = Math.Max(0f, options.MinSecondaryWidth);
        if (primaryMin + secondaryMin > availableWidth)
        {
            return Math.Clamp(ratio, 0f, 1f);
        }

        var controlledMin = options.ControlledSide == ResizableSplitSide.Primary
            ? primaryMin
            : secondaryMin;
        var otherMin = options.ControlledSide == ResizableSplitSide.Primary
            ? secondaryMin
            : primaryMin;

        // For example, availableWidth 500 with minimums of 100 and 100 clamps the ratio to [0.2,
        // 0.8], keeping each pane at least 100 units wide.
        return Math.Clamp(ratio, controlledMin / availableWidth, 1f - (otherMin / availableWidth));
    }
}
