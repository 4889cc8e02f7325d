/*
 * Scalar and vector helpers used throughout the library: generic min/max/clamp and rounding,
 * curve helpers for line drawing, and the "plane transform" maths. A plane transform is a
 * Matrix4x4 applied to points (x, y, 0, 1) in the System.Numerics row-vector convention; only
 * rows/columns 1, 2 and 4 matter for such points, so it acts as a 2D homography and the result
 * is divided by w.
 */
using System.Numerics;

namespace RalnoNia;

public static class PgMath
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;

    public static T Min<T>(T a, T b) where T : INumber<T> => a < b ? a : b;
    public static T Max<T>(T a, T b) where T : INumber<T> => a > b ? a : b;
    public static Vector2 Min(Vector2 a, Vector2 b) => Vector2.Min(a, b);
    public static Vector2 Max(Vector2 a, Vector2 b) => Vector2.Max(a, b);
    public static T Clamp<T>(T value, T min, T max) where T : INumber<T> => value < min ? min : value > max ? max : value;
    public static Vector2 Clamp(Vector2 value, Vector2 min, Vector2 max) => Vector2.Min(Vector2.Max(value, min), max);
    public static T Abs<T>(T value) where T : INumber<T> => T.Abs(value);
    public static Vector2 Abs(Vector2 value) => Vector2.Abs(value);
    public static int Sign<T>(T value) where T : INumber<T> => T.Sign(value);
    /// <summary>Like Sign, but zero counts as negative, so the result is always 1 or -1.</summary>
    public static float NonZeroSign(float value) => value > 0 ? 1f : -1f;

    public static T Round<T>(T value) where T : IFloatingPoint<T> => T.Round(value);
    public static float Round(float value, int digits) => MathF.Round(value, digits);
    public static T Floor<T>(T value) where T : IFloatingPoint<T> => T.Floor(value);
    public static T Ceiling<T>(T value) where T : IFloatingPoint<T> => T.Ceiling(value);
    public static T Sqrt<T>(T value) where T : IRootFunctions<T> => T.Sqrt(value);
    public static T Pow<T>(T x, T y) where T : IPowerFunctions<T> => T.Pow(x, y);
    public static T Log<T>(T value) where T : ILogarithmicFunctions<T> => T.Log(value);
    public static T Log<T>(T value, T newBase) where T : ILogarithmicFunctions<T> => T.Log(value, newBase);
    public static T Log10<T>(T value) where T : ILogarithmicFunctions<T> => T.Log10(value);
    public static T Sin<T>(T value) where T : ITrigonometricFunctions<T> => T.Sin(value);
    public static T Cos<T>(T value) where T : ITrigonometricFunctions<T> => T.Cos(value);
    public static T Acos<T>(T value) where T : ITrigonometricFunctions<T> => T.Acos(value);
    public static T Atan2<T>(T y, T x) where T : IFloatingPointIeee754<T> => T.Atan2(y, x);

    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>Hermite step from edge0 to edge1; edge0 may be above edge1 for a falling step.</summary>
    public static float Smoothstep(float edge0, float edge1, float x)
    {
        float t = Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    public static float MaxXY(this Vector2 v) => MathF.Max(v.X, v.Y);

    /// <summary>The z of the 3D cross product of two vectors in the plane.</summary>
    public static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>The unit normal (the direction rotated a quarter turn) of the segment from a to b.</summary>
    public static Vector2 GetNormalFromDeltaVector(Vector2 a, Vector2 b)
    {
        var d = b - a;
        float len = d.Length();
        return len > 0 ? new Vector2(-d.Y, d.X) / len : Vector2.Zero;
    }

    /// <summary>
    /// The offset direction at points[i] of a polyline: the mean of the normals of the segments
    /// on either side, scaled so both edges keep their distance. A zero-length segment keeps the
    /// last normal, which <paramref name="normal"/> carries from call to call.
    /// </summary>
    public static Vector2 GetNormalFromPointArray(Span<Vector2> points, int i, ref Vector2 normal)
    {
        var next = i + 1 < points.Length ? GetNormalFromDeltaVector(points[i], points[i + 1]) : Vector2.Zero;
        var prev = i > 0 ? normal : next;
        if (next == Vector2.Zero) next = prev;
        normal = next;
        var mean = prev + next;
        float len = mean.Length();
        if (len <= 1e-6f) return next;
        mean /= len;
        float cos = Vector2.Dot(mean, next);
        return cos > 0.25f ? mean / cos : mean / 0.25f;
    }

    /// <summary>Point of the cubic Bézier curve from start to end with control points startTan and endTan.</summary>
    public static Vector2 GetBezierPoint(float t, Vector2 start, Vector2 end, Vector2 startTan, Vector2 endTan)
    {
        float u = 1f - t;
        return u * u * u * start + 3f * u * u * t * startTan + 3f * u * t * t * endTan + t * t * t * end;
    }

    /// <summary>Unit normal of the curve's tangent at t, i.e. the direction across the curve.</summary>
    public static Vector2 GetBezierTangent(float t, Vector2 start, Vector2 end, Vector2 startTan, Vector2 endTan)
    {
        float u = 1f - t;
        var d = 3f * u * u * (startTan - start) + 6f * u * t * (endTan - startTan) + 3f * t * t * (end - endTan);
        return GetNormalFromDeltaVector(Vector2.Zero, d);
    }

    /// <summary>Segments needed for a circle of the given radius, at the given local-to-screen scale, to stay within a quarter pixel.</summary>
    public static int CalcCirclePointCount(float radius, float scale)
    {
        float r = Abs(radius * scale);
        if (r <= 0.25f) return 3;
        int count = (int)Ceiling(Pi / MathF.Acos(1f - 0.25f / r));
        return Clamp(count, 8, 512);
    }

    /// <summary>
    /// A line thinner than one screen pixel is drawn one pixel wide and fades out in proportion,
    /// which keeps it from flickering.
    /// </summary>
    public static void ThinLineAlphaFading(float scale, ref float width, ref float alpha)
    {
        float screenWidth = width * scale;
        if (screenWidth >= 1f || scale <= 0f) return;
        alpha *= Max(screenWidth, 0f);
        width = 1f / scale;
    }

    public static Vector2 TransformPoint(in Vector2 p, in Matrix4x4 m)
    {
        float x = p.X * m.M11 + p.Y * m.M21 + m.M41;
        float y = p.X * m.M12 + p.Y * m.M22 + m.M42;
        float w = p.X * m.M14 + p.Y * m.M24 + m.M44;
        return w == 1f ? new Vector2(x, y) : new Vector2(x / w, y / w);
    }

    /// <summary>Maps a motion that ended at <paramref name="end"/> through the transform.</summary>
    public static Vector2 TransformDelta(Vector2 delta, Vector2 end, in Matrix4x4 m)
        => TransformPoint(end, m) - TransformPoint(end - delta, m);

    /// <summary>Length of the images of the unit x and y steps at point p (the local Jacobian's columns).</summary>
    public static Vector2 ComputeAxisScalesAt(in Matrix4x4 m, Vector2 p)
    {
        float w = p.X * m.M14 + p.Y * m.M24 + m.M44;
        var q = TransformPoint(p, m);
        var dx = new Vector2(m.M11 - q.X * m.M14, m.M12 - q.Y * m.M14) / w;
        var dy = new Vector2(m.M21 - q.X * m.M24, m.M22 - q.Y * m.M24) / w;
        return new Vector2(dx.Length(), dy.Length());
    }

    /// <summary>The larger local-to-screen scale of the transform at local point p.</summary>
    public static float ComputeScaleAt(this Matrix4x4 m, Vector2 p) => ComputeAxisScalesAt(m, p).MaxXY();

    /// <summary>True when the transform has no perspective part for points in the plane.</summary>
    public static bool IsPlaneAffine(in Matrix4x4 m) => m.M14 == 0f && m.M24 == 0f && m.M44 == 1f;

    /// <summary>
    /// Inverts the plane homography (rows/columns 1, 2, 4); z passes through unchanged.
    /// Returns false, with an identity result, when it is singular.
    /// </summary>
    public static bool InvertPlaneTransform(in Matrix4x4 m, out Matrix4x4 inverse)
    {
        float a = m.M11, b = m.M12, c = m.M14;
        float d = m.M21, e = m.M22, f = m.M24;
        float g = m.M41, h = m.M42, i = m.M44;
        float A = e * i - f * h, B = -(d * i - f * g), C = d * h - e * g;
        float det = a * A + b * B + c * C;
        inverse = Matrix4x4.Identity;
        if (det == 0f || !float.IsFinite(det)) return false;
        float invDet = 1f / det;
        inverse.M11 = A * invDet;
        inverse.M12 = -(b * i - c * h) * invDet;
        inverse.M14 = (b * f - c * e) * invDet;
        inverse.M21 = B * invDet;
        inverse.M22 = (a * i - c * g) * invDet;
        inverse.M24 = -(a * f - c * d) * invDet;
        inverse.M41 = C * invDet;
        inverse.M42 = -(a * h - b * g) * invDet;
        inverse.M44 = (a * e - b * d) * invDet;
        return true;
    }

    /// <summary>Perspective with the eye at <paramref name="distance"/> in front of the plane: w = 1 - z / distance.</summary>
    public static Matrix4x4 CreatePlanePerspective(float distance)
    {
        var m = Matrix4x4.Identity;
        m.M34 = -1f / distance;
        return m;
    }
}
