using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// Data for a union of two SDF shapes with a smooth transition.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdUnionSmooth
{
    /// <summary>
    /// Offset to the first shape.
    /// </summary>
    public const int AOffset = 0;
    /// <summary>
    /// Offset to the second shape.
    /// </summary>
    public const int BOffset = 8;
    /// <summary>
    /// Offset to the smoothness factor.
    /// </summary>
    public const int SmoothnessOffset = 16;
    
    [FieldOffset(AOffset)]
    public SdShapeData* A;
    
    [FieldOffset(BOffset)]
    public SdShapeData* B;
    
    [FieldOffset(SmoothnessOffset)]
    public float Smoothness;

    public override string ToString()
    {
        return $"union_smooth({new SdShape(A)}, {new SdShape(B)}, {Smoothness})";
    }
}

/// <summary>
/// Data for a union of two SDF shapes.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdUnion
{
    /// <summary>
    /// Offset to the first shape.
    /// </summary>
    public const int AOffset = 0;
    
    /// <summary>
    /// Offset to the second shape.
    /// </summary>
    public const int BOffset = 8;
    
    [FieldOffset(AOffset)]
    public SdShapeData* A;
    
    [FieldOffset(BOffset)]
    public SdShapeData* B;

    public override string ToString()
    {
        return $"union({new SdShape(A)}, {new SdShape(B)})";
    }
}

/// <summary>
/// Data for an intersection of two SDF shapes.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdIntersect
{
    /// <summary>
    /// Offset to the first shape.
    /// </summary>
    public const int AOffset = 0;
    
    /// <summary>
    /// Offset to the second shape.
    /// </summary>
    public const int BOffset = 8;
    
    [FieldOffset(AOffset)]
    public SdShapeData* A;
    
    [FieldOffset(BOffset)]
    public SdShapeData* B;

    public override string ToString()
    {
        return $"intersect({new SdShape(A)}, {new SdShape(B)})";
    }
}

/// <summary>
/// Data for a subtraction of two SDF shapes.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdSubtract
{
    /// <summary>
    /// Offset to the first shape.
    /// </summary>
    public const int AOffset = 0;
    
    /// <summary>
    /// Offset to the second shape.
    /// </summary>
    public const int BOffset = 8;
    
    [FieldOffset(AOffset)]
    public SdShapeData* A;
    
    [FieldOffset(BOffset)]
    public SdShapeData* B;

    public override string ToString()
    {
        return $"subtract({new SdShape(A)}, {new SdShape(B)})";
    }
}

/// <summary>
/// Data to rotate an SDF shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdRotate
{
    /// <summary>
    /// Offset to the rotation angle.
    /// </summary>
    public const int AngleOffset = 0;
    
    /// <summary>
    /// Offset to the shape.
    /// </summary>
    public const int ShapeOffset = 4;
    
    [FieldOffset(AngleOffset)]
    public float Angle;
    
    [FieldOffset(ShapeOffset)]
    public SdShapeData* Shape;

    public override string ToString()
    {
        return $"rotate({Angle}, {new SdShape(Shape)})";
    }
}

/// <summary>
/// Data for transforming an SDF shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdTransform
{
    /// <summary>
    /// Offset to the shape being transformed.
    /// </summary>
    public const int ShapeOffset = 40;
    
    [FieldOffset(0)]
    public float M11;
    [FieldOffset(4)]
    public float M12;
    [FieldOffset(8)]
    public float M14;
    [FieldOffset(12)]
    public float M21;
    [FieldOffset(16)]
    public float M22;
    [FieldOffset(20)]
    public float M24;
    [FieldOffset(24)]
    public float M41;
    [FieldOffset(28)]
    public float M42;
    [FieldOffset(32)]
    public float M44;

    [FieldOffset(ShapeOffset)]
    public SdShapeData* Shape;

    /// <summary>
    /// Sets 16-components of the transformation matrix, using only 9 as the matrix is 2d.
    /// </summary>
    /// <param name="m"></param>
    public void SetMatrix(in System.Numerics.Matrix4x4 m)
    {
        M11 = m.M11;
        M12 = m.M12;
        M14 = m.M14;

        M21 = m.M21;
        M22 = m.M22;
        M24 = m.M24;

        M41 = m.M41;
        M42 = m.M42;
        M44 = m.M44;
    }

    /// <summary>
    /// Gets a 4x4 transformation matrix from the 9 stored values.
    /// </summary>
    /// <returns></returns>
    public Matrix4x4 GetMatrix()
    {
        Matrix4x4 m = Matrix4x4.Identity;
        m.M11 = M11;
        m.M12 = M12;
        m.M14 = M14;

        m.M21 = M21;
        m.M22 = M22;
        m.M24 = M24;

        m.M41 = M41;
        m.M42 = M42;
        m.M44 = M44;
        return m;
    }

    public override string ToString()
    {
        return $"transform({GetMatrix()}, {new SdShape(Shape)})";
    }
}

