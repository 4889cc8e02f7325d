/*
 * Draws a horizontal numeric slider: a fixed-width minimum label, a stretching track, and a
 * fixed-width maximum label in one row. Range builds that layout. It then calls HandleInput, which
 * turns pointer presses, drags, scroll and focused key presses into a new clamped value. Draw
 * follows, so the thumb, fill and thumb text show the value from this frame's input. The geometry
 * helpers map between values, normalized 0..1 positions and screen X. They keep the thumb's center
 * at least half a thumb width inside each track end. Drag state persists across frames through the
 * gui's struct storage.
 */
using RalnoNia.Internal;
using static RalnoNia.Experimental;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Shared slider widget with state implementation hidden in this file.
/// </summary>
public static class DebuggerSlider
{
    /// <summary>
    /// The row height and the thumb size in pixels. Every thumb position and hit test uses
    /// DefaultThumbWidth, so changing it moves both the thumb and the mapping from mouse X to
    /// value.
    /// </summary>
    public const float DefaultHeight = 24f;
    public const float DefaultThumbWidth = 44f;
    public const float DefaultThumbHeight = 16f;

    /// <summary>
    /// Visual state carried across slider frames in Gui's small-struct storage.
    /// </summary>
    public struct DragState
    {
        /// <summary>
        /// Set on a left press over the track and cleared on release. Holding only drags when this
        /// is set.
        /// </summary>
        public bool Active;
        /// <summary>
        /// The distance from the mouse X to the thumb center at the moment of the press. It is zero
        /// when the press landed off the thumb.
        /// </summary>
        public float GrabOffset;
    }

    /// <summary>
    /// Draws a numeric range slider bounded by a minimum endpoint, a track, and a maximum endpoint.
    /// The track clamps value to the configured range, while the displayed value may be scaled by a caller-owned multiplier and suffix.
    /// </summary>
    /// <param name="gui">The Gui context used for layout, input, storage, and drawing.</param>
    /// <param name="args">Slider range, display text, endpoint text, and display scaling settings.</param>
    /// <returns>
    /// The slider's value interactable, its unscaled value, whether the value changed,
    /// and the slider's value layout node.
    /// </returns>
    public static Control<float> Range(Gui gui, in RangeArgs args)
    {
        var root = gui
            .Node(Size.Expand(), DefaultHeight)
            .FlowX()
            .Gap(8f)
            .ContentAlignY(0.5f);

        // This placeholder is replaced by the track's focusable interactable before it is
        // returned.
        var valueInteractable = new Interactable();
        var value = args.Value;
        var originalValue = value;

        // A zero multiplier, which is also the default for an unset struct field, is treated as 1
        // so the displayed value is never forced to zero.
        var displayMultiplier = args.DisplayMultiplier == 0f ? 1f : args.DisplayMultiplier;
        var displaySuffix = args.DisplaySuffix ?? "";

        using (root.Enter())
        {
            DrawEndpoint(gui, args.MinText, 34f, 0f);

            // The track is created between the two endpoint calls, so the row's flow order is min
            // label, track, max label. Its children are added later, when it is entered.
            var trackNode = gui
                .Node(width: Size.Expand(), height: Size.Expand())
                .MinWidth(80f)
                .ContentAlignY(0.5f);
            var trackInteractable = trackNode.GetInteractable();
            valueInteractable = trackInteractable.MakeFocusable(Interactions.PointerDown, FocusReason.Interact);

            DrawEndpoint(gui, args.MaxText, 34f, 1f);

            using (trackNode.Enter())
            {
                // Input runs before drawing, so the thumb and text show this frame's value rather
                // than the previous one.
                value = HandleInput(gui, trackNode, valueInteractable, value, args.Min, args.Max);
                if (gui.IsVisible(trackNode))
                {
                    // Only the shown text is scaled. For example, value 0.5 with multiplier 100,
                    // format "0" and suffix "%" shows "50%", while Value stays 0.5.
                    var displayValue = value * displayMultiplier;
                    var displayString = displayValue.ToString(args.ValueFormat) + displaySuffix;
                    Draw(gui, trackNode.Rect, valueInteractable, value, args.Min, args.Max, displayString);
                }
            }
        }

        // Changed uses a small tolerance, so float noise from mapping a value to a position and
        // back does not count as a change.
        return new Control<float>
        {
            Value = value,
            Changed = PgMath.Abs(value - originalValue) > 0.00001f,
            ValueInteractable = valueInteractable,
            LayoutNode = root,
        };
    }

    /// <summary>
    /// Maps value to 0..1 and also handles reversed bounds. For example, min 10, max 20, value 15
    /// gives 0.5. Min 20, max 10, value 15 gives (15-20)/(-10) = 0.5. A zero-width range returns 0
    /// instead of dividing by zero.
    /// </summary>
    public static float GetNormalizedValue(float value, float min, float max)
    {
        var range = max - min;
        return PgMath.Abs(range) <= float.Epsilon ? 0f : PgMath.Clamp((value - min) / range, 0f, 1f);
    }

