/*
 * Turns a thin node between two panes into a divider that can be dragged or moved with arrow keys,
 * and computes a new left-pane width. The caller lays the node out with Node, then calls Draw with
 * the current width. Draw returns true with a new width only when input moves it by more than
 * 0.01, and then requests another pass. Both pane minimums are honoured where the container is
 * wide enough.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Two-pane vertical splitter styled as a low-contrast dock divider.
/// </summary>
public static class DebuggerVerticalSplitter
{
  public const float Width = 8f;
  private const float KeyboardStep = 16f;

  public static LayoutNode Node(Gui gui)
  {
    return gui.Node(Width, Size.Expand());
  }

  public static bool Draw(
    Gui gui,
    LayoutNode splitter,
    string scopeId,
    PgRect containerRect,
    float currentLeftWidth,
    float minLeftWidth,
    float minRightWidth,
    out float leftWidth
  )
  {
    using DataScopeScope id = gui.EnterDataScope(scopeId);

    Interactable splitterInput = gui
      .GetInteractable(splitter)
      .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
    splitterInput.IgnorePropagation();

    bool dragging = splitterInput.OnDrag(out DragArgs drag);
    bool hovered = splitterInput.OnHover();
    bool changedByPointer = dragging;
    // The divider is highlighted and shows the resize cursor while hovered, dragged or focused
    // through navigation.
    bool active = hovered || dragging || splitterInput.HasFocus(FocusReason.Navigation);
    if (active)
    {
      gui.State.Cursor = PgCursor.ResizeWE;
    }

    using (EnteredLayoutNodeScope visualLayout = splitter.Enter())
    {
      PgRect dividerRect = new(
        splitter.Rect.Center.X - 0.5f,
        splitter.Rect.Top,
        1f,
        splitter.Rect.Height
      );
      Drawing.DrawRect(
        gui,
        dividerRect,
        active
          ? gui.GetDebuggerColors().textMuted
          : gui.GetDebuggerColors().borderStrong
      );
    }

    // Without a drag, the position starts from the current centre, so each arrow press moves it 16
    // from where it is.
    float nextSplitterX = dragging
      ? drag.CurrentDragPosition.X
      : splitter.Rect.Center.X;
    bool changedByKeyboard = false;

    if (splitterInput.HasFocus())
    {
      if (splitterInput.OnKeyDownWithRepeat(Key.ArrowLeft))
      {
        nextSplitterX -= KeyboardStep;
        changedByKeyboard = true;
      }

      if (splitterInput.OnKeyDownWithRepeat(Key.ArrowRight))
      {
        nextSplitterX += KeyboardStep;
        changedByKeyboard = true;
      }
    }

    // With no pointer or key input, the current width is returned unchanged.
    leftWidth = currentLeftWidth;
    if (!changedByPointer && !changedByKeyboard)
    {
      return false;
    }

    float availableWidth = PgMath.Max(
      0f,
      containerRect.Width - Width
    );
    // Example: a 300-wide container leaves 292; with both minimums at 100, the left pane is
    // limited to 100..192. With a 150-wide container, 142 remains and the range collapses to 100,
    // so the left minimum takes priority.
    float effectiveMinLeft = PgMath.Min(minLeftWidth, availableWidth);
    float maxLeftWidth = PgMath.Max(
      effectiveMinLeft,
      availableWidth - minRightWidth
    );
    // The left width is the splitter centre minus the container's left edge and half the splitter
    // width. For example, a drag to x 200 with the container at 0 gives 196 before clamping.
    leftWidth = PgMath.Clamp(
      nextSplitterX - containerRect.Left - Width * 0.5f,
      effectiveMinLeft,
      maxLeftWidth
    );

    // Changes of 0.01 or less count as no change and request no pass.
    if (PgMath.Abs(leftWidth - currentLeftWidth) <= 0.01f)
    {
      return false;
    }

    gui.RequestPass("Debugger split resized", true);
    return true;
  }
}
