/*
 * A signed-distance shape: a pointer to its SdShapeData tree, allocated on the thread's current
 * SDF chunk allocator (SdShapeAllocator). Primitives are centred on the origin; the operations
 * build new nodes over existing ones and never change them, so shapes may be shared.
 */
using System.Numerics;
using RalnoNia.Memory;

namespace RalnoNia;

public unsafe partial struct SdShape
{
    /// <summary>
    /// Points to the root node of this shape's tree. A null pointer means no shape: ToString prints
    /// "none", and == treats two null shapes as equal. Copying an SdShape copies only the pointer,
    /// so all copies refer to the same node.
    /// </summary>
    public SdShapeData* DataPtr;

    /// <summary>
    /// Wraps an existing node without copying it, so a node taken from elsewhere (for example an
    /// interactable's stored shape) can be used as a shape directly.
    /// </summary>
    public SdShape(SdShapeData* data)
    {
        DataPtr = data;
    }

    /// <summary>
    /// The two implicit conversions let SdShape and SdShapeData* be used interchangeably. Operation
    /// nodes take this route to store a shape as a plain child pointer.
    /// </summary>
    public static implicit operator SdShape(SdShapeData* data) => new(data);
    public static implicit operator SdShapeData*(SdShape shape) => shape.DataPtr;

    /// <summary>
    /// Every factory and operation goes through here. The finished node value is pushed onto
    /// whatever SdShapeAllocator.GetAllocator returns, and the returned pointer becomes the new
    /// shape. Because of this, each call adds exactly one node and leaves every node passed in
    /// untouched.
    /// </summary>
    private static SdShape New(in SdShapeData data)
    {
        return new SdShape(SdShapeAllocator.GetAllocator()->PushStruct(data));
    }

    public static SdShape Circle(float radius)
        => New(new SdShapeData { ShapeType = SdfShapeType.Circle, CircleData = { Radius = radius } });

    public static SdShape Ellipse(Vector2 radius)
        => New(new SdShapeData { ShapeType = SdfShapeType.Ellipse, EllipseData = { Radius = radius } });

    public static SdShape Rectangle(float width, float height)
        => New(new SdShapeData { ShapeType = SdfShapeType.Rectangle, RectangleData = { Width = width, Height = height } });

    public static SdShape Rectangle(Vector2 size) => Rectangle(size.X, size.Y);

    public static SdShape RectangleRounded(float width, float height, float radius)
        => RectangleRounded(width, height, radius, radius, radius, radius);

    public static SdShape RectangleRounded(float width, float height, float tlRadius, float trRadius, float brRadius, float blRadius)
        => New(new SdShapeData
        {
            ShapeType = SdfShapeType.RectangleRounded,
            RectangleRoundedData =
            {
                Width = width, Height = height,
                TLRadius = tlRadius, TRRadius = trRadius, BRRadius = brRadius, BLRadius = blRadius
            }
        });

    public static SdShape RectangleRounded(Vector2 size, float radius) => RectangleRounded(size.X, size.Y, radius);

    public static SdShape RectangleRounded(Vector2 size, float tlRadius, float trRadius, float brRadius, float blRadius)
        => RectangleRounded(size.X, size.Y, tlRadius, trRadius, brRadius, blRadius);

    /// <summary>An arc of <paramref name="aperture"/> around the circle, centred on <paramref name="rotation"/> (0 is straight up).</summary>
    public static SdShape Arc(float radius, float thickness, Angle rotation, Angle aperture)
    {
        // The node stores the sine and cosine of half the aperture, not the aperture itself. For
        // example, a 90° aperture gives half = π/4, so SinCosAngle is about (0.707, 0.707). The
        // arc then spans the full aperture, centred on the node's axis.
        float half = aperture.Radians * 0.5f;
        var arc = New(new SdShapeData
        {
            ShapeType = SdfShapeType.Arc,
            ArcData = { SinCosAngle = new Vector2(PgMath.Sin(half), PgMath.Cos(half)), Radius = radius, Thickness = thickness }
        });
        // When the rotation is zero, no Rotate node is added, so the unrotated arc is returned as
        // a single node.
        return rotation.Radians == 0 ? arc : arc.Rotate(rotation.Radians);
    }

