/*
 * Shared helpers for immediate-mode drawing code: a clipboard write, rectangle overlap ratios,
 * animation stepping, paired scope entry, key checks and drawing a list of errors. The animation
 * helpers change values passed by ref or kept in Gui storage. Each call advances them by one
 * frame's Gui.Time.DeltaTime, so they only progress when called every frame.
 */
using System.Numerics;
using IXDATOR.Ui;
using RalnoNia;
using RalnoNia.Text;

namespace IXDATOR.Client.Ui.Shared;

internal static class GuiExtensions
{
    /// <summary>Puts the text on the platform's clipboard, where the platform has one.</summary>
    public static unsafe void CopyToClipboard(this string text)
    {
        // If the platform exposes no clipboard writer, nothing happens; otherwise the text is
        // handed over as UTF-8 bytes.
        if (RalnoNia.PlatformLayer.Platform.Spec.Clipboard_WriteText != null)
            RalnoNia.PlatformLayer.Platform.Spec.Clipboard_WriteText(StringView.FromUtf8(System.Text.Encoding.UTF8.GetBytes(text)));
    }

    public static PgColor GetRandomDebugColor()
    {
        Span<PgColor> colors =
        [
            Colors.Blue10,
            Colors.Green8,
            Colors.Red7,
            Colors.Yellow7,
            Colors.Orange7,
            Colors.Purple7,
            Colors.Teal7,
        ];
        // Next excludes its upper bound, so the index is always between 0 and six, and each of the
        // seven colors can be picked.
        return colors[Random.Shared.Next(0, colors.Length)];
    }

    public static float PercentageCoveredByXAxis(this PgRect pgRect, PgRect other)
    {
        var x0 = float.Max(pgRect.Left, other.Left);
        var x1 = float.Min(pgRect.Right, other.Right);

        var overlap = float.Max(0f, x1 - x0);

        // This is the fraction of this rectangle's width that the other rectangle overlaps. For
        // example, self spanning 0–100 and other spanning 50–200 gives an overlap of 50 and a
        // result of 0.5; ranges that don't meet give 0.
        return Math.Clamp(overlap / pgRect.Width, min: 0f, max: 1f);
    }

    public static float PercentageCoveredByYAxis(this PgRect pgRect, PgRect other)
    {
        var y0 = float.Max(pgRect.Top, other.Top);
        var y1 = float.Min(pgRect.Bottom, other.Bottom);

        var overlap = float.Max(0f, y1 - y0);

        return Math.Clamp(overlap / pgRect.Height, 0f, 1f);
    }

    public static float PercentageCoveredBy(this PgRect pgRect, PgRect other)
    {
        var selfArea = pgRect.Width * pgRect.Height;

        // A rectangle with zero or negative area returns 0 instead of dividing by its area.
        if (selfArea <= 0f)
        {
            return 0f;
        }

        var x0 = float.Max(pgRect.Left, other.Left);
        var x1 = float.Min(pgRect.Right, other.Right);
        var y0 = float.Max(pgRect.Top, other.Top);
        var y1 = float.Min(pgRect.Bottom, other.Bottom);

        var width = float.Max(0f, x1 - x0);
        var height = float.Max(0f, y1 - y0);
        var overlapArea = width * height;

        return Math.Clamp(overlapArea / selfArea, 0f, 1f);
    }

    public static PopupScope EnterCentered(this Popup popup) =>
        popup.Enter(PopupPlacement.Center(), Size.Fit, Size.Fit, PopupBehavior.Default);

    extension(Gui gui)
    {
        public float Zoom
        {
            get
            {
                ref readonly var m = ref gui.State.Transform.TransformInverse;
                // This is the magnitude of the inverse transform's first row (M11, M12), which is
                // the scale factor of the inverse when it only scales uniformly and rotates.
                return MathF.Sqrt((m.M11 * m.M11) + (m.M12 * m.M12));
            }
        }

        public void LinearLerp(
            ref float curr,
            float target,
            float durationSeconds = 0.25f
        )
        {
            var deltaTime = gui.Time.DeltaTime;
            // Speed is how far curr may move this frame, so a distance of 1 takes durationSeconds
            // to cover. For example, a 16 ms frame with 0.25 s gives 0.064 per frame.
            var speed = deltaTime / durationSeconds;
            // Snapping once the value is within one step stops it overshooting and oscillating
            // around the target.
            if (MathF.Abs(curr - target) <= speed)
            {
                curr = target;
            }
            else
            {
                curr += Math.Sign(target - curr) * speed;
            }
        }

        public void AddTooltip(LayoutNode layoutNode, string content)
        {
        }

        public DataAndStateScope EnterDataAndStateScope(
            TagId id,
            int state,
            float cleanupAfterTimeUnused
        )
        {
            // The state scope is entered before the data scope, and both are returned together so
            // the caller can end them as a pair.
            var stateScope = gui.EnterStateScope(state);
            var dataScope = gui.EnterDataScope(id, cleanupAfterTimeUnused);
            return new DataAndStateScope { DataScope = dataScope, StateScope = stateScope };
        }
    }

    public static float Animate(this Gui gui, float currentTarget, float duration)
    {
        ref var prev = ref gui.Storage.GetFloat(currentTarget);
        ref var t = ref gui.Storage.GetFloat(1);
        ref var prevValue = ref gui.Storage.GetFloat(currentTarget);

        // Only a changed target restarts progress from 0. An unchanged target just keeps advancing
        // t toward 1.
        if (prev != currentTarget)
        {
            // Capture the currently displayed value as the new starting point.
            prevValue = MathHelper.Lerp(prevValue, prev, t);
            // Restart animation from t = 0.
            t = 0f;
            prev = currentTarget;
        }

        gui.AnimateT(ref t, duration);
        return MathHelper.Lerp(prevValue, currentTarget, t);
    }

    public static void AnimateT(this Gui gui, ref float t, float duration)
    {
        // A zero or negative duration completes at once instead of dividing by it.
        if (duration <= 0f)
        {
            t = 1f;
            return;
        }

        // Each call adds deltaTime/duration to the progress. With duration 0.5 s and 0.1 s frames,
        // t reaches 1 after five calls, and the clamp keeps it there.
        t = Math.Clamp(t + (gui.Time.DeltaTime / duration), 0f, 1f);
    }

    public static bool OnEnterDown(this Interactable input)
    {
        // Either enter key counts. The modifier checks below likewise accept the left or right
        // key.
        return input.OnKeyDown(Key.Enter) || input.OnKeyDown(Key.KeypadEnter);
    }

    public static bool OnControlHold(this Interactable input)
    {
        return input.OnKeyHold(Key.LeftControl) || input.OnKeyHold(Key.RightControl);
    }

    public static bool OnShiftHold(this Interactable input)
    {
        return input.OnKeyHold(Key.LeftShift) || input.OnKeyHold(Key.RightShift);
    }

    public static bool OnAltHold(this Interactable input)
    {
        return input.OnKeyHold(Key.LeftAlt) || input.OnKeyHold(Key.RightAlt);
    }

    public static void DrawErrors(this Gui gui, string?[]? errors)
    {
        // A null array draws nothing. Each entry, null ones included, is passed to DrawText in
        // order.
        if (errors == null)
        {
            return;
        }

        foreach (var error in errors)
        {
            gui.DrawText(error);
        }
    }
}
