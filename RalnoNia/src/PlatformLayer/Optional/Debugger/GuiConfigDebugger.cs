/*
 * Builds the debugger's Config tab as immediate-mode gui each frame. Draw first clamps the
 * inspected gui's editable values, then lays out a fixed-width navigation rail beside a scrolling
 * content column. The rail and the sections share two fields. A rail click sets ActiveSection and
 * PendingScrollSection; when EnterSection reaches the pending section, it scrolls to it and resets
 * the request to -1. When a section title becomes visible during a user scroll, ActiveSection
 * follows it. Rows are opened by EnterRow or EnterWideRow and filled by small setting helpers that
 * read and write the value they are handed.
 */
using System;
using System.Runtime.CompilerServices;
using RalnoNia;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Renders the debugger panel programmatically with RalnoNia's immediate-mode API.
/// The layout mirrors a properties inspector: a navigation rail on the left, a scrollable
/// content area with section headers and label/value rows on the right.
/// </summary>
public partial struct GuiConfigDebugger
{
    /// <summary>
    /// These min/max pairs bound both the sliders and ClampEditableValues. A value set elsewhere
    /// outside a range is pulled back into it on the next Draw, before any control reads it.
    /// </summary>
    const int MinMaxPassesPerFrame = 1;
    const int MaxMaxPassesPerFrame = 40;
    const float MinDragThreshold = 0;
    const float MaxDragThreshold = 20;
    const float MinFontHinting = 0;
    const float MaxFontHinting = 1;

    /// <summary>
    /// Both arrays are indexed directly by the Section constants in DrawNavigation and
    /// EnterSection. They must keep SectionCount entries in the same order.
    /// </summary>
    static readonly string[] SectionTitles = {
        "Debugger", "Frame processing", "Text", "Focus", "Interaction events"
    };

    static readonly string[] SectionSubtitles = {
        "Settings for the debugger itself; they apply to every inspected GUI.",
        "How the selected GUI schedules passes and reacts to pointer movement.",
        "Default font and glyph snapping of the selected GUI.",
        "How focus is requested and what keyboard navigation does to text.",
        "Which interactable events the selected GUI reacts to automatically.",
    };

    /// <summary>
    /// Chip i stands for the enum value i, because DrawChoiceSetting compares (int)value with i and
    /// casts i back. This order must follow the enum's numbering, and a stored value outside 0..2
    /// lights no chip.
    /// </summary>
    static readonly string[] NavigationCursorLabels = { "Select all", "Cursor at end", "Cursor at start" };

    /// <summary>
    /// Only these four interactions can be picked. If the config holds any other value, no chip
    /// shows as active, and clicking a chip replaces that value.
    /// </summary>
    static readonly Interactions[] FocusInteractionChoices =
    {
        Interactions.PointerDown, Interactions.Click, Interactions.PointerUp, Interactions.Hover,
    };

    /// <summary>
    /// The flags rows draw one chip per entry here, so only these bits can be toggled from the
    /// panel.
    /// </summary>
    static readonly Interactions[] EditableInteractionFlags =
    {
        Interactions.Click, Interactions.ContextClick, Interactions.PointerDown, Interactions.PointerUp,
        Interactions.Hold, Interactions.Hover, Interactions.PointerEnter, Interactions.PointerExit,
        Interactions.Scroll, Interactions.Pinch, Interactions.Pan,
        Interactions.Drag, Interactions.DragStart, Interactions.DragEnd,
        Interactions.TextInput, Interactions.HasFocus, Interactions.GainedFocus, Interactions.LostFocus,
        Interactions.RequestTakeFocus, Interactions.RequestRemoveFocus,
        Interactions.EnableFocusNavigation, Interactions.CaptureKeyboardNavigation,
        Interactions.BecomeVisible, Interactions.BecomeInvisible,
    };

    const float NavWidth = 190f;
    const float NavItemHeight = 26f;
    const float ContentPaddingX = 28f;
    const float ContentPaddingY = 18f;
    const float RowPaddingY = 8f;
    const float SliderWidth = 360f;

