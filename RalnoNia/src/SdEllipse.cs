using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// Data for an ellipse.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdEllipse
{
    /// <summary>
    /// Offset to the radii of the ellipse.
    /// </summary>
    public const int RadiusOffset = 0;
    /// <summary>
    /// Offset to the x component of the radii.
    /// </summary>
    public const int RadiusOffsetX = 0;
    /// <summary>
    /// Offset to the y component of the radii.
    /// </summary>
    public const int RadiusOffsetY = 4;
    
    [FieldOffset(RadiusOffset)]
    public Vector2 Radius;

    public override string ToString()
    {
        return $"ellipse({Radius})";
    }
}
