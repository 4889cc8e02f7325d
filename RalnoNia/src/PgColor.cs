/*
 * A colour as four floats from 0 to 1. Hex integers are read as 0xRRGGBBAA (so 0x4CAF50FF is an
 * opaque green) and convert implicitly. PgColor4B (Color.cs) is the packed byte form the meshes use.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

[StructLayout(LayoutKind.Sequential)]
public struct PgColor : IEquatable<PgColor>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public PgColor(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    /// <summary>A colour from a 0xRRGGBBAA value.</summary>
    public PgColor(uint rgba)
        : this((rgba >> 24) / 255f, ((rgba >> 16) & 0xFF) / 255f, ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f)
    {
    }

    public PgColor(Vector3 rgb, float a) : this(rgb.X, rgb.Y, rgb.Z, a)
    {
    }

    public PgColor(Vector4 rgba) : this(rgba.X, rgba.Y, rgba.Z, rgba.W)
    {
    }

    /// <summary>The same colour with its alpha replaced.</summary>
    public PgColor(PgColor color, float alpha) : this(color.R, color.G, color.B, alpha)
    {
    }

    public static readonly PgColor White = new(1f, 1f, 1f, 1f);
    public static readonly PgColor Black = new(0f, 0f, 0f, 1f);
    public static readonly PgColor TransparentBlack = new(0f, 0f, 0f, 0f);
    public static readonly PgColor TransparentWhite = new(1f, 1f, 1f, 0f);
    public static readonly PgColor Red = new(1f, 0f, 0f, 1f);
    public static readonly PgColor Green = new(0f, 1f, 0f, 1f);
    public static readonly PgColor Blue = new(0f, 0f, 1f, 1f);
    public static readonly PgColor Yellow = new(1f, 1f, 0f, 1f);
    public static readonly PgColor Cyan = new(0f, 1f, 1f, 1f);
    public static readonly PgColor Magenta = new(1f, 0f, 1f, 1f);
    public static readonly PgColor Orange = new(1f, 0.5f, 0f, 1f);
    public static readonly PgColor Pink = new(1f, 0.75f, 0.8f, 1f);
    public static readonly PgColor Grey = new(0.5f, 0.5f, 0.5f, 1f);
    public static readonly PgColor DarkGrey = new(0.25f, 0.25f, 0.25f, 1f);

    public static PgColor FromRGBAHex(uint rgba) => new(rgba);

    public static uint ToRGBAUint(PgColor color)
    {
        var c = (PgColor4B)color;
        return ((uint)c.R << 24) | ((uint)c.G << 16) | ((uint)c.B << 8) | c.A;
    }

    /// <summary>The packed form with A in the top byte and R in the lowest, as PgColor4B stores it.</summary>
    public readonly uint ToABGRUint() => ((PgColor4B)this).Rgba;

    public readonly PgColor WithAlpha(float alpha) => new(R, G, B, alpha);

    /// <summary>Adds the amount to R, G and B, each kept within 0 to 1.</summary>
    public readonly PgColor WithAddedBrightness(float amount)
        => new(Math.Clamp(R + amount, 0f, 1f), Math.Clamp(G + amount, 0f, 1f), Math.Clamp(B + amount, 0f, 1f), A);

    /// <summary>The grey of the same luminance (Rec. 709 weights), alpha kept.</summary>
    public readonly PgColor ToGrayScale()
    {
        float l = 0.2126f * R + 0.7152f * G + 0.0722f * B;
        return new(l, l, l, A);
    }

    /// <summary>Componentwise, alpha included; t is not clamped.</summary>
    public static PgColor Lerp(in PgColor a, in PgColor b, float t)
        => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);

    public static implicit operator PgColor(uint rgba) => new(rgba);

    public static explicit operator PgColor(PgColor4B color) => new(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);

    public static implicit operator PgColor4B(PgColor color)
    {
        var c = new PgColor4B();
        c.FromRgba(ToByte(color.R), ToByte(color.G), ToByte(color.B), ToByte(color.A));
        return c;
    }

    static byte ToByte(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

    public readonly bool Equals(PgColor other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is PgColor other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public static bool operator ==(PgColor a, PgColor b) => a.Equals(b);
    public static bool operator !=(PgColor a, PgColor b) => !a.Equals(b);

    public override readonly string ToString() => $"#{ToRGBAUint(this):X8}";
}
