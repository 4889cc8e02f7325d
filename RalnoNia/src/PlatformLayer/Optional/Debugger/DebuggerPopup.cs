/*
 * Keeps open/closed state for a popup that the caller stores and drives every frame. Open records
 * the mouse position and flags the opening frame. TryEnter then runs each frame: it lays out a
 * node at that point, clips it, raises it above other content and returns the entered scopes. A
 * left or right press outside the node closes the popup. That check is skipped on the opening
 * frame, so the click that opened the popup does not close it straight away.
 */
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Small state holder for a retained ephemeral popup owned by a single parent.
/// </summary>
/// <remarks>
/// This intentionally does not reserve RalnoNia's global popup layer/state. The caller owns scope
/// lifetime and must dispose <see cref="DebuggerPopupScope"/> in a using block.
/// </remarks>
public struct DebuggerPopup
{
  public bool IsOpenValue;
  
  // Whether this was opened this frame - used to detect initial click outside triggering close
  public bool JustOpened;

  public bool UseAnchorRect;
  public Vector2 OpenScreenPosition;
  public PgRect OpenAnchorRect;

  public bool IsOpen => IsOpenValue;

  public void Open(Gui gui)
  {
    IsOpenValue = true;
    JustOpened = true;
    UseAnchorRect = false;
    OpenScreenPosition = gui.InputSystem.UntransformedMousePosition;
  }

  public void Close()
  {
    IsOpenValue = false;
  }

  public bool TryEnter(
    Gui gui,
    in DebuggerPopupEnterArgs enterArgs,
    out DebuggerPopupScope scope
  )
  {
    // When the popup is closed, nothing is entered and the returned scope is default. Clearing
    // JustOpened here also keeps a stale flag from persisting.
    if (!IsOpenValue)
    {
      scope = default;
      JustOpened = false;
      return false;
    }
    
    DataAndStateScope stateScope = gui.EnterDataAndStateScope(enterArgs.Id);

    PopupPlacement placement = UseAnchorRect
      ? PopupPlacement.AtRect(OpenAnchorRect)
      : PopupPlacement.AtPoint(OpenScreenPosition);

    LayoutNode node = gui.Node()
      .Width(enterArgs.Width)
      .Height(enterArgs.Height)
      .Padding(enterArgs.Padding);

    // A MaxHeight of zero or less means no height cap.
    if (enterArgs.MaxHeight > 0f)
    {
      node.MaxHeight(enterArgs.MaxHeight);
    }

    placement.Position(node, gui.Rect, placement.ResolveAnchorRect(gui, OpenScreenPosition));

    EnteredLayoutNodeScope nodeScope = node.Enter();
    gui.SetClipRect(gui.Rect, true);
    // The very high z-index draws the popup above the rest of the UI without using the global
    // popup layer.
    gui.SetZIndex(999999);

    // On the opening frame the press check is skipped, because the press that triggered Open is
    // still reported as a mouse-down.
    if (!JustOpened)
    {
      if (gui.Input.OnMouseDown(MouseButtons.Left) ||
          gui.Input.OnMouseDown(MouseButtons.Right))
      {
        if (!node.Rect.Contains(gui.Input.MousePosition))
        {
          IsOpenValue = false;
          // Both scopes are disposed in reverse order of entry, so nothing stays entered when the
          // method returns false.
          nodeScope.Dispose();
          stateScope.Dispose();
          scope = default;
          return false;
        }
      }
    }
    
    // Clear JustOpened after first frame
    JustOpened = false;

    scope = new DebuggerPopupScope
    {
      NodeScope = nodeScope,
      StateScope = stateScope,
      Node = node
    };

    return true;
  }
}
