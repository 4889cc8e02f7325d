namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// A reusable scroll view component with built-in scrollbars styled for the Debugger theme.
/// Handles layout creation, scroll interaction setup, and bar rendering internally.
/// </summary>
public ref partial struct DebuggerScrollView
{
    /// <summary>
    /// Enters a vertical scroll view (has vertical scrollbar, no horizontal).
    /// </summary>
    public static DebuggerScrollView EnterVertical(Gui gui, PgColor bgColor) =>
        Enter(gui, vertical: true, horizontal: false, fitWidth: false);

    /// <summary>
    /// Enters a vertical scroll view where the inner node has MinWidth=Fit,
    /// allowing the panel to resize when content is wider than the viewport.
    /// Use this for panels that should grow/shrink with their content.
    /// </summary>
    public static DebuggerScrollView EnterVerticalFitWidth(Gui gui, PgColor bgColor) =>
        Enter(gui, vertical: true, horizontal: false, fitWidth: true);

    /// <summary>
    /// Enters a horizontal scroll view (has horizontal scrollbar, no vertical).
    /// </summary>
    public static DebuggerScrollView EnterHorizontal(Gui gui, PgColor bgColor) =>
        Enter(gui, vertical: false, horizontal: true, fitWidth: false);

    /// <summary>
    /// Enters a scroll view with both scrollbars.
    /// </summary>
    public static DebuggerScrollView EnterBoth(Gui gui, PgColor bgColor) =>
        Enter(gui, vertical: true, horizontal: true, fitWidth: false);

    private static DebuggerScrollView Enter(Gui gui, bool vertical, bool horizontal, bool fitWidth)
    {
        LayoutNode vBarLayout = default;
        LayoutNode hBarLayout = default;

        // Determine scroll view flags
        ScrollViewFlags flags = ScrollViewFlags.PropagateScrollThroughParents;
        if (vertical) flags |= ScrollViewFlags.Vertical;
        if (horizontal) flags |= ScrollViewFlags.Horizontal;

        // Outer container: Y-flow [scrollRegion, hBar?]
        LayoutNode outerLayout = LayoutNodeExtensions.FlowY(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()));
        if (fitWidth) outerLayout.MinWidth(Size.Fit);

        LayoutNode contentLayout;
        using (var outerScope = outerLayout.Enter())
        {
            // Scroll region layout: X-flow [contentNode, vBar?]
            LayoutNode scrollRegionLayout = LayoutNodeExtensions.FlowX(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()));
            if (fitWidth) scrollRegionLayout.MinWidth(Size.Fit);

            using (var regionScope = scrollRegionLayout.Enter())
            {
                // Content layout: the actual scrollable area
                contentLayout = LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand());
                if (fitWidth) contentLayout.MinWidth(Size.Fit);

                if (vertical)
                {
                    vBarLayout = LayoutNodeExtensions.Node(gui, Size.Pixels(BarThickness), Size.Expand());
                }
            }

            if (horizontal)
            {
                using var hRowScope = LayoutNodeExtensions.FlowX(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Pixels(BarThickness))).Enter();
                hBarLayout = LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand());
                if (vertical)
                {
                    // Corner spacer between v and h bars
                    LayoutNodeExtensions.Node(gui, Size.Pixels(BarThickness), Size.Expand());
                }
            }
        }

        // Setup scroll view on the content layout
        Interactable interactable = contentLayout.GetInteractable();
        var contentScope = contentLayout.Enter();
        var scrollView = ControlCore.SetupScrollView(gui, contentLayout, interactable, new ScrollViewArgs
        {
            Flags = flags,
            VerticalBarVisibility = ScrollBarVisibility.Never,
            HorizontalBarVisibility = ScrollBarVisibility.Never,
            SmoothScrollSpeed = 0.0f
        });

        var result = new DebuggerScrollView
        {
            OuterNode = outerLayout,
            Gui = gui,
            ScrollView = scrollView,
            VBarNode = vBarLayout,
            HBarNode = hBarLayout,
            ContentScope = contentScope,
            HasV = vertical,
            HasH = horizontal,
        };

        // Note: don't dispose contentScope here - it stays open for the caller

        return result;
    }

    public unsafe void Dispose()
    {
        ContentScope.Dispose();

        // Draw bars into their allocated layout nodes.
        // The bars are pre-allocated in the layout tree (both on the current run
        // and on the prev run since they're siblings, not children of content).
        if (HasV && VBarNode.DataPtr != null)
        {
            using var barScope = VBarNode.Enter();
            DrawVerticalBar(Gui, ScrollView, VBarNode.Rect);
        }

        if (HasH && HBarNode.DataPtr != null)
        {
            using var barScope = HBarNode.Enter();
            DrawHorizontalBar(Gui, ScrollView, HBarNode.Rect);
        }
    }

    /// <summary>
    /// Draws a styled vertical scrollbar into the given layout node, using its allocated rect.
    /// </summary>
    public static void DrawVerticalBar(Gui gui, ScrollView scrollView, LayoutNode trackNode)
    {
        using var barScope = trackNode.Enter();
        DrawVerticalBar(gui, scrollView, trackNode.Rect);
    }

    /// <summary>
    /// Draws a styled horizontal scrollbar into the given layout node, using its allocated rect.
    /// </summary>
    public static void DrawHorizontalBar(Gui gui, ScrollView scrollView, LayoutNode trackNode)
    {
        using var barScope = trackNode.Enter();
        DrawHorizontalBar(gui, scrollView, trackNode.Rect);
    }

    /// <summary>
    /// Draws a styled vertical scroll bar track and returns the inner track rect
    /// where the thumb should be placed. Used by custom scroll bar implementations.
    /// </summary>
    public static PgRect DrawVerticalTrack(Gui gui, PgRect nodeRect)
    {
        float pad = 2.0f;
        PgRect trackRect = new PgRect(
            nodeRect.X + pad,
            nodeRect.Y + pad,
            nodeRect.Width - pad * 2,
            nodeRect.Height - pad * 2);
        gui.DrawSdRect(trackRect, trackRect.Width / 2.0f)
           .SolidColor(gui.GetDebuggerColors().dividerSubtle);
        return trackRect;
    }

    /// <summary>
    /// Draws a styled horizontal scroll bar track and returns the inner track rect.
    /// </summary>
    public static PgRect DrawHorizontalTrack(Gui gui, PgRect nodeRect)
    {
        float pad = 2.0f;
        PgRect trackRect = new PgRect(
            nodeRect.X + pad,
            nodeRect.Y + pad,
            nodeRect.Width - pad * 2,
            nodeRect.Height - pad * 2);
        gui.DrawSdRect(trackRect, trackRect.Height / 2.0f)
           .SolidColor(gui.GetDebuggerColors().dividerSubtle);
        return trackRect;
    }

    /// <summary>
    /// Draws a styled vertical scroll bar (track + thumb) into the given node rect.
    /// </summary>
    public static void DrawVerticalBar(Gui gui, ScrollView scrollView, PgRect nodeRect)
    {
        PgRect trackRect = DrawVerticalTrack(gui, nodeRect);

        if (!scrollView.IsValid()) return;

        // Get scroll bar args for custom drawing
        if (!scrollView.TryGetVerticalScrollBarArgs(BarThickness, out var sbArgs, ScrollBarVisibility.Auto)) return;

        float trackTop = trackRect.Y;
        float trackH = trackRect.Height;

        float thumbLen = PgMath.Min(ThumbMinLen, trackH);
        float thumbLenT = PgMath.Clamp(sbArgs.HandleRect.Height, thumbLen, trackH);

        // Position thumb based on scroll position using the clamped length
        float thumbY = trackTop + sbArgs.ScrollT * (trackH - thumbLenT);
        PgRect thumbRect = new PgRect(trackRect.X, thumbY, trackRect.Width, thumbLenT);

        // Set up input FIRST (before drawing)
        var args = new ControlCore.ScrollBarArgs
        {
            TrackRect = nodeRect,
            HandleRect = thumbRect,
            Overflow = sbArgs.Overflow,
            ScrollT = sbArgs.ScrollT
        };
        var trackInteractable = gui.GetInteractable(nodeRect);
        var handleInteractable = gui.GetInteractable(thumbRect);
        scrollView.HandleVerticalScrollBarInput(gui, in args, trackInteractable, handleInteractable);

        bool thumbHovered = handleInteractable.OnHover() || handleInteractable.OnHold(MouseButtons.Left);

        // Draw thumb fill with rounded corners (pill shape)
        gui.DrawSdRect(thumbRect, trackRect.Width / 2.0f)
           .SolidColor(thumbHovered
               ? gui.GetDebuggerColors().textSecondary
               : gui.GetDebuggerColors().textMuted);
    }

    /// <summary>
    /// Draws a styled horizontal scroll bar (track + thumb) into the given node rect.
    /// </summary>
    public static void DrawHorizontalBar(Gui gui, ScrollView scrollView, PgRect nodeRect)
    {
        PgRect trackRect = DrawHorizontalTrack(gui, nodeRect);

        if (!scrollView.IsValid()) return;

        if (!scrollView.TryGetHorizontalScrollBarArgs(BarThickness, out var sbArgs, ScrollBarVisibility.Auto)) return;

        float trackLeft = trackRect.X;
        float trackW = trackRect.Width;

        float thumbLen = PgMath.Min(ThumbMinLen, trackW);
        float thumbLenH = PgMath.Clamp(sbArgs.HandleRect.Width, thumbLen, trackW);

        float thumbX = trackLeft + sbArgs.ScrollT * (trackW - thumbLenH);
        PgRect thumbRect = new PgRect(thumbX, trackRect.Y, thumbLenH, trackRect.Height);

        // Set up input FIRST (before drawing)
        var args = new ControlCore.ScrollBarArgs
        {
            TrackRect = nodeRect,
            HandleRect = thumbRect,
            Overflow = sbArgs.Overflow,
            ScrollT = sbArgs.ScrollT
        };
        var trackInteractable = gui.GetInteractable(nodeRect);
        var handleInteractable = gui.GetInteractable(thumbRect);
        scrollView.HandleHorizontalScrollBarInput(gui, in args, trackInteractable, handleInteractable);

        bool thumbHovered = handleInteractable.OnHover() || handleInteractable.OnHold(MouseButtons.Left);

        // Draw thumb fill with rounded corners (pill shape)
        gui.DrawSdRect(thumbRect, trackRect.Height / 2.0f)
           .SolidColor(thumbHovered
               ? gui.GetDebuggerColors().textSecondary
               : gui.GetDebuggerColors().textMuted);
    }
}
