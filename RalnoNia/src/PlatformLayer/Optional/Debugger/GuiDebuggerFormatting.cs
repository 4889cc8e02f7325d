/*
 * Turns debugger counters, rates and durations into short invariant-culture strings; duration
 * formatters pick seconds, milliseconds or microseconds by magnitude, and non-positive or
 * non-finite inputs show as "-".
 */
using System.Globalization;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public struct GuiDebuggerFormatting
{
    /// <summary>
    /// Invariant culture keeps the digits free of locale-specific characters.
    /// </summary>
    public static string Count(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    public static string Count(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    public static string Count(ulong value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds to whole frames, so 59.6 shows as "60".
    /// </summary>
    public static string FramesPerSecond(double rate)
    {
        if (!IsFinitePositive(rate)) return "-";
        return rate.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows up to two decimals and drops trailing zeros: 1500 gives "1.5 s", 0.25 gives "250 µs",
    /// and 0.0004 gives "&lt;1 µs".
    /// </summary>
    public static string Milliseconds(double milliseconds)
    {
        if (!IsFinitePositive(milliseconds)) return "-";

        if (milliseconds >= 1000)
            return (milliseconds / 1000).ToString("0.##", CultureInfo.InvariantCulture) + " s";
        if (milliseconds >= 1)
            return milliseconds.ToString("0.##", CultureInfo.InvariantCulture) + " ms";
        if (milliseconds >= 0.001)
            return (milliseconds * 1000).ToString("0.##", CultureInfo.InvariantCulture) + " µs";
        return "<1 µs";
    }

    /// <summary>
    /// Uses the same unit thresholds as Milliseconds but no decimals, so 2.6 gives "3 ms".
    /// </summary>
    public static string RoundedMilliseconds(double milliseconds)
    {
        if (!IsFinitePositive(milliseconds)) return "-";

        if (milliseconds >= 1000)
            return (milliseconds / 1000).ToString("0", CultureInfo.InvariantCulture) + " s";
        if (milliseconds >= 1)
            return milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";
        if (milliseconds >= 0.001)
            return (milliseconds * 1000).ToString("0", CultureInfo.InvariantCulture) + " µs";
        return "<1 µs";
    }

    public static string DurationTicks(long ticks)
    {
        if (ticks < 0) return "-";

        // Zero is handled here because Milliseconds would show it as "-".
        if (ticks == 0)
            return "<1 µs";

        return Milliseconds(PgSamplerHistory.TicksToMilliseconds(ticks));
    }

    /// <summary>
    /// Rejects zero, negatives, NaN and both infinities.
    /// </summary>
    static bool IsFinitePositive(double value)
    {
        return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