    public static SdShape Triangle(Vector2 p1, Vector2 p2, Vector2 p3)
        => New(new SdShapeData { ShapeType = SdfShapeType.Triangle, TriangleData = { P1 = p1, P2 = p2, P3 = p3 } });

    /// <summary>A triangle with three sides of <paramref name="size"/>, centred on its centroid, pointing up before <paramref name="rotation"/> (radians).</summary>
    public static SdShape EquilateralTriangle(float size, float rotation = 0)
    {
        // h is the height of an equilateral triangle of side size. For size 2, h ≈ 1.732. The apex
        // goes at y = −2h/3 ≈ −1.155 and the base corners at y = h/3 ≈ 0.577. The three y values
        // sum to zero, which puts the centroid on the origin.
        float h = size * MathF.Sqrt(3f) * 0.5f;
        // The rotation matrix has no translation, so each vertex turns about the origin. Since the
        // origin is the centroid, the triangle spins in place.
        var rotate = Matrix3x2.CreateRotation(rotation);
        return Triangle(
            Vector2.Transform(new Vector2(0, -h * 2f / 3f), rotate),
            Vector2.Transform(new Vector2(size * 0.5f, h / 3f), rotate),
            Vector2.Transform(new Vector2(-size * 0.5f, h / 3f), rotate));
    }

    /// <summary>A triangle filling the lower left half of a <paramref name="width"/> by <paramref name="height"/> box centred on the origin.</summary>
    public static SdShape RightTriangle(float width, float height)
        => Triangle(new Vector2(-width * 0.5f, -height * 0.5f), new Vector2(width * 0.5f, height * 0.5f), new Vector2(-width * 0.5f, height * 0.5f));

    /// <summary>The segment from <paramref name="from"/> to <paramref name="to"/>, <paramref name="thickness"/> wide (expand it to round it).</summary>
    public static SdShape Line(Vector2 from, Vector2 to, float thickness = 0)
    {
        // The segment becomes a rectangle whose length is |to − from| and whose height is the
        // thickness. It is turned by atan2(d.Y, d.X) and then moved to the segment's midpoint. For
        // example, from (0,0) to (4,0) gives a 4-by-thickness rectangle at angle 0, moved to
        // (2,0). A thickness of 0 gives a rectangle with zero height.
        var d = to - from;
        return Rectangle(d.Length(), thickness).Rotate(MathF.Atan2(d.Y, d.X)).Move((from + to) * 0.5f);
    }

    /// <summary>The union of two placed shapes, centred between their positions (<paramref name="position"/>); smooth when <paramref name="smoothness"/> is above 0.</summary>
    public static SdShape Combine(Vector2 positionA, SdShape a, Vector2 positionB, SdShape b, out Vector2 position, float smoothness = 0)
    {
        // The result is centred on the midpoint of the two positions, and each shape is moved by
        // its offset from that midpoint. With A at (0,0) and B at (10,0), position is (5,0), A
        // moves by (−5,0) and B by (5,0). The caller draws the union at the returned position.
        position = (positionA + positionB) * 0.5f;
        var movedA = a.Move(positionA - position);
        var movedB = b.Move(positionB - position);
        // A smoothness of 0 or below falls back to the plain Union node.
        return smoothness > 0 ? movedA.UnionSmooth(movedB, smoothness) : movedA.Union(movedB);
    }

    /// <summary><paramref name="a"/> less <paramref name="b"/>, placed at <paramref name="positionA"/>.</summary>
    public static SdShape Subtract(Vector2 positionA, SdShape a, Vector2 positionB, SdShape b, out Vector2 position)
    {
        // Subtraction keeps A's frame: B is moved by its offset from A, and the result is drawn at
        // A's position.
        position = positionA;
        return a.Subtract(b.Move(positionB - positionA));
    }

    /// <summary>The intersection of two placed shapes, placed at <paramref name="positionA"/>.</summary>
    public static SdShape Intersect(Vector2 positionA, SdShape a, Vector2 positionB, SdShape b, out Vector2 position)
    {
        // As with Subtract, A stays at the origin and B is moved relative to A, so the result
        // belongs at A's position.
        position = positionA;
        return a.Intersect(b.Move(positionB - positionA));
    }

