using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Numerics;
using IXDATOR.Ui;
using IXDATOR.BaseModel;
using IXDATOR.Data;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Client.Ui.Views;
using IXDATOR.Core;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using IXDATOR.Client.Session;
using IXDATOR.Ui;

using static IXDATOR.Ui.Colors;
using static IXDATOR.Ui.Icons;
using static IXDATOR.Client.Ui.Shared.GuiExtensions;

using Gui = RalnoNia.Gui;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.Client.Ui.Chrome;

internal class TabPanel
{
    private List<TabContent> _tabs;               // New ordering
    private ClosingTabInfo _closingTabAnimationInfo;
    private TabContent? newlyOpenTab;
    private TabContent? _activeTab;
    private readonly ClientState _clientState;
    private readonly List<ClosedTabInfo> _closedTabs = [];
    private DropZone? _hoveredDropZone;
    private float _dropZoneScale;

    /// <summary>Header x-centres in id-space, refreshed each Draw.</summary>
    private readonly List<float> _headerCenters = [];

    private PgRect _lastActiveTabRect;
    private float _lastTabBarWidth = -1f;
    private bool _scrollActiveTabIntoView;

    /// <summary>Outer rect of the tab bar (content area width), refreshed each <see cref="Draw"/>; used for tab-menu flyouts.</summary>
    public PgRect TabBarRowRect { get; private set; }

    private const float TabRadius = 10f;
    private const float TabGap = 5f;

    public bool StateChanged = false;

    public SplitItem Leaf;

    public TabPanel(ClientState clientState, params IPanel[] initialPanels)
    {
        _clientState = clientState;
        _tabs = initialPanels.Select(x => new TabContent(x)).ToList();
        Init();
    }

    public TabPanel(ClientState clientState, TabContent tab)
    {
        _clientState = clientState;
        _tabs = [tab];
        Init();
    }

    public TabPanel(ClientState clientState, SerializedTabs state)
    {
        _clientState = clientState;
        _tabs = [];
        RestoreTabState(state);
        Init();
    }

    private void Init()
    {
        if (_tabs.Count == 0)
            _tabs.Add(new TabContent(new NewTabPanel()));

        if (_activeTab == null)
            _activeTab = _tabs[0];

        ResetTabAnimation();
    }

    public int TabCount => _tabs.Count;
    public int IndexOfTab(TabContent tab) => _tabs.IndexOf(tab);

    /// <summary>Insert position for a drop at <paramref name="x"/> (id-space), using the previous frame's header centres.</summary>
    public int InsertIndexAt(float x)
    {
        var i = 0;
        foreach (var c in _headerCenters)
            if (c < x) i++;
        return Math.Min(i, _tabs.Count);
    }

    public void DetachTab(TabContent tab)
    {
        var idx = _tabs.IndexOf(tab);

        if (idx < 0)
            return;

        _tabs.RemoveAt(idx);

        if (tab == _activeTab)
        {
            if (_tabs.ContainsIndex(idx))
                SetActiveTab(_tabs[idx]);
            else if (_tabs.ContainsIndex(idx - 1))
                SetActiveTab(_tabs[idx - 1]);
            else
                SetActiveTab(null); // no tabs left
        }

        StateChanged = true;
    }

    public void AttachTab(TabContent tab, int index)
    {
        _tabs.Insert(Math.Clamp(index, 0, _tabs.Count), tab);
        SetActiveTab(tab);
        StateChanged = true;
    }



    /// <summary>Where this tab bar currently is, in browser-history terms: which tab, and (for an
    /// object tab) the entity it shows. <c>null</c> for the empty-state view, which isn't
    /// anything worth navigating back to.</summary>
    public NavigationLocation? CurrentLocation()
    {
        if (_activeTab is null)
            return null;

        return new NavigationLocation(_activeTab.Id, PanelUri.UriFromPanel(_activeTab.Panel));
    }

    /// <summary>Whether the open tabs include the tab with this id (regardless of which one is active).</summary>
    public bool HasOpenTab(Guid tabId) => _tabs.Any(x => x.Id == tabId);

    /// <summary>Whether the tab with this id is in the closed-tab stack (reopenable).</summary>
    public bool HasClosedTab(Guid tabId) => _closedTabs.Any(x => x.ClosedTab.Id == tabId);

