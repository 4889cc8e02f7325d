/*
 * Draws a complete docking workspace each frame in immediate mode. It lays out the main host's
 * split and tab tree, then floating hosts on top, then the drop highlight and the drag label, and
 * last it cancels or commits any drag. While walking the dock tree it records each shown active
 * panel's rect, clip, transform and z-index into a storage list kept in the workspace's data
 * scope. The returned DockWorkspaceControl exposes that list so panel content can be rendered
 * afterwards. A DockDragRenderState passed by ref gathers hover and floating-move results during
 * the walk, and the main method applies them only after the walk ends.
 */
using System.Runtime.CompilerServices;
using System.Numerics;

namespace RalnoNia;

public static partial class DefaultDockingControl
{
    /// <summary>
    /// Uses the host returned by EnsureMainHost as the main host and returns the control without
    /// rendering any panel content.
    /// </summary>
    public static DockWorkspaceControl DrawDefaultDockWorkspace(this Gui gui, DockWorkspace workspace)
    {
        return gui.DrawDefaultDockWorkspace(workspace, workspace.EnsureMainHost());
    }

    /// <summary>
    /// Packs the callback into args and goes through the args overload, so panel content is
    /// rendered only after the whole layout and drag pass has run.
    /// </summary>
    public static void DrawDefaultDockWorkspace(this Gui gui, DockWorkspace workspace, DockPanelContentRenderer renderPanel)
    {
        gui.DrawDefaultDockWorkspace(new DefaultDockWorkspaceArgs
        {
            Workspace = workspace,
            MainHost = workspace.EnsureMainHost(),
            RenderPanel = renderPanel,
        });
    }

    public static DockWorkspaceControl DrawDefaultDockWorkspace(this Gui gui, DockWorkspace workspace, DockHostId mainHost)
    {
        // Keys the data scope on the workspace pointer and the main host, so two workspaces or two
        // hosts get separate storage lists and interaction state.
        using var _ = gui.EnterDataScope(GetWorkspaceScopeId(workspace, mainHost));
        // Sizes the list for at least 4 entries, and for more when there are more panels: 2 panels
        // give 4, 10 panels give 10.
        var visiblePanelCapacity = PgMath.Max(4, workspace.GetStats().PanelCount);
        var visiblePanels = gui.Storage.GetStorageList<DockVisiblePanelEntry>(visiblePanelCapacity);
        // The storage list lives on across frames in this scope, so last frame's entries are
        // cleared before the tree walk adds this frame's.
        visiblePanels.Reset();

        DockDragSession dragSession;
        DockDragRenderState dragRenderState;
        dragSession = workspace.GetDragSession();

        // A dragged panel's float preview follows the mouse. It is set before the walk, so any
        // drop target hovered during the walk calls UpdateDragTarget after it.
        if (dragSession.IsActive && dragSession.SubjectKind == DockDragSubjectKind.Panel)
            workspace.UpdateDragFloatPreview(GetDefaultFloatingPreviewRect(gui.Input.MousePosition));

        // The node the caller is currently inside defines the main host's area for this frame.
        workspace.SetHostRect(mainHost, gui.CurrentNode.Rect);

        // The render state starts empty each frame, so its flags reflect only what this walk sees.
        dragRenderState = default;
        DrawWorkspaceHosts(gui, workspace, mainHost, visiblePanels, ref dragRenderState);

        // A dragged floating host moves only when its title bar produced a candidate and no drop
        // target was hovered this frame, so hovering a target takes precedence over moving.
        if (dragSession.IsActive && dragSession.SubjectKind == DockDragSubjectKind.Host &&
            dragRenderState.HasFloatingPreviewCandidate && !dragRenderState.HasHoveredDropTarget)
            workspace.UpdateDragFloatPreview(dragRenderState.FloatingPreviewCandidate);

        // Runs after the walk on purpose: the highlight reads the target the walk just set, the
        // label draws on top, and the commit sees this frame's target.
        DrawDropHighlight(gui, workspace);
        DrawDragPreview(gui, workspace);
        CommitDragIfReleased(gui, workspace);

        // VisiblePanels is the same list that is reset on the next call to this method, so its
        // entries hold only until then.
        var control = new DockWorkspaceControl
        {
            Gui = gui,
            Workspace = workspace,
            MainHost = mainHost,
            VisiblePanels = visiblePanels,
        };
        return control;
    }

    public static void DrawDefaultDockWorkspace(this Gui gui, in DefaultDockWorkspaceArgs args)
    {
        var control = gui.DrawDefaultDockWorkspace(args.Workspace, args.MainHost);
        // With no renderer the layout and drag handling still run; only the content pass is
        // skipped.
        if (args.RenderPanel == null)
            return;

        var visibleCount = control.GetVisiblePanelCount();
        for (int i = 0; i < visibleCount; i++)
        {
            var visible = control.GetVisiblePanel(i);
            if (!visible.IsVisible())
                continue;

            // Each panel's scope is disposed at the end of its own iteration, before the next
            // panel is entered.
            using var __ = visible.Enter();
            args.RenderPanel(gui, visible.Panel);
        }
    }

