/*
 * Gathers per-GUI settings into one struct and provides a default configuration. The default caps
 * repeated passes per frame and sets baseline and x-height snapping to full strength. It lists
 * which interaction events request another pass on their own. It also sets which events remain
 * allowed while the GUI is disabled or read-only and which interaction requests focus. Fields it
 * leaves out, such as the default font, keep their zero values.
 */
namespace RalnoNia
{
    public struct GuiConfig
    {
        public int MaxPassesPerFrame;
        public bool PanicOnMaxPasses;
        public PgFont DefaultFont;
        public Interactions AutoRequestPassEvents;
        public FontHintingConfig DefaultFontHinting;
        public NavigationFocusCursorBehavior NavigationFocusCursorBehavior;
        public float DragThreshold;
        public Interactions DefaultAllowedInteractableEventsDuringGuiDisabled;
        public Interactions DefaultAllowedInteractableEventsDuringGuiReadonly;
        public Interactions DefaultRequestFocusInteraction;

        /// <summary>
        /// A mutable static field; since GuiConfig is a struct, a reader gets a copy, while
        /// assigning to its fields changes the default for later readers.
        /// </summary>
        public static GuiConfig Default = new GuiConfig()
        {
            MaxPassesPerFrame = 10,
            PanicOnMaxPasses = true,
            DefaultFontHinting = new()
            {
                SnapBaselineT = 1.0f,
                SnapXHeightT = 1.0f,
            },
            AutoRequestPassEvents =
                Interactions.Click |
                Interactions.ContextClick |
                Interactions.PointerDown |
                Interactions.DragStart |
                Interactions.DragEnd,
            DefaultAllowedInteractableEventsDuringGuiDisabled =
                Interactions.BecomeVisible |
                Interactions.BecomeInvisible,
            DefaultAllowedInteractableEventsDuringGuiReadonly =
                Interactions.ContextClick |
                Interactions.BecomeVisible |
                Interactions.BecomeInvisible |
                Interactions.Hover |
                Interactions.PointerExit |
                Interactions.PointerEnter |
                Interactions.HasFocus |
                Interactions.GainedFocus |
                Interactions.LostFocus |
                Interactions.EnableFocusNavigation,
            DragThreshold = 1.0f,
            DefaultRequestFocusInteraction = Interactions.PointerDown,
        };
    }
}
