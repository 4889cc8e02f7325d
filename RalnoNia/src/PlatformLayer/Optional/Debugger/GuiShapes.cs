/*
 * Builds icon shapes for playback buttons, each centred near the origin and scaled from one size
 * value. The caller positions and fills the returned shape.
 */
using System;
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Shape helpers for debugger controls.
/// </summary>
public static class GuiShapes
{
  public static SdShape Repeat(float size)
  {
    PgRect bounds = new(-size * 0.5f, -size * 0.5f, size, size);
    bounds = bounds.AlignCenterY(size * 0.8f).AlignTop(size * 0.4f).AlignLeft(size * 0.8f);

    SdShape arrow = SdShape.Line(bounds.BottomLeft, bounds.TopLeft);
    arrow += size * 0.1f;
    arrow += SdShape.Line(bounds.TopLeft, bounds.TopRight) + size * 0.1f;
    arrow += SdShape.EquilateralTriangle(0.7f * size, MathF.PI * 0.5f).Move(bounds.TopRight);
    // Adding a copy rotated half a turn gives two opposite arrows that form a repeat loop.
    return arrow + arrow.Rotate(MathF.PI);
  }

  public static SdShape Play(float size)
  {
    float s2 = size * 0.8f;
    float s = size * 0.1f;
    // For size 10, s2 is 8, giving vertices (-4,-4), (4,0) and (-4,4), a triangle pointing right.
    return SdShape.Triangle(
      new Vector2(-s2 * 0.5f, -s2 * 0.5f),
      new Vector2(s2 * 0.5f, 0),
      new Vector2(-s2 * 0.5f, s2 * 0.5f)
    ) + s;
  }

  public static SdShape Pause(float size)
  {
    // For size 10, each bar is 2.5 wide and centred at ±3, which leaves a 3.5 gap between the
    // inner edges.
    SdShape left = SdShape.Rectangle(size * 0.25f, size * 0.8f)
      .MoveX(-size * 0.3f) + size * 0.15f;

    SdShape right = SdShape.Rectangle(size * 0.25f, size * 0.8f)
      .MoveX(size * 0.3f) + size * 0.15f;

    return left.Union(right);
  }

  public static SdShape StepRight(float size)
  {
    SdShape triangle = SdShape.Triangle(
      new Vector2(-size * 0.5f, -size * 0.5f),
      new Vector2(size * 0.5f, 0),
      new Vector2(-size * 0.5f, size * 0.5f)
    );

    // The bar spans 0.3 to 0.7 of size on x, so it covers the triangle's tip at 0.5.
    SdShape bar = SdShape.Rectangle(size * 0.4f, size)
      .MoveX(size * 0.5f);

    return triangle.Union(bar);
  }
}