    /// <summary>
    /// Every binary operation stores the two child pointers in a new node and changes neither
    /// child. A subtree can therefore appear under several parents, including on both sides of the
    /// same node.
    /// </summary>
    public SdShape Union(SdShape other)
        => New(new SdShapeData { ShapeType = SdfShapeType.Union, UnionData = { A = DataPtr, B = other.DataPtr } });

    public SdShape UnionSmooth(SdShape other, float smoothness)
        => New(new SdShapeData { ShapeType = SdfShapeType.UnionSmooth, UnionSmoothData = { A = DataPtr, B = other.DataPtr, Smoothness = smoothness } });

    public SdShape Subtract(SdShape other)
        => New(new SdShapeData { ShapeType = SdfShapeType.Subtract, SubtractData = { A = DataPtr, B = other.DataPtr } });

    public SdShape Intersect(SdShape other)
        => New(new SdShapeData { ShapeType = SdfShapeType.Intersect, IntersectData = { A = DataPtr, B = other.DataPtr } });

    /// <summary>
    /// T is stored exactly as given; the value is not clamped here.
    /// </summary>
    public SdShape Mix(SdShape other, float t)
        => New(new SdShapeData { ShapeType = SdfShapeType.Mix, MixData = { A = DataPtr, B = other.DataPtr, T = t } });

    /// <summary>
    /// The offset is stored on a new node that wraps this shape. MoveX and MoveY each add a full
    /// Move node with one component left at zero.
    /// </summary>
    public SdShape Move(Vector2 offset)
        => New(new SdShapeData { ShapeType = SdfShapeType.Move, MoveData = { Offset = offset, Shape = DataPtr } });

    public SdShape Move(float x, float y) => Move(new Vector2(x, y));
    public SdShape MoveX(float x) => Move(new Vector2(x, 0));
    public SdShape MoveY(float y) => Move(new Vector2(0, y));

    /// <summary>Rotates the shape by <paramref name="radians"/> around the origin.</summary>
    public SdShape Rotate(float radians)
        => New(new SdShapeData { ShapeType = SdfShapeType.Rotate, RotationData = { Angle = radians, Shape = DataPtr } });

    public SdShape Rotate(Angle angle) => Rotate(angle.Radians);

    /// <summary>
    /// The matrix goes in through SetMatrix rather than an initializer, and StructuralEquals reads
    /// it back through GetMatrix. Any change to how the matrix is stored has to keep these two in
    /// step.
    /// </summary>
    public SdShape Transform(Matrix4x4 matrix)
    {
        var data = new SdShapeData { ShapeType = SdfShapeType.Transform };
        data.TransformData.SetMatrix(matrix);
        data.TransformData.Shape = DataPtr;
        return New(data);
    }

    public SdShape Scale(float scale)
        => New(new SdShapeData { ShapeType = SdfShapeType.Scale, ScaleData = { Scale = scale, Shape = DataPtr } });

    /// <summary>Grows the shape by <paramref name="amount"/> (shrinks it when negative), rounding its corners.</summary>
    public SdShape Expand(float amount)
        => New(new SdShapeData { ShapeType = SdfShapeType.Expand, ExpandData = { Amount = amount, Shape = DataPtr } });

    public SdShape Onion(float thickness)
        => New(new SdShapeData { ShapeType = SdfShapeType.Onion, OnionData = { Thickness = thickness, Shape = DataPtr } });

    public SdShape Inverse()
        => New(new SdShapeData { ShapeType = SdfShapeType.Inverse, InverseData = { Shape = DataPtr } });

    /// <summary>
    /// Adding or subtracting a float expands or shrinks the shape, with the sign flipped for minus.
    /// Adding, subtracting or multiplying two shapes gives their union, difference or intersection;
    /// each operator adds one node.
    /// </summary>
    public static SdShape operator +(SdShape shape, float amount) => shape.Expand(amount);
    public static SdShape operator -(SdShape shape, float amount) => shape.Expand(-amount);
    public static SdShape operator +(SdShape a, SdShape b) => a.Union(b);
    public static SdShape operator -(SdShape a, SdShape b) => a.Subtract(b);
    public static SdShape operator *(SdShape a, SdShape b) => a.Intersect(b);

