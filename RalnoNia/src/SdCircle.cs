using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// Data for a circle.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdCircle
{
    /// <summary>
    /// Offset to the radius of the circle.
    /// </summary>
    public const int RadiusOffset = 0;
    
    /// <summary>
    /// Radius of the circle.
    /// </summary>
    [FieldOffset(RadiusOffset)]
    public float Radius;

    /// <summary>
    /// A string representation of the shape.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        return $"circle({Radius})";
    }
}