    /// <summary>
    /// The main tree is drawn before the floating hosts, so floating windows come later in the
    /// frame and get their raised z-index on top of docked content.
    /// </summary>
    static void DrawWorkspaceHosts(
        Gui gui,
        DockWorkspace workspace,
        DockHostId mainHost,
        StorageList<DockVisiblePanelEntry> visiblePanels,
        ref DockDragRenderState dragRenderState)
    {
        DrawDockNode(gui, workspace, workspace.GetRootNode(mainHost), visiblePanels, ref dragRenderState);
        DrawFloatingHosts(gui, workspace, mainHost, visiblePanels, ref dragRenderState);
    }

    static void DrawDockNode(
        Gui gui,
        DockWorkspace workspace,
        DockNodeHandle node,
        StorageList<DockVisiblePanelEntry> visiblePanels,
        ref DockDragRenderState dragRenderState)
    {
        // Scopes per node handle, so the split handle, tabs and drop targets of each node keep
        // their own interaction and animation state.
        using var _ = gui.EnterDataScope(GetNodeScopeId(node));

        // Split nodes recurse into their two children; every other kind is drawn as a tab group.
        if (workspace.GetNodeKind(node) == DockNodeKind.Split)
        {
            DrawSplitNode(gui, workspace, node, visiblePanels, ref dragRenderState);
            return;
        }

        DrawTabsNode(gui, workspace, node, visiblePanels, ref dragRenderState);
    }

    static void DrawSplitNode(
        Gui gui,
        DockWorkspace workspace,
        DockNodeHandle node,
        StorageList<DockVisiblePanelEntry> visiblePanels,
        ref DockDragRenderState dragRenderState)
    {
        var axis = workspace.GetSplitAxis(node);
        var first = workspace.GetFirstChild(node);
        var second = workspace.GetSecondChild(node);
        var ratio = workspace.GetSplitRatio01(node);
        // The second child's weight is the rest of the ratio, with a floor of 0.05: a ratio of 0.7
        // gives 0.3, and 0.98 gives 0.05. Both values are used as expand weights along the split
        // axis.
        var secondRatio = PgMath.Max(0.05f, 1.0f - ratio);

        using var root = gui
            .Node(Size.Expand(), Size.Expand())
            .Gap(0)
            .FlowDir(axis == DockSplitAxis.X ? Axis.X : Axis.Y, false)
            .Enter();

        // Captured before the children are added, so the handle can turn a pointer position into a
        // ratio against the whole container, including the handle itself.
        var splitContainer = gui.CurrentNode;

        using (gui.Node(
                       axis == DockSplitAxis.X ? Size.Expand(ratio) : Size.Expand(),
                       axis == DockSplitAxis.Y ? Size.Expand(ratio) : Size.Expand())
                   .Enter())
        {
            DrawDockNode(gui, workspace, first, visiblePanels, ref dragRenderState);
        }

        // The handle sits between the two children and takes 8 units along the split axis; the
        // same thickness goes into the ratio math.
        DrawSplitHandle(gui, workspace, node, splitContainer, axis, 8.0f);

        using (gui.Node(
                       axis == DockSplitAxis.X ? Size.Expand(secondRatio) : Size.Expand(),
                       axis == DockSplitAxis.Y ? Size.Expand(secondRatio) : Size.Expand())
                   .Enter())
        {
            DrawDockNode(gui, workspace, second, visiblePanels, ref dragRenderState);
        }
    }

    static void DrawTabsNode(
        Gui gui,
        DockWorkspace workspace,
        DockNodeHandle node,
        StorageList<DockVisiblePanelEntry> visiblePanels,
        ref DockDragRenderState dragRenderState)
    {
        using var root = gui
            .Node(Size.Expand(), Size.Expand())
            .Padding(10)
            .Gap(10)
            .Enter();

        // This node is used for the rounded background; the drop targets use the inner panel rect
        // instead.
        var contentRect = gui.CurrentNode;

        gui.DrawSdRect(contentRect.Rect, 8)
           .SolidColor(new PgColor(0x1A2028FF))
           .Stroke(new PgColor(0x303A46FF), 1);

        // Order matters: the drop targets need the rect returned by DrawActivePanelContent, and
        // they are drawn after the content so they sit above it.
        DrawTabStrip(gui, workspace, node, ref dragRenderState);
        var panelRect = DrawActivePanelContent(gui, workspace, node, visiblePanels);
        DrawDropTargets(gui, workspace, node, panelRect.Rect, ref dragRenderState);
    }