    /// <summary>Same node (or both none).</summary>
    public static bool operator ==(SdShape a, SdShape b) => a.DataPtr == b.DataPtr;
    /// <summary>
    /// Equality is identity of the root node. Two separately built but identical trees are unequal
    /// here; StructuralEquals compares them by content instead.
    /// </summary>
    public static bool operator !=(SdShape a, SdShape b) => a.DataPtr != b.DataPtr;
    public override bool Equals(object? obj) => obj is SdShape other && this == other;
    /// <summary>
    /// The hash comes from the node's address, which keeps it consistent with ==, since equal
    /// shapes share one pointer.
    /// </summary>
    public override int GetHashCode() => ((nint)DataPtr).GetHashCode();

    /// <summary>Same tree of shape types and values, wherever the nodes are allocated.</summary>
    public bool StructuralEquals(SdShape other) => StructuralEquals(DataPtr, other.DataPtr);

    /// <summary>
    /// The shared-pointer check ends early for shared subtrees and for two nulls. After that, one
    /// null or differing shape types mean inequality. Operation nodes compare their own parameters
    /// and then recurse into their children. As a result, two trees built separately with the same
    /// types and values compare equal.
    /// </summary>
    private static bool StructuralEquals(SdShapeData* a, SdShapeData* b)
    {
        if (a == b)
            return true;
        if (a == null || b == null || a->ShapeType != b->ShapeType)
            return false;

        // Each case compares its float parameters with ==, checking them before recursing. A
        // mismatch in the node's own values therefore skips walking its children.
        switch (a->ShapeType)
        {
            case SdfShapeType.Union:
                return StructuralEquals(a->UnionData.A, b->UnionData.A) && StructuralEquals(a->UnionData.B, b->UnionData.B);
            case SdfShapeType.Intersect:
                return StructuralEquals(a->IntersectData.A, b->IntersectData.A) && StructuralEquals(a->IntersectData.B, b->IntersectData.B);
            case SdfShapeType.Subtract:
                return StructuralEquals(a->SubtractData.A, b->SubtractData.A) && StructuralEquals(a->SubtractData.B, b->SubtractData.B);
            case SdfShapeType.UnionSmooth:
                return a->UnionSmoothData.Smoothness == b->UnionSmoothData.Smoothness
                       && StructuralEquals(a->UnionSmoothData.A, b->UnionSmoothData.A) && StructuralEquals(a->UnionSmoothData.B, b->UnionSmoothData.B);
            case SdfShapeType.Mix:
                return a->MixData.T == b->MixData.T
                       && StructuralEquals(a->MixData.A, b->MixData.A) && StructuralEquals(a->MixData.B, b->MixData.B);
            case SdfShapeType.Expand:
                return a->ExpandData.Amount == b->ExpandData.Amount && StructuralEquals(a->ExpandData.Shape, b->ExpandData.Shape);
            case SdfShapeType.Inverse:
                return StructuralEquals(a->InverseData.Shape, b->InverseData.Shape);
            case SdfShapeType.Move:
                return a->MoveData.Offset == b->MoveData.Offset && StructuralEquals(a->MoveData.Shape, b->MoveData.Shape);
            case SdfShapeType.Rotate:
                return a->RotationData.Angle == b->RotationData.Angle && StructuralEquals(a->RotationData.Shape, b->RotationData.Shape);
            case SdfShapeType.Onion:
                return a->OnionData.Thickness == b->OnionData.Thickness && StructuralEquals(a->OnionData.Shape, b->OnionData.Shape);
            case SdfShapeType.Transform:
                // The matrices are compared as whole Matrix4x4 values, read back through
                // GetMatrix.
                return a->TransformData.GetMatrix() == b->TransformData.GetMatrix() && StructuralEquals(a->TransformData.Shape, b->TransformData.Shape);
            case SdfShapeType.Scale:
                return a->ScaleData.Scale == b->ScaleData.Scale && StructuralEquals(a->ScaleData.Shape, b->ScaleData.Shape);
            // All types without a case, including every primitive, fall here and are compared byte
            // by byte over the full SdShapeData size.
            default:
                // Leaves hold plain values: compare their bytes.
                return new ReadOnlySpan<byte>(a, sizeof(SdShapeData)).SequenceEqual(new ReadOnlySpan<byte>(b, sizeof(SdShapeData)));
        }
    }

