/*
 * Immediate-mode debugger widgets (buttons, toggles, chips, checkboxes, a switch, a text field and
 * a number field) that read input, draw and report a result in one call per frame. Each widget
 * fetches the interactable for its layout node and makes it focusable, then reads this frame's
 * interaction and works out its new value before drawing. Drawing is skipped when the node is not
 * visible, and hover, press and focus states are eased through Animations.SmoothLerp into 0..1
 * blend factors for colours. The two editable fields keep their in-progress text in gui.Storage
 * under a data scope taken from the interactable, and request another pass when their value
 * changes. The number field also shares one static, preEditNumberValue, across calls.
 */
using System;
using System.Globalization;
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Text;
using static RalnoNia.Experimental;
using static RalnoNia.InteractableElementUtils;
using TagId = nuint;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Stateless apart from preEditNumberValue: callers pass the current value in and take the new
/// value from the returned Control, so each widget must be called every frame for its interaction
/// and animations to advance.
/// </summary>
public static class DebuggerWidgets
{
    /// <summary>
    /// Thin wrappers so the widgets below read the same whether they use the interactable or the
    /// visibility check for a node.
    /// </summary>
    static Interactable GetInteractable(Gui gui, LayoutNode node) => gui.GetInteractable(node);
    static bool IsVisible(Gui gui, LayoutNode node) => gui.IsVisible(node);

    /// <summary>
    /// Shared sizing and animation speeds. The speeds are passed as SmoothLerp's rate, so a larger
    /// number means a faster ease toward the target.
    /// </summary>
    public const float ControlHeight = 22f;
    public const float CornerRadius = 3f;
    public const float FocusRingWidth = 1.5f;
    public const float HoverAnimationSpeed = 18f;
    public const float FocusAnimationSpeed = 14f;
    public const float PressAnimationSpeed = 28f;

    // -------------------------------------------------------------------------
    // Shared animations + atoms.
    // -------------------------------------------------------------------------

    public static float FocusT(Gui gui, Interactable interactable)
    {
        // Eases toward 1 only for navigation focus, so the ring appears for keyboard focus but not
        // when focus came from a pointer interaction.
        return Animations.SmoothLerp(
            gui,
            interactable.HasFocus(FocusReason.Navigation) ? 1f : 0f,
            FocusAnimationSpeed);
    }

    /// <summary>
    /// Eases toward 1 while the pointer is over the interactable and back to 0 when it leaves.
    /// </summary>
    public static float HoverT(Gui gui, Interactable interactable)
    {
        return Animations.SmoothLerp(gui, interactable.OnHover() ? 1f : 0f, HoverAnimationSpeed);
    }

    /// <summary>
    /// Counts as pressed while the left mouse button is held, or while the control has focus and
    /// Enter or Space is held, so keyboard activation animates like a click.
    /// </summary>
    public static float PressT(Gui gui, Interactable interactable)
    {
        bool pressed = interactable.OnHold(MouseButtons.Left) ||
                       (interactable.HasFocus() &&
                        (interactable.OnKeyHold(Key.Enter) || interactable.OnKeyHold(Key.Space)));
        return Animations.SmoothLerp(gui, pressed ? 1f : 0f, PressAnimationSpeed);
    }

    /// <summary>Accent focus ring around the shape, faded by <paramref name="focusT"/>.</summary>
    public static void DrawFocusRing(Gui gui, PgRect rect, float radius, float focusT)
    {
        // Nothing is drawn once the ease is nearly finished, so unfocused controls cost no draw
        // calls.
        if (focusT <= 0.01f)
            return;

        // The ring grows outward by up to 2 px, and its radius grows by the same amount so the
        // corners stay concentric with the shape. For example, focusT 0.5 gives a 1 px expansion
        // and radius + 1.
        PgRect ringRect = rect.Expand(2f * focusT);
        float ringRadius = radius + 2f * focusT;
        var colors = gui.GetDebuggerColors();

        // Two passes: a sharp accent stroke at 0.85 × focusT alpha, then a fainter 0.25 × focusT
        // stroke that takes 3 and FocusRingWidth, giving a soft halo. At focusT 0.5 the alphas are
        // 0.425 and 0.125.
        gui.DrawSdRect(ringRect, ringRadius)
            .Stroke(
                colors.accent.WithAlpha(0.85f * focusT),
                FocusRingWidth)
            .Stroke(
                colors.accent.WithAlpha(0.25f * focusT),
                3f,
                FocusRingWidth);
    }

