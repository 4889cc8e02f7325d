/*
 * Declares the data types a style variable can hold, the combinable sizing modes, and
 * SizeBlendProportions, which keeps per-mode weights of a blended size along with a start index
 * and count for percent-of entries.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

public enum StyleVariableDataType : int
{
    /// <summary>
    /// INVALID is 0, so a default-initialized value reads as invalid.
    /// </summary>
    INVALID            = 0,
    Float              = 1, 
    Int                = 2, 
    Bool               = 3, 
    Color              = 4,
    Vector2            = 5,
    Vector3            = 6,
    Vector4            = 7,
    // Sizing things
    Pixels             = 8,
    Percent            = 9,
    Expand             = 10,
    FitContent         = 11,
    FitLargestContentElement = 12,
    Ratio              = 13,
    Keyword            = 14,
    
    UInt8              = 15,
    UInt16             = 16,
    UInt24             = 17,
    UInt32             = 18,
}

[StructLayout(LayoutKind.Explicit)]
public struct SizeBlendProportions
{
    [FieldOffset(0)] public float ExpandWeight;
    [FieldOffset(4)] public float FixedPixels;
    [FieldOffset(8)] public float Percentage;
    [FieldOffset(12)] public float Ratio;
    [FieldOffset(16)] public float LargestFitContent;
    [FieldOffset(20)] public float FitContent;
    [FieldOffset(24)] public float ExpandBlend;
    [FieldOffset(28)] public float LastFitContentContributedSizeOfBlend;
    [FieldOffset(32)] public int PercentOfStartIndex;
    [FieldOffset(36)] public int PercentOfCount;
    /// <summary>
    /// This Vector4 overlays the first four floats: X is ExpandWeight, Y FixedPixels, Z Percentage
    /// and W Ratio, so writing it overwrites all four; the struct spans 40 bytes.
    /// </summary>
    [FieldOffset(0)] public Vector4 FixedPixelsPercentFitContentRatio;
}

[Flags]
public enum SizeMode : int
{
    /// <summary>
    /// Each mode takes its own bit, so modes can be combined; the eight members fill the low eight
    /// bits.
    /// </summary>
    Expand                   = 0b0000_0001,
    Pixels                   = 0b0000_0010,
    Percentage               = 0b0000_0100,
    Ratio                    = 0b0000_1000,
    FitLargestContentElement = 0b0001_0000,
    FitContent               = 0b0010_0000,
    Blend                    = 0b0100_0000,
    PercentOf                = 0b1000_0000,
}
