/*
 * Models a quadratic Bézier curve as a mutable struct of three points and builds every operation
 * on Evaluate, which uses nested Lerps. Direction gives the tangent, and SplitInThirds splits the
 * curve at t = 1/3 and t = 2/3. EstimateLength sums chords over uniform steps in t.
 * EstimateLengthAdaptive halves parameter ranges on a fixed 16-entry stack until each piece is
 * flat within the tolerance.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RalnoNia.PlatformLayer.Optional.Text;

/// <summary>
/// A Quadratic Bezier Curve defined by Start, Control, and End points.
/// </summary>
public struct Curve_Quadratic : System.IEquatable<Curve_Quadratic>
{
    public Vector2 Start;
    public Vector2 Control;
    public Vector2 End;

    public Curve_Quadratic(Vector2 a, Vector2 b, Vector2 c)
    {
        Start = a;
        Control = b;
        End = c;
    }

    /// <summary>
    /// Evaluates the curve at time t (0.0 to 1.0).
    /// Formula: P(t) = (1-t)^2*P0 + 2(1-t)t*P1 + t^2*P2
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2 Evaluate(float t)
    {
        // Linear interpolation optimization:
        // Q0 = (1-t)Start + tControl
        // Q1 = (1-t)Control + tEnd
        // P = (1-t)Q0 + tQ1
        Vector2 p0 = Vector2.Lerp(Start, Control, t);
        Vector2 p1 = Vector2.Lerp(Control, End, t);
        return Vector2.Lerp(p0, p1, t);
    }

    /// <summary>
    /// Calculates the tangent vector at time t.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2 Direction(float t)
    {
        // This is P'(t) / 2, since the true derivative is 2·Lerp(Control − Start, End − Control,
        // t); it points the right way but has half the magnitude.
        return Vector2.Lerp(Control - Start, End - Control, t);
    }

    /// <summary>
    /// Splits the curve into three equal parts.
    /// </summary>
    public void SplitInThirds(out Curve_Quadratic part1, out Curve_Quadratic part2, out Curve_Quadratic part3)
    {
        // Calculate split points
        Vector2 mid1 = Evaluate(1.0f / 3.0f);
        Vector2 mid2 = Evaluate(2.0f / 3.0f);

        // Reconstruct control points for sub-curves

        // Part 1: From Start to mid1
        // Control1 is one third of the way from Start to Control
        Vector2 control1 = Vector2.Lerp(Start, Control, 1.0f / 3.0f);
        // Both end points of each piece come from Evaluate, so adjacent pieces share mid1 and mid2
        // exactly, and the pieces meet without gaps.
        part1 = new Curve_Quadratic(Start, control1, mid1);

        // Part 2: From mid1 to mid2
        // Control point of the middle segment: 2/9 Start + 5/9 Control + 2/9 End
        Vector2 control2 = Vector2.Lerp(
            Vector2.Lerp(Start, Control, 5.0f / 9.0f),
            Vector2.Lerp(Control, End, 4.0f / 9.0f),
            0.5f
        );
        // Averaging the two Lerps gives 0.5·(4/9 S + 5/9 C) + 0.5·(5/9 C + 4/9 E) = 2/9 S + 5/9 C
        // + 2/9 E, which is the middle control point the comment above states.
        part2 = new Curve_Quadratic(mid1, control2, mid2);

        // Part 3: From mid2 to End
        Vector2 control3 = Vector2.Lerp(Control, End, 2.0f / 3.0f);
        // This mirrors control1: it lies one third of the way back from End toward Control.
        part3 = new Curve_Quadratic(mid2, control3, End);
    }

    /// <summary>
    /// rough length using linear iteration
    /// </summary>
    public float EstimateLength(int sampleCount)
    {
        float length = 0.0f;
        Vector2 previous = Evaluate(0.0f);

        // With sampleCount = 2 this measures the chords over t = 0, 0.5 and 1. A sampleCount of
        // zero or less skips the loop and returns 0. An inscribed polyline can only undershoot the
        // arc, so more samples approach the length from below.
        for (int i = 1; i <= sampleCount; i++)
        {
            float t = i / (float)sampleCount;
            Vector2 current = Evaluate(t);
            length += Vector2.Distance(previous, current);
            previous = current;
        }

        return length;
    }

    /// <summary>
    /// above is slow, Many professional vector rendering solutions, such as NanoSVG, do not perform recursive subdivision 
    /// at all when their primary goal is to flatten curves into a polygon. 
    /// Instead, they use iterative forward differencing or a fixed-step interpolation determined by the pixel length of the curve.
    /// This one does recursive (iterative stack) subdivision until flat enough
    /// </summary>
    public float EstimateLengthAdaptive(float tolerance)
    {
        float length = 0f;

        // Stack for storing t-segments [Start, End] that need checking
        // Max depth helps prevent infinite loops for invalid curves (like NaNs)
        Span<(float, float)> stack = stackalloc (float, float)[16];
        int stackIndex = 0;

        // The stack is LIFO, and (tMid, tEnd) is pushed last, so the later half of each range is
        // measured first, depth-first.
        stack[stackIndex++] = (0f, 1f);

        while (stackIndex > 0)
        {
            (float tStart, float tEnd) = stack[--stackIndex];
            float tMid = (tStart + tEnd) * 0.5f;

            Vector2 pStart = Evaluate(tStart);
            Vector2 pMid = Evaluate(tMid);
            Vector2 pEnd = Evaluate(tEnd);

            // Check straightness using the polygon approximation method:
            // Distance(Start, Mid) + Distance(Mid, End) ~ Distance(Start, End)
            float chordLen = Vector2.Distance(pStart, pEnd);
            float contChordLen = Vector2.Distance(pStart, pMid) + Vector2.Distance(pMid, pEnd);

            // If difference is within tolerance (flat), add this segment length and finish this branch
            if (!(PgMath.Abs(contChordLen - chordLen) > tolerance))
            {
                length += chordLen;
            }
            else
            {
                // Prevent stack overflow safety
                if (stackIndex + 2 <= 16)
                {
                    // Push the two sub-segments to be processed
                    stack[stackIndex++] = (tStart, tMid);
                    stack[stackIndex++] = (tMid, tEnd);
                }
                else
                {
                    // Fallback: just treat as straight line to prevent crash
                    length += chordLen;
                }
            }
        }

        return length;
    }

    // IEquatable implementation
    public readonly bool Equals(Curve_Quadratic other) =>
        Start.Equals(other.Start) && Control.Equals(other.Control) && End.Equals(other.End);

    public override readonly bool Equals(object obj) => obj is Curve_Quadratic other && Equals(other);

    /// <summary>
    /// The hash combines the same three fields that Equals compares, so equal curves always hash
    /// alike.
    /// </summary>
    public override readonly int GetHashCode() => System.HashCode.Combine(Start, Control, End);
}