    /// <summary>Bring the tab identified by <paramref name="location"/> to the foreground: an open tab
    /// is activated, a closed one is reopened at its old position, and otherwise a new tab with that
    /// id is created from the location's URI. If the tab now shows a different URI, a fresh panel for
    /// the location's URI replaces its panel. Returns false if no panel can be made from the URI,
    /// true once the tab is shown.</summary>
    public bool GoToLocation(NavigationLocation location)
    {
        var tab = FindOrReopenTab(location);
        if (tab is null)
            return false;

        if (PanelUri.UriFromPanel(tab.Panel) != location.Uri)
        {
            var panel = PanelUri.PanelFromUri(location.Uri, _clientState);
            if (panel is null)
                return false;
            tab.Panel = panel;
        }
        SetActiveTab(tab);
        StateChanged = true;
        return true;
    }

    private TabContent? FindOrReopenTab(NavigationLocation location)
    {
        foreach (var t in _tabs)
            if (t.Id == location.TabId) return t;
        for (var i = 0; i < _closedTabs.Count; i++)
        {
            if (_closedTabs[i].ClosedTab.Id != location.TabId) continue;
            var closed = _closedTabs[i];
            _closedTabs.RemoveAt(i);
            OpenTab(closed.ClosedTab, closed.Idx);
            return closed.ClosedTab;
        }

        var panel = PanelUri.PanelFromUri(location.Uri, _clientState);
        if (panel is null) return null;
        var newTab = new TabContent(panel) { Id = location.TabId };
        OpenTab(newTab);
        return newTab;
    }

    private void SetActiveTab(TabContent? tab)
    {
        if (_activeTab == tab)
            return;

        _activeTab = tab;
        // Tab changed programmatically (switch, new tab, restore): scroll it into view next draw.
        _scrollActiveTabIntoView = tab != null;
        StateChanged = true;
    }

    public SerializedTabs CaptureState()
    {
        return new SerializedTabs
        {
            ActiveTab = _activeTab != null ? _tabs.IndexOf(_activeTab) : -1,
            OpenTabsInOrder = _tabs.Select(x => PanelUri.UriFromPanel(x.Panel)).ToArray(),
        };
    }

    void DrawPlus(Gui gui)
    {
        using var _ = gui
            .Node(20)
            .ContentAlign(0.5f)
            .MarginLeft(6)
            .MarginTop(5)
            .Enter();

        var button = gui.CurrentNode.GetInteractable();
        if (button.OnHover())
            gui.DrawSdBackgroundRect(5).SolidColor(Gray12);

        if (button.OnClick(MouseButtons.Left))
            OpenPanelInNewTab(new NewTabPanel());

        Icons.DrawPlusIcon(gui, 11);
    }


    private void RestoreTabState(SerializedTabs state)
    {
        var restored = new List<TabContent>();
        var restoredSourceIndexes = new List<int>();

        for (var i = 0; i < state.OpenTabsInOrder.Length; i++)
        {
            var panel = PanelUri.PanelFromUri(state.OpenTabsInOrder[i], _clientState);
            if (panel == null)
                continue;

            restored.Add(new TabContent(panel));
            restoredSourceIndexes.Add(i);
        }

        if (restored.Count == 0)
            return;

        _tabs = restored;

        var restoredActiveIndex = restoredSourceIndexes.IndexOf(state.ActiveTab);
        _activeTab = _tabs[restoredActiveIndex >= 0 ? restoredActiveIndex : 0];
    }

    public void ActivateNextTab()
    {
        if (_activeTab is null)
            return;

        var index = _tabs.IndexOf(_activeTab);
        SetActiveTab(_tabs[_tabs.GetNextIndex(index)]);
    }

    public void ActivatePreviousTab()
    {
        if (_activeTab is null)
            return;

        var index = _tabs.IndexOf(_activeTab);
        SetActiveTab(_tabs[_tabs.GetPrevIndex(index)]);
    }

    internal enum TabCloseScope { Tab, Others, Right }

    public static string CloseTabsLabel(TabCloseScope scope) => scope switch
    {
        TabCloseScope.Tab => "Close tab",
        TabCloseScope.Others => "Close other tabs",
        _ => "Close tabs to the right",
    };

    public static string CloseTabsIcon(TabCloseScope scope) => scope == TabCloseScope.Tab ? Cross : None;
    private static readonly Group CloseTabsGroup = new("CloseTabs", 900);

    public void CloseTabs(TabCloseScope scope)
    {
        if (_activeTab is not null)
            CloseTabs(_activeTab, scope);
    }

    public void CloseTabs(TabContent tab, TabCloseScope scope)
    {
        var toClose = TabsToClose(tab, scope);
        for (var i = toClose.Count - 1; i >= 0; i--)
            CloseTab(toClose[i]);
    }