    /// <summary>
    /// Computes the thumb center position for a normalized slider value.
    /// </summary>
    /// <param name="args">Measurements needed to map normalized value into track space.</param>
    /// <returns>The thumb center position in screen-space X coordinates.</returns>
    public static float GetThumbCenter(in ThumbCenterArgs args)
    {
        // Example: track 0..200 with thumb width 44 gives a usable span of 22..178, so a
        // normalized value of 0.5 puts the center at 100.
        GetUsableRange(args.TrackStart, args.TrackEnd, args.ThumbWidth, out var usableStart, out var usableEnd);
        return Lerp(usableStart, usableEnd, PgMath.Clamp(args.NormalizedValue, 0f, 1f));
    }

    /// <summary>
    /// Converts a mouse X position into a normalized slider value.
    /// </summary>
    /// <param name="args">Mouse position and slider track measurements.</param>
    /// <returns>A normalized value in the range 0..1 relative to usable track travel.</returns>
    public static float GetNormalizedValueFromMouse(in MouseValueArgs args)
    {
        GetUsableRange(args.TrackStart, args.TrackEnd, args.ThumbWidth, out var usableStart, out var usableEnd);
        // Max(1, …) keeps the divisor positive when the usable span has collapsed to a point.
        // Mouse positions outside the span clamp to 0 or 1.
        return PgMath.Clamp((args.MouseX - usableStart) / PgMath.Max(1f, usableEnd - usableStart), 0f, 1f);
    }

    /// <summary>
    /// Converts a dragged thumb center position into a normalized slider value.
    /// </summary>
    /// <param name="args">Dragged mouse position, grab offset, and slider track measurements.</param>
    /// <returns>A normalized value in the range 0..1 relative to usable track travel.</returns>
    public static float GetNormalizedValueFromDraggedCenter(in DraggedCenterValueArgs args)
    {
        GetUsableRange(args.TrackStart, args.TrackEnd, args.ThumbWidth, out var usableStart, out var usableEnd);
        // Removing the grab offset tracks the thumb center instead of the cursor. With an offset
        // of 10, a mouse at X 110 means a center of 100.
        var grabbedCenter = PgMath.Clamp(args.MouseX - args.GrabOffset, usableStart, usableEnd);
        return PgMath.Clamp((grabbedCenter - usableStart) / PgMath.Max(1f, usableEnd - usableStart), 0f, 1f);
    }

    /// <summary>
    /// Clamps a slider value to its configured range, tolerating reversed bounds.
    /// </summary>
    /// <param name="value">The candidate slider value.</param>
    /// <param name="min">The minimum allowed value. It may be greater than max.</param>
    /// <param name="max">The maximum allowed value. It may be less than min.</param>
    /// <returns>The value limited to the inclusive range represented by min and max.</returns>
    public static float ClampValueToRange(float value, float min, float max)
    {
        // Swapping the bounds lets Clamp work for sliders whose Min is larger than Max.
        if (max < min)
        {
            (min, max) = (max, min);
        }

        return PgMath.Clamp(value, min, max);
    }