    static void DrawTabStrip(Gui gui, DockWorkspace workspace, DockNodeHandle node, ref DockDragRenderState dragRenderState)
    {
        var session = workspace.GetDragSession();
        var displayedActivePanel = GetDisplayedActivePanel(workspace, node, session);

        using var tabStrip = gui
            .Node(Size.Expand(), 30)
            .FlowX()
            .Gap(8)
            .Enter();

        // Walks the node's panels as a linked sequence until a null handle.
        for (var panel = workspace.GetFirstPanel(node); !panel.IsNull(); panel = workspace.GetNextPanel(panel))
        {
            // ShouldDisplayPanelInSource returns true here for every panel, so every panel gets a
            // tab, the dragged one included.
            if (!ShouldDisplayPanelInSource(session, panel))
                continue;

            var isActive = AreSamePanel(panel, displayedActivePanel);

            var tabNode = gui.Node()
                             .MinWidth(100.0f)
                             .Height(Size.Expand())
                             .PaddingX(12);

            var interactable = gui.GetInteractable(tabNode);
            if (interactable.OnClick())
                Activate(workspace, panel);
            // A drag starts only when the interactable reports drag start and the workspace
            // accepts the panel; the extra pass lets the new session show up at once.
            if (interactable.OnDragStart() && workspace.BeginDrag(panel))
                gui.RequestPass("Dock drag started");

            gui.DrawSdRect(tabNode.Rect, 6)
               .SolidColor(isActive ? new PgColor(0xD6E4F0FF) : new PgColor(0x252D38FF))
               .Stroke(new PgColor(0x303A46FF), 1);

            using (tabNode
                       .ContentAlign(0.5f)
                       .Enter())
            {
                gui.SetTextColor(isActive ? new PgColor(0x10151BFF) : new PgColor(0xE8EDF2FF));
                gui.SetTextSize(12);
                gui.DrawText(panel.Id.Name);
            }

            // Each tab adds its own before and after insertion zones, scoped inside the tab's loop
            // iteration.
            DrawTabInsertionTargets(gui, workspace, node, panel, tabNode.Rect, ref dragRenderState);
        }
    }

    /// <summary>
    /// Returns the padded panel node in both branches, so the drop targets get a rect even when the
    /// group has no active panel.
    /// </summary>
    static LayoutNode DrawActivePanelContent(
        Gui gui,
        DockWorkspace workspace,
        DockNodeHandle node,
        StorageList<DockVisiblePanelEntry> visiblePanels)
    {
        var session = workspace.GetDragSession();
        var displayedActivePanel = GetDisplayedActivePanel(workspace, node, session);

        var panelNode = gui
            .Node(Size.Expand(), Size.Expand())
            .Padding(14);

        using (panelNode.Enter())
        {
            gui.DrawSdRect(gui.CurrentNode.Rect, 6)
               .SolidColor(new PgColor(0x13181EFF))
               .Stroke(new PgColor(0x262F3AFF), 1);

            using (gui.Node(Size.Expand(), Size.Expand()).Enter())
            {
                // An empty group shows a placeholder and records nothing, so the renderer is never
                // called for it.
                if (displayedActivePanel.IsNull())
                {
                    using (gui.Node(Size.Expand(), Size.Expand())
                               .ContentAlign(0.5f)
                               .Enter())
                    {
                        gui.SetTextColor(new PgColor(0x5E6B78FF));
                        gui.SetTextSize(16);
                        gui.DrawText("No Active Panel");
                    }

                    return panelNode;
                }

                // Records the inner node inside the 14-unit padding, together with the clip,
                // transform and z-index in effect at this point.
                RecordVisiblePanel(gui, visiblePanels, displayedActivePanel, gui.CurrentNode.Rect);
            }
        }

        return panelNode;
    }

    static void DrawSplitHandle(
        Gui gui,
        DockWorkspace workspace,
        DockNodeHandle node,
        LayoutNode splitContainer,
        DockSplitAxis axis,
        float thickness)
    {
        // The constant scope name is unique because the caller has already entered the node's own
        // scope.
        using var _ = gui.EnterDataScope("splitter");

        var handleNode = gui.Node(
            axis == DockSplitAxis.X ? (Size)thickness : Size.Expand(),
            axis == DockSplitAxis.Y ? (Size)thickness : Size.Expand());

        // IgnorePropagation is applied to the handle's interactable.
        var interactable = gui.GetInteractable(handleNode).IgnorePropagation();
        var hovered = interactable.OnHover();
        var dragging = interactable.IsDragging();

        if (interactable.OnDrag(out var drag))
        {
            var ratio = ComputeSplitRatioFromPointer(splitContainer.Rect, axis, thickness, drag.CurrentDragPosition);
            // A pass is requested only when SetSplitRatio reports a change, so a pointer that
            // stays still makes no extra passes.
            if (workspace.SetSplitRatio(node, ratio))
                gui.RequestPass("Dock split resized", true);
        }

        // Dragging wins over hover, and hover wins over idle, when the handle color is picked.
        var color = dragging
            ? new PgColor(0x91C7F7FF)
            : hovered
                ? new PgColor(0x55779BFF)
                : new PgColor(0x27323DFF);

        gui.DrawSdRect(handleNode.Rect, 4)
           .SolidColor(color)
           .Stroke(new PgColor(0x303A46FF), 1);
    }

