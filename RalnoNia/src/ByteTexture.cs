/*
 * Declares the int-backed texture options: scaling, wrap mode, filtering, flag bits and pixel
 * formats.
 */
namespace RalnoNia;

public enum TextureScalingMode : int
{
    Cover    = 0,
    Stretch  = 1,
    Fit      = 2,
    Center   = 3,
}

public enum TextureWrapMode : int
{
    /// <summary>
    /// Stretch is 0 here but 1 in TextureScalingMode, so values of these two enums cannot be
    /// swapped for each other.
    /// </summary>
    Stretch   = 0,
    AspectFit = 1,
    AspectFill = 2,
    Repeat    = 3,
}

public enum TextureFiltering : int
{
    Point    = 0,
    Linear   = 1,
}

public enum TextureFlags : int
{
    Normal            = 0,
    ClampUv           = 1 << 0,
    DistanceFieldFill = 1 << 1
}

public enum TextureFormat : int
{
    RgbaFloats  = 0,
    RgbaBytes   = 1,
    RgbBytes    = 2,
    ArgbBytes   = 3,
    Byte        = 4,
    Float       = 5,
}