    // -------------------------------------------------------------------------
    // Button
    // -------------------------------------------------------------------------

    public static Control<bool> Button(Gui gui, LayoutNode node, string label, bool enabled = true)
    {
        // The interactable is resolved and made focusable before drawing, so the click result for
        // this frame is known before anything is painted.
        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        // A disabled button can still take focus, but it never reports a click, and its hover and
        // press animations are held at 0 below.
        bool clicked = enabled && interactable.OnInteract();

        // Node.Enter scopes the drawing and text calls below to this node, so the label lays out
        // inside the button's padded rect.
        using (node.Enter())
        {
            if (IsVisible(gui, node))
            {
                // Hover and press are forced to 0 when disabled, so a disabled button keeps its
                // resting colours. Focus still animates, so keyboard navigation stays visible.
                float hoverT = enabled ? HoverT(gui, interactable) : 0f;
                float pressT = enabled ? PressT(gui, interactable) : 0f;
                float focusT = FocusT(gui, interactable);

                var colors = gui.GetDebuggerColors();
                PgColor bg = PgColor.Lerp(colors.surface, colors.surfaceHover, hoverT);
                bg = PgColor.Lerp(bg, colors.accentSubtle, pressT);
                // The border moves toward the accent by whichever is stronger, press or focus. A
                // focused button at rest therefore already shows the accent border.
                PgColor border = PgColor.Lerp(colors.borderStrong,
                    colors.accent.WithAlpha(0.6f), (pressT > focusT) ? pressT : focusT);

                // The focus ring is drawn before the body, so the filled rect paints over its
                // inner half.
                DrawFocusRing(gui, node.Rect, CornerRadius, focusT);
                gui.DrawSdRect(node.Rect, CornerRadius).SolidColor(bg).Stroke(
                    border,
                    1f
                );
            }

            // Text setup and drawing sit outside the visibility check, so the label is submitted
            // every frame even when the node is not visible. A null label draws as empty text.
            gui.SetTextSize(10f);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetTextColor(enabled
                ? gui.GetDebuggerColors().textPrimary
                : gui.GetDebuggerColors().textDisabled);
            gui.DrawText(label ?? "");
        }

        // For a button, Value and Changed both mean "clicked this frame".
        return new Control<bool>
        {
            Value = clicked,
            Changed = clicked,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    /// <summary>
    /// Convenience overload: a node that fits its content, ControlHeight tall, with 9 px horizontal
    /// padding and the label centred both ways.
    /// </summary>
    public static Control<bool> Button(Gui gui, string label, bool enabled = true)
    {
        LayoutNode node = gui.Node(Size.Fit, ControlHeight).PaddingX(9f).ContentAlign(0.5f, 0.5f);
        return Button(gui, node, label, enabled);
    }

    // -------------------------------------------------------------------------
    // Toggle (button that latches)
    // -------------------------------------------------------------------------

    public static Control<bool> Toggle(Gui gui, string label, bool active)
    {
        // Same node shape as the convenience Button, so toggles and buttons line up in a row.
        LayoutNode node = gui.Node(Size.Fit, ControlHeight).PaddingX(9f).ContentAlign(0.5f, 0.5f);

        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        // The incoming state is flipped locally on click. The returned Value is the new latched
        // state and Changed marks the frame it flipped.
        bool clicked = interactable.OnInteract();
        if (clicked)
            active = !active;

        using (node.Enter())
        {
            if (IsVisible(gui, node))
            {
                // The active state animates at HoverAnimationSpeed, so latching and hovering fade
                // at the same rate.
                float activeT = Animations.SmoothLerp(gui, active ? 1f : 0f, HoverAnimationSpeed);
                float hoverT = HoverT(gui, interactable);
                float pressT = PressT(gui, interactable);
                float focusT = FocusT(gui, interactable);

                var colors = gui.GetDebuggerColors();
                PgColor bg = PgColor.Lerp(colors.surface, colors.surfaceHover, hoverT);
                // Background is built in three layers. Hover goes from surface toward
                // surfaceHover. The active state then goes toward a tint that itself brightens
                // with hover, from accentSubtle to accent at 0.35. A press finally goes toward
                // accent at 0.45.
                bg = PgColor.Lerp(bg, PgColor.Lerp(colors.accentSubtle, colors.accent.WithAlpha(0.35f), hoverT),
                    activeT);
                bg = PgColor.Lerp(bg, colors.accent.WithAlpha(0.45f), pressT);
                PgColor border = PgColor.Lerp(colors.borderStrong,
                    colors.accent.WithAlpha(0.55f), (activeT > focusT) ? activeT : focusT);

                DrawFocusRing(gui, node.Rect, CornerRadius, focusT);
                gui.DrawSdRect(node.Rect, CornerRadius).SolidColor(bg).Stroke(
                    border,
                    1f
                );
            }

            gui.SetTextSize(10f);
            gui.SetTextColor(active ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textPrimary);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(label);
        }

        // Unlike Button, Value here is the latched state, not the click, so callers should store
        // Value back into their own flag.
        return new Control<bool>
        {
            Value = active,
            Changed = clicked,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    /// <summary>Pill-shaped selectable chip.</summary>
    public static Control<bool> Chip(Gui gui, string text, bool active)
    {
        // Content is only centred vertically, so the label sits at the left padding rather than in
        // the middle.
        LayoutNode node = gui.Node(Size.Fit, ControlHeight).PaddingX(9f).ContentAlignY(0.5f);

        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        // The chip never flips its own state. The caller decides what a click means and passes the
        // resulting active flag on the next frame.
        bool clicked = interactable.OnInteract();

        using (node.Enter())
        {
            if (IsVisible(gui, node))
            {
                float activeT = Animations.SmoothLerp(gui, active ? 1f : 0f, HoverAnimationSpeed);
                float hoverT = HoverT(gui, interactable);
                float pressT = PressT(gui, interactable);
                float focusT = FocusT(gui, interactable);

                // A radius of half the 22 px height (11 px) rounds the short ends fully, giving
                // the pill shape.
                float radius = ControlHeight / 2f;
                var colors = gui.GetDebuggerColors();
                PgColor bg = PgColor.Lerp(colors.iconButtonBg, colors.iconButtonBgHover, hoverT);
                // The active tint is accent at 0.16 alpha, rising to 0.22 under full hover.
                bg = PgColor.Lerp(bg, colors.accent.WithAlpha(0.16f + hoverT * 0.06f), activeT);
                bg = PgColor.Lerp(bg, colors.accent.WithAlpha(0.3f), pressT);
                PgColor border = PgColor.Lerp(colors.border,
                    colors.accent.WithAlpha(0.6f), (activeT > focusT) ? activeT : focusT);

                DrawFocusRing(gui, node.Rect, radius, focusT);
                gui.DrawSdRect(node.Rect, radius).SolidColor(bg).Stroke(
                    border,
                    1f
                );
            }

            gui.SetTextSize(11f);
            gui.SetTextColor(active ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textMuted);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(text);
        }

        // Value reports the click, not the active state, so callers must toggle their own flag
        // when it is true.
        return new Control<bool>
        {
            Value = clicked,
            Changed = clicked,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    // -------------------------------------------------------------------------
    // Checkbox / Switch
    // -------------------------------------------------------------------------

    public static Control<bool> Checkbox(Gui gui, LayoutNode node, bool value)
    {
        // The caller supplies the node, so its size sets the box size and, through
        // DrawCheckboxVisual, the checkmark scale.
        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        bool changed = interactable.OnInteract();
        if (changed)
            value = !value;

        using (node.Enter())
        {
            // Only the visuals depend on visibility. The value has already been flipped above, so
            // a hidden checkbox still responds to its interaction.
            if (IsVisible(gui, node))
                DrawCheckboxVisual(gui, node.Rect, interactable, value);
        }

        return new Control<bool>
        {
            Value = value,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    /// <summary>
    /// Shared by Checkbox and CheckboxRow. The caller owns the interactable, so hover and focus
    /// here reflect whichever node the caller made interactive, which may be a whole row.
    /// </summary>
    public static void DrawCheckboxVisual(Gui gui, PgRect box, Interactable interactable, bool value)
    {
        // ControlHeight's value, 22, is passed here as the animation speed.
        float checkT = Animations.SmoothLerp(gui, value ? 1f : 0f, ControlHeight);
        float hoverT = HoverT(gui, interactable);
        float focusT = FocusT(gui, interactable);

        PgColor bg = PgColor.Lerp(gui.GetDebuggerColors().surface, gui.GetDebuggerColors().surfaceHover, hoverT);
        bg = PgColor.Lerp(bg, gui.GetDebuggerColors().accent, checkT);
        // The border takes the strongest of checked, focus, and hover at 60%, so hovering alone
        // moves it only part-way toward the accent.
        PgColor border = PgColor.Lerp(gui.GetDebuggerColors().textMuted, gui.GetDebuggerColors().accent,
            Math.Max(checkT, Math.Max(hoverT * 0.6f, focusT)));

        DrawFocusRing(gui, box, 2f, focusT);
        gui.DrawSdRect(box, 2f).SolidColor(bg).Stroke(
            border,
            1f
        );

        // The mark is skipped once the uncheck fade is nearly done. Its alpha follows checkT, so
        // it fades in and out with the fill.
        if (checkT > 0.01f)
        {
            // Checkmark: two line segments scaled to the box width.
            float s = box.Width / 12f;
            // Coordinates are relative to the box centre in units of s. For a 12 px box, s = 1:
            // the short stroke runs from (-3, 0) to (-1, 2), the long stroke from (-1, 2) to (3,
            // -2), and each is 1.4 px thick.
            var checkShape = SdShape.Line(new Vector2(-3f * s, 0f), new Vector2(-1f * s, 2f * s), 1.4f * s)
                .Union(SdShape.Line(new Vector2(-1f * s, 2f * s), new Vector2(3f * s, -2f * s), 1.4f * s));
            gui.DrawSdShape(box.Center, checkShape).SolidColor(
                gui.GetDebuggerColors().surface.WithAlpha(checkT)
            );
        }
    }

    /// <summary>
    /// The whole row is the hit target, so clicking the label toggles too. The checkbox visual is
    /// fed the row's interactable for its hover and focus.
    /// </summary>
    public static Control<bool> CheckboxRow(this Gui gui, string label, bool value)
    {
        // PressAnimationSpeed's value, 28, is used here as the row height. The row lays children
        // out horizontally with an 8 px gap between the box and the label.
        LayoutNode node = gui.Node(Size.Expand(), PressAnimationSpeed).FlowX().ContentAlignY(0.5f).PaddingX(12f)
            .Gap(8f);

        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        bool changed = interactable.OnInteract();
        if (changed)
            value = !value;

        using (node.Enter())
        {
            if (IsVisible(gui, node))
            {
                float hoverT = HoverT(gui, interactable);
                // The row highlight fades in from transparent black toward rowHover and is skipped
                // entirely near zero.
                if (hoverT > 0.01f)
                    Drawing.DrawRect(gui, node.Rect,
                        PgColor.Lerp(PgColor.TransparentBlack, gui.GetDebuggerColors().rowHover, hoverT));

                // A 12 × 12 child node provides the box rect. gui.CurrentNode is that child while
                // it is entered.
                using (gui.Node(12f, 12f).Enter())
                    DrawCheckboxVisual(gui, gui.CurrentNode.Rect, interactable, value);

                // Unlike Button, the label is drawn only when the row is visible.
                gui.SetTextSize(11f);
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.DrawText(label);
            }
        }

        return new Control<bool>
        {
            Value = value,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    /// <summary>
    /// Fixed at 36 × 20 px. No node is entered here, so the switch draws directly in its node's
    /// rect and has no children.
    /// </summary>
    public static Control<bool> Switch(Gui gui, bool value)
    {
        // The switch drawing below depends on this 20 px height: a 10 px corner radius makes the
        // track a full pill, and the knob's 7 px half-size leaves a 3 px inset on each side.
        LayoutNode node = gui.Node(36f, 20f);

        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        bool changed = interactable.OnInteract();
        if (changed)
            value = !value;

        // Arrow keys flip the switch while focused.
        if (interactable.HasFocus())
        {
            // Arrows only move toward the other state: Right turns it on, Left turns it off, and
            // pressing the arrow for the current state changes nothing.
            if (!value && interactable.OnKeyDown(Key.ArrowRight))
            {
                value = true;
                changed = true;
            }
            else if (value && interactable.OnKeyDown(Key.ArrowLeft))
            {
                value = false;
                changed = true;
            }
        }

        // The returned value does not depend on visibility. Only the track and knob drawing are
        // skipped when the node is hidden.
        if (IsVisible(gui, node))
        {
            float onT = Animations.SmoothLerp(gui, value ? 1f : 0f, 16.0f);
            float hoverT = HoverT(gui, interactable);
            float focusT = FocusT(gui, interactable);
            float pressT = PressT(gui, interactable);

            PgRect rect = node.Rect;

            PgColor bg = PgColor.Lerp(gui.GetDebuggerColors().iconButtonBg, gui.GetDebuggerColors().iconButtonBgHover,
                hoverT);
            bg = PgColor.Lerp(bg, gui.GetDebuggerColors().success, onT);

            DrawFocusRing(gui, rect, 10f, focusT);
            gui.DrawSdRect(rect, 10f).SolidColor(bg)
                .Stroke(PgColor.Lerp(gui.GetDebuggerColors().borderStrong, gui.GetDebuggerColors().success, onT), 1f);

            // knobSize is the knob's half-size and its corner radius, so the resting knob is a 14
            // px circle. A press widens it by up to 35% of that half-size, 2.45 px.
            float knobSize = 7f;
            float knobIntrusion = knobSize * 0.35f * pressT;
            // The knob centre slides between 3 px from each end. For a rect at X 0 and 36 wide,
            // that is centre 10 when off and 26 when on.
            float knobCenterX = PgMath.Lerp(rect.X + 3f + knobSize, rect.Right - 3f - knobSize, onT);
            // The widening is shifted left by knobIntrusion × onT, so the knob grows away from the
            // track edge it rests against. When off, x stays at 3 and it stretches right. When on
            // with full press, x = 26 − 7 − 2.45 = 16.55 and width 16.45, so the right edge stays
            // at 33.
            PgRect knobRect = new PgRect(
                knobCenterX - knobSize - knobIntrusion * onT,
                rect.Center.Y - knobSize,
                knobSize * 2f + knobIntrusion,
                knobSize * 2f
            );
            // The knob colour goes from textSecondary to opaque white as the switch turns on, and
            // it gets a 1 px-down soft shadow.
            gui.DrawSdRect(knobRect, knobSize).SolidColor(
                    PgColor.Lerp(gui.GetDebuggerColors().textSecondary, (PgColor)0xFFFFFFFF, onT))
                .OuterShadow(gui.GetDebuggerColors().shadow.WithAlpha(0.35f), offset: new Vector2(0f, 1f), spread: 0f,
                    blur: 2f);
        }

        return new Control<bool>
        {
            Value = value,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    // -------------------------------------------------------------------------
    // Text field (debugger styled, accent focus ring)
    // -------------------------------------------------------------------------

    public struct TextFieldArgs
    {
        public string Text;
        public string Placeholder;
        /// <summary>
        /// Passed to RequestPass when the text changes, so another pass runs with the new value.
        /// </summary>
        public required string PassReason;

        /// <summary>
        /// Requests focus for the field while set.
        /// </summary>
        public bool Focus;
    }

    /// <summary>
    /// The caller passes the current text each frame and stores Value back. Text being edited lives
    /// in a storage string, so edits survive between frames until the caller takes them.
    /// </summary>
    public static unsafe Control<string> TextField(Gui gui, LayoutNode node, in TextFieldArgs args)
    {
        // Null text is treated as empty, so Changed compares against an empty string rather than
        // null.
        string initialValue = args.Text ?? string.Empty;
        string text = initialValue;
        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        // The interactable is registered for text input before focus is requested or checked, so
        // it can receive typed characters while focused.
        interactable = interactable.RequestTextInput();
        if (args.Focus)
        {
            interactable.RequestFocus(FocusReason.Interact);
        }

        using (node.Enter())
        {
            bool visible = IsVisible(gui, node);
            // Two focus eases are kept. focusT follows any focus and drives the background and
            // border. focusRingT follows only navigation focus and drives the ring.
            bool focused = interactable.HasFocus();
            float hoverT = HoverT(gui, interactable);
            float focusT = Animations.SmoothLerp(gui, focused ? 1f : 0f, FocusAnimationSpeed);
            float focusRingT = FocusT(gui, interactable);
            if (visible)
            {
                PgColor bg = PgColor.Lerp(gui.GetDebuggerColors().surface, gui.GetDebuggerColors().rowHover, hoverT);
                bg = PgColor.Lerp(bg, gui.GetDebuggerColors().surfaceElevated, focusT);
                PgColor border = PgColor.Lerp(gui.GetDebuggerColors().borderStrong, gui.GetDebuggerColors().accent, focusT);

                DrawFocusRing(gui, node.Rect, 3f, focusRingT);
                gui.DrawSdRect(node.Rect, 3f).SolidColor(bg).Stroke(
                    border,
                    1f
                );
            }

            gui.SetTextSize(10f);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);

            // The storage lookups and the placeholder's scope below sit under a data scope keyed
            // by this interactable, so two fields on screen keep separate stored text.
            using (gui.EnterDataScope((TagId)(int)interactable.DataPtr))
            using (gui.Node(Size.Expand(), Size.Expand()).PaddingX(7f).ContentAlignY(0.5f).Enter())
            {
                // The caller's text always wins: if the stored copy differs from it, the stored
                // copy is overwritten before editing. An edit therefore persists only if the
                // caller stores Value back.
                StorageString storageText = gui.Storage.GetString(text);
                if (!ContentEquals(storageText, text))
                {
                    storageText.Set(text);
                }

                // A generic child node is created to hold the laid-out text, and the placeholder
                // is later positioned relative to it.
                var anyNode = gui.Node();
                TextLayoutDataLayouted layouted =
                    gui.PrepareTextLayouted(storageText.AsStringView(), anyNode);

                if (focused)
                {
                    // Escape clears the field to empty and drops focus. The typed text is not
                    // kept.
                    if (interactable.OnKeyDown(Key.Escape))
                    {
                        storageText.Reset();
                        text = string.Empty;
                        interactable.RemoveFocus();
                        // Bumping the version marks the layout prepared from the storage string as
                        // out of date after its content was replaced in place.
                        layouted.TextData.CrossPassLayout->NativeStringVersionId++;
                    }
                    else
                    {
                        // The editor works on the prepared layout. Its result is then written into
                        // the storage string, and changed reports whether the content actually
                        // differed.
                        var edit = gui.GetTextEditor(interactable, ref layouted);
                        edit.Multiline = false;
                        var result = edit.HandleTextEditing();
                        edit.ApplyTextEditToStorageString(result, storageText, out bool changed);
                        if (changed)
                        {
                            text = storageText.ToString();
                            layouted.TextData.CrossPassLayout->NativeStringVersionId++;
                        }
                    }
                }

                if (visible)
                {
                    gui.DrawText(ref layouted.TextData);
                    // The placeholder is shown only while the stored text is empty and a
                    // placeholder was given. It is drawn in disabled colour, in its own data
                    // scope, at the text node's origin.
                    if (storageText.IsEmpty && args.Placeholder != null)
                    {
                        using (gui.EnterDataScope("Placeholder"))
                        {
                            gui.SetTextColor(gui.GetDebuggerColors().textDisabled);
                            gui.DrawText(args.Placeholder)
                                .LayoutNode.PositionRelativeTo(layouted.LayoutNode, 0f, 0f);
                        }
                    }
                }
            }
        }

        // An ordinal comparison against the text passed in this frame decides Changed, so clearing
        // with Escape also counts as a change when text was present.
        bool textChanged = !string.Equals(text, initialValue, StringComparison.Ordinal);
        if (textChanged)
            gui.RequestPass(args.PassReason, markLayoutDirty: false);

        return new Control<string>
        {
            Value = text,
            Changed = textChanged,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    // -------------------------------------------------------------------------
    // Number field (right-aligned value)
    //
    // While focused the value is edited as text:
    //   * Typed text is parsed and clamped between Min and Max as it changes.
    //   * Up/Down arrows step the value (Shift steps ten times as far).
    //   * Enter commits the text, Escape restores the previous value.
    // While not focused, the mouse wheel steps the value when hovered.
    // -------------------------------------------------------------------------

    public struct NumberFieldArgs
    {
        public float Value;
        public float Min;
        public float Max;
        /// <summary>
        /// A numeric format string for float.ToString, used with the invariant culture for display,
        /// editing and stepping alike.
        /// </summary>
        public required string Format;
        public string Suffix;

        /// <summary>Change per arrow key (or per scroll notch). 0 = auto (range / 100).</summary>
        public float Step;

        public required string PassReason;
    }

    // Value held when the focused number field gained focus; only one field holds focus at a time.
    private static float preEditNumberValue;

    /// <summary>
    /// The caller passes the value each frame and stores Value back. Unlike the text field, the
    /// text being edited is seeded from the value only when focus is gained.
    /// </summary>
    public static unsafe Control<float> NumberField(Gui gui, LayoutNode node, in NumberFieldArgs args)
    {
        // The incoming value is clamped first and that clamped value is the baseline. An
        // out-of-range input is corrected silently, without Changed being set.
        float value = ClampNumber(args.Value, args.Min, args.Max);
        float initialValue = value;
        Interactable interactable =
            GetInteractable(gui, node).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        interactable = interactable.RequestTextInput();

        using (node.Enter())
        {
            bool visible = IsVisible(gui, node);
            bool focused = interactable.HasFocus();
            float hoverT = HoverT(gui, interactable);
            float focusT = Animations.SmoothLerp(gui, focused ? 1f : 0f, FocusAnimationSpeed);
            float focusRingT = FocusT(gui, interactable);
            if (visible)
            {
                PgColor bg = PgColor.Lerp(gui.GetDebuggerColors().surfaceSunken,
                    gui.GetDebuggerColors().surface, hoverT);
                bg = PgColor.Lerp(bg, gui.GetDebuggerColors().surfaceElevated, focusT);
                PgColor border = PgColor.Lerp(gui.GetDebuggerColors().border, gui.GetDebuggerColors().accent, focusT);

                DrawFocusRing(gui, node.Rect, 3f, focusRingT);
                gui.DrawSdRect(node.Rect, 3f).SolidColor(bg).Stroke(
                    border,
                    1f
                );
            }

            gui.SetTextSize(11f);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);

            using (gui.EnterDataScope((TagId)(int)interactable.DataPtr))
            using (gui.Node(Size.Expand(), Size.Expand()).PaddingX(8f).ContentAlign(1f, 0.5f).Enter())
            {
                if (focused)
                {
                    // The formatted value is only the default when no stored text exists yet. An
                    // existing in-progress edit is kept across frames.
                    StorageString storageText =
                        gui.Storage.GetString(value.ToString(args.Format, CultureInfo.InvariantCulture));
                    // On the frame focus arrives, the text is reset to the current value and that
                    // value is remembered for Escape.
                    if (interactable.OnGainedFocus())
                    {
                        storageText.Set(value.ToString(args.Format, CultureInfo.InvariantCulture));
                        preEditNumberValue = value;
                    }

                    var anyNode = gui.Node();
                    TextLayoutDataLayouted layouted =
                        gui.PrepareTextLayouted(storageText.AsStringView(), anyNode);

                    // With no step given, one step is 1% of the range, at least 0.0001. For Min 0
                    // and Max 10 that is 0.1, and 1 with Shift held.
                    float step = args.Step > 0f ? args.Step : Math.Max(Math.Abs(args.Max - args.Min) * 0.01f, 0.0001f);
                    float stepMul = gui.Input.OnKeyHold(Key.LeftShift) || gui.Input.OnKeyHold(Key.RightShift)
                        ? 10f
                        : 1f;
                    bool changed = false;

                    // Escape restores the value from when focus was gained, discarding both typed
                    // text and arrow steps.
                    if (interactable.OnKeyDown(Key.Escape))
                    {
                        value = preEditNumberValue;
                        interactable.RemoveFocus();
                    }
                    else if (interactable.OnKeyDown(Key.Enter) || interactable.OnKeyDown(Key.KeypadEnter))
                    {
                        // Enter parses the stored text. Unparsable or empty text keeps the current
                        // value, and parsed values are clamped.
                        value = ParseOrKeep(storageText, value, args.Min, args.Max);
                        interactable.RemoveFocus();
                    }
                    else
                    {
                        // Typed text is parsed and clamped to the range whenever it changes.
                        var edit = gui.GetTextEditor(interactable, ref layouted);
                        edit.Multiline = false;
                        var result = edit.HandleTextEditing();
                        edit.ApplyTextEditToStorageString(result, storageText, out bool textEdited);
                        // Typed text updates the value immediately, clamped, but the text itself
                        // is left as typed. Typing 15 into a 0..10 field gives value 10 while 15
                        // stays on screen.
                        if (textEdited)
                        {
                            value = ParseOrKeep(storageText, value, args.Min, args.Max);
                            changed = true;
                        }

                        // Arrow steps start from the value after any typing this frame, and they
                        // rewrite the text so it matches the stepped value.
                        if (interactable.OnKeyDownWithRepeat(Key.ArrowUp))
                        {
                            value = ClampNumber(value + step * stepMul, args.Min, args.Max);
                            storageText.Set(value.ToString(args.Format, CultureInfo.InvariantCulture));
                            changed = true;
                        }
                        else if (interactable.OnKeyDownWithRepeat(Key.ArrowDown))
                        {
                            value = ClampNumber(value - step * stepMul, args.Min, args.Max);
                            storageText.Set(value.ToString(args.Format, CultureInfo.InvariantCulture));
                            changed = true;
                        }
                    }

                    // The version is bumped whenever text was edited or rewritten, so the layout
                    // prepared before these changes is treated as stale.
                    if (changed)
                        layouted.TextData.CrossPassLayout->NativeStringVersionId++;

                    if (visible)
                        gui.DrawText(ref layouted.TextData);
                }
                else
                {
                    // The wheel only acts while the field is unfocused and hovered. The scroll
                    // amount is multiplied by the step, so each notch of 1 moves one step, and the
                    // result is clamped.
                    if (interactable.OnScrollY(out float scroll) && interactable.OnHover())
                    {
                        float step = args.Step > 0f
                            ? args.Step
                            : Math.Max(Math.Abs(args.Max - args.Min) * 0.01f, 0.0001f);
                        // Repeats the focused branch's step rule so wheel steps and arrow steps
                        // match.
                        value = ClampNumber(value + scroll * step, args.Min, args.Max);
                    }

                    if (visible)
                        gui.DrawText(value.ToString(args.Format, CultureInfo.InvariantCulture) + args.Suffix);
                }
            }
        }

        // Changed is a float comparison with a 1e-6 tolerance against the clamped baseline, so
        // re-parsing text that formats to the same value does not request a pass.
        bool textChanged = MathF.Abs(value - initialValue) > 0.000001f;
        if (textChanged)
            gui.RequestPass(args.PassReason, markLayoutDirty: false);

        return new Control<float>
        {
            Value = value,
            Changed = textChanged,
            ValueInteractable = interactable,
            LayoutNode = node
        };
    }

    /// <summary>
    /// Returns current for blank text, for text that does not parse under the invariant culture, or
    /// for NaN or infinity, and the clamped parse otherwise. For example, "abc" keeps current, and
    /// " 12.5 " in a 0..10 range returns 10.
    /// </summary>
    private static float ParseOrKeep(StorageString text, float current, float min, float max)
    {
        // Surrounding whitespace is trimmed first, so a field of only spaces counts as blank.
        string s = text.ToString().Trim();
        if (s.Length == 0)
            return current;
        // NumberStyles.Float with the invariant culture accepts a leading sign, a '.' decimal
        // point and exponents such as 1e3, but not thousands separators.
        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) &&
            !float.IsNaN(result) && !float.IsInfinity(result))
        {
            return ClampNumber(result, min, max);
        }

        return current;
    }

    /// <summary>
    /// Clamps value into [min, max], tolerating reversed bounds: (5, 10, 0) is treated as 0..10 and
    /// gives 5.
    /// </summary>
    private static float ClampNumber(float value, float min, float max)
    {
        // NaN maps to min as passed, before any swap, so (NaN, 10, 0) returns 10.
        if (float.IsNaN(value))
            return min;
        if (max < min)
            (min, max) = (max, min);
        return PgMath.Clamp(value, min, max);
    }

    /// <summary>
    /// Compares the stored text with a string without allocating a new one. Only UTF-16 storage can
    /// match. Any other encoding returns false, which makes the caller overwrite the storage with
    /// the string.
    /// </summary>
    private static unsafe bool ContentEquals(StorageString storageText, string text)
    {
        // A UTF-16 match needs exactly two bytes per char, so "abc" must be 6 bytes. That length
        // check also guards the pointer reads below.
        if (storageText.Encoding != TextEncoding.Utf16 || storageText.ByteCount != text.Length * 2)
            return false;
        // The storage bytes are read as UTF-16 code units and compared one by one with the
        // string's chars.
        char* chars = (char*)storageText.AsBytes().Ptr;
        for (int i = 0; i < text.Length; ++i)
        {
            if (chars[i] != text[i])
                return false;
        }

        return true;
    }
}