    static void DrawFloatingHosts(
        Gui gui,
        DockWorkspace workspace,
        DockHostId mainHost,
        StorageList<DockVisiblePanelEntry> visiblePanels,
        ref DockDragRenderState dragRenderState)
    {
        for (var host = workspace.GetFirstHost(); !host.IsNull(); host = workspace.GetNextHost(host))
        {
            // The main host is skipped by identity, and non-floating hosts by kind; only floating
            // hosts are drawn as windows.
            if (AreSameHost(host, mainHost))
                continue;
            if (workspace.GetHostKind(host) != DockHostKind.Floating)
                continue;

            DrawFloatingHost(gui, workspace, host, visiblePanels, ref dragRenderState);
        }
    }

    static void DrawFloatingHost(
        Gui gui,
        DockWorkspace workspace,
        DockHostId host,
        StorageList<DockVisiblePanelEntry> visiblePanels,
        ref DockDragRenderState dragRenderState)
    {
        var rect = workspace.GetHostRect(host);
        // A host with zero or negative size gets a default 360 by 260 rect at (96, 96), written
        // back so later frames keep it.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            rect = new PgRect(96, 96, 360, 260);
            workspace.SetHostRect(host, rect);
        }

        using var ___ = gui.EnterDataScope(GetHostScopeId(host));
        // The state scope keeps the raised z-index from leaking past this window.
        using var __ = gui.EnterStateScope();

        var session = workspace.GetDragSession();
        // While this host is being dragged, the window is drawn at the session's preview rect, not
        // at its stored rect.
        var previewRect = session.IsActive &&
                          session.SubjectKind == DockDragSubjectKind.Host &&
                          AreSameHost(session.Host, host)
            ? session.PreviewRect
            : rect;

        // Layers are relative to the current z-index: windows +500, drop targets +1000, highlight
        // +1500, drag label +2000.
        gui.SetZIndex(gui.State.ZIndex + 500);
        var window = gui.Node(previewRect.Width, previewRect.Height)
                        .PositionRelativeToRoot(0, 0, 0, 0)
                        .SelfOffset(previewRect.Position);

