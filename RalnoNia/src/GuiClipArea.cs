/*
 * The clip state a Gui draws and hit-tests under. ClipRect is in screen space, InverseClipRect is
 * the same area brought back into the local space of the transform it was set under (for culling
 * local rects), RawClipRect is the rect as it was given. ClipShape, when set, further limits the
 * area to where the shape's signed distance is not positive, in local coordinates.
 * Unless overrideClip is set, a new clip only narrows the current one.
 */
using System.Numerics;
using RalnoNia.Text;

namespace RalnoNia;

public unsafe struct GuiClipArea : IEquatable<GuiClipArea>
{
    public PgRect ClipRect;
    public PgRect InverseClipRect;
    public PgRect RawClipRect;
    public SdShapeData* ClipShape;

    public static GuiClipArea FromRect(PgRect clipRect, in GuiTransform transform, in GuiClipArea current, bool overrideClip)
    {
        GuiClipArea area = default;
        area.RawClipRect = clipRect;
        area.ClipRect = PgRect.Transform(clipRect, transform.Transform);
        if (!overrideClip)
        {
            area.ClipRect = area.ClipRect.ClipTo(current.ClipRect);
            area.ClipShape = current.ClipShape;
        }
        area.InverseClipRect = PgRect.Transform(area.ClipRect, transform.TransformInverse);
        return area;
    }

    /// <summary>The shape is centred on <paramref name="position"/>, as shapes are drawn.</summary>
    public static GuiClipArea FromShape(Vector2 position, SdShape shape, in GuiTransform transform, in GuiClipArea current, bool overrideClip)
    {
        var moved = shape.Move(position);
        var area = FromRect(TextLayout.GetBounds(moved), transform, current, overrideClip);
        area.ClipShape = moved.DataPtr;
        return area;
    }

    public readonly bool Equals(GuiClipArea other) => ClipRect == other.ClipRect && InverseClipRect == other.InverseClipRect &&
                                                      RawClipRect == other.RawClipRect && ClipShape == other.ClipShape;
    public override readonly bool Equals(object? obj) => obj is GuiClipArea other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(ClipRect, RawClipRect, (nint)ClipShape);
    public static bool operator ==(GuiClipArea a, GuiClipArea b) => a.Equals(b);
    public static bool operator !=(GuiClipArea a, GuiClipArea b) => !a.Equals(b);
}
