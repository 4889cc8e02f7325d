/*
 * Rounds both coordinates with PgMath.Round so a point lands on the pixel grid.
 */
using System.Numerics;

namespace RalnoNia;

public static class Vector2Extensions
{
    public static Vector2 SnapToPixels(this Vector2 p)
    {
        p.X = PgMath.Round(p.X);
        p.Y = PgMath.Round(p.Y);
        return p;
    }
}