        using (window.Enter())
        {
            gui.DrawSdRect(window.Rect, 10)
               .SolidColor(new PgColor(0x161C23FF))
               .Stroke(new PgColor(0x3B4754FF), 1)
               .OuterShadow(new PgColor(0x00000088), 20, 0);

            var titleBar = gui.Node(Size.Expand(), 32).PaddingX(12).ContentAlignY(0.5f);
            var titleInteractable = gui.GetInteractable(titleBar).IgnorePropagation();
            if (titleInteractable.OnDragStart() && workspace.BeginDrag(host))
            {
                // The preview is seeded with the host's current rect, so the window does not jump
                // on the first drag frame.
                workspace.UpdateDragFloatPreview(rect);
                gui.RequestPass("Floating host drag started");
            }

            if (titleInteractable.OnDrag(out var titleDrag))
            {
                var latestSession = workspace.GetDragSession();
                if (latestSession.IsActive &&
                    latestSession.SubjectKind == DockDragSubjectKind.Host &&
                    AreSameHost(latestSession.Host, host))
                {
                    // The candidate is the stored rect moved by the total drag delta: a rect at
                    // (96, 96) dragged by (40, -10) gives (136, 86). Only the candidate is
                    // recorded here; the main method applies it after the walk.
                    var updatedPreview = rect;
                    updatedPreview.Position += titleDrag.AccumulatedDragDelta;
                    dragRenderState.HasFloatingPreviewCandidate = true;
                    dragRenderState.FloatingPreviewCandidate = updatedPreview;
                    gui.RequestPass("Floating host dragged");
                }
            }

            using (titleBar.Enter())
            {
                var titleColor = session.IsActive &&
                                 session.SubjectKind == DockDragSubjectKind.Host &&
                                 AreSameHost(session.Host, host)
                    ? new PgColor(0x35506CFF)
                    : titleInteractable.OnHover()
                        ? new PgColor(0x2D3742FF)
                        : new PgColor(0x242C35FF);

                gui.DrawSdRect(titleBar.Rect, 8)
                   .SolidColor(titleColor)
                   .Stroke(new PgColor(0x303A46FF), 1);

                // The title comes from the active panel of the host's root node; with none, a
                // generic label is used.
                var title = workspace.GetActivePanel(workspace.GetRootNode(host));
                gui.SetTextColor(new PgColor(0xE8EDF2FF));
                gui.SetTextSize(12);
                gui.DrawText(title.IsNull() ? "Floating Host" : $"{title.Id.Name} (Floating)");
            }

            using (gui.Node(Size.Expand(), Size.Expand())
                       .Padding(6)
                       .Enter())
            {
                // The host's tree is drawn by the same recursion as the main tree, so floating
                // hosts also show tabs, splits and drop targets.
                DrawDockNode(gui, workspace, workspace.GetRootNode(host), visiblePanels, ref dragRenderState);
            }
        }
    }

    private static void DrawDropTargets(
        Gui gui,
        DockWorkspace workspace,
        DockNodeHandle node,
        PgRect contentRect,
        ref DockDragRenderState dragRenderState)
    {
        var session = workspace.GetDragSession();
        if (!session.IsActive)
            return;

        var nodeHost = workspace.GetNodeHost(node);
        // During a host drag, nodes whose host equals the session's SourceHost get no drop
        // targets.
        if (session.SubjectKind == DockDragSubjectKind.Host && AreSameHost(nodeHost, session.SourceHost))
            return;

        using var _ = gui.EnterDataScope("drop_targets");
        using var __ = gui.EnterStateScope();

        gui.SetZIndex(gui.State.ZIndex + 1000);
        // Targets are clipped to the panel rect, so on small panels the outer ones may be cut off.
        gui.SetClipRect(contentRect, false);

        // Target size is 18% of the shorter side, clamped to 42 to 68: 500 by 300 gives 54, and
        // 200 by 200 gives 36, raised to 42. The side targets sit 1.45 sizes from the centre,
        // forming a cross around the centre tab target.
        var size = PgMath.Clamp(PgMath.Min(contentRect.Width, contentRect.Height) * 0.18f, 42.0f, 68.0f);
        var tabWidth = size * 1.2f;
        var tabHeight = size * 0.9f;
        var offset = size * 1.45f;
        var center = contentRect.Center;

        var tabRect = new PgRect(center.X - tabWidth * 0.5f, center.Y - tabHeight * 0.5f, tabWidth, tabHeight);
        var leftRect = new PgRect(center.X - offset - size * 0.5f, center.Y - size * 0.5f, size, size);
        var rightRect = new PgRect(center.X + offset - size * 0.5f, center.Y - size * 0.5f, size, size);
        var topRect = new PgRect(center.X - size * 0.5f, center.Y - offset - size * 0.5f, size, size);
        var bottomRect = new PgRect(center.X - size * 0.5f, center.Y + offset - size * 0.5f, size, size);

        // Only targets the workspace reports as valid are drawn or hit-tested.
        var targets = workspace.GetNodeDropTargets(node);

        if (targets.Left.IsValid())
            DrawDropTarget(gui, workspace, targets.Left, leftRect,
                GetDropPreviewRect(contentRect, DockPlacementKind.Left), "left", ref dragRenderState);

        if (targets.Right.IsValid())
            DrawDropTarget(gui, workspace, targets.Right, rightRect,
                GetDropPreviewRect(contentRect, DockPlacementKind.Right), "right", ref dragRenderState);

        if (targets.Top.IsValid())
            DrawDropTarget(gui, workspace, targets.Top, topRect,
                GetDropPreviewRect(contentRect, DockPlacementKind.Top), "top", ref dragRenderState);

        if (targets.Bottom.IsValid())
            DrawDropTarget(gui, workspace, targets.Bottom, bottomRect,
                GetDropPreviewRect(contentRect, DockPlacementKind.Bottom), "bottom", ref dragRenderState);

        if (targets.Tab.IsValid())
            DrawDropTarget(gui, workspace, targets.Tab, tabRect,
                GetDropPreviewRect(contentRect, DockPlacementKind.Tab), "center", ref dragRenderState);
    }

    private static void DrawDropTarget(
        Gui gui,
        DockWorkspace workspace,
        DockDropTarget target,
        PgRect targetRect,
        PgRect previewRect,
        string scopeId,
        ref DockDragRenderState dragRenderState)
    {
        using var _ = gui.EnterDataScope(scopeId);

        var interactable = gui.GetInteractable(targetRect).IgnorePropagation();
        var hovered = interactable.OnHover();
        // The hover amount eases toward 1 or 0 at rate 22 and drives the size, colors and label
        // size.
        var hoverState = gui.SmoothLerp(hovered ? 1.0f : 0.0f, 22.0f);
        if (hovered)
        {
            // Hovering tells the workspace which target and preview rect to use. If several
            // targets are hovered in one frame, the last one drawn wins.
            workspace.UpdateDragTarget(target, previewRect);
            dragRenderState.HasHoveredDropTarget = true;
        }

        var bgRect = ExpandRect(targetRect, 5.0f * hoverState);
        var bgColor = PgColor.Lerp(
            new PgColor(0x5A93CC44),
            new PgColor(0x8BC3FFFF),
            hoverState);
        var borderColor = PgColor.Lerp(
            new PgColor(0x84A8CCAA),
            new PgColor(0xD8ECFFFF),
            hoverState);
        var shadowColor = PgColor.Lerp(
            new PgColor(0x00000000),
            new PgColor(0x85CFFD88),
            hoverState);

        gui.DrawSdRect(bgRect, 8.0f + hoverState * 2.0f)
           .SolidColor(bgColor)
           .Stroke(borderColor, 1.0f + hoverState)
           .OuterShadow(shadowColor, 12.0f + 10.0f * hoverState, 0)
           ;
        
        gui.SetTextColor(new PgColor(0xEAF4FFFF));
        gui.SetTextSize(11.0f + hoverState);
        gui.DrawTextAtPosition(GetPlacementLabel(target.Placement), bgRect.Center);

        // Passes keep being requested until the eased value is within 0.001 of its goal, so the
        // animation settles even with no input.
        if (NeedsAnimationPass(hoverState, hovered ? 1.0f : 0.0f))
            gui.RequestPass("Dock drop target hover animation");
    }

    private static void DrawTabInsertionTargets(
        Gui gui,
        DockWorkspace workspace,
        DockNodeHandle node,
        DockPanelId panel,
        PgRect tabRect,
        ref DockDragRenderState dragRenderState)
    {
        var targets = workspace.GetTabDropTargets(node, panel);
        if (!targets.HasAny())
            return;

        // Splits the tab into halves: a tab at x 20 and 100 wide gives a before zone from 20 to 70
        // and an after zone from 70 to 120.
        var halfWidth = tabRect.Width * 0.5f;
        var beforeHitRect = new PgRect(tabRect.X, tabRect.Y, halfWidth, tabRect.Height);
        var afterHitRect = new PgRect(tabRect.X + halfWidth, tabRect.Y, tabRect.Width - halfWidth, tabRect.Height);
        var beforePreviewRect = GetTabInsertPreviewRect(tabRect, true);
        var afterPreviewRect = GetTabInsertPreviewRect(tabRect, false);

        if (targets.InsertBefore.IsValid())
            DrawTabInsertionTarget(gui, workspace, targets.InsertBefore, beforeHitRect, beforePreviewRect, "tab_before", ref dragRenderState);

        if (targets.InsertAfter.IsValid())
            DrawTabInsertionTarget(gui, workspace, targets.InsertAfter, afterHitRect, afterPreviewRect, "tab_after", ref dragRenderState);
    }

    private static void DrawTabInsertionTarget(
        Gui gui,
        DockWorkspace workspace,
        DockDropTarget target,
        PgRect hitRect,
        PgRect previewRect,
        string scopeId,
        ref DockDragRenderState dragRenderState)
    {
        using var _ = gui.EnterDataScope(scopeId);

        var interactable = gui.GetInteractable(hitRect).IgnorePropagation();
        var hovered = interactable.OnHover();
        var hoverState = gui.SmoothLerp(hovered ? 1.0f : 0.0f, 24.0f);
        if (hovered)
        {
            workspace.UpdateDragTarget(target, previewRect);
            dragRenderState.HasHoveredDropTarget = true;
        }

        // Nothing is drawn once the highlight has faded out, but the hover above was already
        // reported to the workspace.
        if (hoverState <= 0.001f)
            return;

        // Grows the bar only sideways, by up to 2 units.
        var shadowRect = ExpandRect(previewRect, 2.0f * hoverState, 0.0f);
        var fillColor = PgColor.Lerp(
            new PgColor(0x6AA6D544),
            new PgColor(0xD8ECFFFF),
            hoverState);
        var borderColor = PgColor.Lerp(
            new PgColor(0x8BC3FF99),
            new PgColor(0xEAF4FFFF),
            hoverState);
        var trailColor = new PgColor(0xD8ECFFFF, 0.22f * hoverState);

        gui.DrawSdRect(shadowRect, 3.0f + hoverState)
           .SolidColor(fillColor)
           .Stroke(borderColor, 1.0f + hoverState * 0.5f)
           .OuterShadow(trailColor, 8.0f + 8.0f * hoverState, 0);

        if (NeedsAnimationPass(hoverState, hovered ? 1.0f : 0.0f))
            gui.RequestPass("Dock tab insertion hover animation");
    }

    private static void DrawDropHighlight(Gui gui, DockWorkspace workspace)
    {
        var session = workspace.GetDragSession();
        // The highlight shows only for an active drag that will dock into a target node, not one
        // that will float.
        var visible = session.IsActive && !session.WillFloat && !session.TargetNode.IsNull();
        var amount = gui.SmoothLerp(visible ? 1.0f : 0.0f, 22.0f);

        // The pass is requested before the early returns, so a fade-out keeps animating down to
        // zero.
        if (NeedsAnimationPass(amount, visible ? 1.0f : 0.0f))
            gui.RequestPass("Dock drop highlight animation");

        if (amount <= 0.001f)
            return;

        var previewRect = session.PreviewRect;
        // A session with an empty or negative preview rect draws no highlight.
        if (previewRect.Width <= 0 || previewRect.Height <= 0)
            return;

        using var _ = gui.EnterDataScope("dock_drop_highlight");
        using var __ = gui.EnterStateScope();

        gui.SetZIndex(gui.State.ZIndex + 1500);

        var fillColor = new PgColor(0x6AA6D5FF, 0.28f * amount);
        var borderColor = new PgColor(0xB7D9F8FF, 0.85f * amount);

        gui.DrawSdRect(previewRect, 6)
           .SolidColor(fillColor)
           .Stroke(borderColor, 1.5f);
    }

    private static void DrawDragPreview(Gui gui, DockWorkspace workspace)
    {
        var session = workspace.GetDragSession();
        if (!session.IsActive || session.SubjectKind != DockDragSubjectKind.Panel || session.Panel.IsNull())
            return;

        var mouse = gui.Input.MousePosition;
        // The label is a fixed 160 by 28 box placed 12 units below and to the right of the cursor.
        var previewRect = new PgRect(mouse.X + 12, mouse.Y + 12, 160, 28);

        using var _ = gui.EnterDataScope("dock_drag_preview");
        using var __ = gui.EnterStateScope();

        gui.SetZIndex(gui.State.ZIndex + 2000);
        var preview = gui.Node(previewRect.Width, previewRect.Height)
                         .PositionRelativeToRoot(0, 0, 0, 0)
                         .SelfOffset(previewRect.Position)
                         .PaddingX(10)
                         .ContentAlignY(0.5f);

        using (preview.Enter())
        {
            gui.DrawSdRect(preview.Rect, 6)
               .SolidColor(new PgColor(0x242C35EE))
               .Stroke(new PgColor(0xB7D9F8CC), 1)
               .OuterShadow(new PgColor(0x66), 12, 0);

            gui.SetTextColor(new PgColor(0xE8EDF2FF));
            gui.SetTextSize(12);
            gui.DrawText(session.Panel.Id.Name);
        }
    }

    private static void CommitDragIfReleased(Gui gui, DockWorkspace workspace)
    {
        if (!workspace.HasActiveDrag())
            return;

        // Escape is checked before mouse release, so pressing both in one frame cancels rather
        // than commits.
        if (gui.Input.OnKeyDown(Key.Escape))
        {
            workspace.CancelDrag();
            gui.RequestPass("Dock drag canceled");
            return;
        }

        if (gui.Input.OnMouseUp(MouseButtons.Left))
        {
            // A pass is requested only when CommitDrag returns true.
            if (workspace.CommitDrag())
                gui.RequestPass("Dock drag committed", true);
        }
    }

    private static void Activate(DockWorkspace workspace, DockPanelId panel)
    {
        workspace.SetActivePanel(panel);
    }

    private static string GetPlacementLabel(DockPlacementKind placement)
    {
        // Any placement outside the four sides is labelled as a tab.
        return placement switch
        {
            DockPlacementKind.Left => "Left",
            DockPlacementKind.Right => "Right",
            DockPlacementKind.Top => "Top",
            DockPlacementKind.Bottom => "Bottom",
            DockPlacementKind.Tab => "Tab",
            _ => "Tab",
        };
    }

    /// <summary>
    /// Captures the state in effect where the panel was laid out, so the later content pass can
    /// draw it in the same place.
    /// </summary>
    private static unsafe void RecordVisiblePanel(Gui gui, StorageList<DockVisiblePanelEntry> visiblePanels, DockPanelId panel, PgRect rect)
    {
        visiblePanels.Add(new DockVisiblePanelEntry
        {
            PanelId = panel.Id,
            Rect = rect,
            ClipRect = gui.State.ClipArea.RawClipRect,
            Transform = gui.State.Transform.Transform,
            ZIndex = gui.State.ZIndex,
        });
    }

    private static unsafe int GetWorkspaceScopeId(DockWorkspace workspace, DockHostId mainHost)
    {
        var basePtr = (nuint)workspace.DataPtr;
        // XORs the low and high 32 bits of the data pointer with scaled slot chunk and slot index
        // values and a constant.
        var hash = unchecked((int)basePtr ^ (int)(basePtr >> 32) ^
                             (mainHost.Handle.SlotChunk * 911) ^
                             (mainHost.Handle.SlotIndex * 173) ^
                             0x444F434B);
        // A hash of 0 is replaced with a different nonzero constant, so the scope id is never 0.
        return hash != 0 ? hash : 0x444F434C;
    }

    private static int GetNodeScopeId(DockNodeHandle node)
    {
        // Chunk 2, index 5 gives 2 * 257 + 5 = 519.
        return node.Handle.SlotChunk * 257 + node.Handle.SlotIndex;
    }

    private static int GetHostScopeId(DockHostId host)
    {
        return host.Handle.SlotChunk * 769 + host.Handle.SlotIndex;
    }

    private static PgRect GetDropPreviewRect(PgRect contentRect, DockPlacementKind placement)
    {
        // Insets the rect by 10 units on every side, with width and height floored at 0.
        var insetRect = new PgRect(
            contentRect.X + 10,
            contentRect.Y + 10,
            PgMath.Max(0.0f, contentRect.Width - 20.0f),
            PgMath.Max(0.0f, contentRect.Height - 20.0f));

        switch (placement)
        {
        case DockPlacementKind.Left:
            // Side placements keep one half of the inset: content (0, 0, 300, 200) becomes inset
            // (10, 10, 280, 180), so Left gives (10, 10, 140, 180) and Right gives (150, 10, 140,
            // 180).
            insetRect.Width *= 0.5f;
            return insetRect;
        case DockPlacementKind.Right:
            insetRect.Width *= 0.5f;
            insetRect.X += insetRect.Width;
            return insetRect;
        case DockPlacementKind.Top:
            insetRect.Height *= 0.5f;
            return insetRect;
        case DockPlacementKind.Bottom:
            insetRect.Height *= 0.5f;
            insetRect.Y += insetRect.Height;
            return insetRect;
        // Tab and any other placement preview the whole inset rect.
        default:
            return insetRect;
        }
    }

    private static PgRect GetTabInsertPreviewRect(PgRect tabRect, bool before)
    {
        // A 4-unit bar centred on the tab's left or right edge, 3 units in from the top; a 30-unit
        // tab gives a 24-unit bar, and the height never goes below 8.
        return new PgRect(
            before ? tabRect.Left - 2.0f : tabRect.Right - 2.0f,
            tabRect.Top + 3.0f,
            4.0f,
            PgMath.Max(8.0f, tabRect.Height - 6.0f));
    }

    private static PgRect GetDefaultFloatingPreviewRect(Vector2 mousePosition)
    {
        // A 360 by 260 rect placed so the cursor sits at its horizontal centre, 18 units below its
        // top edge.
        return new PgRect(mousePosition.X - 180.0f, mousePosition.Y - 18.0f, 360.0f, 260.0f);
    }

    private static bool ShouldDisplayPanelInSource(in DockDragSession session, DockPanelId panel)
    {
        return true;
    }

    /// <summary>
    /// Returns the node's active panel as is; the session is not consulted.
    /// </summary>
    private static DockPanelId GetDisplayedActivePanel(DockWorkspace workspace, DockNodeHandle node, in DockDragSession session)
    {
        return workspace.GetActivePanel(node);
    }

    private static bool NeedsAnimationPass(float current, float target)
    {
        // Matches the 0.001 cutoff used to stop drawing faded highlights.
        return PgMath.Abs(current - target) > 0.001f;
    }

    private static PgRect ExpandRect(PgRect rect, float amount)
    {
        return ExpandRect(rect, amount, amount);
    }

    /// <summary>
    /// Negative amounts shrink the rect; width and height never go below 0.
    /// </summary>
    private static PgRect ExpandRect(PgRect rect, float amountX, float amountY)
    {
        return new PgRect(
            rect.X - amountX,
            rect.Y - amountY,
            PgMath.Max(0.0f, rect.Width + amountX * 2.0f),
            PgMath.Max(0.0f, rect.Height + amountY * 2.0f));
    }

    private static float ComputeSplitRatioFromPointer(PgRect rect, DockSplitAxis axis, float splitterThickness, Vector2 pointer)
    {
        // The handle thickness is left out of the usable length, and a floor of 1 keeps the
        // division defined on collapsed rects.
        var available = axis == DockSplitAxis.X
            ? PgMath.Max(1.0f, rect.Width - splitterThickness)
            : PgMath.Max(1.0f, rect.Height - splitterThickness);
        var primary = axis == DockSplitAxis.X
            ? pointer.X - rect.Left - (splitterThickness * 0.5f)
            : pointer.Y - rect.Top - (splitterThickness * 0.5f);

        // Worked case: rect left 0, width 408, thickness 8 gives an available length of 400. A
        // pointer at x 204 gives 200 / 400 = 0.5, and the result is clamped to 0.08 to 0.92.
        var ratio = primary / available;
        return PgMath.Clamp(ratio, 0.08f, 0.92f);
    }

    private static bool AreSameHost(DockHostId a, DockHostId b)
    {
        // Hosts are compared by slot chunk and slot index only.
        return a.Handle.SlotIndex == b.Handle.SlotIndex && a.Handle.SlotChunk == b.Handle.SlotChunk;
    }

    private static bool AreSamePanel(DockPanelId a, DockPanelId b)
    {
        return a.Id.Id == b.Id.Id;
    }

    /// <summary>
    /// Filled during a single tree walk and read once by the main draw method. If several floating
    /// hosts write a candidate, the last write wins.
    /// </summary>
    public struct DockDragRenderState
    {
        public bool HasHoveredDropTarget;
        public bool HasFloatingPreviewCandidate;
        public PgRect FloatingPreviewCandidate;
    }
}
