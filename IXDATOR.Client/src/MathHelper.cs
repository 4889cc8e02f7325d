namespace IXDATOR.Client;

internal static class MathHelper
{
    /// <summary>
    ///  Linearly interpolates between <paramref name="start" /> and <paramref name="end" />,
    /// </summary>
    /// <param name="start">The start value to interpolate from.</param>
    /// <param name="end">The end value to interpolate towards.</param>
    /// <param name="t">The interpolation factor, typically between 0 and 1.</param>
    public static float Lerp(float start, float end, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return start + (end - start) * t;
    }
}
