/*
 * Builds floating debugger popups and the rows drawn inside them. EnterAnchored and EnterAtPointer
 * both go through EnterAt, which opens a per-id data and state scope and fades opacity toward 1.
 * It then creates a node positioned relative to the root and measures it. It offsets the node by a
 * placement result from GetPosition before entering it and drawing the menu background. The
 * returned Scope carries the still-entered state and node scopes, and DrawHeader or DrawTimingRow
 * are meant to be called while it is open. Every placement is finally clamped to keep the popup
 * EdgePadding inside gui.Rect.
 */
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static partial class DebuggerTooltip
{
  /// <summary>
  /// This is the minimum margin kept between a popup and each edge of gui.Rect.
  /// </summary>
  private const float EdgePadding = 8f;
  /// <summary>
  /// This is the vertical distance between the anchor and the popup, used both above and below it.
  /// </summary>
  private const float AnchorOffset = 6f;

  public enum PopupPlacement
  {
    Anchored,
    Pointer,
  }

  public const float PaddingX = 10f;
  public const float PaddingY = 8f;
  public const float Gap = 6f;

  public const float RowHeight = 18f;
  public const float RowPaddingX = 6f;
  public const float RowGap = 6f;
  public const float SwatchSize = 7f;
  public const float TimingValueWidth = 78f;
  public const float PercentWidth = 46f;

  public static Scope EnterAnchored(
    Gui gui,
    string id,
    LayoutNode anchor,
    Size width,
    float paddingX = PaddingX,
    float paddingY = PaddingY,
    float gap = Gap,
    bool flowX = false)
    => EnterAt(gui, id, PopupPlacement.Anchored, anchor.Rect, default, width, paddingX, paddingY, gap, flowX);

  /// <summary>
  /// The offset is added to the current mouse position, and the sum is still clamped to the screen.
  /// </summary>
  public static Scope EnterAtPointer(
    Gui gui,
    string id,
    Size width,
    Vector2 offset,
    float paddingX = PaddingX,
    float paddingY = PaddingY,
    float gap = Gap,
    bool flowX = false)
    => EnterAt(gui, id, PopupPlacement.Pointer, default, gui.Input.MousePosition + offset, width, paddingX, paddingY, gap, flowX);

  private static Scope EnterAt(
    Gui gui,
    string id,
    PopupPlacement placement,
    PgRect anchorRect,
    Vector2 preferredPosition,
    Size width,
    float paddingX,
    float paddingY,
    float gap,
    bool flowX)
  {
    // The id is part of the scope key, so each popup keeps its own opacity; two popups with one id
    // share it.
    DataAndStateScope stateScope = gui.EnterDataAndStateScope($"debugger-tooltip-{id}", gui.State.BaseState);
    gui.SetZIndex(998000);

    // Stored opacity starts at 0 the first time this scope's storage is made. SmoothLerp then
    // moves it toward 1 at rate 24, which gives a fade-in.
    ref float opacity = ref gui.Storage.GetFloat(0f);
    Animations.SmoothLerp(gui, ref opacity, 1f, 24f);

    LayoutNode node = gui
      .Node(width, Size.Fit)
      .PositionRelativeToRoot(0f, 0f)
      .Padding(paddingX, paddingY)
      .Gap(gap);
    node = flowX ? node.FlowX() : node.FlowY();

    // The size is measured before entering, because placement needs it. With the node pinned at
    // root (0,0), the offset acts as an absolute position.
    node.SelfOffset(GetPosition(gui.Rect, placement, anchorRect, preferredPosition, node.ComputeOuterRect().Size));
    EnteredLayoutNodeScope nodeScope = node.Enter();

    gui.SetOpacity(opacity);
    ContextMenu.DrawMenuBackground(gui, node.Rect);

    return new Scope
    {
      StateScope = stateScope,
      NodeScope = nodeScope,
      Node = node,
    };
  }

  /// <summary>
  /// Any placement other than Anchored, meaning Pointer, just clamps the preferred position.
  /// </summary>
  private static Vector2 GetPosition(PgRect constraint, PopupPlacement placement, PgRect anchor, Vector2 preferredPosition, Vector2 popupSize)
    => placement switch
    {
      PopupPlacement.Anchored => GetAnchoredPosition(constraint, anchor, popupSize),
      _ => ClampToRect(preferredPosition, constraint, popupSize),
    };

  /// <summary>
  /// The expanding spacer pushes the value to the row's right end. A null or empty value draws only
  /// the label.
  /// </summary>
  public static void DrawHeader(Gui gui, string label, string? value = null)
  {
    using EnteredLayoutNodeScope node = gui
      .Node(Size.Expand(), RowHeight)
      .FlowX()
      .Gap(RowGap)
      .ContentAlignY(0.5f)
      .Enter();
    
    gui.SetTextSize(11f);
    gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
    gui.DrawText(label);

    if (!string.IsNullOrEmpty(value))
    {
      gui.Node(Size.Expand(), Size.Expand());
      gui.SetTextColor(gui.GetDebuggerColors().textMuted);
      gui.DrawText(value);
    }
  }

  /// <summary>
  /// Draws, left to right: a swatch, the label, an optional note, a spacer, the value right-aligned
  /// in 78 units, and the percent right-aligned in 46 units.
  /// </summary>
  public static void DrawTimingRow(Gui gui, in DebuggerTimingRowArgs args)
  {
    using EnteredLayoutNodeScope node = gui
      .Node(Size.Expand(), RowHeight)
      .FlowX()
      .PaddingX(RowPaddingX)
      .Gap(RowGap)
      .ContentAlignY(0.5f)
      .Enter();

    PgRect rect = gui.CurrentNode.Rect;
    // The highlight is drawn before the contents so it sits behind them.
    if (args.Highlighted)
      Drawing.DrawRect(gui, rect, gui.GetDebuggerColors().rowSelected);

    using (gui.Node(SwatchSize, Size.Expand()).ContentAlign(0.5f).Enter())
    {
      Vector2 center = gui.CurrentNode.Rect.Center;
      // This is a square centered in the swatch column: a center of (100,50) gives the rect
      // (96.5,46.5,7,7).
      PgRect swatch = new(center.X - SwatchSize * 0.5f, center.Y - SwatchSize * 0.5f, SwatchSize, SwatchSize);
      // Disabled rows show the borderStrong colour instead of their own.
      Drawing.DrawRect(gui, swatch, args.Enabled ? args.Color : gui.GetDebuggerColors().borderStrong);
    }

    gui.SetTextSize(PaddingX);
    gui.SetTextColor(args.Enabled ? gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textDisabled);
    gui.DrawText(args.Label);

    if (!string.IsNullOrEmpty(args.Note))
    {
      gui.SetTextColor(gui.GetDebuggerColors().textDisabled);
      gui.DrawText(args.Note);
    }

    gui.Node(Size.Expand(), Size.Expand());

    using (gui.Node(TimingValueWidth, Size.Fit).ContentAlignX(1f).Enter())
    {
      gui.SetTextColor(args.Enabled ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textDisabled);
      gui.DrawText(args.Value);
    }

    using (gui.Node(PercentWidth, Size.Fit).ContentAlignX(1f).Enter())
    {
      gui.SetTextColor(args.Enabled ? gui.GetDebuggerColors().textMuted : gui.GetDebuggerColors().textDisabled);
      gui.DrawText(args.Percent);
    }
  }

  private static Vector2 GetAnchoredPosition(PgRect constraint, PgRect anchor, Vector2 popupSize)
  {
    // The popup is centered horizontally on the anchor before clamping.
    float x = anchor.Center.X - popupSize.X * 0.5f;
    float below = anchor.Bottom + AnchorOffset;
    float above = anchor.Top - AnchorOffset - popupSize.Y;
    bool fitsBelow = below + popupSize.Y <= constraint.Bottom - EdgePadding;
    bool fitsAbove = above >= constraint.Top + EdgePadding;
    // Below is preferred; above is used only when below fails and above fits. Example: with the
    // constraint spanning 0 to 600, an anchor from 540 to 560 and a popup 100 high, below=566 ends
    // at 666 > 592, while above=434 ≥ 8, so y=434. If neither side fits, below is kept and the
    // clamp pulls the popup in.
    float y = fitsBelow || !fitsAbove ? below : above;
    return ClampToRect(new Vector2(x, y), constraint, popupSize);
  }

  private static Vector2 ClampToRect(Vector2 position, PgRect constraint, Vector2 popupSize)
  {
    float minX = constraint.Left + EdgePadding;
    float minY = constraint.Top + EdgePadding;
    // Max keeps the upper bound at or above the lower one, so an oversized popup is pinned to the
    // left or top margin. Example: a constraint from 0 to 300 with a popup 400 wide gives max(8,
    // -108)=8, so x=8.
    float maxX = PgMath.Max(minX, constraint.Right - popupSize.X - EdgePadding);
    float maxY = PgMath.Max(minY, constraint.Bottom - popupSize.Y - EdgePadding);
    return new Vector2(PgMath.Clamp(position.X, minX, maxX), PgMath.Clamp(position.Y, minY, maxY));
  }
}
