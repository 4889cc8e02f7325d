using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// Data for a pie shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdPie
{
    /// <summary>
    /// Offset to combined sin-cos values of the pie's angle.
    /// </summary>
    public const int SinCosAngleOffset = 0;
    /// <summary>
    /// Offset to the angle's sin component.
    /// </summary>
    public const int SinCosAngleOffsetX = 0;
    /// <summary>
    /// Offset to the angle's cos component.
    /// </summary>
    public const int SinCosAngleOffsetY = 4;
    /// <summary>
    /// Offset to the pie's radius.
    /// </summary>
    public const int RadiusOffset = 8;
    
    [FieldOffset(SinCosAngleOffset)]
    public Vector2 SinCosAngle;
    
    [FieldOffset(RadiusOffset)]
    public float Radius;

    public override string ToString()
    {
        return $"pie({SinCosAngle}, {Radius})";
    }
}