    private List<TabContent> TabsToClose(TabContent tab, TabCloseScope scope)
    {
        var index = _tabs.IndexOf(tab);
        if (index < 0) return [];

        return scope switch
        {
            TabCloseScope.Tab => [tab],
            TabCloseScope.Others => _tabs.Where(x => x != tab).ToList(),
            _ => _tabs.Skip(index + 1).ToList(),
        };
    }

    private void AddCloseTabsEntries(ContextMenuBuilder menu, TabContent tab)
    {
        foreach (var scope in System.Enum.GetValues<TabCloseScope>())
        {
            var label = CloseTabsLabel(scope);
            var icon = CloseTabsIcon(scope);
            if (TabsToClose(tab, scope).Count == 0)
                menu.AddDisabled(label, icon, "No tabs to close", group: CloseTabsGroup);
            else
                menu.Add(label, icon, () => CloseTabs(tab, scope), group: CloseTabsGroup);
        }
    }

    /// <summary>
    /// This is called from a registered frame callback outside
    /// the TabPanel.Draw() so we shouldn't have to worry about
    /// the state issues on the draw loop for a single tab.
    /// </summary>
    private void CloseTab(TabContent tabContent)
    {
        var idx = _tabs.IndexOf(tabContent);
        _closedTabs.Add(new()
        {
            ClosedTab = tabContent,
            Idx = idx,
        });

        _closingTabAnimationInfo = new ClosingTabInfo
        {
            Idx = idx,
            T = -1,
            Title = tabContent.Panel.GetTitle(),
        };

        _tabs.Remove(tabContent);

        if (tabContent == _activeTab)
        {
            if (_tabs.ContainsIndex(idx))
                SetActiveTab(_tabs[idx]);
            else if (_tabs.ContainsIndex(idx - 1))
                SetActiveTab(_tabs[idx - 1]);
            else
                SetActiveTab(null); // no tabs left
        }

        StateChanged = true;
    }


    public void AdoptClosedTabs(TabPanel other)
    {
        _closedTabs.AddRange(other._closedTabs);
        other._closedTabs.Clear();
    }

    public void ReopenLastTab()
    {
        if (_closedTabs.Count == 0)
            return;

        var closedTab = _closedTabs.Last();
        _closedTabs.RemoveAt(_closedTabs.LastIndex());
        OpenTab(closedTab.ClosedTab, closedTab.Idx);

        SetActiveTab(closedTab.ClosedTab);
    }


    private void OpenTab(TabContent tabContent, int? insertIndex = null)
    {
        if (insertIndex is { } idx)
            _tabs.Insert(Math.Min(idx, _tabs.Count), tabContent);
        else
            _tabs.Add(tabContent);

        newlyOpenTab = tabContent;
        ResetTabAnimation();

        StateChanged = true;
    }

    /// <summary>
    /// Which part of the content area a pointer position is over.
    /// <see cref="DropZone.Center"/> replaces the panel; a side puts the dragged tab's panel there.
    /// </summary>
    internal enum DropZone { Top, Left, Right, Bottom, Center }

    /// <summary>
    /// The quarter of <paramref name="contentRect"/> that <paramref name="position"/> is nearest:
    /// the middle half is <see cref="DropZone.Center"/>, each edge strip maps to that edge.
    /// <c>null</c> if the position is outside the rect.
    /// </summary>
    private static DropZone? DropZoneAt(PgRect contentRect, Vector2 position)
    {
        if (!contentRect.Contains(position))
            return null;

        // Distance from each edge measured in quarters of the matching dimension: a point within a
        // quarter of an edge counts as that edge, anything further from all edges is the centre.
        var x = contentRect.Width * 0.25f;
        var y = contentRect.Height * 0.25f;
        var left = (position.X - contentRect.Left) / x;
        var right = (contentRect.Right - position.X) / x;
        var top = (position.Y - contentRect.Top) / y;
        var bottom = (contentRect.Bottom - position.Y) / y;

        var closest = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
        if (closest >= 1)
            return DropZone.Center;
        if (closest == left)
            return DropZone.Left;
        if (closest == right)
            return DropZone.Right;
        return closest == top ? DropZone.Top : DropZone.Bottom;
    }

    /// <summary>The half of <paramref name="contentRect"/> a side drop zone covers.</summary>
    private static PgRect DropZoneHighlightRect(PgRect contentRect, DropZone dropZone)
    {
        var rect = contentRect;
        switch (dropZone)
        {
            case DropZone.Top: rect.Height /= 2; break;
            case DropZone.Left: rect.Width /= 2; break;
            case DropZone.Right: rect.Left += contentRect.Width / 2; break;
            case DropZone.Bottom: rect.Top += contentRect.Height / 2; break;
        }

        return rect;
    }