    private static float HandleInput(Gui gui, LayoutNode trackNode, Interactable interactable, float value, float min, float max)
    {
        var trackRect = GetTrackRect(trackNode.Rect);
        var normalized = GetNormalizedValue(value, min, max);
        var thumbCenter = GetThumbCenter(new ThumbCenterArgs
        {
            TrackStart = trackRect.Left,
            TrackEnd = trackRect.Right,
            ThumbWidth = DefaultThumbWidth,
            NormalizedValue = normalized,
        });
        var thumbRect = GetThumbRect(trackRect, thumbCenter);
        // Taken by reference so that setting Active or GrabOffset persists into later frames.
        ref var dragState = ref gui.Storage.GetStruct<DragState>();

        if (interactable.OnPointerDown(MouseButtons.Left))
        {
            interactable.RequestFocus(FocusReason.Interact);
            dragState.Active = true;

            if (thumbRect.Contains(gui.Input.MousePosition))
            {
                // Clicking the thumb should keep it under the grabbed point. This avoids a jump and makes dragging feel attached to the thumb.
                dragState.GrabOffset = gui.Input.MousePosition.X - thumbCenter;
            }
            else
            {
                // A press off the thumb moves the value straight to the clicked point. The zero
                // offset then keeps the thumb centered under the cursor while dragging.
                dragState.GrabOffset = 0f;
                normalized = GetNormalizedValueFromMouse(new MouseValueArgs
                {
                    MouseX = gui.Input.MousePosition.X,
                    TrackStart = trackRect.Left,
                    TrackEnd = trackRect.Right,
                    ThumbWidth = DefaultThumbWidth,
                });
                value = Lerp(min, max, normalized);
            }
        }

        // Dragging needs both a held button and an Active state, so a hold that did not start with
        // a press on this track does nothing.
        if (interactable.OnHold(MouseButtons.Left) && dragState.Active)
        {
            normalized = GetNormalizedValueFromDraggedCenter(new DraggedCenterValueArgs
            {
                MouseX = gui.Input.MousePosition.X,
                GrabOffset = dragState.GrabOffset,
                TrackStart = trackRect.Left,
                TrackEnd = trackRect.Right,
                ThumbWidth = DefaultThumbWidth,
            });
            value = Lerp(min, max, normalized);
        }

        if (interactable.OnPointerUp(MouseButtons.Left))
        {
            dragState.Active = false;
        }

        if (interactable.OnScrollY(out var scroll))
        {
            interactable.RequestFocus(FocusReason.Interact);
            // Each scroll unit moves the value by 5% of the range. For example, on 0..10 a scroll
            // of 1 moves from 4 to 4.5.
            normalized = PgMath.Clamp(GetNormalizedValue(value, min, max) + scroll * 0.05f, 0f, 1f);
            value = Lerp(min, max, normalized);
        }

        if (interactable.HasFocus())
        {
            // The key step is 1% of the range, with a floor of 0.0001 so a zero-width range still
            // gets a step. On 0..10 the arrow keys move by 0.1 and Page keys by 1.
            var step = PgMath.Max(PgMath.Abs(max - min) * 0.01f, 0.0001f);

            // Home and End jump to Min and Max as given. With reversed bounds, Home therefore goes
            // to the larger value.
            if (interactable.OnKeyDown(Key.Home))
            {
                value = min;
            }

            if (interactable.OnKeyDown(Key.End))
            {
                value = max;
            }

            if (interactable.OnKeyDownWithRepeat(Key.ArrowLeft) || interactable.OnKeyDownWithRepeat(Key.ArrowDown))
            {
                value = ClampValueToRange(value - step, min, max);
            }

            if (interactable.OnKeyDownWithRepeat(Key.ArrowRight) || interactable.OnKeyDownWithRepeat(Key.ArrowUp))
            {
                value = ClampValueToRange(value + step, min, max);
            }

            if (interactable.OnKeyDownWithRepeat(Key.PageDown))
            {
                value = ClampValueToRange(value - step * 10f, min, max);
            }

            if (interactable.OnKeyDownWithRepeat(Key.PageUp))
            {
                value = ClampValueToRange(value + step * 10f, min, max);
            }
        }

        // A final clamp keeps the result inside the range whichever input set the value, including
        // an out-of-range value passed in by the caller.
        return ClampValueToRange(value, min, max);
    }

    private static void Draw(Gui gui, PgRect nodeRect, Interactable interactable, float value, float min, float max, string valueText)
    {
        // Draw recomputes the same geometry as HandleInput, but from the updated value, so the
        // thumb appears where the input just moved it.
        var trackRect = GetTrackRect(nodeRect);
        var normalized = GetNormalizedValue(value, min, max);
        var thumbCenter = GetThumbCenter(new ThumbCenterArgs
        {
            TrackStart = trackRect.Left,
            TrackEnd = trackRect.Right,
            ThumbWidth = DefaultThumbWidth,
            NormalizedValue = normalized,
        });
        var thumbRect = GetThumbRect(trackRect, thumbCenter);
        var isDown = interactable.OnHold(MouseButtons.Left);
        var highlighted = interactable.OnHover() || isDown;
        var highlightT = highlighted ? 1f : 0f;
        // SmoothLerp eases the 0/1 hover state, so the fill alpha and thumb color fade instead of
        // switching.
        var smoothHighlightT = Animations.SmoothLerp(gui, highlightT, 18f);
        var focusT = DebuggerWidgets.FocusT(gui, interactable);

        var fillColor = gui.GetDebuggerColors().accent.WithAlpha(0.24f + smoothHighlightT * 0.10f);

        var thumbFill = PgColor.Lerp(
            gui.GetDebuggerColors().surface,
            gui.GetDebuggerColors().surfaceHover,
            smoothHighlightT);

        gui.DrawSdRect(trackRect, trackRect.Height * 0.5f)
            .SolidColor(gui.GetDebuggerColors().surfaceSunken)
            .Stroke(gui.GetDebuggerColors().borderStrong.WithAlpha(0.75f));

        // The fill runs from the track's left edge to the thumb center, so it always tracks the
        // drawn thumb position.
        var fillWidth = PgMath.Max(0f, thumbCenter - trackRect.Left);

        // Widths of 0.01 or less are skipped, so no sliver is drawn at the minimum.
        if (fillWidth > 0.01f)
        {
            var fillRect = new PgRect(trackRect.Left, trackRect.Top, fillWidth, trackRect.Height);
            gui.DrawSdRect(fillRect, fillRect.Height * 0.5f).SolidColor(fillColor);
        }

        // The focus ring is drawn before the thumb, so the thumb's body covers the ring's inner
        // part.
        DebuggerWidgets.DrawFocusRing(gui, thumbRect, 3f, focusT);

        var borderColor = PgColor.Lerp(
            gui.GetDebuggerColors().borderStrong,
            gui.GetDebuggerColors().accent,
            PgMath.Max(focusT, smoothHighlightT * 0.5f));

        gui.DrawSdRect(thumbRect, 3f)
            .SolidColor(thumbFill)
            .Stroke(borderColor);

        DrawThumbText(gui, thumbRect, valueText);
    }

