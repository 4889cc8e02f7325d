/*
 * The debugger's own state: its allocator and resources, the views of its tabs, the tab registry,
 * the theme state, the shell's height, and the per-frame context the host hands in (targets,
 * samplers, rects, delta time). DrawTabContent draws the focused tab's view for the selected target.
 */
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct PgDebugger
{
    /// <summary>
    /// Points at the shared debugger state; the handle holds nothing else, so every copy of a
    /// PgDebugger works on the same state.
    /// </summary>
    public PgDebuggerState* DataPtr;

    /// <summary>
    /// Carries the same four fields as PgDebuggerState.CreateArgs.
    /// </summary>
    public struct CreateArgs
    {
        public AllocationContext Allocator;
        public GuiInputRelay InputRelay;
        public DebuggerResources Resources;
        public DebuggerTheme InitialTheme;
    }
}

public unsafe partial struct PgDebuggerInputRecording
{
    /// <summary>
    /// Points at the same PgDebuggerState type as PgDebugger, so input recording works directly on
    /// the debugger's own state.
    /// </summary>
    public PgDebuggerState* DataPtr;
}

public unsafe partial struct PgDebuggerState
{
    const float DefaultHeight = 420.0f;
    const float MinHeight = 160.0f;
    const float TopToolbarHeight = 38.0f;
    const float SidebarWidth = 44.0f;
    const float ResizeHandleHeight = 11.0f;
    const string GeneratedTargetLabelPrefix = "GUI ";

    public AllocationContext Allocator;
    public DebuggerResources Resources;
    public DebuggerControls GuiControls;
    public PgDebuggerTabRegistry TabRegistry;
    /// <summary>
    /// Held by pointer and handed as is to the Config tab in DrawTabContent, so that tab works on
    /// this same theme state rather than a copy.
    /// </summary>
    public DebuggerThemeState* ThemeState;
    public float Height;
    public bool ShowDebugger;
    public InternalState Internal;

    /// <summary>
    /// Each built-in tab keeps one view here that lives as long as the debugger, so a tab's view
    /// state is kept while other tabs are shown.
    /// </summary>
    public ProfilerDebugger ProfilerView;
    public LayoutDebugger LayoutView;
    public FrameDebugger FrameView;
    public InteractableDebugger InteractablesView;
    public TextDebugger TextView;
    public PassDebugger PassView;
    public DataScopeDebugger DataScopeView;
    public IssuesDebugger IssuesView;
    public MemoryDebugger MemoryView;
    public ResourcesDebugger ResourcesView;
    public StateDebugger StateView;
    public GuiConfigDebugger ConfigView;
    public InputDebugger InputView;

    public struct CreateArgs
    {
        public AllocationContext Allocator;
        public GuiInputRelay InputRelay;
        public DebuggerResources Resources;
        public DebuggerTheme InitialTheme;
    }

    /// <summary>
    /// Context set from outside each frame; DrawTabContent reads Samplers, AppRect and
    /// ResourcesToDebug from it.
    /// </summary>
    public struct InternalState
    {
        public ArenaList<GuiId> PausedGuiIds;
        public GuiId SelectedGuiId;
        public View<PgDebuggerGuiTarget> TargetGuis;
        public View<PgSampler> Samplers;
        public PgSampler WindowPresentationSampler;
        public bool IsWindowIdle;
        public float WindowIdleFramesPerSecond;
        public View<Resource> ResourcesToDebug;
        public PgRect Rect;
        public PgRect DebuggerRect;
        public PgRect AppRect;
        public double DeltaTime;
        public long LastPrepareFrameTimestamp;
    }

    /// <summary>
    /// Picks the view by the tab's BuiltIn value and passes it the gui being drawn into plus the
    /// inspected gui from the target view. Some views get extra context: samplers, rects, the
    /// resource list or the theme.
    /// </summary>
    private void DrawTabContent(Gui gui, in PgDebuggerTargetView targetView, PgDebuggerTabRecord tab)
    {
        Gui inspected = targetView.Gui;
        // When the target view has no gui, IsGuiPaused is never called and the paused flag is
        // false.
        bool selectedGuiPaused = targetView.HasGui && IsGuiPaused(targetView.GuiId);
        switch (tab.BuiltIn)
        {
            case PgDebuggerBuiltInTab.Profiler:
                // The Profiler also gets the Input tab's view by ref, so both tabs read and change
                // the same input state.
                ProfilerView.Draw(gui, inspected, ref GuiControls, ref InputView, Internal.Samplers, selectedGuiPaused);
                break;
            case PgDebuggerBuiltInTab.Layout:
                LayoutDebugger.Draw(ref LayoutView, gui, inspected);
                break;
            case PgDebuggerBuiltInTab.FrameOutput:
                FrameDebugger.Draw(ref FrameView, gui, inspected, Internal.AppRect);
                break;
            case PgDebuggerBuiltInTab.Input:
                InputView.Draw(gui, inspected);
                break;
            case PgDebuggerBuiltInTab.Interactables:
                InteractableDebugger.Draw(ref InteractablesView, gui, inspected);
                break;
            case PgDebuggerBuiltInTab.Text:
                TextDebugger.Draw(ref TextView, gui, inspected);
                break;
            case PgDebuggerBuiltInTab.Pass:
                // Unlike most tabs, Passes gets the target's GuiId rather than the inspected gui,
                // together with the samplers and the paused flag.
                PassDebugger.Draw(ref PassView, gui, targetView.GuiId, Internal.Samplers, selectedGuiPaused, ref GuiControls);
                break;
            case PgDebuggerBuiltInTab.DataScopes:
                DataScopeDebugger.Draw(ref DataScopeView, gui, inspected);
                break;
            case PgDebuggerBuiltInTab.Issues:
                // Issues gets no inspected gui, so it shows the same thing whichever target is
                // selected.
                IssuesDebugger.Draw(ref IssuesView, gui);
                break;
            case PgDebuggerBuiltInTab.Memory:
                MemoryDebugger.Draw(ref MemoryView, gui, inspected);
                break;
            case PgDebuggerBuiltInTab.Resources:
                ResourcesDebugger.Draw(ref ResourcesView, gui, inspected, Internal.ResourcesToDebug);
                break;
            case PgDebuggerBuiltInTab.State:
                StateDebugger.Draw(ref StateView, gui, inspected);
                break;
            case PgDebuggerBuiltInTab.Config:
                GuiConfigDebugger.Draw(ref ConfigView, gui, inspected, ref GuiControls, ThemeState, Resources.BoldFont);
                break;
            // Reached for any BuiltIn value not listed above, such as None.
            default:
                DebuggerViewUi.DrawEmptyState(gui, "No tab is open.");
                break;
        }
    }
}