    internal struct DrawResult
    {
        public Axis? Split;
        public TabContent? DragTab;
        public Vector2 DragGrabOffset;
    }

    public DrawResult Draw(Gui gui, int headerScopeId, TabDrag? drag, bool focused)
    {
        using var _ = PerfTrace.Systrace.BeginEvent("Draw");
        var result = new DrawResult();

        // The dragged tab from this strip, if any, is skipped and rendered later
        // at the real cursor position, if it's being dragged.
        var ownDrag = ReferenceEquals(drag?.OriginPanel, this) ? drag : null;
        var draggedTab = ownDrag?.Tab;
        var draggedTabExpanded = ownDrag != null && ReferenceEquals(drag!.AttachedPanel, this);
        var otherPanelDrag = drag != null && !ReferenceEquals(drag.OriginPanel, this) && ReferenceEquals(drag.AttachedPanel, this)
            ? drag
            : null;

        // Offer this panel's content area (below the header) as a drop target for the dragged tab
        // and highlight the zone under the pointer. Skipped for a lone tab dragged from this header.
        var panelRect = gui.CurrentNode.Rect;
        var headerBottom = Math.Max(TabBarRowRect.Bottom, panelRect.Top);
        var contentRect = new PgRect(
            new Vector2(panelRect.X, headerBottom),
            new Vector2(panelRect.Width, panelRect.Bottom - headerBottom));
        if (drag != null && !(ReferenceEquals(drag.OriginPanel, this) && _tabs.Count == 1)
                         && DropZoneAt(contentRect, gui.Input.MousePosition) is { } zone)
        {
            drag.DropPanel = this;
            drag.DropZone = zone; // The drag overlay highlights this.

            // Pop the highlight to full size whenever the hovered zone changes.
            if (zone != _hoveredDropZone)
            {
                _hoveredDropZone = zone;
                _dropZoneScale = 0.5f;
            }
            gui.SmoothLerp(ref _dropZoneScale, target: 1);

            var highlightRect = DropZoneHighlightRect(contentRect, zone).Expand(-5);
            using (gui.EnterStateScope())
            {
                var renderAboveUi = ZIndexes.Menu - 1;
                gui.SetZIndex(ref renderAboveUi);
                gui.DrawSdRect(
                    PgRect.FromCenterPoint(
                        highlightRect.Center,
                        highlightRect.Size * _dropZoneScale),
                    TabRadius)
                    .SolidColor(Blue10.WithAlpha(.20f));
            }
        }
        else
        {
            _hoveredDropZone = null;
        }

        using (gui.Node(Size.Expand()).Enter())
        {
            var tabPanelRect = gui.CurrentNode.Rect;
            PgRect activeTabRect = default;
            PgRect islandRect = default;
            float originalRightBound = 0;
            using (gui.EnterDataScope(headerScopeId))
            {
                using var tabsRow = gui
                .Node()
                .PaddingLeft(20)
                .FlowDir(Axis.X, false)
                .Gap(0)
                .Width(Size.Expand())
                .Enter();

                TabBarRowRect = gui.CurrentNode.Rect;

                // Render header above the panel
                gui.SetZIndex(ref ZIndexes.TabBar);

                var tabsLayout = gui
                    .Node()
                    .Width(Size.Expand())
                    .FlowX();

                var tabsColumnWithPaddingRight = tabsLayout
                    .AppendNode(Size.Fit, Size.Fit)
                    .MaxWidth(Size.Expand())
                    .FlowX();

                using (var scrollView = gui.EnterScrollView(tabsColumnWithPaddingRight, args: new()
                {
                    // Hide bar unless a tab overflows — with auto-scroll following the active tab,
                    // a visible bar is just distracting at the common case.
                    HorizontalBarVisibility = ScrollBarVisibility.Auto,
                }))
                {
                    var positions = gui.Storage.Scratch.PushArray<PgRect>(_tabs.Count);
                    PgRect draggedTabHeaderRect = default;
                    PgRect previewHeaderRect = default;
                    PgRect previewSlot = default;

                    _headerCenters.Clear();

                    var index = 0;
                    foreach (var tabContent in _tabs)
                    {
                        // Reserve the preview's row where it'll land so the rest shift to make room.
                        if (otherPanelDrag != null && index == otherPanelDrag.InsertIndex)
                            DrawPreviewHeader(gui, otherPanelDrag, out previewSlot, out previewHeaderRect);

                        using var tabHeaderScope = gui.EnterDataScope(tabContent.GetHashCode());

                        if (index == _closingTabAnimationInfo.Idx)
                            DrawClosingTabAnim(gui);

                        // Dragged tab is rendered above, floating under the cursor.
                        if (tabContent == draggedTab && !draggedTabExpanded)
                        {
                            index++;
                            continue;
                        }

                        var reopenedThisOpen = tabContent == newlyOpenTab;
                        if (reopenedThisOpen)
                            newlyOpenTab = null;

                        var draggedX = tabContent != draggedTab
                            ? null
                            : (float?)(gui.Input.MousePosition.X - drag!.GrabOffset.X);

                        var posRect = DrawTabHeader(
                            gui,
                            tabContent,
                            tabContent == _activeTab,
                            draggedX,
                            out var activate,
                            out var shouldClose,
                            out var liftedRect,
                            out var dragGrabOffset,
                            startOpenAnimation: reopenedThisOpen,
                            tabBarRect: gui.CurrentNode.ComputeInnerRect(),
                            activeTabRect: ref activeTabRect);

                        // The dragged tab's lifted rect decides the reorder swap below.
                        if (tabContent == draggedTab)
                            draggedTabHeaderRect = liftedRect;

                        if (drag == null && dragGrabOffset is { } grabOffset)
                        {
                            result.DragTab = tabContent;
                            result.DragGrabOffset = grabOffset;
                        }

                        _headerCenters.Add(
                            (positions[index] = posRect).Center.X +
                            scrollView.ScrollView.CurrentScrollPosition.X);

                        if (activate && tabContent != _activeTab)
                        {
                            _clientState.ManagedGui.RunAfterFrame(() => SetActiveTab(tabContent));
                        }

                        if (shouldClose)
                        {
                            _clientState.ManagedGui.RunAfterFrame(() => CloseTab(tabContent));
                        }

                        index++;
                    }

                    // Preview after every tab: it inserts at the end.
                    if (otherPanelDrag != null && otherPanelDrag.InsertIndex >= _tabs.Count)
                        DrawPreviewHeader(gui, otherPanelDrag, out previewSlot, out previewHeaderRect);

                    KeepActiveTabInView(gui, scrollView.ScrollView, activeTabRect, drag);

                    // Use the tracked rect rather than the last placeholder's,
                    // so a closing-tab animation can't clobber the highlight.
                    if (_activeTab != null)
                        activeTabRect = activeTabRect.AddPosition(scrollView.ScrollView.CurrentScrollPosition);

                    // Render closing tab on top so it doesn't suddenly show on top of other tabs
                    if (_closingTabAnimationInfo.Idx != -1 && !_tabs.ContainsIndex(_closingTabAnimationInfo.Idx))
                    {
                        DrawClosingTabAnim(gui);
                    }

                    // Same-panel reorder: swap the dragged tab with a neighbour the cursor has crossed.
                    if (draggedTabExpanded)
                    {
                        var draggedIndex = _tabs.IndexOf(draggedTab!);
                        DragReorder.TrySwap(_tabs, draggedIndex, draggedTabHeaderRect, positions.AsSpan(), out var _, false);
                    }

                    // Cross-panel preview: the dragged tab floats in the row; move its insert
                    // position once it crosses the centre of a neighbouring tab.
                    if (otherPanelDrag != null)
                    {
                        var insert = Math.Min(otherPanelDrag.InsertIndex, _tabs.Count);
                        if (previewHeaderRect.Center.X > previewSlot.Center.X)
                        {
                            // Preview is right of its slot: move past the next tab once its centre is crossed.
                            if (insert < _tabs.Count && previewHeaderRect.Right > positions[insert].Center.X)
                                insert++;
                        }
                        else if (insert > 0 && previewHeaderRect.Left < positions[insert - 1].Center.X)
                        {
                            insert--;
                        }

                        otherPanelDrag.InsertIndex = insert;
                    }
                }

                // Right edge of the tab column; the active-tab cutout never reaches past it.
                originalRightBound = tabsColumnWithPaddingRight.Rect.Right;

                using (tabsLayout.Enter())
                    DrawPlus(gui);

                // Split buttons at the right end of the tab bar.
                using (gui.Node().FlowX().Height(Size.Expand()).ContentAlignY(0.5f).ContentAlignX(1).Gap(2).PaddingRight(10).Enter())
                {
                    islandRect = gui.CurrentNode.Rect.Expand(0, 100, 100, 0);

                    if (gui.IconButton(SplitVertically, size: 22))
                    {
                        result.Split = Axis.X; // Horizontall divider
                    }

                    if (gui.IconButton(SplitHorizontally, size: 22))
                    {
                        result.Split = Axis.Y; // Vertical divider
                    }
                }
            }

            if (_activeTab != null)
            {
                // The whole tab strip is one wide rounded island with the active tab
                // cut out above the content. Smooth-unioning a tall rect over the active
                // tab gives that throat between them; other tabs join with a small fillet.
                using var contentLayout = gui.Node(Size.Expand()).Enter();
                var islandShape = SdShape
                    .RectangleRounded(gui.CurrentNode.Rect.Size, TabRadius)
                    .Move(gui.CurrentNode.Rect.Center);

                using (gui.EnterStateScope())
                {
                    gui.SetZIndex(ref ZIndexes.TabBarActiveBackground);

                    if (_activeTab != draggedTab || draggedTabExpanded)
                    {
                        // Keep the cutout left of the split buttons and the tab column's right edge.
                        var cutoutRect = activeTabRect;
                        cutoutRect.Right = Math.Min(
                            cutoutRect.Right,
                            Math.Min(islandRect.Left, originalRightBound));

                        // ...and right of the tab bar's left padding.
                        cutoutRect.Left = Math.Max(cutoutRect.Left, tabPanelRect.Left + 20);

                        var cutout = SdShape
                            .RectangleRounded(cutoutRect.Size, TabRadius, TabRadius, 0, 0)
                            .Move(cutoutRect.Center);

                        islandShape = islandShape.UnionSmooth(cutout, TabRadius);
                    }

                    gui.DrawUiIsland(islandShape);
                }

                using (gui.EnterStateScope())
                {
                    gui.SetClipShape(gui.CurrentNode.Rect.Center,
                        SdShape.RectangleRounded(gui.CurrentNode.Rect.Size, TabRadius));
                    gui.SetZIndex(ref ZIndexes.TabContent);
                    PanelHost.Draw(gui, _activeTab!.Panel, focused, noBackground: true);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Keep the active tab inside the strip's visible area: scroll to it when the tab bar's
    /// width or the active tab's rect changes, or when the tab itself changes (switch, new tab),
    /// but not while a dragged tab is attached to this panel.
    /// </summary>
    private void KeepActiveTabInView(Gui gui, ScrollView scrollView, PgRect activeTabRect, TabDrag? drag)
    {
        if (!gui.State.IsFirstPassThisFrame())
            return;

        if (_activeTab == null || ReferenceEquals(drag?.AttachedPanel, this))
            return;

        var tabBarWidth = scrollView.ContainerNode.Rect.Width;

        var tabBarWidthChanged = tabBarWidth != _lastTabBarWidth;
        var activeTabChanged = activeTabRect != _lastActiveTabRect;
        if (_scrollActiveTabIntoView || tabBarWidthChanged || activeTabChanged)
            scrollView.ScrollLeastAmountToMakeRectVisible(activeTabRect, 20, 20);

        _scrollActiveTabIntoView = false;
        _lastTabBarWidth = tabBarWidth;
        _lastActiveTabRect = activeTabRect;

    }

    public static void DrawFloatingTabBackground(Gui gui) =>
        gui.DrawUiIsland(SdShape
            .RectangleRounded(gui.CurrentNode.Rect.Size, TabRadius)
            .Move(gui.CurrentNode.Rect.Center));

    /// <summary>
    /// Draws the dragged tab's own header as it would look on the drag's insert slot in this
    /// panel, at the grab offset over that slot, so the insert is obvious. Mirrors a no-animation
    /// header draw: an inactive tab, everything else lined up under the real row's scroll.
    /// </summary>
    private void DrawPreviewHeader(Gui gui, TabDrag drag, out PgRect slot, out PgRect rect)
    {
        PgRect unused = default;
        using (gui.EnterDataScope(drag.Tab.GetHashCode()))
        {
            slot = DrawTabHeader(gui, drag.Tab, activeTab: false,
                draggedX: gui.Input.MousePosition.X - drag.GrabOffset.X,
                activate: out _, shouldClose: out _,
                liftedRect: out rect, dragGrabOffset: out _,
                startOpenAnimation: false, tabBarRect: gui.CurrentNode.ComputeInnerRect(), activeTabRect: ref unused, floating: true);
        }
    }

    public static void DrawTabLabel(Gui gui, IPanel panel, bool activeTab)
    {
        var textColor = activeTab ? Black : Gray4;
        gui.SetTextColor(ref textColor);
        Icons.DrawIcon(gui, panel.GetIcon(), 14);
        gui.DrawText(panel.GetTitle());
    }

    PgRect DrawTabHeader(
        Gui gui,
        TabContent tabContent,
        bool activeTab,
        float? draggedX,
        out bool activate,
        out bool shouldClose,
        out PgRect liftedRect,
        out Vector2? dragGrabOffset,
        bool startOpenAnimation,
        PgRect tabBarRect,
        ref PgRect activeTabRect,
        bool floating = false)
    {
        activate = false;
        shouldClose = false;
        liftedRect = default;
        dragGrabOffset = null;

        var initialAnimationT = 1f;
        ref float openAnimationT = ref gui.Storage.GetFloat(ref initialAnimationT);
        if (startOpenAnimation)
            openAnimationT = -1;

        if (openAnimationT < 0)
        {
            openAnimationT = 0;
        }
        else if (openAnimationT < 1)
        {
            gui.LinearLerp(ref openAnimationT, target: 1, .1f);
        }

        // Smooth the tab header open/close Animation width with a lerp between 0 and the final width value.
        var outerNode = gui
            .Node()
            .Height(Size.Pixels(30))
            .FlowDir(Axis.X, reverse: false)
            .ContentAlignY(.5f)
            .PaddingLeft(TabRadius)
            .PaddingRight(3)
            .Gap(TabRadius)
            .Width(0)
            .LerpWidth(
                Size.Fit,
                openAnimationT);

        PgRect rect;
        using (outerNode.Enter())
        {
            if (floating)
            {
                // The floating preview draws above the active tab.
                var floatingZIndex = ZIndexes.TabBarActive + 1;
                gui.SetZIndex(ref floatingZIndex);
            }
            else if (activeTab)
            {
                gui.SetZIndex(ref ZIndexes.TabBarActive);
            }

            gui.AnimateNode(gui.CurrentNode, enabled: !draggedX.HasValue && openAnimationT >= 1);

            var button = gui.CurrentNode.GetInteractable();
            if (draggedX == null && button.OnDrag(out var info))
            {
                dragGrabOffset = info.DragStartPosition - outerNode.Rect.Position;
            }

            if (button.OnClick(MouseButtons.Middle))
            {
                shouldClose = true;
            }

            if (button.OnContextClick())
            {
                gui.OpenContextMenu(menu =>
                {
                    if (tabContent.Panel is ObjectDetailPanel detail)
                    {
                        menu.ObjectCommands(CommandContext.Default, detail.ObjId);
                    }
                    else
                    {
                        menu.Add("Bookmark tab", action: () =>
                        {
                            new Bookmark(_clientState.ConfigSession)
                            {
                                Icon = tabContent.Panel.GetIcon(),
                                Name = tabContent.Panel.GetTitle(),
                                Uri = tabContent.Panel.GetUri(),
                                User = CurrentUser.GetCurrentUser(_clientState.ConfigSession),
                            };
                            Saver.StartSave(_clientState.ConfigSession, _clientState, null);
                        });
                    }

                    menu.Add("Duplicate tab", OpenNew, () => DuplicateTab(tabContent));
                    menu.Add("Copy URI", Copy, () => tabContent.Panel.GetUri().CopyToClipboard());
                    AddCloseTabsEntries(menu, tabContent);
                });
            }

            if (floating)
            {
                DrawFloatingTabBackground(gui);
            }
            else if (button.OnHover() && !activeTab)
            {
                gui.DrawSdRect(gui.CurrentNode.Rect.Expand(-4), 6)
                    .SolidColor(Gray12);
            }

            gui.SetClipRect(gui.CurrentNode.ComputeInnerRect());
            DrawTabLabel(gui, tabContent.Panel, activeTab || floating);

            var overCloseButton = false;
            using (gui.Node(20, 20).Enter())
            {
                var closeButtonButton = gui.CurrentNode.GetInteractable().PassThroughPropagation();
                if (closeButtonButton.OnClick(MouseButtons.Left))
                {
                    shouldClose = true;
                }

                if (closeButtonButton.OnHover())
                {
                    overCloseButton = true;
                    gui.DrawSdCircle(gui.CurrentNode.Rect.Center, 8)
                        .SolidColor(activeTab ? Gray12 : Gray10);
                }

                gui.DrawCross(
                    gui.CurrentNode.Rect.Center, 8, .5f,
                    gui.State.TextColor);
            }

            if (button.OnPointerDown(MouseButtons.Left) && !overCloseButton)
            {
                activate = true;
            }

            rect = gui.CurrentNode.Rect;
        }

        if (draggedX is { } dragX)
        {
            using var _ = gui
                .Node(rect.Width, rect.Height)
                .Enter();

            rect = gui.CurrentNode.Rect;

            // Clamp within the tab bar so the lifted tab can't float past its ends.
            var clampedX = Math.Clamp(
                dragX,
                tabBarRect.Left,
                MathF.Max(tabBarRect.Left, tabBarRect.Right - rect.Width));

            outerNode.PositionRelativeToRoot().SelfOffset(clampedX, rect.Y);

            liftedRect = new PgRect(new Vector2(clampedX, rect.Y), rect.Size);
        }

        // Track the active tab's rect for the scroll-into-view logic outside this layout:
        // the lifted position while it's under the cursor, layout position otherwise.
        if (activeTab)
            activeTabRect = draggedX.HasValue ? liftedRect : rect;

        return rect;
    }

    void DrawClosingTabAnimation(Gui gui, string title, float t)
    {
        using var _ = gui
            .Node()
            .Height(Size.Pixels(30))
            .FlowX()
            .ContentAlignY(.5f)
            .PaddingLeft(TabRadius)
            .PaddingRight(3)
            .Gap(4)
            .LerpWidth(0, t)
            .Enter();

        gui.SetClipRect(gui.CurrentNode.ComputeInnerRect());
        gui.DrawText(title);
    }

    void DrawClosingTabAnim(Gui gui)
    {
        if (_closingTabAnimationInfo.T < 0)
        {
            _closingTabAnimationInfo.T = 0;
        }
        else
        {
            gui.LinearLerp(
                ref _closingTabAnimationInfo.T,
                target: 1,
                .1f);
        }

        if (_closingTabAnimationInfo.T >= 1)
        {
            _closingTabAnimationInfo.Idx = -1;
            _closingTabAnimationInfo.T = 0;
            return;
        }

        DrawClosingTabAnimation(gui, _closingTabAnimationInfo.Title, _closingTabAnimationInfo.T);
    }

    public void OpenPanelInCurrentTabAndSwitch(IPanel panel)
    {
        if (_activeTab == null)
            return;

        _activeTab.Panel = panel;
        StateChanged = true;
    }

    /// <summary>Open a duplicate of the active tab next to it and switch to it.</summary>
    public void DuplicateTab()
    {
        if (_activeTab != null)
            DuplicateTab(_activeTab);
    }

    /// <summary>Open a duplicate of <paramref name="tab"/> right next to it and switch to it.</summary>
    public void DuplicateTab(TabContent tab)
    {
        var index = _tabs.IndexOf(tab);
        if (index < 0)
            return;

        var panel = PanelUri.PanelFromUri(PanelUri.UriFromPanel(tab.Panel), _clientState);
        if (panel == null)
            return;

        var duplicated = new TabContent(panel);
        OpenTab(duplicated, insertIndex: index + 1);
        SetActiveTab(duplicated);
    }

    public void OpenPanelInNewTab(IPanel panel, bool switchToTab = true)
    {
        var tabContent = new TabContent(panel);
        OpenTab(tabContent);
        if (switchToTab)
            SetActiveTab(tabContent);
    }


    private void ResetTabAnimation()
    {
        _closingTabAnimationInfo = new ClosingTabInfo
        {
            Idx = -1,
        };
    }

    public void OpenObjectInTab(RootEntity obj, OpenOptions options = default)
    {
        _clientState.ManagedGui.RunAfterFrame(() =>
        {
            var panel = new ObjectDetailPanel(obj, _clientState);
            if (options.FocusField is { } focusField)
                panel.TryFocusField(focusField);

            if (options.Mode == OpenMode.Replace
                && _activeTab?.Panel is ObjectDetailPanel active
                // Only an object on a chain through the current one, or one in its breadcrumb,
                // retargets the current tab; unrelated objects still get a new tab like links do.
                && (BreadcrumbHelper.ChainExistsThatGoesThrough(obj, active.ObjId)
                    || active.BreadcrumbContains(obj.ObjId)))
            {
                OpenPanelInCurrentTabAndSwitch(panel);
            }
            else
            {
                OpenPanelInNewTab(panel, switchToTab: options.Mode != OpenMode.NewTabWithoutSwitch);
            }
        });
    }

    /// <summary>Activate the open tab showing <paramref name="objId"/> (the active tab first) and
    /// focus <paramref name="focusField"/> in it, if given. Returns true if such a tab is open,
    /// false otherwise.</summary>
    public bool TryShowObject(Guid objId, Guid? focusField)
    {
        var active = _activeTab?.Panel as ObjectDetailPanel;
        var tab = active?.ObjId == objId
            ? _activeTab
            : _tabs.FirstOrDefault(x => x.Panel is ObjectDetailPanel d && d.ObjId == objId);
        if (tab?.Panel is not ObjectDetailPanel panel) return false;

        _clientState.ManagedGui.RunAfterFrame(() =>
        {
            SetActiveTab(tab);
            if (focusField is { } fieldId) panel.TryFocusField(fieldId);
        });
        return true;
    }
}
