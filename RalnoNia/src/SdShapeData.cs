/*
 * Shape nodes for a signed-distance-field tree are defined here as a tagged union: ShapeType at
 * offset 0 says which payload at DataOffset is valid. Leaf shapes (circle, rectangle, arc, pie,
 * triangle, ellipse and so on) carry only parameters. Operator shapes carry pointers to child
 * SdShapeData nodes: A and B for the two-child operators, Shape for the one-child ones. Every
 * method walks that tree recursively with the same switch on ShapeType, doing one of these jobs:
 * deep-copying it into an allocator, counting its nodes, sampling the signed distance at a point,
 * building a four-corner bound, or estimating a size. Adding a shape type means adding a case to
 * each switch; unhandled types throw, except in ComputeBounds, which reports through
 * PgDebug.NotImplemented and returns default bounds.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia;

/// <summary>
/// Every payload field below shares the same bytes at DataOffset, so writing one payload overwrites
/// the others and only the payload matching ShapeType holds meaningful values.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdShapeData
{
    // offset of all data types. i.e. the size of the ShapeType is 4 bytes
    // and the size of SdCircle is 4 bytes so it can all be 4 byte aligned.
    public const int DataOffset = 4;
    /// <summary>
    /// Tag read by every switch in this struct; it must be set to match the payload that was
    /// written, or the payload bytes are read as a different shape's fields.
    /// </summary>
    [FieldOffset(offset: 0)] public SdfShapeType ShapeType;
    [FieldOffset(offset: DataOffset)] public SdCircle CircleData;
    [FieldOffset(offset: DataOffset)] public SdRectangle RectangleData;
    [FieldOffset(offset: DataOffset)] public SdRectangleRounded RectangleRoundedData;
    [FieldOffset(offset: DataOffset)] public SdArc ArcData;
    [FieldOffset(offset: DataOffset)] public SdPie PieData;
    [FieldOffset(offset: DataOffset)] public SdTriangle TriangleData;
    [FieldOffset(offset: DataOffset)] public SdEllipse EllipseData;
    [FieldOffset(offset: DataOffset)] public SdMix MixData;
    [FieldOffset(offset: DataOffset)] public SdUnion UnionData;
    [FieldOffset(offset: DataOffset)] public SdUnionSmooth UnionSmoothData;
    [FieldOffset(offset: DataOffset)] public SdIntersect IntersectData;
    [FieldOffset(offset: DataOffset)] public SdSubtract SubtractData;
    [FieldOffset(offset: DataOffset)] public SdMove MoveData;
    [FieldOffset(offset: DataOffset)] public SdRotate RotationData;
    [FieldOffset(offset: DataOffset)] public SdTransform TransformData;
    [FieldOffset(offset: DataOffset)] public SdInverse InverseData;
    [FieldOffset(offset: DataOffset)] public SdExpand ExpandData;
    [FieldOffset(offset: DataOffset)] public SdOnion OnionData;
    [FieldOffset(offset: DataOffset)] public SdScale ScaleData;

    /// <summary>
    /// Deep copy into a ScratchArena. The node is pushed first, then each operator case stores into
    /// copyPtr the results of recursively copying its children, so the returned subtree points only
    /// at nodes pushed by this call. Leaf types need no further work. Each child pointer of an
    /// operator node is dereferenced, so operator nodes need valid children.
    /// </summary>
    public unsafe SdShapeData* CopyShapeData(ScratchArena allocator)
    {
        SdShapeData* copyPtr = allocator.PushStruct(this);
        switch (ShapeType)
        {
            case SdfShapeType.Union:
                copyPtr->UnionData.A = UnionData.A->CopyShapeData(allocator);
                copyPtr->UnionData.B = UnionData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Intersect:
                copyPtr->IntersectData.A = IntersectData.A->CopyShapeData(allocator);
                copyPtr->IntersectData.B = IntersectData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Subtract:
                copyPtr->SubtractData.A = SubtractData.A->CopyShapeData(allocator);
                copyPtr->SubtractData.B = SubtractData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.UnionSmooth:
                copyPtr->UnionSmoothData.A = UnionSmoothData.A->CopyShapeData(allocator);
                copyPtr->UnionSmoothData.B = UnionSmoothData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Expand:
                copyPtr->ExpandData.Shape = ExpandData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Inverse:
                copyPtr->InverseData.Shape = InverseData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Move:
                copyPtr->MoveData.Shape = MoveData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Rotate:
                copyPtr->RotationData.Shape = RotationData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Onion:
                copyPtr->OnionData.Shape = OnionData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Mix:
                copyPtr->MixData.A = MixData.A->CopyShapeData(allocator);
                copyPtr->MixData.B = MixData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Transform:
                copyPtr->TransformData.Shape = TransformData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Scale:
                copyPtr->ScaleData.Shape = ScaleData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Circle:
            case SdfShapeType.Rectangle:
            case SdfShapeType.RectangleRounded:
            case SdfShapeType.Arc:
            case SdfShapeType.Pie:
            case SdfShapeType.Triangle:
            case SdfShapeType.Ellipse:
                break;
            default:
                throw new NotImplementedException(ShapeType.ToString());
        }

        return copyPtr;
    }

    /// <summary>
    /// Same traversal as the ScratchArena overload, but for a LinearChunkAllocator pointer; the two
    /// overloads list the same cases and must stay in step when shape types change.
    /// </summary>
    public unsafe SdShapeData* CopyShapeData(LinearChunkAllocator* allocator)
    {
        SdShapeData* copyPtr = allocator->PushStruct(this);
        switch (ShapeType)
        {
            case SdfShapeType.Union:
                copyPtr->UnionData.A = UnionData.A->CopyShapeData(allocator);
                copyPtr->UnionData.B = UnionData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Intersect:
                copyPtr->IntersectData.A = IntersectData.A->CopyShapeData(allocator);
                copyPtr->IntersectData.B = IntersectData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Subtract:
                copyPtr->SubtractData.A = SubtractData.A->CopyShapeData(allocator);
                copyPtr->SubtractData.B = SubtractData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.UnionSmooth:
                copyPtr->UnionSmoothData.A = UnionSmoothData.A->CopyShapeData(allocator);
                copyPtr->UnionSmoothData.B = UnionSmoothData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Expand:
                copyPtr->ExpandData.Shape = ExpandData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Inverse:
                copyPtr->InverseData.Shape = InverseData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Move:
                copyPtr->MoveData.Shape = MoveData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Rotate:
                copyPtr->RotationData.Shape = RotationData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Onion:
                copyPtr->OnionData.Shape = OnionData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Mix:
                copyPtr->MixData.A = MixData.A->CopyShapeData(allocator);
                copyPtr->MixData.B = MixData.B->CopyShapeData(allocator);
                break;
            case SdfShapeType.Transform:
                copyPtr->TransformData.Shape = TransformData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Scale:
                copyPtr->ScaleData.Shape = ScaleData.Shape->CopyShapeData(allocator);
                break;
            case SdfShapeType.Circle:
            case SdfShapeType.Rectangle:
            case SdfShapeType.RectangleRounded:
            case SdfShapeType.Arc:
            case SdfShapeType.Pie:
            case SdfShapeType.Triangle:
            case SdfShapeType.Ellipse:
                break;
            default:
                throw new NotImplementedException(ShapeType.ToString());
        }

        return copyPtr;
    }
    
    /// <summary>
    /// Counts the nodes in the subtree including this one: a leaf is 1, a one-child operator is
    /// child + 1, and a two-child operator is A + B + 1. Example: Union(Circle, Move(Rectangle))
    /// gives 1 + (1 + 1) + 1 = 4.
    /// </summary>
    public unsafe int CalculateChildCountRecursive()
    {
        switch (ShapeType)
        {
            case SdfShapeType.Circle:
            case SdfShapeType.Rectangle:
            case SdfShapeType.RectangleRounded:
            case SdfShapeType.Arc:
            case SdfShapeType.Pie:
            case SdfShapeType.Triangle:
            case SdfShapeType.Ellipse:
                // leaf shapes
                return 1;
            case SdfShapeType.Union:
                return UnionData.A->CalculateChildCountRecursive() 
                       + UnionData.B->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Intersect:
                return IntersectData.A->CalculateChildCountRecursive() 
                       + IntersectData.B->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Subtract:
                return SubtractData.A->CalculateChildCountRecursive() 
                       + SubtractData.B->CalculateChildCountRecursive() + 1;
            case SdfShapeType.UnionSmooth:
                return UnionSmoothData.A->CalculateChildCountRecursive() 
                       + UnionSmoothData.B->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Expand:
                return ExpandData.Shape->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Inverse:
                return InverseData.Shape->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Move:
                return MoveData.Shape->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Rotate:
                return RotationData.Shape->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Onion:
                return OnionData.Shape->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Mix:
                return MixData.A->CalculateChildCountRecursive() 
                       + MixData.B->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Transform:
                return TransformData.Shape->CalculateChildCountRecursive() + 1;
            case SdfShapeType.Scale:
                return ScaleData.Shape->CalculateChildCountRecursive() + 1;
            default:
                throw new NotImplementedException(ShapeType.ToString());
        }
    }
    

    
    /// <summary>
    /// Signed distance from position to the shape's surface: negative inside, zero on the edge,
    /// positive outside. Leaf shapes are centred on their local origin. Transforming operators map
    /// position into the child's frame before recursing, and combining operators merge their
    /// children's distances.
    /// </summary>
    public unsafe float ComputeSd(Vector2 position)
    {

        switch (ShapeType)
        {
            case SdfShapeType.Circle:
                // Distance to the centre minus the radius, e.g. radius 2 at (3,4): 5 - 2 = 3.
                return position.Length() - CircleData.Radius;
                
            case SdfShapeType.Rectangle:
            {
                // Half extents. Taking Abs of position folds every point into the first quadrant,
                // which works because the box is symmetric.
                Vector2 b = new Vector2(RectangleData.Width / 2f, RectangleData.Height / 2f);
                Vector2 d = Vector2.Abs(position) - b;
                // Outside, the length of the positive components gives the distance to the nearest
                // edge or corner. Inside, the larger negative component gives the distance to the
                // closest edge. Example with Width 4 and Height 2, so b = (2,1): at (3,0), d =
                // (1,-1) and the result is 0 + 1 = 1; at (0,0), d = (-2,-1) and the result is -1.
                return PgMath.Min(PgMath.Max(d.X, d.Y), 0.0f)
                       + Vector2.Max(d, Vector2.Zero).Length();
            }
            case SdfShapeType.RectangleRounded:
            {
                Vector2 b = new Vector2(RectangleRoundedData.Width / 2f, RectangleRoundedData.Height / 2f);
                // Radii are packed so that X,Y hold the right-side corners (BR, TR) and Z,W hold
                // the left-side ones (BL, TL).
                Vector4 r = new Vector4(
                    RectangleRoundedData.BRRadius, 
                    RectangleRoundedData.TRRadius, 
                    RectangleRoundedData.BLRadius,
                    RectangleRoundedData.TLRadius);
                
                // Picks the radius pair for the side of X the point is on.
                Vector2 rq = position.X > 0.0 ? r.XY() : r.ZW();
                
                r.X = rq.X;
                r.Y = rq.Y;
                // Then picks within the pair by the sign of Y: Y > 0 selects BR or BL, so positive
                // Y is the bottom here.
                r.X = position.Y > 0.0 ? r.X : r.Y;
                // Shrinks the box by the chosen radius, measures the distance as for a plain
                // rectangle, then subtracts the radius. This rounds only the corner in the point's
                // quadrant.
                Vector2 d = Vector2.Abs(position) - b + new Vector2(r.X);
                return PgMath.Min(PgMath.Max(d.X, d.Y), 0.0f) 
                       + Vector2.Max(d, Vector2.Zero).Length() - r.X;
            }
            case SdfShapeType.Arc:
            {
                // SinCosAngle holds sin in X and cos in Y. The arc is symmetric about the Y axis,
                // and its ends lie at (±sin, cos) * radius.
                Vector2 aperture = ArcData.SinCosAngle;
                float radius = ArcData.Radius;
                float thickness = ArcData.Thickness;
                // Mirroring X lets one end of the arc stand for both.
                position.X = PgMath.Abs(position.X);
                // The cross-product test is true when the point lies past the arc's end direction;
                // then the distance is to the end point. Otherwise it is to the full circle of
                // this radius. Subtracting thickness gives the stroke.
                return (aperture.Y * position.X > aperture.X * position.Y
                    ? (position - aperture * radius).Length()
                    : PgMath.Abs(position.Length() - radius))-thickness;
            }
            case SdfShapeType.Pie:
            {
                Vector2 aperture = PieData.SinCosAngle;
                float radius = PieData.Radius;
                // Rotates the point by 90° so that the input's +X axis becomes the +Y axis the
                // formula is written for; the pie therefore opens toward +X, as ComputeBounds
                // assumes.
                position = new Vector2(-position.Y, position.X);
                position.X = PgMath.Abs(position.X);
                // l is the signed distance to the circle of this radius.
                float l = position.Length() - radius;
                // m is the distance to the pie's edge segment, the projection onto the aperture
                // direction clamped to [0, radius].
                float m = (position - aperture * PgMath.Clamp(Vector2.Dot(position, aperture), 0.0f, radius)).Length();
                // The sign of m comes from which side of the edge the point lies on. Taking the
                // max with l combines the circle cut with the wedge cut.
                return PgMath.Max(l, m * PgMath.Sign(aperture.Y * position.X - aperture.X * position.Y));
            }
            case SdfShapeType.Triangle:
            {
                Vector2 p0 = TriangleData.P1;
                Vector2 p1 = TriangleData.P2;
                Vector2 p2 = TriangleData.P3;

                Vector2 e0 = p1 - p0;
                Vector2 e1 = p2 - p1;
                Vector2 e2 = p0 - p2;

                Vector2 v0 = position - p0;
                Vector2 v1 = position - p1;
                Vector2 v2 = position - p2;

                // Each pq is the vector from the nearest point on one edge to the point, with the
                // edge parameter clamped to [0,1] so that ends snap to the vertices. Dot(e,e) is
                // the divisor, so consecutive vertices need to differ.
                Vector2 pq0 = v0 - e0 * PgMath.Clamp(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0), 0.0f, 1.0f);
                Vector2 pq1 = v1 - e1 * PgMath.Clamp(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1), 0.0f, 1.0f);
                Vector2 pq2 = v2 - e2 * PgMath.Clamp(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2), 0.0f, 1.0f);

                // s is the triangle's orientation sign; multiplying each side test by it makes the
                // result the same for either vertex winding.
                float s = e0.X * e2.Y - e0.Y * e2.X;
                // d.X ends as the smallest squared edge distance, and d.Y as the smallest oriented
                // side value, which is positive only when the point is on the inner side of all
                // three edges.
                Vector2 d = Vector2.Min(Vector2.Min(new Vector2(Vector2.Dot(pq0, pq0), s * (v0.X * e0.Y - v0.Y * e0.X)),
                    new Vector2(Vector2.Dot(pq1, pq1), s * (v1.X * e1.Y - v1.Y * e1.X))),
                    new Vector2(Vector2.Dot(pq2, pq2), s * (v2.X * e2.Y - v2.Y * e2.X)));

                // The square root turns squared distance into distance; a positive d.Y makes the
                // result negative, meaning inside.
                return -PgMath.Sqrt(d.X) * PgMath.Sign(d.Y);
            }
            case SdfShapeType.Ellipse:
            {
                // Finds the nearest point on the ellipse by refining an angle-like direction s for
                // a fixed 5 steps, not until it converges.
                const int iterations = 5;
                Vector2 ab = EllipseData.Radius;
                // The ellipse is symmetric, so all work happens in the first quadrant.
                position = Vector2.Abs(position);

                Vector2 t = ab * (position - ab);

                // The starting direction lies near whichever axis the folded point is closer to,
                // judged by the sign of t.X - t.Y.
                Vector2 s = t.X < t.Y ? 
                    new Vector2(0.01f, 1) : 
                    new Vector2(1, 0.01f);

                Vector2 q;

                for (int i = 0; i < iterations; i++)
                {

                    // q is the current point on the ellipse for direction s, and cs is the tangent
                    // there.
                    q = ab * s;
                    Vector2 cs = ab * new Vector2(-s.Y, s.X);
                    float det = Vector2.Dot(position - q, cs);
                    float dot = Vector2.Dot(position - q, q) + Vector2.Dot(cs, cs);
                    float discriminant = PgMath.Sqrt(dot * dot - det * det);
                    
                    // Rotates s by the small angle given by det and discriminant, normalised by
                    // dot, moving q toward the foot of the perpendicular from position.
                    s = new Vector2(
                        s.X * discriminant - s.Y * det,
                        s.Y * discriminant + s.X * det
                    ) / dot;

                }

                q = ab * s;
                float dist = (position - q).Length();
                // The variable named inside is true when position/ab has squared length above 1,
                // which is outside the ellipse, so that case returns the positive distance.
                // Example with ab = (2,1) and position (4,0): (2,0)·(2,0) = 4 > 1, so the result
                // is +dist.
                bool inside = Vector2.Dot(position / ab, position / ab) > 1.0f;
                return inside ? dist : -dist;
            }
            case SdfShapeType.Mix:
                // Linear blend of the two distances: T = 0 gives A, T = 1 gives B.
                return PgMath.Lerp(MixData.A->ComputeSd(position), 
                    MixData.B->ComputeSd(position), MixData.T);
            case SdfShapeType.Union:
                // The smaller distance wins, so the point is inside if it is inside either child.
                return PgMath.Min(UnionData.A->ComputeSd(position),
                    UnionData.B->ComputeSd(position));
            case SdfShapeType.UnionSmooth: 
            {
                float a = UnionData.A->ComputeSd(position);
                float b = UnionData.B->ComputeSd(position);
                float k = UnionSmoothData.Smoothness;

                // polynomial smooth min
                float h = PgMath.Max(k - PgMath.Abs(a - b), 0.0f) / k;
                return PgMath.Min(a, b) - h * h * k * 0.25f;
            }

            case SdfShapeType.Intersect:
                // intersection is boolean SUBTRACTION of negation of shapeA with shapeB
                return PgMath.Max(SubtractData.A->ComputeSd(position), SubtractData.B->ComputeSd(position));
            case SdfShapeType.Subtract:
                // Negating B turns its inside into outside, so the max keeps A with B cut away.
                return PgMath.Max(SubtractData.A->ComputeSd(position), -SubtractData.B->ComputeSd(position));
            case SdfShapeType.Move:
                // Moving the point by -Offset is the same as moving the shape by +Offset.
                position -= MoveData.Offset;
                return MoveData.Shape->ComputeSd(position);
            case SdfShapeType.Rotate:
            {
                // Rotating the point by -Angle places it in the child's unrotated frame.
                var sin = PgMath.Sin(-RotationData.Angle);
                var cos = PgMath.Cos(-RotationData.Angle);
                position = new Vector2(
                    position.X * cos - position.Y * sin,
                    position.X * sin + position.Y * cos);
                return RotationData.Shape->ComputeSd(position);
            }
            case SdfShapeType.Transform: {
                // The matrix is fetched and inverted on every call, so each distance sample pays
                // for an inversion.
                Matrix4x4 m = TransformData.GetMatrix();
                if (!PgMath.InvertPlaneTransform(m, out Matrix4x4 worldToLocal))
                {
                    // Singular/degenerate transform: return large SDF so item doesn't draw.
                    return float.MaxValue;
                }
                // position is now in the child's local frame.
                position = PgMath.TransformPoint(position, worldToLocal);
                return TransformData.Shape->ComputeSd(position);
            }
            case SdfShapeType.Scale:
                // The child is sampled in its unscaled frame and the distance is scaled back.
                // Example: a circle of radius 1 with Scale 2 at (3,0) samples (1.5,0), giving 0.5,
                // and 0.5 × 2 = 1, matching a circle of radius 2.
                return ScaleData.Shape->ComputeSd(position/ScaleData.Scale) * ScaleData.Scale;
            case SdfShapeType.Inverse:
                return -InverseData.Shape->ComputeSd(position);
            case SdfShapeType.Expand:
                // Subtracting Amount moves the surface outward by Amount; a negative Amount
                // shrinks the shape.
                return ExpandData.Shape->ComputeSd(position) - ExpandData.Amount;
            case SdfShapeType.Onion:
                // Abs makes both sides of the child surface count as near, so the shape becomes a
                // shell 2 × Thickness wide centred on the original outline.
                return PgMath.Abs(OnionData.Shape->ComputeSd(position)) - OnionData.Thickness;
            default:
                throw new NotImplementedException($"{ShapeType}");
        }
    }

    /// <summary>
    /// Builds a four-corner quad (TL, TR, BR, BL) around the shape in the caller's frame. Sizes are
    /// multiplied by scale, and expand is added outward after scaling, so it stays in the caller's
    /// units. Operators fold their own parameters into scale or expand for their children. The
    /// corners are not always axis-aligned: rotations and transforms can tilt them, and the pie and
    /// triangle cases build other shapes.
    /// </summary>
    public unsafe SdBounds ComputeBounds(float expand, float scale)
    {
        SdBounds bounds;
        switch (ShapeType)
        {
            case SdfShapeType.Circle:
            {
                // Example: Radius 3, scale 2, expand 1 gives a square with half-size 7.
                float r = CircleData.Radius * scale + expand;
                bounds.TL = new Vector2(-r, -r);
                bounds.TR = new Vector2(r, -r);
                bounds.BR = new Vector2(r, r);
                bounds.BL = new Vector2(-r, r);
                return bounds;
            }
            case SdfShapeType.Pie:
            {
                // sa and ca are the sin and cos of the half-angle. A negative sin is handled by
                // mirroring the result at the end.
                float scaledR = PieData.Radius * scale;
                float sa = PieData.SinCosAngle.X;
                float ca = PieData.SinCosAngle.Y;
                bool mirrorX = sa < 0.0f;
                sa = PgMath.Abs(sa);
                float angle = PgMath.Atan2(sa, ca);
                // Below 1°: a sliver box from the apex to radius + expand, with a fixed
                // half-height of 1 unit that does not scale.
                if (angle < float.DegreesToRadians(1.0f))
                {
                    bounds.TL = new Vector2(0, -1);
                    bounds.TR = new Vector2(scaledR + expand, -1);
                    bounds.BR = new Vector2(scaledR + expand, 1);
                    bounds.BL = new Vector2(0, 1);
                }
                else if (angle < float.DegreesToRadians(45)) {
                    // Below 45°: a kite. TL lies on the axis behind the apex, far enough that the
                    // expanded edges still fit; TR and BL sit at the edge endpoints pushed out by
                    // expand; BR lies on the axis at (scaledR + expand) / ca, so the cut across
                    // the arc still covers the circular rim.
                    float cy = ca * scaledR, cx = sa * scaledR+expand;
                    bounds.TL = new Vector2(expand > 0.0f ? -expand/sa : 0, 0);
                    bounds.TR = new Vector2(cy, -cx);
                    bounds.BR = new Vector2((scaledR + expand) / ca, 0);
                    bounds.BL = new Vector2(cy, cx);
                }
                else
                {
                    float l = scaledR + expand;
                    // Wider pies use an axis-aligned box. m reaches behind the apex only once the
                    // half-angle passes 90° (cos < 0). n is sin × R + expand below 90° and the
                    // full R + expand above it. Example: half-angle 60° and R = 10 with no expand
                    // gives X from 0 to 10 and Y within ±8.66.
                    float m = PgMath.Min(0.0f, ca * scaledR) - expand;
                    float n = (angle < 1.57079632679f) ? sa * scaledR + expand : scaledR + expand;
                    bounds.TL = new Vector2(m, -n);
                    bounds.TR = new Vector2(l, -n);
                    bounds.BR = new Vector2(l, n);
                    bounds.BL = new Vector2(m, n);
                }

                // Negating X flips the quad, so the left and right corners are swapped back to
                // keep TL/TR/BR/BL in order.
                if (mirrorX)
                {
                    bounds.TL.X = -bounds.TL.X;
                    bounds.TR.X = -bounds.TR.X;
                    bounds.BR.X = -bounds.BR.X;
                    bounds.BL.X = -bounds.BL.X;

                    (bounds.TL, bounds.TR) = (bounds.TR, bounds.TL);
                    (bounds.BL, bounds.BR) = (bounds.BR, bounds.BL);
                }

                return bounds;
            }
            case SdfShapeType.Arc:
            {
                // The outer edge of the stroke is at Radius + Thickness; the square encloses the
                // whole circle, not only the arc.
                float r = (ArcData.Radius + ArcData.Thickness) * scale + expand;
                bounds.TL = new Vector2(-r, -r);
                bounds.TR = new Vector2(r, -r);
                bounds.BR = new Vector2(r, r);
                bounds.BL = new Vector2(-r, r);
                return bounds;
            }
            case SdfShapeType.Rectangle:
            {
                float ox = RectangleData.Width * 0.5f*scale;
                float oy = RectangleData.Height * 0.5f*scale;
                float x = ox + expand;
                float y = oy + expand;
                bounds.TL = new Vector2(-x, -y);
                bounds.TR = new Vector2(x, -y);
                bounds.BR = new Vector2(x, y);
                bounds.BL = new Vector2(-x, y);
                return bounds;
            }
            case SdfShapeType.RectangleRounded:
            {
                float ox = RectangleRoundedData.Width  * 0.5f*scale;
                float oy = RectangleRoundedData.Height * 0.5f*scale;
                float x = ox + expand;
                float y = oy + expand;
                bounds.TL = new Vector2(-x, -y);
                bounds.TR = new Vector2(x, -y);
                bounds.BR = new Vector2(x, y);
                bounds.BL = new Vector2(-x, y);
                return bounds;
            }
            case SdfShapeType.Triangle:
            {
                Vector2 A = TriangleData.P1 * scale;
                Vector2 B = TriangleData.P2 * scale;
                Vector2 C = TriangleData.P3 * scale;

                // A negative cross product means clockwise winding, so B and C are swapped to give
                // MiterOffset a consistent orientation.
                if ((((B.X - A.X) * (C.Y - A.Y) - (B.Y - A.Y) * (C.X - A.X)) < 0.0f))
                {
                    (B, C) = (C, B);
                }
                
                Vector2 a;
                Vector2 b;
                Vector2 c;
                // Only a positive expand pushes each vertex outward along its miter (previous,
                // vertex, next); zero or negative expand leaves the vertices as they are.
                if (expand > 0.0f)
                {
                    a = SdBounds.MiterOffset(C, A, B, expand);
                    b = SdBounds.MiterOffset(A, B, C, expand);
                    c = SdBounds.MiterOffset(B, C, A, expand);
                }
                else
                {
                    a = A;
                    b = B;
                    c = C;
                }
            
                // The triangle is packed into the quad as TL, TR and BR, with BL placed at the
                // midpoint of the c–a edge so the quad covers the same area.
                bounds.TL = a;
                bounds.TR = b;
                bounds.BR = c;
                bounds.BL = (a + c) * 0.5f;
                return bounds;
            }
            case SdfShapeType.Ellipse:
            {
                float x = EllipseData.Radius.X * scale + expand;
                float y = EllipseData.Radius.Y * scale + expand;
                bounds.TL = new Vector2(-x, -y);
                bounds.TR = new Vector2(x, -y);
                bounds.BR = new Vector2(x, y);
                bounds.BL = new Vector2(-x, y);
                return bounds;
            }
            case SdfShapeType.Move:
            {
                bounds = MoveData.Shape->ComputeBounds(expand, scale);
                // The offset is multiplied by scale because the child's bounds are already in
                // scaled units.
                return bounds.Translate(MoveData.Offset * scale);
            }
            case SdfShapeType.Rotate:
            {
                bounds = RotationData.Shape->ComputeBounds(expand, scale);
                // Corners rotate by +Angle, the inverse of the -Angle ComputeSd applies to sample
                // points.
                return bounds.RotateAroundOrigin(RotationData.Angle);
            }
            case SdfShapeType.Scale:
            {
                // Nested scales multiply, e.g. an outer scale of 2 over ScaleData.Scale of 3 sizes
                // the child at 6×.
                bounds = ScaleData.Shape->ComputeBounds(expand, scale*ScaleData.Scale);
                return bounds;
            }
            case SdfShapeType.Expand:
            {
                // Expand grows the child's distance field, so its Amount only widens the margin.
                bounds = ExpandData.Shape->ComputeBounds(expand+ExpandData.Amount, scale);
                return bounds;
            }
            case SdfShapeType.Onion:
            {
                // The onion's outer surface lies Thickness beyond the child's, so it widens the
                // margin by Thickness.
                bounds = OnionData.Shape->ComputeBounds(expand+OnionData.Thickness, scale);
                return bounds;
            }
            case SdfShapeType.Union:
            {
                SdBounds boundsA = UnionData.A->ComputeBounds(expand, scale);
                SdBounds boundsB = UnionData.B->ComputeBounds(expand, scale);
                return SdBounds.Enclose(boundsA, boundsB);
            }
            case SdfShapeType.UnionSmooth:
            {
                // The blend can bulge between the shapes, so both bounds grow by 10% of
                // Smoothness, e.g. Smoothness 20 adds 2 units.
                float blur = UnionSmoothData.Smoothness * 0.1f;
                expand += blur;
                SdBounds boundsA = UnionSmoothData.A->ComputeBounds(expand, scale);
                SdBounds boundsB = UnionSmoothData.B->ComputeBounds(expand, scale);
                return SdBounds.Enclose(boundsA, boundsB);
            }
            case SdfShapeType.Subtract:
                // subtract has the exact same bounds as the base shape by definition
                return SubtractData.A->ComputeBounds(expand, scale);
            case SdfShapeType.Intersect:
                // this should be a proper intersection of the two bounds but yeah slow, just take the smaller one
                SdBounds boundsAI = IntersectData.A->ComputeBounds(expand, scale);
                SdBounds boundsBI = IntersectData.B->ComputeBounds(expand, scale);
                // Picks the bound with the smaller measured area; ties return A.
                return boundsAI.MeasureArea() > boundsBI.MeasureArea() ? boundsBI : boundsAI;
            
            case SdfShapeType.Mix: {
                SdBounds boundsMixA = MixData.A->ComputeBounds(expand, scale);
                SdBounds boundsMixB = MixData.B->ComputeBounds(expand, scale);
                // Interpolates the corners with the same T as the distance blend.
                return SdBounds.Mix(boundsMixA, boundsMixB, MixData.T);
            }
            
            case SdfShapeType.Transform: {
                Matrix4x4 m = TransformData.GetMatrix();
                // With a clean TRS decomposition and nearly uniform scale (X and Y differing by
                // under 0.01), the scale passes to the child so expand stays unscaled, then the
                // bounds are rotated and translated.
                if (GuiTransform.TryDecomposeTRS(m, out Vector2 t, out float rad, out Vector2 scl)
                    && PgMath.Abs(scl.X - scl.Y) < 0.01f)
                {
                    bounds = TransformData.Shape->ComputeBounds(expand, scale * scl.X);
                    SdBounds rotated = bounds.RotateAroundOrigin(rad);
                    bounds = rotated.Translate(t);
                }
                else
                {
                    // Otherwise the four corners are pushed through the full matrix, which scales
                    // the expand margin too.
                    bounds = TransformData.Shape->ComputeBounds(expand, scale);
                    bounds.TL = PgMath.TransformPoint(bounds.TL, m);
                    bounds.TR = PgMath.TransformPoint(bounds.TR, m);
                    bounds.BR = PgMath.TransformPoint(bounds.BR, m);
                    bounds.BL = PgMath.TransformPoint(bounds.BL, m);
                }

                return bounds;
            }
            case SdfShapeType.Inverse:
                // this just inverses the AA and the bounds are fixed due to limits of the sampling algorithm
                return InverseData.Shape->ComputeBounds(expand, scale);

            
            default:
                // default gives a bound with every corner at zero.
                PgDebug.NotImplemented("ComputeBounds");
                return default;
        }
    }

    /// <summary>Approximated size of shape</summary>
    /// <returns>Size Vector2</returns>
    /// <exception cref="NotImplementedException">Shape is not supported</exception>
    public unsafe Vector2 ComputeSizeApproximation()
    {
        // Returns a full width and height for a box centred on the local origin, built from each
        // shape's parameters without applying any outer scale.
        switch (ShapeType)
        {
            case SdfShapeType.Circle:
                return new Vector2(CircleData.Radius * 2);
            case SdfShapeType.Rectangle:
                return new Vector2(RectangleData.Width, RectangleData.Height);
            case SdfShapeType.RectangleRounded:
                return new Vector2(RectangleRoundedData.Width, RectangleRoundedData.Height);
            case SdfShapeType.Arc:
                return new Vector2(ArcData.Radius * 2 + ArcData.Thickness * 2);
            case SdfShapeType.Pie:
                return new Vector2(PieData.Radius * 2);
            case SdfShapeType.Triangle:
                var A = TriangleData.P1;
                var B = TriangleData.P2;
                var C = TriangleData.P3;
                // Twice the largest absolute coordinate on each axis, so the origin-centred box
                // holds every vertex. Example: vertices (1,-3), (4,2) and (-2,0) give (8,6).
                return Vector2.Max(Vector2.Max(Vector2.Abs(A), Vector2.Abs(B)), Vector2.Abs(C)) * 2;
            case SdfShapeType.Ellipse:
                return EllipseData.Radius * 2;
            case SdfShapeType.Mix:
                Vector2 aSize = MixData.A->ComputeSizeApproximation();
                Vector2 bSize = MixData.B->ComputeSizeApproximation();
                return Vector2.Lerp(aSize, bSize, MixData.T);
            case SdfShapeType.Union:
                Vector2 aSizeU = UnionData.A->ComputeSizeApproximation();
                Vector2 bSizeU = UnionData.B->ComputeSizeApproximation();
                // Takes the larger size on each axis, treating both children as centred on the
                // origin.
                return Vector2.Max(aSizeU, bSizeU);
            case SdfShapeType.UnionSmooth:
                Vector2 aSizeUS = UnionSmoothData.A->ComputeSizeApproximation();
                Vector2 bSizeUS = UnionSmoothData.B->ComputeSizeApproximation();
                // Adds the full Smoothness on each axis to allow for the blend's bulge.
                return Vector2.Max(aSizeUS, bSizeUS) + new Vector2(UnionSmoothData.Smoothness);
            case SdfShapeType.Intersect:
                Vector2 aSizeI = IntersectData.A->ComputeSizeApproximation();
                Vector2 bSizeI = IntersectData.B->ComputeSizeApproximation();
                return Vector2.Max(aSizeI, bSizeI);
            case SdfShapeType.Subtract:
                return SubtractData.A->ComputeSizeApproximation();
            case SdfShapeType.Move:
            {
                Vector2 baseSize = MoveData.Shape->ComputeSizeApproximation();
                Vector2 offset = Vector2.Abs(MoveData.Offset);
                // The box stays centred on the origin, so it must reach |Offset| further on both
                // sides.
                return baseSize + offset*2;
            }
            case SdfShapeType.Rotate:
            {
                Vector2 baseSize = RotationData.Shape->ComputeSizeApproximation();
                // A square of 1.5 × the larger side, enough to hold a square's diagonal (about
                // 1.414 ×) at any angle.
                return new Vector2(PgMath.MaxXY(baseSize) * 1.5f);
            }
            case SdfShapeType.Transform:
            {
                // Takes the child's half-size box, transforms its corners, and doubles the largest
                // absolute extent so the result stays centred on the origin.
                Vector2 baseSize = TransformData.Shape->ComputeSizeApproximation() * 0.5f;
                Matrix4x4 m = TransformData.GetMatrix();
                Vector2 p0 = new Vector2(-baseSize.X, -baseSize.Y);
                Vector2 p1 = new Vector2(baseSize.X, -baseSize.Y);
                Vector2 p2 = new Vector2(baseSize.X, baseSize.Y);
                Vector2 p3 = new Vector2(-baseSize.X, baseSize.Y); 
                p0 = PgMath.TransformPoint(p0, m);
                p1 = PgMath.TransformPoint(p1, m);
                p2 = PgMath.TransformPoint(p2, m);
                p3 = PgMath.TransformPoint(p3, m);
                Vector2 min = Vector2.Min(Vector2.Min(p0, p1), Vector2.Min(p2, p3));
                Vector2 max = Vector2.Max(Vector2.Max(p0, p1), Vector2.Max(p2, p3));
                min = Vector2.Abs(min);
                max = Vector2.Abs(max);
                return Vector2.Max(min, max) * 2;
            }
            case SdfShapeType.Inverse:
                return InverseData.Shape->ComputeSizeApproximation();
            case SdfShapeType.Expand:
            {
                Vector2 baseSize = ExpandData.Shape->ComputeSizeApproximation() 
                                   + new Vector2(ExpandData.Amount*2);
                return baseSize;
            }
            case SdfShapeType.Onion:
            {
                Vector2 baseSize = OnionData.Shape->ComputeSizeApproximation()
                                   + new Vector2(OnionData.Thickness*2);
                return baseSize;
            }
            case SdfShapeType.Scale:
                // A uniform factor applied to both axes.
                Vector2 scaleBaseSize = ScaleData.Shape->ComputeSizeApproximation() * ScaleData.Scale;
                return scaleBaseSize;
            default:
                // Shape types with no case here throw instead of returning a guess.
                throw new NotImplementedException(ShapeType.ToString());
        }
    }
}