    private static void DrawThumbText(Gui gui, PgRect thumbRect, string valueText)
    {
        // The text node is attached to the root and offset to the thumb's top-left corner. This
        // places it in screen coordinates over the thumb instead of inside the track's flow
        // layout.
        using (gui
                   .Node((Size) thumbRect.Width, (Size) thumbRect.Height)
                   .SetParentToRoot()
                   .PositionRelativeToRoot()
                   .SelfOffset(thumbRect.TopLeft)
                   .ContentAlign(0.5f)
                   .Enter())
        {
            gui.SetTextSize(10f);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(valueText);
        }
    }

    private static void DrawEndpoint(Gui gui, string text, float width, float alignX)
    {
        // alignX puts the minimum label at the left of its 34-pixel cell and the maximum label at
        // the right.
        using (gui.Node(width: width, height: Size.Expand()).ContentAlign(alignX, 0.5f).Enter())
        {
            gui.SetTextSize(10f);
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(text);
        }
    }

    private static PgRect GetTrackRect(PgRect nodeRect)
    {
        // The track is a 4-pixel strip, vertically centered in the node and as wide as the node.
        return new PgRect(nodeRect.Left, nodeRect.Center.Y - 2f, nodeRect.Width, 4f);
    }

    private static PgRect GetThumbRect(PgRect trackRect, float thumbCenter)
    {
        // The thumb is centered on thumbCenter horizontally and on the track vertically.
        return new PgRect(
            thumbCenter - DefaultThumbWidth * 0.5f,
            trackRect.Center.Y - DefaultThumbHeight * 0.5f,
            DefaultThumbWidth,
            DefaultThumbHeight);
    }

    /// <summary>
    /// Shrinks the track by half a thumb width on each side, so the thumb never overhangs the track
    /// ends.
    /// </summary>
    private static void GetUsableRange(float trackStart, float trackEnd, float thumbWidth, out float usableStart, out float usableEnd)
    {
        usableStart = trackStart + thumbWidth * 0.5f;
        usableEnd = trackEnd - thumbWidth * 0.5f;

        // When the track is narrower than the thumb, both ends collapse to the midpoint. For
        // example, track 0..30 with thumb 44 gives 22 > 8, so both become 15.
        if (usableEnd < usableStart)
        {
            var middle = (trackStart + trackEnd) * 0.5f;
            usableStart = middle;
            usableEnd = middle;
        }
    }

    /// <summary>
    /// Unclamped interpolation. The callers here pass t values that are already clamped to 0..1.
    /// </summary>
    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    /// <summary>
    /// Inputs used to place a slider's thumb for a normalized value.
    /// </summary>
    public struct ThumbCenterArgs
    {
        public float TrackStart;
        public float TrackEnd;
        public float ThumbWidth;
        public float NormalizedValue;
    }

    /// <summary>
    /// Inputs used to map raw mouse movement to a normalized slider value.
    /// </summary>
    public struct MouseValueArgs
    {
        public float MouseX;
        public float TrackStart;
        public float TrackEnd;
        public float ThumbWidth;
    }

    /// <summary>
    /// Inputs used to map a dragged thumb center to a normalized slider value.
    /// </summary>
    public struct DraggedCenterValueArgs
    {
        public float MouseX;
        public float GrabOffset;
        public float TrackStart;
        public float TrackEnd;
        public float ThumbWidth;
    }

    /// <summary>
    /// Caller-provided settings for a numeric range slider.
    /// </summary>
    public struct RangeArgs
    {
        public float Value;
        public float Min;
        public float Max;
        /// <summary>
        /// These are required because their text is used directly: ValueFormat is passed to
        /// ToString, and MinText and MaxText are drawn.
        /// </summary>
        public required string ValueFormat;
        public required string MinText;
        public required string MaxText;
        /// <summary>
        /// 0, the default, is treated as 1. A null suffix is treated as empty.
        /// </summary>
        public float DisplayMultiplier;
        public string? DisplaySuffix;
    }
}
