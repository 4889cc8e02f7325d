/*
 * Defines effect parameter structs with explicit layouts, whose byte-offset constants name every
 * field and component. Also defines Angle, a value stored in radians. Angle offers unit
 * conversions, arithmetic with floats and LinearStep, which measures how far one angle lies
 * between two others along a chosen path.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using RalnoNia;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.Text;
using static RalnoNia.Internal.Instructions.OpCode;
using static RalnoNia.StyleVariableDataType;

namespace RalnoNia;

/// <summary>
/// Each PgColor takes 16 bytes as four 4-byte channels (R at +0, G +4, B +8, A +12), and each
/// Vector2 takes two 4-byte floats, so the constants address every component by byte offset.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct SdEffectRadialGradient
{
    public const int CenterColorOffset = 0;
    public const int CenterColorOffsetR = 0;
    public const int CenterColorOffsetG = 4;
    public const int CenterColorOffsetB = 8;
    public const int CenterColorOffsetA = 12;

    public const int EdgeColorOffset = 16;
    public const int EdgeColorOffsetR = 16;
    public const int EdgeColorOffsetG = 20;
    public const int EdgeColorOffsetB = 24;
    public const int EdgeColorOffsetA = 28;

    public const int SizeOffset = 32;
    public const int SizeOffsetX = 32;
    public const int SizeOffsetY = 36;

    public const int OffsetOffset = 40;
    public const int OffsetOffsetX = 40;
    public const int OffsetOffsetY = 44;

    public const int RotationOffset = 48;
    public const int SpreadOffset = 52;

    [FieldOffset(CenterColorOffset)] public PgColor CenterColor;
    [FieldOffset(EdgeColorOffset)] public PgColor EdgeColor;
    [FieldOffset(SizeOffset)] public Vector2 Size;
    [FieldOffset(OffsetOffset)] public Vector2 Offset;
    [FieldOffset(RotationOffset)] public float Rotation;
    [FieldOffset(SpreadOffset)] public float Spread01;

    public override string ToString() => $"radial_gradient({CenterColor}, {EdgeColor}, {Size}, {Offset}, {Rotation}, {Spread01})";
}

[StructLayout(LayoutKind.Explicit)]
public struct SdEffectGrain
{
    public const int GrainColorOffset = 0;
    public const int GrainColorOffsetR = 0;
    public const int GrainColorOffsetG = 4;
    public const int GrainColorOffsetB = 8;
    public const int GrainColorOffsetA = 12;

    [FieldOffset(GrainColorOffset)] public PgColor GrainColor;

    public override string ToString() => $"grain({GrainColor})";
}

[StructLayout(LayoutKind.Explicit)]
public struct SdEffectTexture
{
    public const int TextureIndexOffset = 0;

    public const int TintOffset = 4;

    public const int UvOffset = 8;

    /// <summary>
    /// The offsets leave 4 bytes for Tint and 16 bytes for Uv, which runs from 8 up to Size at 24.
    /// </summary>
    public const int SizeOffset = 24;

    public const int OffsetOffset = 32;

    public const int RotationOffset = 40;

    [FieldOffset(TextureIndexOffset)] public int TextureIndex;
    [FieldOffset(TintOffset)] public PgColor4B Tint;
    [FieldOffset(UvOffset)] public PgUvRect Uv;
    [FieldOffset(SizeOffset)] public Vector2 Size;
    [FieldOffset(OffsetOffset)] public Vector2 Offset;
    [FieldOffset(RotationOffset)] public float Rotation;

    public override string ToString() => $"texture({TextureIndex}, {Tint}, {Uv}, {Size}, {Offset}, {Rotation})";
}

/// <summary>
/// Stores only radians; the other units are converted on every call.
/// </summary>
public struct Angle
{
    public float Radians;

    public static Angle FromRadians(float r)
    {
        return new Angle { Radians = r };
    }

    public static Angle FromTurns(float r)
    {
        // One turn is 2π radians, so 0.5 turns gives π.
        return new Angle { Radians = r * PgMath.Pi * 2 };
    }

    public static Angle FromDegrees(float d)
    {
        return new Angle { Radians = d * PgMath.Pi / 180 };
    }

    public float ToRadians()
    {
        return Radians;
    }

    public float ToDegrees()
    {
        return Radians * 180 / PgMath.Pi;
    }

    public float ToTurns()
    {
        return Radians / (2 * PgMath.Pi);
    }

    public Vector2 GetDirectionVector()
    {
        return new Vector2(PgMath.Cos(Radians), PgMath.Sin(Radians));
    }

    public static Angle DeltaAngle(Angle angleStart, Angle angleEnd, AnglePath mode)
    {
        throw new NotImplementedException("Congratulations, you've stumbled upon an unimplemented feature! You're now responsible for implementing it. HF");
    }

    /// <summary>
    /// Returns a fraction in [0, 1] giving how far angleT has moved from angleA toward angleB along
    /// the given path.
    /// </summary>
    public static float LinearStep(float angleA, float angleB, float angleT, AnglePath path)
    {
        // Equal endpoints would divide by zero later; instead the result is 1 only when T matches
        // exactly.
        if (angleA == angleB)
        {
            return angleA == angleT ? 1 : 0;
        }

        // The % operator keeps the sign of its left operand, so negative results get Tau added to
        // land in [0, Tau); for example, -π/2 becomes 3π/2.
        angleA %= PgMath.Tau;
        angleB %= PgMath.Tau;
        angleT %= PgMath.Tau;

        if (angleA < 0)
        {
            angleA += PgMath.Tau;
        }

        if (angleB < 0)
        {
            angleB += PgMath.Tau;
        }

        if (angleT < 0)
        {
            angleT += PgMath.Tau;
        }

        // a is the sweep from A to B and b is the offset of T from A; both start in (-Tau, Tau)
        // before the path rules adjust them.
        var a = angleB - angleA;
        var b = angleT - angleA;

        switch (path)
        {
            // Folds the sweep into [-π, π]. Example: A=350°, B=10°, T=0° gives a=-340° → +20° and
            // b=-350° → +10°, so the result is 0.5.
            case AnglePath.Shortest:
                if (a > PgMath.Pi)
                {
                    a -= PgMath.Tau;
                }
                else if (a < -PgMath.Pi)
                {
                    a += PgMath.Tau;
                }

                break;
            // Sends any sweep shorter than π the other way round; a sweep of exactly 0 or ±π is
            // left as it is.
            case AnglePath.Longest:
                if (a < PgMath.Pi && a > 0)
                {
                    a -= PgMath.Tau;
                }
                else if (a > -PgMath.Pi && a < 0)
                {
                    a += PgMath.Tau;
                }

                break;
            // Forces a non-negative sweep; the CounterClockwise case below forces a non-positive
            // one.
            case AnglePath.Clockwise:
                if (a < 0)
                {
                    a += PgMath.Tau;
                }

                break;
            case AnglePath.CounterClockwise:
                if (a > 0)
                {
                    a -= PgMath.Tau;
                }

                break;
        }

        // For the direction-fixed paths, b is moved to the same sign as a so T is measured in the
        // direction of the sweep; the other paths fold b into [-π, π].
        if (path == AnglePath.Clockwise || path == AnglePath.CounterClockwise)
        {
            if (b < 0 && a > 0)
            {
                b += PgMath.Tau;
            }
            else if (b > 0 && a < 0)
            {
                b -= PgMath.Tau;
            }
        }
        else
        {
            if (b > PgMath.Pi)
            {
                b -= PgMath.Tau;
            }
            else if (b < -PgMath.Pi)
            {
                b += PgMath.Tau;
            }
        }

        // If T lies before A or the ratio is negative, the result clamps to 0; if T lies past B,
        // it clamps to 1.
        return PgMath.Clamp(b / a, 0f, 1f);
    }

    public static Angle operator +(Angle a, Angle b) => new() { Radians = a.Radians + b.Radians };
    public static Angle operator -(Angle a, Angle b) => new() { Radians = a.Radians - b.Radians };
    public static Angle operator -(Angle a, float b) => new() { Radians = a.Radians - b };
    public static Angle operator -(float a, Angle b) => new() { Radians = a - b.Radians };
    public static Angle operator +(Angle a, float b) => new() { Radians = a.Radians + b };
    public static Angle operator +(float a, Angle b) => new() { Radians = a + b.Radians };
    public static Angle operator *(Angle a, float b) => new() { Radians = a.Radians * b };
    public static Angle operator *(float a, Angle b) => new() { Radians = a * b.Radians };

    /// <summary>
    /// Converting in either direction treats the float as radians.
    /// </summary>
    public static implicit operator Angle(float r) => new Angle { Radians = r };
    public static implicit operator float(Angle a) => a.Radians;
}
