/*
 * Lays out text into bands stacked along a cross axis, either inside a fixed-width column or
 * inside a shape built as a tree of signed distance functions. Each layout routine keeps a running
 * cross-axis position, offers the cursor a band there, and moves the position to the end of each
 * band the cursor accepts. For shapes, HorizontalScan samples the distance along each band's
 * center line and turns sign changes into advance-axis segments. Sample and GetBounds walk the
 * shape tree recursively, with negative distances meaning inside. LayoutRectangular and
 * LayoutInsideSdf call FinalizeAlignment once band placement stops.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RalnoNia.Text;

public static class TextLayout
{
    /// <summary>
    /// Places bands with no cross-axis limit, so only the cursor finishing or refusing a band stops
    /// it, then finalizes alignment against the given width and an unbounded height.
    /// </summary>
    public static void LayoutRectangular(ref TextLayoutCursor cursor, float maxAdvance)
    {
        LayoutRectangularBreak(ref cursor, maxAdvance, float.MaxValue);
        cursor.FinalizeAlignment(new LayoutConstraint
        {
            MaxAdvance = maxAdvance,
            MaxCross = float.MaxValue,
        });
    }

    /// <summary>
    /// Places full-width bands from cross position 0 until the cursor is done, the next band would
    /// start at or past crossLimit, or the cursor refuses a band. It records on the cursor's output
    /// whether all content was placed and where it stopped. It does not finalize alignment itself.
    /// </summary>
    public static unsafe void LayoutRectangularBreak(
        ref TextLayoutCursor cursor,
        float maxAdvance,
        float crossLimit)
    {
        // Every band gets this same single span from 0 to maxAdvance, so each line has the full
        // column width.
        BandRange segment = new BandRange(0.0f, maxAdvance);
        // The view points at a stack local, so it is only valid inside this method.
        View<BandRange> span = new View<BandRange>(&segment, 1);

        float currentY = 0.0f;
        // The limit is checked before a band is placed, so a band that starts just below
        // crossLimit may still extend past it.
        while (!cursor.IsDone() && currentY < crossLimit)
        {
            if (!cursor.TryAdvanceBand(span, currentY, out Band band))
            {
                break;
            }
            // The next band starts where this one ends; for example, a band at 10 with extent 14
            // moves the position to 24.
            currentY = band.CrossAxisPosition + band.CrossAxisExtent;
        }

        bool isComplete = cursor.IsDone();
        cursor.Output->IsComplete = isComplete;
        // On completion the stop position is reported as float.MaxValue rather than the end of the
        // last band.
        cursor.Output->LastPumpedCrossAxis = isComplete ? float.MaxValue : currentY;
    }

    public static unsafe void LayoutInsideSdf(
        ref TextLayoutCursor cursor,
        SdShape shape,
        float scanStride = 1.0f)
    {
        // There is room for up to 8 scanned segments, but only the first is offered to the cursor
        // below.
        BandRange* segments = stackalloc BandRange[8];
        View<BandRange> outSegments = new View<BandRange>(segments, 8);

        // Scanning starts at the top edge of the shape's bounding box, in the shape's local
        // coordinates.
        PgRect bounds = GetBounds(shape);
        float currentY = bounds.Top;

        while (!cursor.IsDone())
        {
            // The band height is peeked before committing, so the strip scanned matches the band
            // the cursor will place.
            float bandHeight = cursor.PeekBandHeight();
            if (bandHeight <= 0.0f)
            {
                // A non-positive height is replaced by 1 so that the empty-strip step below always
                // moves down.
                bandHeight = 1.0f;
            }

            int segmentCount = HorizontalScan(shape, currentY, bandHeight, outSegments, scanStride);
            if (segmentCount == 0)
            {
                // An empty strip is skipped by one band height. For example, with top 0, height
                // 12, bottom 30 and nothing found, the loop tries 0, 12 and 24, then reaches 36
                // and stops.
                currentY += bandHeight;
                if (currentY > bounds.Bottom)
                {
                    break;
                }
                continue;
            }

            // Only the leftmost segment is offered, so a band holds a single run of text even
            // where the shape splits the line into several spans.
            View<BandRange> advanceSpan = new View<BandRange>(segments, 1);
            if (!cursor.TryAdvanceBand(advanceSpan, currentY, out Band band))
            {
                break;
            }

            currentY = band.CrossAxisPosition + band.CrossAxisExtent;
        }

        // Alignment uses the bounding box's size, not the width of the individual spans.
        cursor.FinalizeAlignment(new LayoutConstraint
        {
            MaxAdvance = bounds.Width,
            MaxCross = bounds.Height,
        });
    }

    /// <summary>
    /// A shape with no data reads as infinitely far outside at every point.
    /// </summary>
    public static unsafe float Sample(SdShape shape, Vector2 p)
    {
        if (shape.DataPtr == null)
        {
            return float.MaxValue;
        }

        return Sample(shape.DataPtr, p);
    }

    /// <summary>
    /// A shape with no data has an empty box at the origin.
    /// </summary>
    public static unsafe PgRect GetBounds(SdShape shape)
    {
        if (shape.DataPtr == null)
        {
            return new PgRect(0.0f, 0.0f, 0.0f, 0.0f);
        }

        return GetBounds(shape.DataPtr);
    }

    /// <summary>
    /// Walks a horizontal line through the band's vertical center from the left to the right bound
    /// in scanStride steps. It refines each inside/outside change by bisection and writes the
    /// inside spans to outSegments. It returns how many spans were written. Spans beyond the view's
    /// capacity are dropped, but scanning continues to the right bound.
    /// </summary>
    public static unsafe int HorizontalScan(
        SdShape shape,
        float crossPos,
        float crossExtent,
        View<BandRange> outSegments,
        float scanStride)
    {
        if (shape.DataPtr == null)
        {
            return 0;
        }

        if (outSegments.Count <= 0)
        {
            return 0;
        }

        if (scanStride <= 0.0f)
        {
            scanStride = 1.0f;
        }

        PgRect bounds = GetBounds(shape);
        // The center line is used; for example, crossPos 10 with extent 20 scans at y = 20.
        float scanCenterY = crossPos + crossExtent * 0.5f;

        if (scanCenterY < bounds.Top || scanCenterY > bounds.Bottom)
        {
            return 0;
        }

        int count = 0;
        bool inside = false;
        float segmentStart = 0.0f;

        float x = bounds.Left;
        float endX = bounds.Right;

        Vector2 p = new Vector2(x, scanCenterY);
        float prevDist = Sample(shape, p);

        // If the left bound is already inside, a span opens there without bisection.
        bool isInside = prevDist < 0.0f;
        if (isInside)
        {
            inside = true;
            segmentStart = x;
        }

        float prevX = x;

        // Sampling stops at the last step that does not pass endX, so a crossing in a final
        // partial step closer than one stride to the edge can be missed.
        for (x += scanStride; x <= endX; x += scanStride)
        {
            p.X = x;
            float dist = Sample(shape, p);
            bool nextInside = dist < 0.0f;

            if (nextInside != isInside)
            {
                float a = prevX;
                float b = x;
                float fa = prevDist;
                // Twelve halvings narrow the bracket to stride / 4096; a stride of 1 locates the
                // edge to within about 0.00024.
                for (int j = 0; j < 12; j++)
                {
                    float mid = (a + b) * 0.5f;
                    p.X = mid;
                    float fm = Sample(shape, p);
                    // The end whose sign matches fa moves, so the sign change always stays between
                    // a and b.
                    if ((fm < 0.0f) == (fa < 0.0f))
                    {
                        a = mid;
                        fa = fm;
                    }
                    else
                    {
                        b = mid;
                    }
                }
                float intersection = (a + b) * 0.5f;

                if (nextInside)
                {
                    inside = true;
                    segmentStart = intersection;
                }
                else
                {
                    // Leaving the shape closes the open span at the refined crossing.
                    if (inside && count < outSegments.Count)
                    {
                        outSegments[count].AdvanceStart = segmentStart;
                        outSegments[count].AdvanceEnd = intersection;
                        ++count;
                    }
                    inside = false;
                }
            }

            prevDist = dist;
            isInside = nextInside;
            prevX = x;
        }

        // A span still open at the right bound is closed at endX.
        if (inside && count < outSegments.Count)
        {
            outSegments[count].AdvanceStart = segmentStart;
            outSegments[count].AdvanceEnd = endX;
            ++count;
        }

        return count;
    }

    /// <summary>
    /// Returns the signed distance from p to the shape, negative inside, recursing through child
    /// pointers for combinators and transforms. Primitives are centered on the origin or, for
    /// triangles, given by their corner points.
    /// </summary>
    private static unsafe float Sample(SdShapeData* data, Vector2 p)
    {
        SdfShapeType type = data->ShapeType;
        switch (type)
        {
            case SdfShapeType.Circle:
            {
                return p.Length() - data->CircleData.Radius;
            }
            case SdfShapeType.Rectangle:
            {
                float bx = data->RectangleData.Width * 0.5f;
                float by = data->RectangleData.Height * 0.5f;
                // The point is folded into the first quadrant and d is its offset from the corner.
                // For width 4 and height 2, p = (3, 0) gives d = (1, -1) and distance 1.
                Vector2 d = new Vector2(PgMath.Abs(p.X) - bx, PgMath.Abs(p.Y) - by);
                Vector2 outside = new Vector2(PgMath.Max(d.X, 0.0f), PgMath.Max(d.Y, 0.0f));
                return outside.Length() + PgMath.Min(PgMath.Max(d.X, d.Y), 0.0f);
            }
            case SdfShapeType.RectangleRounded:
            {
                float bx = data->RectangleRoundedData.Width * 0.5f;
                float by = data->RectangleRoundedData.Height * 0.5f;
                // Each quadrant uses its own corner radius, so the corners can differ in
                // roundness.
                float r = SelectRoundedCornerRadius(p, data);
                Vector2 d = new Vector2(PgMath.Abs(p.X) - bx + r, PgMath.Abs(p.Y) - by + r);
                Vector2 outside = new Vector2(PgMath.Max(d.X, 0.0f), PgMath.Max(d.Y, 0.0f));
                return outside.Length() + PgMath.Min(PgMath.Max(d.X, d.Y), 0.0f) - r;
            }
            case SdfShapeType.Ellipse:
            {
                Vector2 r = data->EllipseData.Radius;
                if (r.X <= 0.0f || r.Y <= 0.0f)
                {
                    return float.MaxValue;
                }

                // k0 is the point's normalized radius and k1 the gradient scale. For radii (2, 2)
                // and p = (4, 0), k0 = 2, k1 = 1, and the result is 2, the true distance.
                float k0 = PgMath.Sqrt(p.X * p.X / (r.X * r.X) + p.Y * p.Y / (r.Y * r.Y));
                if (k0 == 0.0f)
                {
                    // At the exact center the formula would divide by zero, so the smaller radius
                    // is returned as the inside depth.
                    return -PgMath.Min(r.X, r.Y);
                }
                float k1 = PgMath.Sqrt(p.X * p.X / (r.X * r.X * r.X * r.X) + p.Y * p.Y / (r.Y * r.Y * r.Y * r.Y));
                return k0 * (k0 - 1.0f) / k1;
            }
            case SdfShapeType.Triangle:
            {
                Vector2 p0 = data->TriangleData.P1;
                Vector2 p1 = data->TriangleData.P2;
                Vector2 p2 = data->TriangleData.P3;
                return SampleTriangle(p, p0, p1, p2);
            }
            case SdfShapeType.Union:
            {
                // Union keeps the nearer surface, intersection the farther, and subtraction
                // intersects A with the inverse of B.
                return PgMath.Min(Sample(data->UnionData.A, p), Sample(data->UnionData.B, p));
            }
            case SdfShapeType.Intersect:
            {
                return PgMath.Max(Sample(data->IntersectData.A, p), Sample(data->IntersectData.B, p));
            }
            case SdfShapeType.Subtract:
            {
                return PgMath.Max(Sample(data->SubtractData.A, p), -Sample(data->SubtractData.B, p));
            }
            case SdfShapeType.UnionSmooth:
            {
                float a = Sample(data->UnionSmoothData.A, p);
                float b = Sample(data->UnionSmoothData.B, p);
                float k = data->UnionSmoothData.Smoothness;
                if (k <= 0.0f)
                {
                    return PgMath.Min(a, b);
                }
                // Smoothness k sets how close two distances must be before blending starts. With a
                // = b = 1 and k = 2, h = 1 and the result is 0.5, which pulls the surface outward
                // where the shapes meet.
                float h = PgMath.Max(k - PgMath.Abs(a - b), 0.0f) / k;
                return PgMath.Min(a, b) - h * h * k * 0.25f;
            }
            case SdfShapeType.Inverse:
            {
                // Negating the distance swaps inside and outside.
                return -Sample(data->InverseData.Shape, p);
            }
            case SdfShapeType.Expand:
            {
                // Subtracting the amount grows the surface outward by that distance.
                return Sample(data->ExpandData.Shape, p) - data->ExpandData.Amount;
            }
            case SdfShapeType.Move:
            {
                // The inverse offset is applied to the point, so the child is sampled in its own
                // frame.
                Vector2 translated = p - data->MoveData.Offset;
                return Sample(data->MoveData.Shape, translated);
            }
            case SdfShapeType.Scale:
            {
                float k = data->ScaleData.Scale;
                if (k == 0.0f)
                {
                    return float.MaxValue;
                }
                // The point is divided by the scale and the distance multiplied by it, so
                // distances stay in outer units. Zero scale reads as outside everywhere.
                Vector2 scaled = p / k;
                return Sample(data->ScaleData.Shape, scaled) * k;
            }
            case SdfShapeType.Rotate:
            {
                // The point is rotated by the negative angle, which places the child at the
                // positive angle.
                float theta = -data->RotationData.Angle;
                float costheta = PgMath.Cos(theta);
                float sintheta = PgMath.Sin(theta);
                Vector2 rotated = new Vector2(
                    p.X * costheta - p.Y * sintheta,
                    p.X * sintheta + p.Y * costheta);
                return Sample(data->RotationData.Shape, rotated);
            }
            case SdfShapeType.Transform:
            {
                Matrix4x4 matrix = data->TransformData.GetMatrix();
                // A matrix that cannot be inverted makes the whole subtree read as outside.
                if (!PgMath.InvertPlaneTransform(in matrix, out Matrix4x4 inverseMatrix))
                {
                    return float.MaxValue;
                }
                Vector2 transformed = PgMath.TransformPoint(p, in inverseMatrix);
                return Sample(data->TransformData.Shape, transformed);
            }
            default:
            {
                // For a type not handled above, GetBounds also falls to its default and returns an
                // empty box at the origin, so this returns -1 only at (0, 0).
                PgRect bounds = GetBounds(data);
                return p.X >= bounds.Left
                    && p.X <= bounds.Right
                    && p.Y >= bounds.Top
                    && p.Y <= bounds.Bottom
                        ? -1.0f
                        : 1.0f;
            }
        }
    }

    /// <summary>
    /// Picks the radius by the quadrant of p. X of exactly 0 uses the left radii, and Y of exactly
    /// 0 uses the top radii.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe float SelectRoundedCornerRadius(Vector2 p, SdShapeData* data)
    {
        if (p.X > 0.0f)
        {
            return p.Y > 0.0f
                ? data->RectangleRoundedData.BRRadius
                : data->RectangleRoundedData.TRRadius;
        }

        return p.Y > 0.0f
            ? data->RectangleRoundedData.BLRadius
            : data->RectangleRoundedData.TLRadius;
    }

    /// <summary>
    /// Each pq is the vector from p to the nearest point on one edge, found by clamping its
    /// projection. d.X is the smallest squared edge distance. d.Y is the smallest edge cross
    /// product, multiplied by the winding sign s so both winding orders give the same sign inside.
    /// </summary>
    private static float SampleTriangle(Vector2 p, Vector2 p0, Vector2 p1, Vector2 p2)
    {
        Vector2 e0 = p1 - p0;
        Vector2 e1 = p2 - p1;
        Vector2 e2 = p0 - p2;

        Vector2 v0 = p - p0;
        Vector2 v1 = p - p1;
        Vector2 v2 = p - p2;

        Vector2 pq0 = v0 - e0 * PgMath.Clamp(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0), 0.0f, 1.0f);
        Vector2 pq1 = v1 - e1 * PgMath.Clamp(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1), 0.0f, 1.0f);
        Vector2 pq2 = v2 - e2 * PgMath.Clamp(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2), 0.0f, 1.0f);

        float s = PgMath.Sign(e0.X * e2.Y - e0.Y * e2.X);
        Vector2 d = new Vector2(
            PgMath.Min(PgMath.Min(Vector2.Dot(pq0, pq0), Vector2.Dot(pq1, pq1)), Vector2.Dot(pq2, pq2)),
            s * PgMath.Min(PgMath.Min(v0.X * e0.Y - v0.Y * e0.X, v1.X * e1.Y - v1.Y * e1.X), v2.X * e2.Y - v2.Y * e2.X));

        // The magnitude is the nearest edge distance, made negative when every cross product
        // places p inside.
        return -PgMath.Sqrt(d.X) * PgMath.Sign(d.Y);
    }

    /// <summary>
    /// Returns an axis-aligned box in local coordinates for each shape type, recursing like Sample.
    /// The box is given as left, top, width and height.
    /// </summary>
    private static unsafe PgRect GetBounds(SdShapeData* data)
    {
        SdfShapeType type = data->ShapeType;

        switch (type)
        {
            case SdfShapeType.Circle:
            {
                float r = data->CircleData.Radius;
                return new PgRect(-r, -r, r * 2.0f, r * 2.0f);
            }
            case SdfShapeType.Rectangle:
            {
                float w = data->RectangleData.Width;
                float h = data->RectangleData.Height;
                return new PgRect(-w * 0.5f, -h * 0.5f, w, h);
            }
            case SdfShapeType.RectangleRounded:
            {
                float w = data->RectangleRoundedData.Width;
                float h = data->RectangleRoundedData.Height;
                return new PgRect(-w * 0.5f, -h * 0.5f, w, h);
            }
            case SdfShapeType.Ellipse:
            {
                Vector2 r = data->EllipseData.Radius;
                return new PgRect(-r.X, -r.Y, r.X * 2.0f, r.Y * 2.0f);
            }
            case SdfShapeType.Triangle:
            {
                Vector2 p0 = data->TriangleData.P1;
                Vector2 p1 = data->TriangleData.P2;
                Vector2 p2 = data->TriangleData.P3;

                float xMin = PgMath.Min(PgMath.Min(p0.X, p1.X), p2.X);
                float yMin = PgMath.Min(PgMath.Min(p0.Y, p1.Y), p2.Y);
                float xMax = PgMath.Max(PgMath.Max(p0.X, p1.X), p2.X);
                float yMax = PgMath.Max(PgMath.Max(p0.Y, p1.Y), p2.Y);
                return new PgRect(xMin, yMin, xMax - xMin, yMax - yMin);
            }
            case SdfShapeType.Union:
            case SdfShapeType.UnionSmooth:
            {
                // Both union kinds store two children and use the box enclosing both.
                SdShapeData* a = data->ShapeType == SdfShapeType.Union
                    ? data->UnionData.A
                    : data->UnionSmoothData.A;
                SdShapeData* b = data->ShapeType == SdfShapeType.Union
                    ? data->UnionData.B
                    : data->UnionSmoothData.B;

                return Encompass(GetBounds(a), GetBounds(b));
            }
            case SdfShapeType.Intersect:
            {
                PgRect ba = GetBounds(data->IntersectData.A);
                PgRect bb = GetBounds(data->IntersectData.B);
                float xMin = PgMath.Max(ba.Left, bb.Left);
                float yMin = PgMath.Max(ba.Top, bb.Top);
                float xMax = PgMath.Min(ba.Right, bb.Right);
                float yMax = PgMath.Min(ba.Bottom, bb.Bottom);

                // Children whose boxes do not overlap give an empty box at the origin.
                if (xMin >= xMax || yMin >= yMax)
                {
                    return new PgRect(0.0f, 0.0f, 0.0f, 0.0f);
                }
                return new PgRect(xMin, yMin, xMax - xMin, yMax - yMin);
            }
            case SdfShapeType.Subtract:
            {
                // Subtraction uses only A's box, since the result lies within A.
                return GetBounds(data->SubtractData.A);
            }
            case SdfShapeType.Inverse:
            {
                return GetBounds(data->InverseData.Shape);
            }
            case SdfShapeType.Expand:
            {
                PgRect inner = GetBounds(data->ExpandData.Shape);
                float a = data->ExpandData.Amount;
                return new PgRect(inner.Left - a, inner.Top - a, inner.Width + 2.0f * a, inner.Height + 2.0f * a);
            }
            case SdfShapeType.Move:
            {
                PgRect inner = GetBounds(data->MoveData.Shape);
                Vector2 offset = data->MoveData.Offset;
                return new PgRect(inner.Left + offset.X, inner.Top + offset.Y, inner.Width, inner.Height);
            }
            case SdfShapeType.Scale:
            {
                PgRect inner = GetBounds(data->ScaleData.Shape);
                float scale = data->ScaleData.Scale;
                return new PgRect(inner.Left * scale, inner.Top * scale, inner.Width * scale, inner.Height * scale);
            }
            case SdfShapeType.Rotate:
            {
                PgRect inner = GetBounds(data->RotationData.Shape);

                // The result is a square centered on the child box's center, with side equal to
                // the box's diagonal. For example, a 6 by 8 box gives a 10 by 10 square.
                float radius = PgMath.Sqrt(inner.Width * inner.Width + inner.Height * inner.Height) * 0.5f;
                Vector2 center = new Vector2(inner.Left + inner.Width * 0.5f, inner.Top + inner.Height * 0.5f);

                return new PgRect(center.X - radius, center.Y - radius, radius * 2.0f, radius * 2.0f);
            }
            case SdfShapeType.Transform:
            {
                PgRect inner = GetBounds(data->TransformData.Shape);
                return PgRect.Transform(inner, data->TransformData.GetMatrix());
            }
            default:
            {
                return new PgRect(0.0f, 0.0f, 0.0f, 0.0f);
            }
        }
    }

    /// <summary>
    /// Returns the smallest box containing both inputs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static PgRect Encompass(PgRect a, PgRect b)
    {
        float xMin = PgMath.Min(a.Left, b.Left);
        float yMin = PgMath.Min(a.Top, b.Top);
        float xMax = PgMath.Max(a.Right, b.Right);
        float yMax = PgMath.Max(a.Bottom, b.Bottom);
        return new PgRect(xMin, yMin, xMax - xMin, yMax - yMin);
    }
}
