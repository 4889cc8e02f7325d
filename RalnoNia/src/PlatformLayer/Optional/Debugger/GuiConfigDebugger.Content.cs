/*
 * The Config tab's content: one scrolling column of sections, in the order of the navigation rail.
 * The debugger section edits the debugger's theme; the others edit the selected gui's GuiConfig in
 * place, and are left out while no gui is selected.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct GuiConfigDebugger
{
    /// <summary>
    /// Each section is entered through EnterSection, which opens a data scope and a layout
    /// container. Its result is disposed by the using, so each section's rows land inside its own
    /// container.
    /// </summary>
    static unsafe void DrawContent(
        ref GuiConfigDebugger debugger, Gui gui, Gui inspected,
        ref DebuggerControls controls, DebuggerThemeState* themeState, PgFont boldFont, bool hasSelectedGui)
    {
        // The scroll view is passed into every EnterSection. A section that a rail click marked as
        // pending can be scrolled into view, and a title scrolled into view by the user can mark
        // its section as active.
        using var scroll = DebuggerScrollView.EnterVertical(gui, gui.GetDebuggerColors().surface);
        ScrollView scrollView = scroll.ScrollView;

        using (EnterSection(ref debugger, gui, boldFont, scrollView, SectionDebugger))
            DrawThemeSetting(gui, themeState);

        if (!hasSelectedGui)
            return;

        // This is a ref into the inspected gui's config, so every control below writes its edit
        // straight back in the same pass. Draw has already clamped these values into their slider
        // ranges before this runs.
        ref GuiConfig config = ref inspected.Config;
        using (EnterSection(ref debugger, gui, boldFont, scrollView, SectionFrameProcessing))
        {
            DrawIntSliderSetting(gui, "Max passes per frame", "Passes a frame may run before it is cut short.",
                ref config.MaxPassesPerFrame, MinMaxPassesPerFrame, MaxMaxPassesPerFrame);
            // DrawToggleSetting takes the value by copy and returns the switch's new state, so the
            // result has to be assigned back or the edit is lost.
            config.PanicOnMaxPasses = DrawToggleSetting(gui, "Panic on max passes", "Fail instead of cutting the frame short.", config.PanicOnMaxPasses);
            DrawFloatSliderSetting(gui, "Drag threshold", "How far the pointer moves before a press becomes a drag.",
                ref config.DragThreshold, MinDragThreshold, MaxDragThreshold, "0.0", " px");
        }

        using (EnterSection(ref debugger, gui, boldFont, scrollView, SectionText))
        {
            // The default font is only displayed as its ToString text; this row has no control
            // that writes back to the config.
            DrawValueSetting(gui, "Default font", "The font text uses until one is set.", config.DefaultFont.ToString());
            DrawFloatSliderSetting(gui, "Baseline snapping", "How strongly baselines snap to whole pixels.",
                ref config.DefaultFontHinting.SnapBaselineT, MinFontHinting, MaxFontHinting, "0.00", "");
            DrawFloatSliderSetting(gui, "x-height snapping", "How strongly the x-height snaps to whole pixels.",
                ref config.DefaultFontHinting.SnapXHeightT, MinFontHinting, MaxFontHinting, "0.00", "");
        }

        using (EnterSection(ref debugger, gui, boldFont, scrollView, SectionFocus))
        {
            DrawChoiceSetting(gui, "Cursor on keyboard focus", "Where the text cursor goes when navigation focuses a text field.",
                ref config.NavigationFocusCursorBehavior);
            DrawInteractionChoiceSetting(gui, "Focus on", "The event that gives a focusable interactable focus.",
                ref config.DefaultRequestFocusInteraction);
        }

        using (EnterSection(ref debugger, gui, boldFont, scrollView, SectionInteractionEvents))
        {
            // Each flags row flips single bits of the given field, and only bits listed in
            // EditableInteractionFlags. Any other bits already set in these fields stay as they
            // are.
            DrawFlagsSetting(gui, "Request a pass on", "Events that make the gui run another pass.", ref config.AutoRequestPassEvents);
            DrawFlagsSetting(gui, "Allowed while disabled", "Events a disabled gui still delivers.", ref config.DefaultAllowedInteractableEventsDuringGuiDisabled);
            DrawFlagsSetting(gui, "Allowed while read-only", "Events a read-only gui still delivers.", ref config.DefaultAllowedInteractableEventsDuringGuiReadonly);
        }
    }
}
