using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// Data for an arc.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdArc
{
    /// <summary>
    /// Offset to combined sin-cos values of the arc's angle.
    /// </summary>
    public const int SinCosAngleOffset = 0;
    /// <summary>
    /// Offset to the sin component.
    /// </summary>
    public const int SinCosAngleOffsetX = 0;
    /// <summary>
    /// Offset to the cos component.
    /// </summary>
    public const int SinCosAngleOffsetY = 4;
    /// <summary>
    /// Offset to the arc's radius.
    /// </summary>
    public const int RadiusOffset = 8;
    /// <summary>
    /// Offset to the arc's thickness.
    /// </summary>
    public const int ThicknessOffset = 12;
    
    [FieldOffset(SinCosAngleOffset)]
    public Vector2 SinCosAngle;
    
    [FieldOffset(RadiusOffset)]
    public float Radius;
    
    [FieldOffset(ThicknessOffset)]
    public float Thickness;

    public override string ToString()
    {
        return $"arc({SinCosAngle}, {Radius}, {Thickness})";
    }
}