    /// <summary>
    /// A section index is also its data-scope key and its index into both title arrays. Odd indices
    /// get the shaded background band.
    /// </summary>
    const int SectionDebugger = 0;
    const int SectionFrameProcessing = 1;
    const int SectionText = 2;
    const int SectionFocus = 3;
    const int SectionInteractionEvents = 4;
    const int SectionCount = 5;

    /// <summary>
    /// -1 means no scroll is requested. A rail click sets it to a section index, and EnterSection
    /// clears it after scrolling to that section.
    /// </summary>
    public int PendingScrollSection;
    /// <summary>
    /// Marks the highlighted rail item. It is set by rail clicks and by section titles coming into
    /// view during user scrolling.
    /// </summary>
    public int ActiveSection;

    public static GuiConfigDebugger Create()
    {
        // PendingScrollSection starts at -1 because the default 0 would equal SectionDebugger and
        // make EnterSection scroll on the first frame.
        return new GuiConfigDebugger
        {
            PendingScrollSection = -1
        };
    }

    /// <summary>
    /// Lays out the toolbar area above the inspector. Call while building the root column's
    /// first row.
    /// </summary>
    public static void DrawToolbar(ref GuiConfigDebugger debugger, Gui gui)
    {
        gui.Node(Size.Expand(), Size.Expand());
    }

    /// <summary>
    /// Builds the inspector: the navigation rail next to the content area. The inspected GUI's
    /// editable config values are clamped to their allowed ranges first.
    /// </summary>
    public static unsafe void Draw(
        ref GuiConfigDebugger debugger, Gui gui, Gui inspected,
        ref DebuggerControls controls, DebuggerThemeState* themeState, PgFont boldFont)
    {
        // With no allocated gui to inspect, only the debugger section is drawn, and the rail shows
        // the other items as disabled.
        bool hasSelectedGui = inspected.IsAllocated;

        if (hasSelectedGui)
        {
            // Clamping before any control is drawn means sliders and number fields always start
            // from an in-range value. For example, a NaN drag threshold becomes 0.
            ClampEditableValues(ref inspected.Config);
        }

        // FlowX puts the rail and the content side by side. The rail is NavWidth wide and the
        // content expands into the remaining width.
        using (gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter())
        {
            DrawNavigation(ref debugger, gui, hasSelectedGui);
            DrawContent(ref debugger, gui, inspected, ref controls, themeState, boldFont, hasSelectedGui);
        }
    }

    // ---- Navigation rail ----

