/*
 * Opens a popup beside an anchor node, with the context-menu background and closing on an outside
 * press or Escape.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Dropdown popup shell styled as a line-aligned debugger context menu.
/// </summary>
public static class DebuggerDropdown
{
  public const float AnchorGap = 6f;
  public const float Padding = 5f;
  public const float MaxListHeight = 260f;

  public static PopupScope Enter(
    Gui gui,
    Popup popup,
    LayoutNode anchor,
    Size width,
    Size height
  )
  {
    PgRect anchorRect = anchor.Rect;
    // The placement rect extends the anchor by AnchorGap above and below, so the popup sits 6
    // units clear of the anchor's edge.
    PopupPlacement placement = PopupPlacement.AtRect(
      new PgRect(
        anchorRect.X,
        anchorRect.Y - AnchorGap,
        anchorRect.Width,
        anchorRect.Height + AnchorGap * 2f
      )
    );

    PopupScope scope = popup.Enter(
      placement,
      width,
      height,
      PopupBehavior.CloseOnClickOutside |
      PopupBehavior.CloseOnEscape
    );
    // Sets a minimum width so the popup is never narrower than its anchor.
    scope.Node.MinWidth(Size.PercentOf(anchor, 1f));
    ContextMenu.DrawMenuBackground(gui, scope.Node.Rect);
    return scope;
  }
}