/// <summary>
/// Data for inverting an SDF shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdInverse
{
    /// <summary>
    /// Offset to the shape to invert.
    /// </summary>
    public const int ShapeOffset = 0;
    
    [FieldOffset(ShapeOffset)]
    public SdShapeData* Shape;

    public override string ToString()
    {
        return $"inverse({new SdShape(Shape)})";
    }
}

/// <summary>
/// Data for expanding an SDF shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdExpand
{
    /// <summary>
    /// Offset to the expansion amount.
    /// </summary>
    public const int AmountOffset = 0;
    
    /// <summary>
    /// Offset to the shape to expand.
    /// </summary>
    public const int ShapeOffset = 4;
    
    [FieldOffset(AmountOffset)]
    public float Amount;
    
    [FieldOffset(ShapeOffset)]
    public SdShapeData* Shape;

    public override string ToString()
    {
        return $"expand({Amount}, {new SdShape(Shape)})";
    }
}

/// <summary>
/// Data to turns a shape into a outline with the inside of the shape removed.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdOnion
{
    /// <summary>
    /// Offset to the thickness of the outline.
    /// </summary>
    public const int ThicknessOffset = 0;
    
    /// <summary>
    /// Offset to the shape to make into an outline.
    /// </summary>
    public const int ShapeOffset = 4;
    
    [FieldOffset(ThicknessOffset)]
    public float Thickness;
    
    [FieldOffset(ShapeOffset)]
    public SdShapeData* Shape;

    public override string ToString()
    {
        return $"onion({Thickness}, {new SdShape(Shape)})";
    }
}

/// <summary>
/// Data to mix two SDF shapes.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdMix
{
    /// <summary>
    /// Offset to the mix factor.
    /// </summary>
    public const int TOffset = 0;
    
    /// <summary>
    /// Offset to the first shape.
    /// </summary>
    public const int AOffset = 4;
    
    /// <summary>
    /// Offset to the second shape.
    /// </summary>
    public const int BOffset = 12;
    
    [FieldOffset(TOffset)]
    public float T;
    
    [FieldOffset(AOffset)]
    public SdShapeData* A;
    
    [FieldOffset(BOffset)]
    public SdShapeData* B;

    public override string ToString()
    {
        return $"mix({T}, {new SdShape(A)}, {new SdShape(B)})";
    }
}

/// <summary>
/// Data to move an SDF shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdMove
{
    /// <summary>
    /// Offset to the move vector.
    /// </summary>
    public const int OffsetOffset = 0;
    /// <summary>
    /// Offset to the x component of the move vector.
    /// </summary>
    public const int OffsetOffsetX = 0;
    /// <summary>
    /// Offset to the y component of the move vector.
    /// </summary>
    public const int OffsetOffsetY = 4;

    /// <summary>
    /// Offset to the shape to move.
    /// </summary>
    public const int ShapeOffset = 8;
    
    [FieldOffset(OffsetOffset)]
    public System.Numerics.Vector2 Offset;
    [FieldOffset(ShapeOffset)]
    public SdShapeData* Shape;

    public override string ToString()
    {
        return $"move({Offset}, {new SdShape(Shape)})";
    }
}

/// <summary>
/// Data to scale an SDF shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct SdScale
{
    /// <summary>
    /// Offset to the scale factor.
    /// </summary>
    public const int OffsetScale = 0;
    
    /// <summary>
    /// Offset to the shape to scale.
    /// </summary>
    public const int ShapeOffset = 4;
    
    [FieldOffset(OffsetScale)]
    public float Scale;
    
    [FieldOffset(ShapeOffset)]
    public SdShapeData* Shape;

    public override string ToString()
    {
        return $"scale({Scale}, {new SdShape(Shape)})";
    }
}
