/*
 * Lays out a wrapping row of shortcut hints and draws an anchored tooltip that shows a shortcut's
 * text. The row's minimum height is one item plus vertical padding on both sides: 18 + 7·2 = 32.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static class DebuggerShortcutHints
{
  public const float ItemHeight = 18f;
  public const float PaddingX = 10f;
  public const float PaddingY = 7f;
  public const float Height = ItemHeight + PaddingY * 2f;

  public static LayoutNode Row(Gui gui)
  {
    return gui.Node(Size.Expand(), Size.Fit)
      .MinHeight(Height)
      .FlowX()
      .Wrap()
      .Padding(PaddingX, PaddingY)
      .Gap(PaddingX)
      .ContentAlignY(0.5f);
  }

  public static void DrawTooltip(
    Gui gui,
    string id,
    LayoutNode anchor,
    string shortcut
  )
  {
    using DataAndStateScope tooltipScope = gui.EnterDataAndStateScope(id, 0.2f);
    using DebuggerTooltip.Scope tooltip = DebuggerTooltip.EnterAnchored(
      gui,
      id,
      anchor,
      Size.Fit,
      8f,
      6f,
      6f,
      false
    );

    // The text size reuses PaddingX, which is 10.
    gui.SetTextSize(PaddingX);
    gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
    gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
    gui.DrawText(shortcut);
  }
}