    static void DrawNavigation(ref GuiConfigDebugger debugger, Gui gui, bool hasSelectedGui)
    {
        var rail = gui.Node(NavWidth, Size.Expand()).FlowY().Gap(1).Padding(8, 12);
        using var e = rail.Enter();
        Drawing.DrawRect(gui, rail.Rect, gui.GetDebuggerColors().surfaceSunken);
        // A 1-pixel strip on the rail's right edge acts as its divider from the content.
        Drawing.DrawRect(gui, rail.Rect.AlignRight(1), gui.GetDebuggerColors().borderStrong);

        for (int i = 0; i < SectionCount; i++)
        {
            // The debugger section is always available; sections backed by config need a selected GUI.
            bool enabled = hasSelectedGui || i == SectionDebugger;
            bool selected = debugger.ActiveSection == i;

            var item = gui.Node(Size.Expand(), NavItemHeight).PaddingX(10).ContentAlignY(0.5f);
            // The interactable is obtained before the item is entered. Pointer-down focus lets the
            // item show a focus ring.
            var signal = InteractableElementUtils.GetInteractable(gui, item).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);

            using (item.Enter())
            {
                // Disabled items get no hover fade but still show their focus ring.
                float hover = enabled ? DebuggerWidgets.HoverT(gui, signal) : 0;
                float focus = DebuggerWidgets.FocusT(gui, signal);

                if (selected)
                {
                    // The selected fill takes precedence over hover. The hover fill is skipped
                    // until its fade passes 0.01, so nearly transparent rects are not drawn.
                    gui.DrawSdRect(item.Rect, 4).SolidColor(gui.GetDebuggerColors().rowSelected);
                }
                else if (hover > 0.01f)
                {
                    gui.DrawSdRect(item.Rect, 4).SolidColor(
                        PgColor.Lerp(PgColor.TransparentBlack, gui.GetDebuggerColors().rowHover, hover));
                }

                DebuggerWidgets.DrawFocusRing(gui, item.Rect, 4, focus);

                gui.SetTextSize(12);
                gui.SetTextColor(enabled ? (selected ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textSecondary) : gui.GetDebuggerColors().textDisabled);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.DrawText(SectionTitles[i]);
            }

            // Clicks on disabled items are ignored. An accepted click also sets the pending
            // scroll, which EnterSection acts on when it reaches that section.
            if (enabled && signal.OnInteract())
            {
                debugger.PendingScrollSection = i;
                debugger.ActiveSection = i;
            }
        }
    }

    // ---- Sections and rows ----

    struct SectionScope : IDisposable
    {
        public DataScopeScope DataScope;
        public EnteredLayoutNodeScope NodeScope;

        /// <summary>
        /// Disposes in reverse order of entry: the layout node was entered after the data scope, so
        /// it closes first.
        /// </summary>
        public void Dispose()
        {
            NodeScope.Dispose();
            DataScope.Dispose();
        }
    }

    static SectionScope EnterSection(ref GuiConfigDebugger debugger, Gui gui, PgFont boldFont, ScrollView scrollView, int section, string? title = null)
    {
        // The section's data scope keeps its rows' persistent state distinct per section.
        var dataScope = gui.EnterDataScope(section);

        var container = gui.Node(Size.Expand(), Size.Fit).FlowY().Padding(ContentPaddingX, ContentPaddingY);

        // The scroll request is consumed here, so ScrollToRect runs once per click rather than
        // every frame.
        if (debugger.PendingScrollSection == section)
        {
            scrollView.ScrollToRect(container.Rect);
            debugger.PendingScrollSection = -1;
        }

        // This scope is left open on return; it is closed later through SectionScope. Until then,
        // the rows the caller draws become children of this section's container.
        var scope = container.Enter();

        // Section bands alternate so long runs of controls stay readable.
        if ((section & 1) == 1)
        {
            // Odd sections are tinted a quarter of the way from surface toward surfaceSunken.
            var surface = gui.GetDebuggerColors().surface;
            var surfaceSunken = gui.GetDebuggerColors().surfaceSunken;
            Drawing.DrawRect(gui, container.Rect, PgColor.Lerp(surface, surfaceSunken, 0.25f));
        }

        using (gui.Node(Size.Expand(), Size.Fit).FlowY().Gap(4).PaddingBottom(6).Enter())
        {
            // The state scope confines the bold font, size 19 and no-wrap to the title. The
            // subtitle then resets size, colour and wrap itself, but gets the outer font back from
            // the scope.
            using (gui.EnterStateScope())
            {
                gui.SetTextFont(boldFont);
                gui.SetTextSize(19);
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);

                var titleNode = gui.DrawText(title ?? SectionTitles[section]).LayoutNode;
                var titleSignal = titleNode.GetInteractable();
                // A title coming into view marks its section active only if the last scroll came
                // from user input. A ScrollToRect started by a rail click therefore does not
                // reassign ActiveSection as other titles pass by.
                if (titleSignal.OnBecomeVisible() && (scrollView.LastScrollSource & ScrollSource.UserInput) != 0)
                {
                    debugger.ActiveSection = section;
                }
            }

            gui.SetTextSize(12);
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            gui.SetWordWrap(WordWrap.Word);
            gui.DrawText(SectionSubtitles[section]);
        }

        // The caller must dispose this result, normally with using, to close both the container
        // and the data scope.
        return new SectionScope
        {
            DataScope = dataScope,
            NodeScope = scope
        };
    }

    /// <summary>Label and optional muted description on the left, a control to the right.</summary>
    static EnteredLayoutNodeScope EnterRow(Gui gui, string label, string? description)
    {
        // The label column expands, and the row is returned still entered. The caller's control
        // becomes the row's next child, placed to the right and centred vertically.
        var row = gui.Node(Size.Expand(), Size.Fit).FlowX().Gap(24).PaddingY(RowPaddingY).ContentAlignY(0.5f);
        var scope = row.Enter();

        using (gui.Node(Size.Expand(), Size.Fit).FlowY().Gap(3).Enter())
        {
            gui.SetTextSize(12);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.SetWordWrap(WordWrap.Word);
            gui.DrawText(label);

            if (description != null)
            {
                gui.SetTextSize(11);
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText(description);
            }
        }

        return scope;
    }

    /// <summary>Label and description above a control that gets the full row width, e.g. flag chips.</summary>
    static EnteredLayoutNodeScope EnterWideRow(Gui gui, string label, string? description)
    {
        // Unlike EnterRow this row flows vertically, so the control placed after the label column
        // gets the full row width.
        var row = gui.Node(Size.Expand(), Size.Fit).FlowY().Gap(10).PaddingY(RowPaddingY);
        var scope = row.Enter();

        using (gui.Node(Size.Expand(), Size.Fit).FlowY().Gap(3).Enter())
        {
            gui.SetTextSize(12);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.SetWordWrap(WordWrap.Word);
            gui.DrawText(label);

            if (description != null)
            {
                gui.SetTextSize(11);
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText(description);
            }
        }

        return scope;
    }

    static unsafe void DrawThemeSetting(Gui gui, DebuggerThemeState* themeState)
    {
        // Without theme state, the debugger section shows only its title and subtitle.
        if (themeState == null)
        {
            return;
        }

        // Flipping this toggle swaps the debugger between its dark and light palettes.
        bool dark = themeState->Active.background == DebuggerTheme.Dark().background;
        // The switch shows "dark" only when the active background equals the dark palette's
        // background. Any other active theme reads as light.
        bool value = DrawToggleSetting(gui, "Dark theme", "Switch the debugger between its dark and light look.", dark);
        if (value != dark)
        {
            // The theme is replaced only when the switch actually changed, so an active theme is
            // left as it is until the user flips the switch.
            themeState->Active = value ? DebuggerTheme.Dark() : DebuggerTheme.Light();
        }
    }

    /// <summary>Lays out a row's label and a switch; returns the switch's new value.</summary>
    static bool DrawToggleSetting(Gui gui, string label, string description, bool value)
    {
        using var row = EnterRow(gui, label, description);
        using (gui.Node(Size.Fit, Size.Fit).Enter())
        {
            return DrawSwitch(gui, value);
        }
    }

    static bool DrawSwitch(Gui gui, bool value)
    {
        return DebuggerWidgets.Switch(gui, value).Value;
    }

    static void DrawIntSliderSetting(Gui gui, string label, string description, ref int value, int min, int max)
    {
        // The int is edited through the float slider and rounded back. For example, a slider value
        // of 12.6 stores 13.
        var floatValue = (float)value;
        DrawSliderSetting(gui, label, description, ref floatValue, min, max, "0", "");
        value = (int)PgMath.Round(floatValue);
    }

    static void DrawFloatSliderSetting(
        Gui gui, string label, string description, ref float value,
        float min, float max, string format, string suffix)
    {
        DrawSliderSetting(gui, label, description, ref value, min, max, format, suffix);
    }

    static void DrawSliderSetting(
        Gui gui, string label, string description, ref float value,
        float min, float max, string format, string suffix)
    {
        using var row = EnterRow(gui, label, description);

        using (gui.Node(SliderWidth, Size.Fit).FlowX().Gap(12).ContentAlignY(0.5f).Enter())
        {
            using (gui.Node(Size.Expand(), Size.Fit).Enter())
            {
                // The slider writes value first, and the number field below then starts from that
                // value. If both change in one frame, the number field's result is the one kept.
                // MinText and MaxText use the same format, so with "0.0" the range reads 0.0 and
                // 20.0.
                value = DebuggerSlider.Range(gui, new DebuggerSlider.RangeArgs
                {
                    Value = value,
                    Min = min,
                    Max = max,
                    ValueFormat = format,
                    MinText = min.ToString(format),
                    MaxText = max.ToString(format)
                }).Value;
            }

            // The number field gets a fixed 72×22 node to the right of the expanding slider.
            value = DebuggerWidgets.NumberField(gui, gui.Node(72, 22), new DebuggerWidgets.NumberFieldArgs
            {
                Value = value,
                Min = min,
                Max = max,
                Format = format,
                Suffix = suffix,
                PassReason = "Config value edited"
            }).Value;
        }
    }

    static void DrawValueSetting(Gui gui, string label, string description, string value)
    {
        using var row = EnterRow(gui, label, description);

        // The value box is as wide as its text and 22 units tall, drawn as a sunken rounded rect
        // with a border.
        using (gui.Node(Size.Fit, 22).PaddingX(8).ContentAlignY(0.5f).Enter())
        {
            gui.DrawSdBackgroundRect(3).SolidColor(gui.GetDebuggerColors().surfaceSunken)
                .Stroke(gui.GetDebuggerColors().border, 1);

            gui.SetTextSize(11);
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            DebuggerText.DrawSelectableText(gui, value);
        }
    }

    /// <summary>Draws one chip per cursor behavior; clicking a chip selects that behavior.</summary>
    static void DrawChoiceSetting(Gui gui, string label, string description, ref NavigationFocusCursorBehavior value)
    {
        using var row = EnterRow(gui, label, description);

        using (gui.Node(Size.Fit, Size.Fit).FlowX().Gap(4).Enter())
        {
            for (int i = 0; i < NavigationCursorLabels.Length; i++)
            {
                // A click on chip i stores value i. Clicking the chip that is already active
                // stores the same value again.
                if (DrawChip(gui, NavigationCursorLabels[i], (int)value == i))
                {
                    value = (NavigationFocusCursorBehavior)i;
                }
            }
        }
    }

    static void DrawInteractionChoiceSetting(Gui gui, string label, string description, ref Interactions value)
    {
        using var row = EnterRow(gui, label, description);

        using (gui.Node(Size.Fit, Size.Fit).FlowX().Gap(4).Enter())
        {
            for (int i = 0; i < FocusInteractionChoices.Length; i++)
            {
                // Chip labels are the enum names of the choices.
                if (DrawChip(gui, FocusInteractionChoices[i].ToString(), value == FocusInteractionChoices[i]))
                {
                    value = FocusInteractionChoices[i];
                }
            }
        }
    }

    static void DrawFlagsSetting(Gui gui, string label, string description, ref Interactions value)
    {
        using var row = EnterWideRow(gui, label, description);

        using (gui.Node(Size.Expand(), Size.Fit).FlowX().Wrap().Gap(4).Enter())
        {
            for (int i = 0; i < EditableInteractionFlags.Length; i++)
            {
                var flag = EditableInteractionFlags[i];
                if (DrawChip(gui, flag.ToString(), (value & flag) != 0))
                {
                    // XOR flips the flag: clicking an active chip clears its bit and clicking an
                    // inactive one sets it.
                    value ^= flag;
                }
            }
        }
    }

    static bool DrawChip(Gui gui, string text, bool active)
    {
        return DebuggerWidgets.Chip(gui, text, active).Value;
    }

    static void ClampEditableValues(ref GuiConfig config)
    {
        // The int field needs no NaN handling, so it is clamped directly.
        config.MaxPassesPerFrame = PgMath.Clamp(config.MaxPassesPerFrame, MinMaxPassesPerFrame, MaxMaxPassesPerFrame);
        config.DragThreshold = ClampEditableFloat(config.DragThreshold, MinDragThreshold, MaxDragThreshold);
        config.DefaultFontHinting.SnapBaselineT = ClampEditableFloat(config.DefaultFontHinting.SnapBaselineT, MinFontHinting, MaxFontHinting);
        config.DefaultFontHinting.SnapXHeightT = ClampEditableFloat(config.DefaultFontHinting.SnapXHeightT, MinFontHinting, MaxFontHinting);
    }

    static float ClampEditableFloat(float value, float min, float max)
    {
        // NaN is mapped to the minimum explicitly rather than being left to the clamp.
        if (float.IsNaN(value))
        {
            return min;
        }

        return PgMath.Clamp(value, min, max);
    }
}
