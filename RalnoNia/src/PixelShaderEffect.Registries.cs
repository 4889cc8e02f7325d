using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public static partial class PgRenderEffects
{
    public static partial class Internal
    {
        /// <summary>Registered programs; a program's index is its position here plus 1.</summary>
        public static ArenaList<PgPixelProgramData> Programs;
        public static ArenaList<PgRenderEffectData> Effects;
    }
}

public partial struct SdBounds
{
    /// <summary>
    /// The convex hull of both quads when it has four corners, else the axis-aligned box around all
    /// eight corners.
    /// </summary>
    public static SdBounds Enclose(SdBounds lhs, SdBounds rhs)
    {
        Span<Vector2> points = [lhs.TL, lhs.TR, lhs.BR, lhs.BL, rhs.TL, rhs.TR, rhs.BR, rhs.BL];
        points.Sort(ComparePoints);

        // Monotone chain: lower hull, then upper hull, each turning the same way.
        Span<Vector2> hull = stackalloc Vector2[points.Length * 2];
        int count = 0;
        for (int i = 0; i < points.Length; i++)
        {
            while (count >= 2 && Cross(hull[count - 2], hull[count - 1], points[i]) <= 0)
                count--;
            hull[count++] = points[i];
        }
        for (int i = points.Length - 2, lower = count + 1; i >= 0; i--)
        {
            while (count >= lower && Cross(hull[count - 2], hull[count - 1], points[i]) <= 0)
                count--;
            hull[count++] = points[i];
        }
        count--;

        if (count == 4)
            return FromHull(hull.Slice(0, 4));

        Vector2 min = points[0], max = points[0];
        foreach (var p in points)
        {
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        return new SdBounds { TL = min, TR = new Vector2(max.X, min.Y), BR = max, BL = new Vector2(min.X, max.Y) };
    }
}
