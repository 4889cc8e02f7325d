/*
 * Keeps an ordered list of side panels and which one is open, and draws them as a vertical icon
 * bar plus the open panel's body. DrawBar lays out one icon per entry, lets the user drag icons to
 * reorder them and toggles the open panel on click; it returns the open icon's rect. That rect is
 * meant to be passed to DrawActivePanel as the tab, so the panel body and its tab are drawn as one
 * joined shape. Every change to the open panel or to the order sets a dirty flag, which
 * PollChanges reads and clears.
 */
using System.Collections.Generic;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Chrome;

/// <summary>
/// Key is the entry's identity for its data scope and for the reorder state, so it stays with its
/// panel when Entries is reordered.
/// </summary>
internal sealed class SidePanelEntry
{
    public required int Key;
    public required IPanel Panel;
}

internal sealed class Sidebar
{
    readonly IXDATOR.Ui.Host.ManagedGui _managedGui;

    public ResizableSplitState SplitState = new ResizableSplitState(0.25f);
    public List<SidePanelEntry> Entries;
    public IPanel? Active;

    /// <summary>
    /// Set when the open panel changes, when a reorder is dropped, or when the panel is minimized;
    /// cleared only by PollChanges.
    /// </summary>
    public bool Dirty;
    public bool HasFocus;

    DragReorder<int> _reorder = new DragReorder<int>() { Vertical = true };

    public Sidebar(ClientState clientState)
    {
        _managedGui = clientState.ManagedGui;

        Entries =
        [
            new SidePanelEntry { Key = 0, Panel = new BookmarkPanel(clientState) },
            new SidePanelEntry { Key = 1, Panel = new SearchPanel(clientState) },
        ];
        Active = Entries[0].Panel;
    }

    /// <summary>
    /// Returns the flag and clears it, so each change is reported to one caller once.
    /// </summary>
    public bool PollChanges()
    {
        bool dirty = Dirty;
        Dirty = false;
        return dirty;
    }

    /// <summary>
    /// The result is the open item's drag rect while it is being dragged, otherwise its slot; it
    /// stays an empty rect when no panel is open.
    /// </summary>
    public PgRect DrawBar(Gui gui)
    {
        var result = new PgRect();
        using (gui.Node().Padding(10).PaddingLeft(5).PaddingTop(30).PaddingRight(0).Gap(0).Height(Size.Expand()).Enter())
        {
            var viewport = gui.CurrentNode.ComputeInnerRect();

            // Resolve every item's slot first, so a drag-swap can compare against
            // the slots of this frame.
            var slots = gui.Storage.Scratch.PushArray<PgRect>(Entries.Count);
            for (int i = 0; i < Entries.Count; i++)
            {
                var entry = Entries[i];
                using (gui.EnterDataScope(entry.Key))
                    slots[i] = DrawItem(gui, entry, viewport);

                if (ReferenceEquals(entry.Panel, Active))
                    result = _reorder.IsDragging(entry.Key) ? _reorder.Rect : slots[i];
            }

            // The dragged rect is compared against the neighbouring slots; swapping
            // one slot at a time lets the other items ease past.
            var dragged = _reorder.Dragged;
            if (dragged is { } key)
            {
                // The index is looked up by key each frame because earlier swaps may have moved
                // the dragged entry.
                int currentIndex = Entries.FindIndex(x => x.Key == key);
                DragReorder.TrySwap(Entries, currentIndex, _reorder.Rect, slots.AsSpan(), out _);
            }
            // Report changes only when the user drops, not while the panel is being reordered
            if (_reorder.Dropped)
            {
                _reorder.Dropped = false;
                Dirty = true;
            }

            gui.Node().Height(Size.Expand());
        }
        return result;
    }

    PgRect DrawItem(Gui gui, SidePanelEntry entry, PgRect viewport)
    {
        var panel = entry.Panel;
        var node = gui.Node(40f).ContentAlign(0.5f);
        using (node.Enter())
        {
            // The active item is drawn above the others.
            gui.SetZIndex(gui.State.ZIndex + (ReferenceEquals(panel, Active) ? 3 : 1));

            var interactable = gui.CurrentNode.GetInteractable();
            bool isDragging = _reorder.Handle(gui, interactable, node, entry.Key, viewport);

            // While a reorder is animating, the items not being dragged ease into their slots.
            gui.AnimateNode(gui.CurrentNode, _reorder.IsAnimating(gui) && !isDragging, 22f);

            // Changes are deferred to after the frame so Active stays the same for the rest of
            // this frame's drawing; clicking the open item closes it, unless it is being dragged.
            if (interactable.OnClick(MouseButtons.Left))
            {
                if (!ReferenceEquals(Active, panel))
                    _managedGui.RunAfterFrame(() => { Active = panel; Dirty = true; });
                else if (!isDragging)
                    _managedGui.RunAfterFrame(() => { Active = null; Dirty = true; });
            }
            if (interactable.OnHover() && !ReferenceEquals(panel, Active))
                gui.DrawSdRect(gui.CurrentNode.Rect.Expand(-4f), 6f).SolidColor(Colors.Gray12);

            gui.DrawIcon(panel.GetIcon(), 25);
        }
        return _reorder.LiftOut(gui, node, entry.Key);
    }

    public void DrawActivePanel(Gui gui, PgRect activeTab, bool focused)
    {
        using var _1 = gui.EnterDataAndStateScope("side");
        using var _2 = gui.Node(Size.Expand()).PaddingBottom(10).Enter();

        gui.SetZIndex(gui.State.ZIndex + 2);
        using var _3 = gui.Node(Size.Expand()).Enter();
        // The tab is rounded on only two of its corners, and the smooth union with a radius of 10
        // blends it into the body so both are drawn as one island.
        var tabShape = SdShape.RectangleRounded(activeTab.Size, 10, 0, 0, 10).Move(activeTab.Center);
        var mainShape = SdShape.RectangleRounded(gui.CurrentNode.Rect.Size, 10).Move(gui.CurrentNode.Rect.Center);
        var shape = mainShape.UnionSmooth(tabShape, 10);
        UiIslandDrawing.DrawUiIsland(gui, shape);

        using (gui.Node(Size.Expand(), 35).FlowX().Padding(10).Enter())
        {
            gui.SetClipRect(gui.CurrentNode.Rect);
            if (Active != null)
            {
                gui.SetTextFont(Fonts.FontSemiBold);
                gui.SetTextSize(15);
                gui.DrawText(Active.GetTitle());
            }
            using (gui.Node().Width(Size.Expand()).FlowX().ContentAlignX(1).Enter())
            {
                if (gui.IconButton(Icons.Minus, size: 22))
                {
                    // The minus button closes the panel at once, not after the frame as clicks on
                    // the bar do.
                    Active = null;
                    Dirty = true;
                }
            }
        }

        PanelHost.Draw(gui, Active, focused, true);
    }
}