    /// <summary>How far <paramref name="effects"/> reach outside the shape (strokes and outer shadows).</summary>
    public static float ComputeEffectReach(View<Effect> effects)
    {
        // Reach is the largest outward extent of any one effect, not a sum. Fills, gradients,
        // grain, textures and inner shadows leave it unchanged. A stroke adds Size + Offset: the
        // default Stroke(color, 2) has offset −1, so its reach is 1. An outer shadow adds blur,
        // spread and the larger offset component: blur 4, spread 2, offset (3,−5) gives 11.
        // ComputeFullSizeApproximation adds twice the reach, one for each side, and ComputeBounds
        // receives it directly.
        float reach = 0;
        for (int i = 0; i < effects.Count; i++)
        {
            ref var effect = ref effects[i];
            if (effect.EffectType == EffectType.Stroke)
                reach = PgMath.Max(reach, effect.Stroke.Size + effect.Stroke.Offset);
            else if (effect.EffectType == EffectType.OuterShadow)
                reach = PgMath.Max(reach, effect.OuterShadow.Blur + effect.OuterShadow.Spread
                                          + PgMath.Max(PgMath.Abs(effect.OuterShadow.Offset.X), PgMath.Abs(effect.OuterShadow.Offset.Y)));
        }
        return reach;
    }

    /// <summary>The approximate size of the shape with what <paramref name="effects"/> draw around it.</summary>
    public Vector2 ComputeFullSizeApproximation(View<Effect> effects)
        => DataPtr->ComputeSizeApproximation() + new Vector2(ComputeEffectReach(effects) * 2);

    /// <summary>The quad around the shape, at the origin, that covers it and what <paramref name="effects"/> draw around it.</summary>
    public SdBounds ComputeBounds(View<Effect> effects)
        => DataPtr->ComputeBounds(ComputeEffectReach(effects), 1);

    /// <summary>
    /// A null shape prints "none". Each listed type delegates to its data's own ToString, and any
    /// other type prints just its enum name.
    /// </summary>
    public override string ToString()
    {
        if (DataPtr == null)
            return "none";
        return DataPtr->ShapeType switch
        {
            SdfShapeType.Circle => DataPtr->CircleData.ToString(),
            SdfShapeType.Rectangle => DataPtr->RectangleData.ToString(),
            SdfShapeType.RectangleRounded => DataPtr->RectangleRoundedData.ToString(),
            SdfShapeType.Arc => DataPtr->ArcData.ToString(),
            SdfShapeType.Pie => DataPtr->PieData.ToString(),
            SdfShapeType.Triangle => DataPtr->TriangleData.ToString(),
            SdfShapeType.Ellipse => DataPtr->EllipseData.ToString(),
            SdfShapeType.Union => DataPtr->UnionData.ToString(),
            SdfShapeType.Intersect => DataPtr->IntersectData.ToString(),
            SdfShapeType.Subtract => DataPtr->SubtractData.ToString(),
            SdfShapeType.UnionSmooth => DataPtr->UnionSmoothData.ToString(),
            SdfShapeType.Expand => DataPtr->ExpandData.ToString(),
            SdfShapeType.Inverse => DataPtr->InverseData.ToString(),
            SdfShapeType.Move => DataPtr->MoveData.ToString(),
            SdfShapeType.Rotate => DataPtr->RotationData.ToString(),
            SdfShapeType.Onion => DataPtr->OnionData.ToString(),
            SdfShapeType.Mix => DataPtr->MixData.ToString(),
            SdfShapeType.Transform => DataPtr->TransformData.ToString(),
            SdfShapeType.Scale => DataPtr->ScaleData.ToString(),
            _ => DataPtr->ShapeType.ToString(),
        };
    }
}
