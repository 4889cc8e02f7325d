/*
 * Draws a horizontal bar filled from left to right with coloured segments, each sized by its share
 * of a total value. Draw paints the background, then walks the segments while carrying two running
 * fractions of the bar width: the cumulative target end and the end already drawn. Each segment's
 * end can be eased toward its target across frames. The child node for a segment gets the width
 * between the previous drawn end and its own.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public readonly struct DebuggerTimingBarSegment(
  double value,
  PgColor color
)
{
  public readonly double Value = value;
  public readonly PgColor Color = color;
}

public static class DebuggerTimingBar
{
  public static void Draw(
    Gui gui,
    in DebuggerTimingBarArgs args
  )
  {
    LayoutNode barNode = args.BarNode.FlowX();
    using EnteredLayoutNodeScope barLayout = barNode.Enter();

    PgRect barRect = barNode.Rect;
    Drawing.DrawRect(gui, barRect, args.BackgroundColor);

    // A zero-size bar draws only its background and touches no scopes or stored values.
    if (barRect.Width <= 0f || barRect.Height <= 0f)
    {
      return;
    }

    using DataScopeScope id = gui.EnterDataScope(args.ScopeId);
    using StateScope state = gui.EnterStateScope();

    gui.SetClipRect(barRect, false);

    bool animate = !args.DisableAnimation;
    // A speed of zero or less falls back to 22.
    float speed = args.AnimationSpeed <= 0f
      ? 22f
      : args.AnimationSpeed;

    float targetEnd = 0f;
    float animatedEnd = 0f;
    for (int i = 0; i < args.Segments.Length; i++)
    {
      DrawSegment(
        gui,
        barNode,
        ref targetEnd,
        ref animatedEnd,
        args.TotalValue,
        args.Segments[i],
        animate,
        speed
      );
    }
  }

  private static void DrawSegment(
    Gui gui,
    LayoutNode barNode,
    ref float targetEnd,
    ref float animatedEnd,
    double totalValue,
    DebuggerTimingBarSegment segment,
    bool animate,
    float animationSpeed
  )
  {
    float segmentPercent = GetSegmentPercent(segment.Value, totalValue);
    // The clamp caps the running end at the full bar. For example, with a total of 10 and segments
    // of 6 and 6, the ends are 0.6 and then 1.0, so the second segment gets 0.4.
    targetEnd = PgMath.Clamp(targetEnd + segmentPercent, 0f, 1f);

    float displayedEnd;
    if (animate)
    {
      // The smoothed end lives in gui storage so the easing carries over between frames. It is
      // clamped back into 0 to 1 after the lerp.
      ref float smoothedEnd = ref gui.Storage.GetFloat(targetEnd);
      Animations.SmoothLerp(gui, ref smoothedEnd, targetEnd, animationSpeed);
      smoothedEnd = PgMath.Clamp(smoothedEnd, 0f, 1f);
      displayedEnd = smoothedEnd;
    }
    else
    {
      displayedEnd = targetEnd;
    }

    // If an earlier segment's eased end is ahead of this one, the width is zero rather than
    // negative, and animatedEnd never moves backward.
    float width = PgMath.Max(0f, displayedEnd - animatedEnd);
    animatedEnd = PgMath.Max(animatedEnd, displayedEnd);

    using EnteredLayoutNodeScope segmentLayout = gui.Node(
        Size.PercentOf(barNode, width),
        Size.Expand()
      )
      .Enter();

    if (gui.CurrentNode.Rect.Width > 0.01f)
    {
      Drawing.DrawRect(gui, gui.CurrentNode.Rect, segment.Color);
    }
  }

  /// <summary>
  /// A non-positive value or total yields 0. Otherwise the ratio is clamped to 0 to 1, so one
  /// segment never exceeds the whole bar.
  /// </summary>
  private static float GetSegmentPercent(double value, double totalValue)
  {
    if (value <= 0d || totalValue <= 0d)
    {
      return 0f;
    }

    return PgMath.Clamp((float)(value / totalValue), 0f, 1f);
  }
}
