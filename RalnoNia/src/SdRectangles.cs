using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// Data for a rectangle shape.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdRectangle
{
    /// <summary>
    /// Offset to the width value.
    /// </summary>
    public const int WidthOffset = 0;
    
    /// <summary>
    /// Offset to the height value.
    /// </summary>
    public const int HeightOffset = 4;

    [FieldOffset(WidthOffset)]
    public float Width;
    
    [FieldOffset(HeightOffset)]
    public float Height;

    public override string ToString()
    {
        return $"rect({Width}, {Height})";
    }
}

/// <summary>
/// Data for a rectangle shape that has rounded corners.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdRectangleRounded
{
    /// <summary>
    /// Offset to the width of the rectangle.
    /// </summary>
    public const int WidthOffset = 0;
    
    /// <summary>
    /// Offset to the height of the rectangle.
    /// </summary>
    public const int HeightOffset = 4;
    
    /// <summary>
    /// Offset to the top-left radius.
    /// </summary>
    public const int TLRadiusOffset = 8;
    
    /// <summary>
    /// Offset to the top-right radius.
    /// </summary>
    public const int TRRadiusOffset = 12;
    
    /// <summary>
    /// Offset to the bottom-right radius.
    /// </summary>
    public const int BRRadiusOffset = 16;
    
    /// <summary>
    /// Offset to the bottom-left radius.
    /// </summary>
    public const int BLRadiusOffset = 20;

    [FieldOffset(WidthOffset)]
    public float Width;

    [FieldOffset(HeightOffset)]
    public float Height;

    [FieldOffset(TLRadiusOffset)]
    public float TLRadius;

    [FieldOffset(TRRadiusOffset)]
    public float TRRadius;

    [FieldOffset(BRRadiusOffset)]
    public float BRRadius;

    [FieldOffset(BLRadiusOffset)]
    public float BLRadius;

    public override string ToString()
    {
        return $"rect({Width}, {Height}, {TLRadius}, {TRRadius}, {BRRadius}, {BLRadius})";
    }
}
