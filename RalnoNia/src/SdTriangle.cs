using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// Data for a triangle.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdTriangle
{
    /// <summary>
    /// Offset to the first point of the triangle.
    /// </summary>
    public const int P1Offset = 0;
    /// <summary>
    /// Offset to the x component of the first point.
    /// </summary>
    public const int P1OffsetX = 0;
    /// <summary>
    /// Offset to the y component of the first point.
    /// </summary>
    public const int P1OffsetY = 4;
    
    /// <summary>
    /// Offset to the second point of the triangle.
    /// </summary>
    public const int P2Offset = 8;
    /// <summary>
    /// Offset to the x component of the second point.
    /// </summary>
    public const int P2OffsetX = 8;
    /// <summary>
    /// Offset to the y component of the second point.
    /// </summary>
    public const int P2OffsetY = 12;
    
    /// <summary>
    /// Offset to the third point of the triangle.
    /// </summary>
    public const int P3Offset = 16;
    /// <summary>
    /// Offset to the x component of the third point.
    /// </summary>
    public const int P3OffsetX = 16;
    /// <summary>
    /// Offset to the y component of the third point.
    /// </summary>
    public const int P3OffsetY = 20;
    
    [FieldOffset(P1Offset)]
    public Vector2 P1;
    
    [FieldOffset(P2Offset)]
    public Vector2 P2;
    
    [FieldOffset(P3Offset)]
    public Vector2 P3;

    public override string ToString()
    {
        return $"triangle({P1}, {P2}, {P3})";
    }
}
