/*
 * Frame-rate independent easing toward a target: each frame the value covers the fraction
 * 1 - e^(-speed * dt) of the distance left, and snaps to the target once closer than Epsilon.
 * While a value still moves, the gui asks for the next frame right away. The overloads without a
 * ref keep the value in the gui's storage.
 */
using System.Numerics;

namespace RalnoNia;

public static class Animations
{
    public const float DefaultSpeed = 10f;
    public const float Epsilon = 0.0005f;

    public static void SmoothLerp(this Gui gui, ref float current, float target, float speed = DefaultSpeed)
    {
        if (current == target) return;
        var t = 1f - MathF.Exp(-speed * gui.Time.DeltaTime);
        current += (target - current) * t;
        if (MathF.Abs(target - current) < Epsilon) current = target;
        else gui.RequestFrameIn(0f);
    }

    public static void SmoothLerp(this Gui gui, ref Vector2 current, Vector2 target, float speed = DefaultSpeed)
    {
        SmoothLerp(gui, ref current.X, target.X, speed);
        SmoothLerp(gui, ref current.Y, target.Y, speed);
    }

    /// <summary>Starts at the target, so only later changes of the target animate.</summary>
    public static float SmoothLerp(this Gui gui, float target, float speed = DefaultSpeed) => SmoothLerp(gui, target, target, speed);

    public static float SmoothLerp(this Gui gui, float initial, float target, float speed)
    {
        ref var current = ref gui.Storage.GetFloat(initial);
        SmoothLerp(gui, ref current, target, speed);
        return current;
    }

    public static PgColor SmoothLerpColor(this Gui gui, PgColor target, float speed)
    {
        ref var current = ref gui.Storage.GetVector4(new Vector4(target.R, target.G, target.B, target.A));
        SmoothLerp(gui, ref current.X, target.R, speed);
        SmoothLerp(gui, ref current.Y, target.G, speed);
        SmoothLerp(gui, ref current.Z, target.B, speed);
        SmoothLerp(gui, ref current.W, target.A, speed);
        return new PgColor(current.X, current.Y, current.Z, current.W);
    }
}
