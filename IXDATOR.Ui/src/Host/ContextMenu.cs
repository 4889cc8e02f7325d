using System.Numerics;
using RalnoNia;
using IXDATOR.Data;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.Model;
using IXDATOR.Ui.Controls;
using PerfTrace = IXDATOR.Data.PerfTrace;

namespace IXDATOR.Ui.Host;

/// <summary>
/// The host-wide context menu, drawn once per frame as an overlay popup
/// at the mouse position. Each entry is a plain <see cref="ContextMenuEntry"/> - the
/// generic path for any UI add-on code: a list of entries the drawing logic opens via
/// <see cref="ManagedGui.ContextMenu"/>.
/// All contextual "what can be done here" lives in one place and thus stays updated.
/// </summary>
internal sealed class ContextMenu(ManagedGui managedGui)
{
    /// <summary>The open menu's entries; empty when closed - this assignment is what closes
    /// the popup.</summary>
    private ContextMenuEntry[] _entries = [];
    
    private Vector2 _position;
    
    private bool _shouldOpen;

    /// <summary>
    /// Opens the menu with entries at the mouse position; the popup itself opens on the
    /// next <see cref="Draw"/>.
    /// </summary>
    public void Open(Gui gui, ContextMenuEntry[] entries)
    {
        _shouldOpen = true;
        _entries = entries;
        // The window's point: the menu is drawn outside the transform (a scroll view's, a popup's) it is opened in.
        _position = gui.InputSystem.UntransformedMousePosition;
    }

    public void Draw(Gui gui)
    {
        using var _ = PerfTrace.Systrace.BeginEvent("DrawContextMenu");
        using var __ = gui.EnterDataScope("contextMenu");
        if (_entries.Length == 0) return;
        
        if (gui.Input.OnMouseDown(MouseButtons.Right))
        {
            // Right-click to close
            _entries = [];
            return;
        }
        
        var popup = gui.GetPopup();
        if (_shouldOpen)
        {
            popup.Open();
            _shouldOpen = false;
        }
        
        var anyClickedAction = false;
        using (popup.Enter(PopupPlacement.AtPoint(_position), Size.Fit, Size.Fit, PopupBehavior.CloseOnEscape | PopupBehavior.CloseOnClickOutside))
        {
            // fixed min width so short entries get a consistent menu,
            // without capping long entries (a long title just makes its row wider)
            gui.CurrentNode.MinWidth(200);
            
            gui.DrawPopupBackgroundBorderAndShadow(gui.CurrentNode);
            using (gui.Node().Width(Size.Expand()).Padding(12,12,8,8).Enter())
            {
                for (var i = 0; i < _entries.Length; i++)
                {
                    var entry = _entries[i];
                    gui.SetDataScope((TagId)i);
                    if (entry.IsSeparator)
                    {
                        using (gui.Node().Height(1).Width(Size.Expand()).Margin(0, 0, 4, 4).Enter())
                        {
                            gui.DrawBackgroundRect(Colors.Gray11);
                        }
                        continue;
                    }

                    using var _3 =
                        gui.Node().FlowX().Gap(10).Padding(8, 5).Width(Size.Expand()).ContentAlignY(.5f).Enter();
                    var interactable = (gui.CurrentNode).GetInteractable();
                    var isHovered = interactable.OnHover() || interactable.OnChildAny(Interactions.Hover);

                    if (entry.Disabled)
                    {
                        gui.SetTextColor(Colors.Gray8);
                        if (entry.DisabledReason != null)
                            gui.AddTooltip(gui.CurrentNode, new Tooltip(entry.DisabledReason, default));
                    }
                    else
                    {
                        if (entry.Color is { } fontColor)
                            gui.SetTextColor(fontColor);
                        
                        if (isHovered)
                            gui.DrawSdBackgroundRect(4).SolidColor(Colors.Blue11);

                        if (interactable.OnClick(MouseButtons.Left))
                        {
                            anyClickedAction = true;
                            // Defer execute to after frame: executing now would fire this
                            // popup's AutoClose at a mid-frame position, while the atom
                            // table and host drawing state are mutated.
                            managedGui.RunAfterFrame(entry.Execute);
                        }
                    }

                    Icons.DrawIcon(gui, entry.Icon ?? Icons.Default, 12, null);
                    gui.DrawText(entry.Title);
                    gui.Node(Size.Expand(), Size.Fit);
                    gui.DrawShortcut(entry.Shortcut);

                    // Pin toggle - the entry's own command key is what gets pinned, scoped per
                    // entry kind.
                    if (entry.CommandKey is { } commandKey && entry.PinScope is { } pinScope)
                        DrawPinToggle(gui, pinScope, commandKey, isHovered);
                }
            }
        }
        
        /* close logic:
         * if any action is clicked, or the popup closed on its own,
         * the menu closes by setting the entries to empty.
         */
        if (anyClickedAction || !popup.IsOpen())
        {
            _entries = [];
        }
    }
    
    private static void DrawPinToggle(Gui gui, string pinScope, string commandKey, bool rowIsHovered)
    {
        var pinned = PinnedCommands.IsPinned(pinScope, commandKey);
        if (!pinned && !rowIsHovered)
            return;

        var pinNode = Icons.DrawIcon(gui, Icons.Pin, 12, pinned ? Colors.Blue2 : Colors.Gray8);
        var interactable = (pinNode).GetInteractable();
        gui.AddTooltip((pinNode), new Tooltip(pinned ? "Unpin" : "Pin"));
        if (interactable.OnHover())
            gui.SetCursor(PgCursor.Hand);
        if (interactable.OnClick(MouseButtons.Left))
            PinnedCommands.Toggle(pinScope, commandKey);
    }
}
