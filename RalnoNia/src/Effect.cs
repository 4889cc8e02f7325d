/*
 * One fill effect of an SD shape: its type, then the data of that type laid out at the byte
 * offsets the stylesheet's effect signatures write to (after the 4-byte type).
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

/// <summary>
/// The explicit layout overlays all payload fields at DataOffset, so only the field matching
/// EffectType holds meaningful data, and writing one overwrites the bytes of the others.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct Effect
{
    /// <summary>
    /// The payload starts right after the 4-byte type field.
    /// </summary>
    public const int DataOffset = 4;

    [FieldOffset(0)] public EffectType EffectType;
    [FieldOffset(DataOffset)] public SdEffectSolidColor SolidColor;
    [FieldOffset(DataOffset)] public SdEffectStroke Stroke;
    [FieldOffset(DataOffset)] public SdEffectShadow OuterShadow;
    /// <summary>
    /// Outer and inner shadows share the SdEffectShadow layout and differ only by EffectType;
    /// ToString adds the prefix that tells them apart.
    /// </summary>
    [FieldOffset(DataOffset)] public SdEffectShadow InnerShadow;
    [FieldOffset(DataOffset)] public SdEffectLinearGradient LinearGradientColor;
    [FieldOffset(DataOffset)] public SdEffectRadialGradient RadialGradient;
    [FieldOffset(DataOffset)] public SdEffectGrain Grain;
    [FieldOffset(DataOffset)] public SdEffectTexture Texture;

    /// <summary>
    /// This reads the payload field selected by EffectType; any other type value prints just the
    /// type name.
    /// </summary>
    public override string ToString() => EffectType switch
    {
        EffectType.SolidColor => SolidColor.ToString(),
        EffectType.Stroke => Stroke.ToString(),
        EffectType.OuterShadow => "outer_" + OuterShadow,
        EffectType.InnerShadow => "inner_" + InnerShadow,
        EffectType.LinearGradient => LinearGradientColor.ToString(),
        EffectType.RadialGradient => RadialGradient.ToString(),
        EffectType.Grain => Grain.ToString(),
        EffectType.Texture => Texture.ToString(),
        _ => EffectType.ToString(),
    };
}

[StructLayout(LayoutKind.Explicit)]
public struct SdEffectSolidColor
{
    [FieldOffset(0)] public PgColor Color;

    public override string ToString() => $"solid_color({Color})";
}

[StructLayout(LayoutKind.Explicit)]
public struct SdEffectStroke
{
    [FieldOffset(0)] public PgColor Color;
    /// <summary>
    /// Size at byte 16 leaves the first 16 bytes to Color, as in the other effect layouts.
    /// </summary>
    [FieldOffset(16)] public float Size;
    [FieldOffset(20)] public float Offset;

    public override string ToString() => $"stroke({Color}, {Size}, {Offset})";
}

[StructLayout(LayoutKind.Explicit)]
public struct SdEffectShadow
{
    [FieldOffset(0)] public PgColor Color;
    /// <summary>
    /// Offset takes bytes 16 to 23, followed by Blur at 24 and Spread at 28.
    /// </summary>
    [FieldOffset(16)] public Vector2 Offset;
    [FieldOffset(24)] public float Blur;
    [FieldOffset(28)] public float Spread;

    public override string ToString() => $"shadow({Color}, {Offset}, {Blur}, {Spread})";
}

[StructLayout(LayoutKind.Explicit)]
public struct SdEffectLinearGradient
{
    [FieldOffset(0)] public PgColor ColorA;
    /// <summary>
    /// The second colour sits at 16, the offset at 32, the rotation at 40 and the size at 44, so
    /// this payload spans 48 bytes.
    /// </summary>
    [FieldOffset(16)] public PgColor ColorB;
    [FieldOffset(32)] public Vector2 Offset;
    [FieldOffset(40)] public float Rotation;
    [FieldOffset(44)] public float Size;

    public override string ToString() => $"linear_gradient({ColorA}, {ColorB}, {Offset}, {Rotation}, {Size})";
}
