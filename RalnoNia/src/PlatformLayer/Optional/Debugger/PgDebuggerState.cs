/*
 * Runs the in-app debugger's per-frame control and drawing. It owns the tab views, the theme, the
 * selected target and an ascending, duplicate-free list of paused GUI ids, and from these it
 * decides which target GUIs may run each frame. GetFrameRequests and CreateFramePlan settle the
 * selection, consume pending pause and step requests, split the screen between the selected target
 * and the debugger panel, and produce a plan that ShouldProcessTargetFrame checks for each target.
 * Begin/EndTargetInspection wrap a target's frame with profiler and input hooks. DrawDebuggerFrame
 * stores the frame's targets and samplers in Internal and draws the shell in repeated passes, and
 * ClearFrameContext empties that stored context again.
 */
using System.Diagnostics;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct PgDebuggerState : IDisposable
{
    /// <summary>
    /// Builds a debugger whose owned memory all comes from args.Allocator. That allocator is kept
    /// in Allocator because Dispose must free ThemeState through the same allocator.
    /// </summary>
    public static unsafe PgDebuggerState Create(CreateArgs args)
    {
        AllocationContext allocator = args.Allocator;

        PgDebuggerState dbg = new();
        dbg.Allocator = allocator;
        dbg.Resources = args.Resources;
        dbg.GuiControls = new DebuggerControls()
        {
            BypassFrameRateLimit = false,
        };
        // Starts the paused-id list with capacity 4. PauseGui and ResumeGui keep it sorted
        // ascending by Value, and the binary search in FindSortedGuiId depends on that order.
        dbg.Internal.PausedGuiIds = ArenaList<GuiId>.Create(allocator, 4);
        dbg.TabRegistry = PgDebuggerTabRegistry.Create(allocator);
        // The theme state is allocated zeroed and then initialised through the pointer. It lives
        // outside the struct, so copies of this struct share it, and Dispose frees it.
        dbg.ThemeState = allocator.AllocZeroed<DebuggerThemeState>();
        // Falls back to the dark theme when the caller set no initial theme.
        dbg.ThemeState->Init(args.InitialTheme.IsSet() ? args.InitialTheme : DebuggerTheme.Dark());
        // Starts at DefaultHeight. CreateFramePlan clamps it to the screen before it is used for
        // layout.
        dbg.Height = DefaultHeight;

        DebuggerCreateContext debuggerCreateContext = new()
        {
            Allocator = allocator,
            Resources = args.Resources,
        };
        // Each view receives the same create context by ref, so all of them use the debugger's
        // allocator and resources.
        dbg.ProfilerView = ProfilerDebugger.Create(ref debuggerCreateContext);
        dbg.LayoutView = LayoutDebugger.Create(ref debuggerCreateContext);
        dbg.FrameView = FrameDebugger.Create(ref debuggerCreateContext);
        dbg.InteractablesView = InteractableDebugger.Create(ref debuggerCreateContext);
        dbg.TextView = TextDebugger.Create(ref debuggerCreateContext);
        dbg.PassView = PassDebugger.Create(ref debuggerCreateContext);
        dbg.DataScopeView = DataScopeDebugger.Create(ref debuggerCreateContext);
        dbg.IssuesView = IssuesDebugger.Create(ref debuggerCreateContext);
        dbg.MemoryView = MemoryDebugger.Create(ref debuggerCreateContext);
        dbg.ResourcesView = ResourcesDebugger.Create(ref debuggerCreateContext);
        dbg.StateView = StateDebugger.Create(ref debuggerCreateContext);
        // The config view is the only one built without the create context.
        dbg.ConfigView = GuiConfigDebugger.Create();
        // Only the input view receives the input relay from the arguments.
        dbg.InputView = InputDebugger.Create(args.InputRelay, ref debuggerCreateContext);
        return dbg;
    }

    /// <summary>
    /// Tears down the tab registry, every view, the paused list and the theme state.
    /// </summary>
    public unsafe void Dispose()
    {
        TabRegistry.Dispose();
        // Runs before any view is disposed because it takes InputView by ref, and InputView is
        // disposed only near the end.
        ProfilerView.StopStoppedInputCapture(ref InputView);
        LayoutView.Dispose();
        ProfilerView.Dispose();
        InteractablesView.Dispose();
        TextView.Dispose();
        FrameView.Dispose();
        PassView.Dispose();
        DataScopeView.Dispose();
        IssuesView.Dispose();
        ResourcesView.Dispose();
        MemoryView.Dispose();
        StateView.Dispose();
        Internal.PausedGuiIds.Dispose();
        InputView.Dispose();
        // ThemeState is set to null after it is freed, so a second Dispose skips this free.
        if (ThemeState is not null)
        {
            Allocator.Free(ThemeState);
            ThemeState = null;
        }
    }

    /// <summary>
    /// Called before a frame to tell the host loop how to schedule it. It returns None unless the
    /// frame-rate bypass toggle is on or input recording or playback is active.
    /// </summary>
    public PgDebuggerFrameRequests GetFrameRequests()
    {
        PgDebuggerFrameRequests requests = PgDebuggerFrameRequests.None;
        // With the bypass toggle on, the host is asked both to ignore its frame limit and to
        // render now.
        if (GuiControls.BypassFrameRateLimit)
        {
            requests |= PgDebuggerFrameRequests.BypassFrameLimit;
            requests |= PgDebuggerFrameRequests.RequestImmediateFrame;
        }

        // Uses the targets stored by the last DrawDebuggerFrame. If ClearFrameContext has run
        // since then, the view is empty and nothing is normalised here.
        NormalizeRuntimeStateForSelectedGui(Internal.TargetGuis);

        // A recording that starts automatically this frame, or an active capture in the profiler,
        // needs an immediate frame so input is sampled without waiting.
        bool autoRecordingStarted = InputView.NormalizeRecordingForRuntime();
        bool recordingCapture = ProfilerView.IsRecordingInputForRuntime(ref InputView);
        if (autoRecordingStarted | recordingCapture)
            requests |= PgDebuggerFrameRequests.RequestImmediateFrame;

        // Playback is handled the same way as recording, so either one alone is enough to request
        // an immediate frame.
        bool autoPlaybackStarted = InputView.NormalizePlaybackForRuntime();
        bool recordingPlayback = ProfilerView.IsPlayingInputForRuntime(ref InputView);
        if (autoPlaybackStarted | recordingPlayback)
            requests |= PgDebuggerFrameRequests.RequestImmediateFrame;
        return requests;
    }

    /// <summary>
    /// Computes the frame plan for all targets from the current screen rect. It must run before
    /// ShouldProcessTargetFrame, because that method only reads the plan returned here.
    /// </summary>
    public PgDebuggerFramePlan CreateFramePlan(PgRect screenRect, View<PgDebuggerGuiTarget> targets)
    {
        // The selection is repaired before pruning, so a selected GUI that has disappeared is
        // replaced by the first allocated target.
        NormalizeSelectedTarget(targets);
        // Removes paused ids whose GUI is no longer among the targets, so stale ids cannot block
        // the pause count or stepping.
        PrunePausedGuis(targets);

        // The pause request is one-shot: it is read and reset in the same step, so it acts on
        // exactly one plan.
        DebuggerPauseRequest pauseRequest = GuiControls.PauseRequest;
        GuiControls.PauseRequest = DebuggerPauseRequest.None;
        if (pauseRequest == DebuggerPauseRequest.PauseSelected)
            PauseGui(Internal.SelectedGuiId);

        // Captured now, after any pause request was applied. A hidden debugger never counts the
        // selected GUI as paused.
        bool selectedGuiPaused = ShowDebugger && IsGuiPaused(Internal.SelectedGuiId);
        PgDebuggerFramePlan framePlan = new()
        {
            SelectedTargetRect = screenRect,
            SelectedGuiId = Internal.SelectedGuiId,
        };

        // When the debugger is hidden the plan gets an empty paused view, so
        // ShouldProcessTargetFrame lets every target run even though the paused list itself is
        // kept.
        framePlan.PausedGuiIds = ShowDebugger ? Internal.PausedGuiIds.AsView() : default;
        // If MinHeight exceeds the screen height, the lower bound drops to the screen height so
        // Clamp never gets a minimum above its maximum. For example, a 40-pixel screen clamps
        // Height to 40.
        float screenHeight = PgMath.Max(0.0f, screenRect.Height);
        float minSelectedTargetHeight = PgMath.Min(MinHeight, screenHeight);
        Height = PgMath.Clamp(Height, minSelectedTargetHeight, screenHeight);

        if (ShowDebugger)
        {
            framePlan.HasSelectedTargetRectOverride = true;
            // The selected target keeps the full width but only the height above the panel, with a
            // 100-pixel floor. A screen 800 high with Height 300 gives 500; with Height 750 it
            // gives 100, so the target overlaps the panel.
            framePlan.SelectedTargetRect = new PgRect(
                screenRect.X,
                screenRect.Y,
                screenRect.Width,
                PgMath.Max(100.0f, screenRect.Height - Height));
            Internal.DebuggerRect = screenRect;
        }
        else
        {
            Internal.DebuggerRect = screenRect;
        }

        // AppRect receives the override when the debugger is shown and the full screen rect
        // otherwise.
        Internal.AppRect = framePlan.SelectedTargetRect;

        long framePrepareTimestamp = Stopwatch.GetTimestamp();
        // The first frame has no previous timestamp, so it uses a fixed 0.02 seconds. Later frames
        // measure the real time since the previous CreateFramePlan.
        Internal.DeltaTime = Internal.LastPrepareFrameTimestamp == 0
            ? 0.02
            : Stopwatch.GetElapsedTime(Internal.LastPrepareFrameTimestamp, framePrepareTimestamp).TotalSeconds;
        Internal.LastPrepareFrameTimestamp = framePrepareTimestamp;

        Internal.Rect = screenRect;

        framePlan.SelectedTargetDeltaTime = Internal.DeltaTime;

        // Runs the normalisation again with the targets passed in for this frame. The call in
        // GetFrameRequests only saw the previous frame's stored list.
        NormalizeRuntimeStateForSelectedGui(targets);

        // Input recording sessions live only while the profiler tab is focused in a visible
        // debugger. Switching away disables them here.
        bool profilerTabOpen = ShowDebugger && TabRegistry.FocusedId == PgDebuggerBuiltInTabs.Profiler;
        if (!profilerTabOpen)
            ProfilerView.DisableInputRecordingSession(ref InputView);

        // The step request is one-shot like the pause request. It may have been set by a shortcut
        // or a toolbar button during the last draw.
        DebuggerStepRequest stepRequest = GuiControls.StepRequest;
        GuiControls.StepRequest = DebuggerStepRequest.None;

        // The profiler can ask for a playback frame only when its tab is open and the selected GUI
        // is paused.
        bool recordingPlaybackFrame = profilerTabOpen &&
            selectedGuiPaused &&
            ProfilerView.WantsRecordingPlaybackFrame(ref InputView);

        // Playback normalisation here only counts when the selected GUI is paused. A running GUI
        // gets its input without stepping.
        bool stepPlaybackFrame = selectedGuiPaused && InputView.NormalizePlaybackForRuntime();
        bool playbackFrame = selectedGuiPaused &&
            (stepRequest != DebuggerStepRequest.None || recordingPlaybackFrame || stepPlaybackFrame);

        // The profiler may claim the frame as a recording step and rewrite the selected target's
        // delta time through the plan field.
        bool recordingStepFrame = profilerTabOpen &&
            ProfilerView.OnPrepareFrame(ref InputView, playbackFrame, ref framePlan.SelectedTargetDeltaTime);

        // The input view prepares the frame only when the profiler did not already handle it as a
        // recording step, so the frame is not prepared twice.
        if (!recordingStepFrame)
        {
            InputView.OnPrepareFrame(playbackFrame, ref framePlan.SelectedTargetDeltaTime);
        }

        // The delta time override is flagged only when a recording step or playback step rewrote
        // it. A plain step keeps the measured delta.
        framePlan.HasSelectedTargetDeltaTimeOverride = recordingStepFrame || stepPlaybackFrame;
        // Stepping all paused GUIs requires a visible debugger. StepSelectedGui is indirectly
        // gated the same way, through selectedGuiPaused.
        framePlan.StepAllPausedGuis = ShowDebugger && stepRequest == DebuggerStepRequest.AllPaused;
        framePlan.StepSelectedGui = selectedGuiPaused &&
            (stepRequest == DebuggerStepRequest.Selected || recordingStepFrame || stepPlaybackFrame);

        return framePlan;
    }

    /// <summary>
    /// Lets the input and profiler views adjust their recording state to the selected GUI. It does
    /// nothing when the selection matches no allocated target.
    /// </summary>
    private void NormalizeRuntimeStateForSelectedGui(View<PgDebuggerGuiTarget> targets)
    {
        if (!TryGetSelectedGui(targets, out Gui selectedGui))
            return;

        InputView.NormalizeSelectedRecordingForGui(selectedGui);
        ProfilerView.NormalizeInputRecordingForGui(ref InputView, selectedGui);
    }

    /// <summary>
    /// Linear search for the allocated target whose id equals the selected id. It returns false for
    /// an empty list or a default selection that matches nothing.
    /// </summary>
    private bool TryGetSelectedGui(View<PgDebuggerGuiTarget> targets, out Gui selectedGui)
    {
        selectedGui = default;
        for (long targetIndex = 0; targetIndex < targets.Count; targetIndex++)
        {
            Gui candidate = targets[targetIndex].Gui;
            if (!candidate.IsAllocated || candidate.GetId().Value != Internal.SelectedGuiId.Value)
                continue;

            selectedGui = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A target runs unless it is in the plan's paused ids. A paused target runs only on a step-all
    /// frame, or on a step-selected frame when it is the selected GUI.
    /// </summary>
    public bool ShouldProcessTargetFrame(Gui gui, in PgDebuggerFramePlan framePlan)
    {
        GuiId guiId = gui.GetId();
        // Binary search over the plan's view. That view is the sorted paused list, or empty when
        // the debugger is hidden.
        if (!ContainsSortedGuiId(framePlan.PausedGuiIds, guiId))
            return true;

        if (framePlan.StepAllPausedGuis)
            return true;

        return framePlan.StepSelectedGui && guiId.Value == framePlan.SelectedGuiId.Value;
    }

    /// <summary>
    /// Call before a target's frame. The profiler hook always runs, and the input hook runs only
    /// for a valid playing recording.
    /// </summary>
    public void BeginTargetInspection(Gui gui)
    {
        ProfilerView.BeforeProcessUserGuiFrame(gui);
        // The input view's pre-frame hook is skipped while the profiler has a recording step
        // pending, so only one of them drives that frame.
        if (!ProfilerView.HasPendingRecordingStep() && InputView.IsPlayingValidRecording())
            InputView.BeforeProcessUserGuiFrame(gui);
    }

    /// <summary>
    /// Runs the post-frame hooks in the reverse order of BeginTargetInspection: input first, then
    /// profiler.
    /// </summary>
    public void EndTargetInspection(Gui gui)
    {
        InputView.AfterProcessUserGuiFrame(gui);
        ProfilerView.AfterProcessUserGuiFrame(gui);
    }

    /// <summary>
    /// Draws the debugger's own GUI. The targets, samplers and idle info in args are stored in
    /// Internal first because the toolbar and popup helpers read them from there, not from args.
    /// </summary>
    public void DrawDebuggerFrame(PgDebuggerDrawFrameArgs args)
    {
        // This context stays set until ClearFrameContext, and the next GetFrameRequests also reads
        // TargetGuis.
        Internal.TargetGuis = args.TargetGuis;
        Internal.Samplers = args.Samplers;
        Internal.WindowPresentationSampler = args.WindowPresentationSampler;
        Internal.IsWindowIdle = args.IsWindowIdle;
        Internal.WindowIdleFramesPerSecond = args.WindowIdleFramesPerSecond;
        PgDebuggerTargetView targetView = ResolveTargetView();
        Gui guiToInspect = targetView.Gui;

        // Stopped-input capture is updated only for an existing, paused selected GUI while the
        // profiler tab is focused. In every other case the recording session is disabled.
        if (ShowDebugger &&
            TabRegistry.FocusedId == PgDebuggerBuiltInTabs.Profiler &&
            IsGuiPaused(targetView.GuiId) &&
            targetView.HasGui)
        {
            ProfilerView.UpdateStoppedInputCapture(guiToInspect, ref InputView, appPaused: true);
        }
        else
        {
            ProfilerView.DisableInputRecordingSession(ref InputView);
        }
        Internal.ResourcesToDebug = args.ResourcesToDebug;

        ref Gui debuggerGui = ref args.DebuggerGui;
        // OnGui is a no-op because the debugger draws through the explicit pass loop below, not
        // through a callback.
        debuggerGui.BeginFrame(new ProcessFrameArgs() {
            Rect = Internal.Rect,
            FrameBuffer = args.DebuggerFrameBuffer,
            DeltaTime = Internal.DeltaTime,
            Scratch = args.Scratch,
            OnGui = static _ => {},
        });
        // Passes repeat until the GUI reports ServeFrame, so DrawShell and everything it calls can
        // run several times in one frame. When the debugger is hidden each pass is empty.
        while (!args.DebuggerGui.State.ServeFrame)
        {
            args.DebuggerGui.BeginPass();
            if (ShowDebugger)
            {
                DrawShell(args.DebuggerGui, targetView);
                IssuesView.DrawOverlay(args.DebuggerGui);
            }
            args.DebuggerGui.EndPass(out _);
        }
        args.DebuggerGui.EndFrame();
    }

    /// <summary>
    /// Resets the per-frame context stored by DrawDebuggerFrame. After this, GetFrameRequests finds
    /// no targets and toolbar counts read zero.
    /// </summary>
    public void ClearFrameContext()
    {
        Internal.TargetGuis = default;
        Internal.Samplers = default;
        Internal.WindowPresentationSampler = default;
        Internal.IsWindowIdle = false;
        Internal.WindowIdleFramesPerSecond = 0;
        Internal.ResourcesToDebug = default;
    }

    /// <summary>
    /// Finds the stored target matching the selected id and records its index in the list. It
    /// returns a default view with HasGui false when none matches.
    /// </summary>
    private PgDebuggerTargetView ResolveTargetView()
    {
        PgDebuggerTargetView targetView = default;
        for (long targetIndex = 0; targetIndex < Internal.TargetGuis.Count; targetIndex++)
        {
            PgDebuggerGuiTarget target = Internal.TargetGuis[targetIndex];
            if (!target.Gui.IsAllocated)
                continue;

            if (target.Gui.GetId().Value != Internal.SelectedGuiId.Value)
                continue;

            targetView.Gui = target.Gui;
            targetView.GuiId = target.Gui.GetId();
            targetView.Name = target.Name;
            targetView.Index = (int)targetIndex;
            targetView.HasGui = true;
            break;
        }

        return targetView;
    }

    /// <summary>
    /// Keeps a valid selection when one exists. Otherwise it selects the first allocated target, or
    /// clears the selection when no target is allocated.
    /// </summary>
    private void NormalizeSelectedTarget(View<PgDebuggerGuiTarget> targets)
    {
        if (TryGetSelectedGui(targets, out _))
            return;

        // Cleared first, so with no allocated target the selection stays default.
        Internal.SelectedGuiId = default;
        for (long targetIndex = 0; targetIndex < targets.Count; targetIndex++)
        {
            Gui gui = targets[targetIndex].Gui;
            if (!gui.IsAllocated)
                continue;

            Internal.SelectedGuiId = gui.GetId();
            return;
        }
    }

    /// <summary>
    /// Only tells whether the id is present. It relies on the view being sorted ascending by Value.
    /// </summary>
    private static bool ContainsSortedGuiId(View<GuiId> guiIds, GuiId guiId)
    {
        FindSortedGuiId(guiIds, guiId, out bool found);
        return found;
    }

    /// <summary>
    /// Binary search that returns the match index, or the insertion point that keeps the order. For
    /// example, searching 8 in [3,7,9] moves low to 2 and then high to 2, returning 2, which is
    /// before 9.
    /// </summary>
    private static long FindSortedGuiId(View<GuiId> guiIds, GuiId guiId, out bool found)
    {
        long low = 0;
        long high = guiIds.Count;
        while (low < high)
        {
            // Written as low plus half the distance so the sum cannot overflow for large counts.
            long mid = low + ((high - low) / 2);
            ulong candidate = guiIds[mid].Value;
            if (candidate == guiId.Value)
            {
                found = true;
                return mid;
            }
            if (candidate < guiId.Value)
                low = mid + 1;
            else
                high = mid;
        }

        // low is the first position whose value is greater than the id, so inserting there keeps
        // the list sorted.
        found = false;
        return low;
    }

    private bool IsGuiPaused(GuiId guiId)
    {
        return ContainsSortedGuiId(Internal.PausedGuiIds.AsView(), guiId);
    }

    /// <summary>
    /// Adds the id at its sorted position. Invalid ids and ids already present are ignored, so the
    /// list never holds duplicates.
    /// </summary>
    private void PauseGui(GuiId guiId)
    {
        if (!guiId.IsValid())
            return;

        long insertIndex = FindSortedGuiId(Internal.PausedGuiIds.AsView(), guiId, out bool found);
        if (!found)
            Internal.PausedGuiIds.Insert(insertIndex, guiId);
    }

    /// <summary>
    /// Removes the id when present. Removing one element keeps the rest sorted.
    /// </summary>
    private void ResumeGui(GuiId guiId)
    {
        long pauseIndex = FindSortedGuiId(Internal.PausedGuiIds.AsView(), guiId, out bool found);
        if (found)
            Internal.PausedGuiIds.RemoveAt(pauseIndex);
    }

    /// <summary>
    /// Flips the pause state. An invalid id that is not listed goes to PauseGui, which ignores it.
    /// </summary>
    private void ToggleGuiPaused(GuiId guiId)
    {
        if (IsGuiPaused(guiId))
            ResumeGui(guiId);
        else
            PauseGui(guiId);
    }

    /// <summary>
    /// Pauses every allocated target. Each insert keeps sorting and duplicate filtering, so ids
    /// already paused stay as they are.
    /// </summary>
    private void PauseAllGuis(View<PgDebuggerGuiTarget> targets)
    {
        for (long targetIndex = 0; targetIndex < targets.Count; targetIndex++)
        {
            Gui gui = targets[targetIndex].Gui;
            if (gui.IsAllocated)
                PauseGui(gui.GetId());
        }
    }

    /// <summary>
    /// Resets the paused list to empty.
    /// </summary>
    private void ResumeAllGuis()
    {
        Internal.PausedGuiIds.Reset();
    }

    /// <summary>
    /// Drops paused ids with no allocated target of the same id. It costs paused count times target
    /// count comparisons.
    /// </summary>
    private void PrunePausedGuis(View<PgDebuggerGuiTarget> targets)
    {
        // Walks backwards so RemoveAt cannot shift an unvisited element into the current index.
        for (long pausedIndex = Internal.PausedGuiIds.Count - 1; pausedIndex >= 0; pausedIndex--)
        {
            GuiId pausedGuiId = Internal.PausedGuiIds[pausedIndex];
            bool exists = false;
            for (long targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                Gui gui = targets[targetIndex].Gui;
                if (!gui.IsAllocated || gui.GetId().Value != pausedGuiId.Value)
                    continue;

                exists = true;
                break;
            }
            if (!exists)
                Internal.PausedGuiIds.RemoveAt(pausedIndex);
        }
    }

    /// <summary>
    /// Counts allocated targets whose id is paused. Paused ids without a target are not counted, so
    /// this can be less than the list length.
    /// </summary>
    private int CountPausedGuis(View<PgDebuggerGuiTarget> targets)
    {
        int count = 0;
        for (long targetIndex = 0; targetIndex < targets.Count; targetIndex++)
        {
            Gui gui = targets[targetIndex].Gui;
            if (gui.IsAllocated && IsGuiPaused(gui.GetId()))
                count++;
        }
        return count;
    }

    /// <summary>
    /// Counts allocated targets. The toolbar uses this count to decide whether to show the dropdown
    /// and the paused chip.
    /// </summary>
    private static int CountValidGuis(View<PgDebuggerGuiTarget> targets)
    {
        int count = 0;
        for (long targetIndex = 0; targetIndex < targets.Count; targetIndex++)
        {
            if (targets[targetIndex].Gui.IsAllocated)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Draws the whole debugger panel into the given debugger GUI. Shortcuts are handled before
    /// layout so tab changes affect this pass.
    /// </summary>
    private unsafe void DrawShell(Gui gui, in PgDebuggerTargetView targetView)
    {
        ThemeState->Update(gui);
        gui.SetDebuggerThemeState(ThemeState);
        HandleTabShortcuts(gui);

        // This expanding node takes the space above the panel, so the fixed-height panel sits at
        // the bottom of the screen.
        gui.Node(Size.Expand(), Size.Expand());
        LayoutNode debuggerPanel = gui.Node(Size.Expand(), Size.Pixels(Height));

        // Fills the panel and then draws a 1-pixel border line along its top edge.
        gui.DrawRect(debuggerPanel.Rect, gui.GetDebuggerColors().shellSurface);
        gui.DrawRect(debuggerPanel.Rect.AlignTop(1.0f), gui.GetDebuggerColors().shellBorder);

        using (debuggerPanel.Enter())
        {
            // The resize handle is set up first inside the panel, so its interactable covers the
            // panel's top edge.
            ResizeDebugger(gui);
            DebuggerText.DrawCopyContextMenu(gui);
            DrawTopToolbar(gui, targetView);

            using (gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter())
            {
                DrawSidebar(gui);
                DrawContentArea(gui, targetView);
            }
        }
    }

    /// <summary>
    /// All shortcuts need Ctrl, with either control key accepted. Shift switches pause and step
    /// actions to all GUIs and moves keys 7 and 8 to other tabs.
    /// </summary>
    private void HandleTabShortcuts(Gui gui)
    {
        bool commandRoutingModifierHeld = gui.Input.OnKeyHold(Key.LeftControl) ||
            gui.Input.OnKeyHold(Key.RightControl);
        bool shiftHeld = gui.Input.OnKeyHold(Key.LeftShift) || gui.Input.OnKeyHold(Key.RightShift);

        // Ctrl+Space toggles the selected GUI. Ctrl+Shift+Space resumes all when every valid GUI
        // is paused and otherwise pauses all.
        if (commandRoutingModifierHeld && gui.Input.OnKeyDown(Key.Space))
        {
            if (shiftHeld)
            {
                int validGuis = CountValidGuis(Internal.TargetGuis);
                // The validGuis check stops zero valid GUIs from counting as all paused. In that
                // case PauseAllGuis runs and finds nothing to pause.
                if (validGuis > 0 && CountPausedGuis(Internal.TargetGuis) == validGuis)
                    ResumeAllGuis();
                else
                    PauseAllGuis(Internal.TargetGuis);
            }
            else
            {
                ToggleGuiPaused(Internal.SelectedGuiId);
            }
        }

        // Ctrl+Right or Ctrl+L requests a step that the next CreateFramePlan consumes. The shift
        // form asks for a step only when some GUI is paused.
        if (commandRoutingModifierHeld &&
            (gui.Input.OnKeyDown(Key.ArrowRight) || gui.Input.OnKeyDown(Key.L)))
        {
            if (shiftHeld)
            {
                if (CountPausedGuis(Internal.TargetGuis) > 0)
                    GuiControls.StepRequest = DebuggerStepRequest.AllPaused;
            }
            else
            {
            // Stepping a running GUI pauses it first, so the step leaves it paused after one
            // frame.
            PauseGui(Internal.SelectedGuiId);
            GuiControls.StepRequest = DebuggerStepRequest.Selected;
            }
        }

        // Tab shortcuts below also require Ctrl. Returning here skips the digit checks entirely.
        if (!commandRoutingModifierHeld)
            return;

        PgDebuggerTabId shortcutTabId = default;
        // With Shift only 7 and 8 map to tabs, opening DataScopes and State; other digits leave
        // the id default. Without Shift, 7 and 8 open Issues and Memory.
        if (shiftHeld)
        {
            if (gui.Input.OnKeyDown(Key.Number7) || gui.Input.OnKeyDown(Key.Keypad7))
                shortcutTabId = PgDebuggerBuiltInTabs.DataScopes;
            else if (gui.Input.OnKeyDown(Key.Number8) || gui.Input.OnKeyDown(Key.Keypad8))
                shortcutTabId = PgDebuggerBuiltInTabs.State;
        }
        else if (gui.Input.OnKeyDown(Key.Number1) || gui.Input.OnKeyDown(Key.Keypad1))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Layout;
        }
        else if (gui.Input.OnKeyDown(Key.Number2) || gui.Input.OnKeyDown(Key.Keypad2))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Profiler;
        }
        else if (gui.Input.OnKeyDown(Key.Number3) || gui.Input.OnKeyDown(Key.Keypad3))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Input;
        }
        else if (gui.Input.OnKeyDown(Key.Number4) || gui.Input.OnKeyDown(Key.Keypad4))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Interactables;
        }
        else if (gui.Input.OnKeyDown(Key.Number5) || gui.Input.OnKeyDown(Key.Keypad5))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Text;
        }
        else if (gui.Input.OnKeyDown(Key.Number6) || gui.Input.OnKeyDown(Key.Keypad6))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Pass;
        }
        else if (gui.Input.OnKeyDown(Key.Number7) || gui.Input.OnKeyDown(Key.Keypad7))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Issues;
        }
        else if (gui.Input.OnKeyDown(Key.Number8) || gui.Input.OnKeyDown(Key.Keypad8))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Memory;
        }
        else if (gui.Input.OnKeyDown(Key.Number9) || gui.Input.OnKeyDown(Key.Keypad9))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Resources;
        }
        else if (gui.Input.OnKeyDown(Key.Number0) || gui.Input.OnKeyDown(Key.Keypad0))
        {
            shortcutTabId = PgDebuggerBuiltInTabs.Config;
        }

        // A default id means no digit was pressed, so the registry is left unchanged.
        if (!shortcutTabId.IsValid())
            return;

        // The tab is opened before it is focused, so a shortcut also restores a closed tab.
        TabRegistry.Open(shortcutTabId);
        TabRegistry.Focus(shortcutTabId);
    }

    /// <summary>
    /// Draws the toolbar row: a spacer matching the sidebar width, the focused tab's own tools, and
    /// then the global pause and target controls.
    /// </summary>
    private unsafe void DrawTopToolbar(Gui gui, in PgDebuggerTargetView targetView)
    {
        using (gui.Node(Size.Expand(), Size.Pixels(TopToolbarHeight))
            .FlowX()
            .Enter())
        {
            // Spacer aligned with sidebar below
            gui.Node(Size.Pixels(SidebarWidth), Size.Expand());

            using (gui.Node(Size.Expand(), Size.Expand())
                .FlowX()
                .Padding(top: ResizeHandleHeight)
                .Gap(8.0f)
                .ContentAlignY(0.5f)
                .Enter())
            {
                // May be null when the focused id is not registered, in which case the switch
                // below draws no tab tools.
                PgDebuggerTabRecord* focused = TabRegistry.Find(TabRegistry.FocusedId);

                bool selectedGuiPaused = targetView.HasGui && IsGuiPaused(targetView.GuiId);
                int pausedGuis = CountPausedGuis(Internal.TargetGuis);

                LayoutNode toolContext = gui.Node(Size.Expand(), Size.Expand())
                    .FlowX()
                    .Gap(8.0f)
                    .ContentAlignY(0.5f);
                using (toolContext.Enter())
                using (gui.EnterDataScope($"DebuggerTopToolbar.{TabRegistry.FocusedId.Value}"))
                {
                    gui.SetClipRect(toolContext.Rect);
                    // Dispatches on the built-in kind of the focused tab. The Pass tab and the
                    // None case draw nothing in this area.
                    switch (focused is null ? PgDebuggerBuiltInTab.None : focused->BuiltIn)
                    {
                        case PgDebuggerBuiltInTab.Profiler:
                            // The profiler toolbar receives GuiControls by ref, so its buttons can
                            // set the pause and step requests that CreateFramePlan consumes.
                            ProfilerView.DrawToolbar(gui, targetView.Gui, ref GuiControls, ref InputView, selectedGuiPaused, pausedGuis, Internal.Samplers);
                            break;
                        case PgDebuggerBuiltInTab.Layout:
                            DrawLayoutToolbar(gui);
                            break;
                        case PgDebuggerBuiltInTab.FrameOutput:
                            FrameDebugger.DrawToolbar(ref FrameView, gui);
                            break;
                        case PgDebuggerBuiltInTab.Input:
                            InputView.DrawToolbar(gui, targetView.Gui);
                            break;
                        case PgDebuggerBuiltInTab.Interactables:
                            InteractableDebugger.DrawToolbar(ref InteractablesView, gui, targetView.Gui);
                            break;
                        case PgDebuggerBuiltInTab.Text:
                            TextDebugger.DrawToolbar(ref TextView, gui, targetView.Gui);
                            break;
                        case PgDebuggerBuiltInTab.DataScopes:
                            DataScopeDebugger.DrawToolbar(ref DataScopeView, gui);
                            break;
                        case PgDebuggerBuiltInTab.Pass:
                            break;
                        case PgDebuggerBuiltInTab.Issues:
                            IssuesDebugger.DrawToolbar(ref IssuesView, gui);
                            break;
                        case PgDebuggerBuiltInTab.Memory:
                            MemoryDebugger.DrawToolbar(ref MemoryView, gui);
                            break;
                        case PgDebuggerBuiltInTab.Resources:
                            ResourcesDebugger.DrawToolbar(ref ResourcesView, gui);
                            break;
                        case PgDebuggerBuiltInTab.State:
                            StateDebugger.DrawToolbar(ref StateView, gui);
                            break;
                        case PgDebuggerBuiltInTab.Config:
                            GuiConfigDebugger.DrawToolbar(ref ConfigView, gui);
                            break;
                    }
                }

                DrawGlobalToolbarStatus(gui, targetView, pausedGuis);
            }
        }
    }

    /// <summary>
    /// Draws the pause button for the selected GUI, then the target dropdown when at least one
    /// target is valid, then the paused count chip when more than one is valid.
    /// </summary>
    private void DrawGlobalToolbarStatus(Gui gui, in PgDebuggerTargetView targetView, int pausedGuiCount)
    {
        using (gui.Node(Size.Fit, Size.Expand())
            .FlowX()
            .Gap(6.0f)
            .ContentAlignY(0.5f)
            .Enter())
        {
            long targetCount = Internal.TargetGuis.Count;
            int validGuis = CountValidGuis(Internal.TargetGuis);

            if (targetView.HasGui &&
                DrawPauseSelectedGuiButton(gui, Resources.BoldFont, IsGuiPaused(targetView.GuiId)))
            {
                ToggleGuiPaused(targetView.GuiId);
            }

            if (validGuis > 0)
                DrawTargetSelectorDropdown(gui, targetCount);

            if (validGuis > 1)
                DrawPausedGuiCountChip(gui, pausedGuiCount, validGuis);
        }
    }

    /// <summary>
    /// Draws the target selector button and, while its popup is open, the popup.
    /// </summary>
    private void DrawTargetSelectorDropdown(Gui gui, long targetCount)
    {
        LayoutNode dropdownButton = gui.Node(Size.Fit, 22.0f)
            .FlowX()
            .PaddingX(7.0f)
            .Gap(6.0f)
            .ContentAlignY(0.5f);
        Interactable dropdownButtonInteractable = gui.GetInteractable(dropdownButton)
            .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        Popup popup = gui.GetPopup();
        // Resolved again here because a pause toggle or selection change earlier in this pass may
        // differ from the view DrawShell received.
        PgDebuggerTargetView selectedView = ResolveTargetView();

        // Opening happens before drawing, so the button shows its open background in the same pass
        // as the click.
        if (dropdownButtonInteractable.OnInteract())
            popup.Open();

        using (dropdownButton.Enter())
        {
            PgColor background = dropdownButtonInteractable.OnHover() || popup.IsOpen()
                ? gui.GetDebuggerColors().iconButtonBgHover
                : gui.GetDebuggerColors().iconButtonBg;
            gui.DrawSdRect(dropdownButton.Rect, 3.0f).SolidColor(background)
                .Stroke(gui.GetDebuggerColors().borderStrong, 1.0f);

            gui.SetTextSize(ResizeHandleHeight);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);

            using (gui.Node(Size.Fit, Size.Expand()).ContentAlignY(0.5f).Enter())
            {
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText("GUI");
            }

            using (gui.Node(Size.Fit, Size.Expand())
                .MaxWidth(180.0f)
                .ContentAlignY(0.5f)
                .Enter())
            {
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                gui.SetLineTruncation(new LineTruncation(1, LineTruncationMode.Character));
                if (selectedView.HasGui)
                {
                    DrawTargetLabel(gui, selectedView.Name, selectedView.Index);
                }
                else
                {
                    gui.DrawText("No GUI");
                }
            }

            // The PAUSED tag appears only for an existing selected GUI that is paused.
            if (selectedView.HasGui && IsGuiPaused(selectedView.GuiId))
            {
                using (gui.Node(Size.Fit, Size.Expand())
                    .PaddingX(5.0f)
                    .ContentAlignY(0.5f)
                    .Enter())
                {
                    gui.SetTextSize(9.0f);
                    gui.SetTextColor(gui.GetDebuggerColors().warning);
                    gui.DrawText("PAUSED");
                }
            }

            using (gui.Node(8.0f, Size.Expand())
                .ContentAlign(0.5f, 0.5f)
                .Enter())
            {
                const float chevronSize = 6.0f;
                // The PI rotation turns the triangle over to form a downward chevron.
                SdShape chevron = SdShape.EquilateralTriangle(chevronSize, MathF.PI);
                gui.DrawSdShape(gui.CurrentNode.Rect.Center, chevron)
                    .SolidColor(gui.GetDebuggerColors().textMuted);
            }
        }

        // Drawn after the button so the popup anchors to the button's laid-out node.
        if (popup.IsOpen())
            DrawTargetSelectorPopup(gui, popup, dropdownButton, targetCount);
    }

    /// <summary>
    /// Lists only allocated targets and scrolls only when the rows exceed the maximum height.
    /// </summary>
    private void DrawTargetSelectorPopup(Gui gui, Popup popup, LayoutNode anchor, long targetCount)
    {
        const float rowHeight = 30.0f;
        const float maxPopupHeight = 260.0f;

        // The count is clamped because the index list and the clipped iterator use int counts.
        int unclampedTargetCount = targetCount > int.MaxValue
            ? int.MaxValue
            : (int)targetCount;
        View<int> validTargetIndices = BuildValidTargetIndices(gui, unclampedTargetCount);
        float contentHeight = validTargetIndices.Count * rowHeight;
        // The viewport has at least one row's height, so the empty message fits, and at most 260.
        // Three targets give 90, not scrollable; ten give 300, so the viewport becomes 260 and
        // scrolls.
        float viewportHeight = PgMath.Min(maxPopupHeight, PgMath.Max(rowHeight, contentHeight));
        bool scrollable = contentHeight > viewportHeight;

        using PopupScope targetPopup = DebuggerDropdown.Enter(gui, popup, anchor, Size.Fit, viewportHeight + ResizeHandleHeight);
        targetPopup.Node.MaxWidth(600.0f);

        using (gui.Node(Size.Expand(), Size.Expand())
                .MinWidth(Size.Fit)
                .Padding(5.0f)
                .Enter())
        using (gui.EnterDataScope("GuiTargetList"))
        {
            // With no valid targets a single message row is drawn instead of the list.
            if (validTargetIndices.Count <= 0)
            {
                using (gui.Node(Size.Expand(), rowHeight)
                    .PaddingX(8.0f)
                    .ContentAlignY(0.5f)
                    .Enter())
                {
                    gui.SetTextSize(ResizeHandleHeight);
                    gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                    gui.DrawText("No GUIs available.");
                }
                return;
            }

            if (scrollable)
            {
                using (DebuggerScrollView.EnterVerticalFitWidth(gui, gui.GetDebuggerColors().surface))
                {
                    // Only visible rows are built. Item1 is the position in the valid index list
                    // and Item2 is the row node to fill.
                    ClippedListIterator iterator = gui.GetClippedListIterator((int)validTargetIndices.Count);
                    while (iterator.MoveNext())
                    {
                        int targetIndex = validTargetIndices[iterator.Current.Item1];
                        DrawTargetSelectorRow(gui, popup, Internal.TargetGuis[targetIndex], targetIndex,
                            iterator.Current.Item2, rowHeight);
                    }
                }
            }
            else
            {
                // Without scrolling, every row gets its own node directly.
                for (int validIndex = 0; validIndex < validTargetIndices.Count; validIndex++)
                {
                    int targetIndex = validTargetIndices[validIndex];
                    DrawTargetSelectorRow(gui, popup, Internal.TargetGuis[targetIndex], targetIndex,
                        gui.Node(Size.Expand(), rowHeight), rowHeight);
                }
            }
        }
    }

    /// <summary>
    /// Draws one selectable target row with a play or pause icon, its label and an inline pause
    /// button. Selecting a row closes the popup.
    /// </summary>
    private void DrawTargetSelectorRow(
        Gui gui,
        Popup popup,
        PgDebuggerGuiTarget target,
        int index,
        LayoutNode rowNode,
        float rowHeight)
    {
        LayoutNode row = rowNode
            .Width(Size.Expand())
            .MinWidth(Size.Fit)
            .Height(rowHeight)
            .FlowX()
            .Gap(7.0f)
            .ContentAlignY(0.5f);

        LayoutNode pauseIcon = row.AppendNode(12.0f, Size.Expand())
            .MarginLeft(8.0f)
            .ContentAlign(0.5f, 0.5f);
        LayoutNode nameLabel = row.AppendNode(Size.Fit, Size.Expand())
            .MaxWidth(480.0f)
            .ContentAlignY(0.5f);
        row.AppendNode(Size.Expand(), Size.Expand());
        LayoutNode pauseButton = row.AppendNode(Size.Fit, 22.0f)
            .MarginRight(4.0f)
            .PaddingX(8.0f)
            .ContentAlign(0.5f, 0.5f);
        Interactable rowInteractable = gui.GetInteractable(row)
            .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        Interactable pauseInteractable = gui.GetInteractable(pauseButton)
            .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);

        // Unallocated targets get a default id. That id can be neither selected nor paused, and
        // the row shows as disabled.
        GuiId targetGuiId = target.Gui.IsAllocated ? target.Gui.GetId() : default;
        bool selected = targetGuiId.IsValid() && targetGuiId.Value == Internal.SelectedGuiId.Value;
        bool paused = IsGuiPaused(targetGuiId);

        // A click on the pause button is checked first, so it does not also select the row that
        // contains it.
        bool pauseClicked = pauseInteractable.OnInteract();
        if (pauseClicked && targetGuiId.IsValid())
        {
            ToggleGuiPaused(targetGuiId);
            gui.RequestPass("GUI pause state changed");
            // The local flag is flipped so the icon and button text already show the new state in
            // this pass.
            paused = !paused;
        }

        if (!pauseClicked && rowInteractable.OnInteract() && targetGuiId.IsValid())
        {
            Internal.SelectedGuiId = targetGuiId;
            popup.Close();
        }

        using (row.Enter())
        {
            // The selected row uses its own colour. Other rows alternate by target index, not by
            // position in the valid list, so index 3 gets the odd colour even when shown second.
            PgColor rowBackground = selected
                ? gui.GetDebuggerColors().rowSelected
                : (index & 1) == 0 ? gui.GetDebuggerColors().rowEven : gui.GetDebuggerColors().rowOdd;
            if (rowInteractable.OnHover() || pauseInteractable.OnHover())
                rowBackground = PgColor.Lerp(rowBackground, gui.GetDebuggerColors().rowHover, 0.65f);
            gui.DrawRect(row.Rect, rowBackground);
        }

        using (pauseIcon.Enter())
        {
            // The icon shows the current state, pause when paused and play when running. The
            // button text names the action instead.
            gui.DrawSdShape(
                    gui.CurrentNode.Rect.Center,
                    paused ? GuiShapes.Pause(8.0f) : GuiShapes.Play(8.0f))
                .SolidColor(paused ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().success);
        }

        using (nameLabel.Enter())
        {
            gui.SetTextSize(ResizeHandleHeight);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.SetLineTruncation(new LineTruncation(1, LineTruncationMode.Character));
            gui.SetTextColor(!targetGuiId.IsValid()
                ? gui.GetDebuggerColors().textDisabled
                : selected ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textSecondary);
            DrawTargetLabel(gui, target.Name, index);
        }

        DebuggerViewUi.DrawInlineActionButton(gui, pauseButton, pauseInteractable,
            paused ? "Resume" : "Pause", targetGuiId.IsValid());
    }

    /// <summary>
    /// Writes the indices of allocated targets into a scratch array sized for all targets and
    /// returns only the filled prefix. Targets [allocated, unallocated, allocated] give [0, 2].
    /// </summary>
    private View<int> BuildValidTargetIndices(Gui gui, int targetCount)
    {
        // The array lives in the GUI's scratch storage, so the returned view is only used within
        // the current drawing.
        View<int> indices = gui.Storage.Scratch.PushArray<int>(targetCount);
        int validCount = 0;
        for (int targetIndex = 0; targetIndex < targetCount; targetIndex++)
        {
            if (Internal.TargetGuis[targetIndex].Gui.IsAllocated)
                indices[validCount++] = targetIndex;
        }

        return indices.Slice(0, validCount);
    }

    /// <summary>
    /// Draws the target's name, or builds a label from the fixed prefix and the 1-based index when
    /// the name is default. Index 0 becomes the prefix followed by 1.
    /// </summary>
    private static void DrawTargetLabel(Gui gui, TagId name, int index)
    {
        if (name != default)
        {
            DrawTextSpan(gui, name.Name);
            return;
        }

        // The 32-char stack buffer holds the prefix plus at most ten digits for an int.
        Span<char> generatedLabel = stackalloc char[32];
        ReadOnlySpan<char> prefix = GeneratedTargetLabelPrefix.AsSpan();
        prefix.CopyTo(generatedLabel);
        int digitCount = WritePositiveInt(generatedLabel[prefix.Length..], index + 1);
        DrawTextSpan(gui, generatedLabel[..(prefix.Length + digitCount)]);
    }

    /// <summary>
    /// Pins the span and draws it as a view of chars.
    /// </summary>
    private static unsafe void DrawTextSpan(Gui gui, ReadOnlySpan<char> text)
    {
        // Empty text is drawn from a literal, so no pointer is taken to an empty span.
        if (text.Length <= 0)
        {
            gui.DrawText("");
            return;
        }

        fixed (char* textPtr = &text.GetPinnableReference())
        {
            gui.DrawText(new View<char>(textPtr, text.Length));
        }
    }

    /// <summary>
    /// Writes the decimal digits of value and returns how many it wrote. Values of zero or below
    /// write a single 0.
    /// </summary>
    private static int WritePositiveInt(Span<char> destination, int value)
    {
        if (value <= 0)
        {
            destination[0] = '0';
            return 1;
        }

        // The first loop only counts digits, so the second loop knows where the last digit goes.
        int digitCount = 0;
        int remaining = value;
        while (remaining > 0)
        {
            digitCount++;
            remaining /= 10;
        }

        remaining = value;
        // Writes from the end backwards. 405 gives 5 at position 2, 0 at position 1 and 4 at
        // position 0.
        for (int digitIndex = digitCount - 1; digitIndex >= 0; digitIndex--)
        {
            destination[digitIndex] = (char)('0' + (remaining % 10));
            remaining /= 10;
        }
        return digitCount;
    }

    /// <summary>
    /// Draws the pause or resume button for the selected GUI and returns whether it was clicked
    /// this pass. Hovering shows the Ctrl+Space hint.
    /// </summary>
    private static bool DrawPauseSelectedGuiButton(Gui gui, PgFont boldFont, bool paused)
    {
        LayoutNode button = gui.Node(Size.Fit, 22.0f)
            .FlowX()
            .PaddingX(7.0f)
            .Gap(6.0f)
            .ContentAlignY(0.5f);
        Interactable interactable = gui.GetInteractable(button)
            .MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        bool showShortcutHint = interactable.OnHover();

        using (button.Enter())
        {
            // Warning colour when paused, success colour when running. Hovering brightens it
            // slightly.
            PgColor buttonBackground = paused ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().success;
            if (showShortcutHint)
                buttonBackground = buttonBackground.WithAddedBrightness(paused ? 0.08f : 0.05f);
            gui.DrawSdRect(button.Rect, 3.0f)
                .SolidColor(buttonBackground);
            using (gui.Node(12.0f, Size.Expand())
                .ContentAlign(0.5f, 0.5f)
                .Enter())
            {
                // The icon shows the action a click performs: play when paused, pause when
                // running.
                gui.DrawSdShape(
                        gui.CurrentNode.Rect.Center,
                        paused ? GuiShapes.Play(9.0f) : GuiShapes.Pause(9.0f))
                    .SolidColor(PgColor.White);
            }

            gui.SetTextSize(ResizeHandleHeight);
            gui.SetTextFont(boldFont);
            gui.SetTextColor(PgColor.White);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(paused ? "Resume selected" : "Pause selected");
        }

        if (showShortcutHint)
            DebuggerShortcutHints.DrawTooltip(gui, "debugger-pause-selected-gui-shortcut", button, "Ctrl+Space");

        return interactable.OnInteract();
    }

    /// <summary>
    /// Shows paused against valid GUIs, such as 2/5 paused, tinted with the warning colour when the
    /// paused count is above zero.
    /// </summary>
    private static void DrawPausedGuiCountChip(Gui gui, int pausedGuiCount, int guiCount)
    {
        LayoutNode chip = gui.Node(Size.Fit, 22.0f)
            .PaddingX(7.0f)
            .ContentAlignY(0.5f);

        using (chip.Enter())
        {
            gui.DrawSdRect(chip.Rect, 3.0f)
                .SolidColor(pausedGuiCount > 0
                    ? gui.GetDebuggerColors().warning.WithAlpha(0.12f)
                    : gui.GetDebuggerColors().iconButtonBg)
                .Stroke(pausedGuiCount > 0
                    ? gui.GetDebuggerColors().warning.WithAlpha(0.55f)
                    : gui.GetDebuggerColors().borderStrong, 1.0f);

            gui.SetTextSize(ResizeHandleHeight);
            gui.SetTextColor(pausedGuiCount > 0
                ? gui.GetDebuggerColors().warning
                : gui.GetDebuggerColors().textMuted);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(pausedGuiCount.ToString() + "/" + guiCount.ToString() + " paused");
        }
    }

    /// <summary>
    /// Returns the history of the first sampler whose data is bound to the given GUI id. Samplers
    /// without data are skipped, and false comes back when none matches.
    /// </summary>
    public static unsafe bool TryGetGuiSamplerHistory(
        View<PgSampler> samplers,
        GuiId guiId,
        out PgSamplerHistory history)
    {
        for (long samplerIndex = 0; samplerIndex < samplers.Count; samplerIndex++)
        {
            PgSampler sampler = samplers[samplerIndex];
            if (sampler.DataPtr is null || sampler.DataPtr->BoundGuiId.Value != guiId.Value)
                continue;

            history = sampler.GetHistory();
            return true;
        }

        history = default;
        return false;
    }

    /// <summary>
    /// Draws only an expanding node, so the layout toolbar area is left empty.
    /// </summary>
    private void DrawLayoutToolbar(Gui gui)
    {
        gui.Node(Size.Expand(), Size.Expand());
    }

    /// <summary>
    /// Returns the toggle's Value from the shared widget for toolbar use.
    /// </summary>
    public static bool DrawToolbarToggle(Gui gui, string label, bool active)
    {
        return DebuggerWidgets.Toggle(gui, label, active).Value;
    }

    /// <summary>
    /// Draws the sidebar of open tab buttons in a scroll area without visible bars. The Config tab
    /// is left out of that list and drawn last, below the scroll area.
    /// </summary>
    private unsafe void DrawSidebar(Gui gui)
    {
        using (gui.Node(Size.Pixels(SidebarWidth), Size.Expand())
            .Padding(ResizeHandleHeight)
            .Gap(5.0f)
            .Enter())
        {
            LayoutNode sidebarScrollableSpace = gui.Node(Size.Expand(), Size.Expand());
            using (sidebarScrollableSpace.Enter())
            {
                Interactable scrollInteractable = gui.GetInteractable(sidebarScrollableSpace);
                // Scrolling also passes to the parents, with smooth scrolling turned off and no
                // bars shown.
                ControlCore.SetupScrollView(gui, sidebarScrollableSpace, scrollInteractable, new ScrollViewArgs
                {
                    Flags = ScrollViewFlags.Vertical | ScrollViewFlags.PropagateScrollThroughParents,
                    VerticalBarVisibility = ScrollBarVisibility.Never,
                    HorizontalBarVisibility = ScrollBarVisibility.Never,
                    SmoothScrollSpeed = 0.0f,
                });

                using (gui.Node(Size.Expand(), Size.Fit)
                    .FlowY()
                    .Gap(5.0f)
                    .Enter())
                {
                    for (long tabIndex = 0; tabIndex < TabRegistry.Records.Count; tabIndex++)
                    {
                        PgDebuggerTabRecord tab = TabRegistry.Records[tabIndex];
                        if (!tab.IsOpen || tab.BuiltIn == PgDebuggerBuiltInTab.Config)
                            continue;
                        DrawTabButton(gui, tab);
                    }
                }
            }

            // Drawing Config outside the scroll node keeps it at the bottom of the sidebar
            // whatever the scroll position.
            PgDebuggerTabRecord* configTab = TabRegistry.Find(PgDebuggerBuiltInTabs.Config);
            if (configTab is not null && configTab->IsOpen)
                DrawTabButton(gui, *configTab);
        }
    }

    /// <summary>
    /// Draws one square icon button that focuses its tab on a left click, with a tooltip showing
    /// the name and shortcut while hovered.
    /// </summary>
    private void DrawTabButton(Gui gui, PgDebuggerTabRecord tab)
    {
        LayoutNode tabButton = gui.Node(Size.Expand(), Size.Ratio(1.0f));
        using (tabButton.Enter())
        {
            Interactable interactable = tabButton.GetInteractable();
            bool hovered = interactable.OnHover();
            bool activated = TabRegistry.FocusedId == tab.Id;

            // Focus is set only when the tab is not already focused.
            if (interactable.OnClick(MouseButtons.Left))
            {
                if (!activated)
                    TabRegistry.Focus(tab.Id);
            }

            // The colours are eased toward the target colour at rate 20, so hover and focus
            // changes fade in.
            PgColor buttonColor = gui.SmoothLerpColor(
                activated
                    ? gui.GetDebuggerColors().iconButtonBgSelected
                    : hovered
                        ? gui.GetDebuggerColors().iconButtonBgHover
                        : gui.GetDebuggerColors().iconButtonBg,
                20.0f);

            PgColor fgColor = gui.SmoothLerpColor(
                activated
                    ? gui.GetDebuggerColors().accent
                    : hovered
                        ? gui.GetDebuggerColors().iconButtonIconHover
                        : gui.GetDebuggerColors().iconButtonIcon,
                20.0f);

            gui.DrawSdRect(tabButton.Rect, 6.0f)
                .SolidColor(buttonColor);
            gui.SetTextColor(fgColor);
            gui.DrawIcon(new DebuggerIconDrawArgs
            {
                IconFont = Resources.IconFont,
                Position = tabButton.Rect.Center,
                Icon = tab.Icon,
                Size = 18,
            });
            if (hovered)
                DrawTabTooltip(gui, tabButton, tab.Name.ToString(), tab.Shortcut.ToString());
        }
    }

    /// <summary>
    /// The scopes are keyed by the tab name, so each tab's tooltip keeps its own state.
    /// </summary>
    private static void DrawTabTooltip(Gui gui, LayoutNode anchor, string name, string shortcut)
    {
        using (gui.EnterDataAndStateScope("tab-tooltip-" + name, 0.2f))
        using (DebuggerTooltip.EnterAnchored(gui, "tab-" + name, anchor, 190.0f, paddingX: 8.0f, paddingY: 6.0f))
        {
            gui.SetTextSize(11.0f);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText(name);
            gui.Node(Size.Expand(), Size.Expand());
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.DrawText(shortcut);
        }
    }

    /// <summary>
    /// Draws the focused tab's content inside a clip shape, then draws the border stroke over it.
    /// </summary>
    private unsafe void DrawContentArea(Gui gui, in PgDebuggerTargetView targetView)
    {
        PgDebuggerTabRecord* focused = TabRegistry.Find(TabRegistry.FocusedId);
        // When the focused id is not registered, the content is drawn with a default tab record.
        PgDebuggerTabRecord activeTab = focused is null ? default : *focused;
        LayoutNode contentArea = gui.Node(Size.Expand(), Size.Expand());

        using (contentArea.Enter())
        {
            // Only the first corner argument gets radius ResizeHandleHeight, and the others are
            // square.
            SdShape contentShape = SdShape.RectangleRounded(
                contentArea.Rect.Size,
                ResizeHandleHeight,
                0.0f,
                0.0f,
                0.0f);
            gui.SetClipShape(contentArea.Rect.Center, contentShape);

            // Content state is scoped by the focused tab id, so switching tabs does not mix their
            // stored state.
            using (gui.EnterDataScope($"DebuggerContent.{TabRegistry.FocusedId.Value}"))
            {
                DrawTabContent(gui, targetView, activeTab);
            }

            // The stroke is drawn after the content so the border stays visible over it.
            gui.DrawSdShape(contentArea.Rect.Center, contentShape)
                .Stroke(gui.GetDebuggerColors().shellBorder, 1.0f);
        }
    }

    /// <summary>
    /// Same lookup as ResolveTargetView, but for any given id instead of the current selection.
    /// </summary>
    private PgDebuggerTargetView ResolveTargetView(GuiId guiId)
    {
        PgDebuggerTargetView targetView = default;
        for (long targetIndex = 0; targetIndex < Internal.TargetGuis.Count; targetIndex++)
        {
            PgDebuggerGuiTarget target = Internal.TargetGuis[targetIndex];
            if (!target.Gui.IsAllocated)
                continue;
            if (target.Gui.GetId().Value != guiId.Value)
                continue;

            targetView.Gui = target.Gui;
            targetView.GuiId = guiId;
            targetView.Name = target.Name;
            targetView.Index = (int)targetIndex;
            targetView.HasGui = true;
            break;
        }
        return targetView;
    }

    /// <summary>
    /// Lets the panel height be dragged from its top edge. The state scope keeps the z-index change
    /// local to the handle.
    /// </summary>
    private void ResizeDebugger(Gui gui)
    {
        using (gui.EnterStateScope())
        {
            gui.SetZIndex(10);
            // The hit area is a ResizeHandleHeight strip at the panel's top, moved up 8 pixels so
            // it reaches above the border.
            Interactable handle = gui.GetInteractable(
                gui.CurrentNode.Rect.AlignTop(ResizeHandleHeight).AddY(-8.0f));
            if (handle.OnHover() || handle.OnHold(MouseButtons.Left))
            {
                gui.State.Cursor = PgCursor.ResizeNS;
                gui.DrawRect(gui.CurrentNode.Rect.AlignTop(2.0f).AlignPixels(),
                    gui.GetDebuggerColors().accent);
            }

            if (handle.OnHold(MouseButtons.Left))
            {
                float screenHeight = PgMath.Max(0.0f, Internal.Rect.Height);
                float minSelectedTargetHeight = PgMath.Min(MinHeight, screenHeight);
                // Dragging upward gives a negative mouse delta Y and so makes the panel taller.
                // Height 300 with a delta of -20 becomes 320, under the same clamp that
                // CreateFramePlan uses.
                Height = PgMath.Clamp(Height - gui.Input.MouseDelta.Y, minSelectedTargetHeight, screenHeight);
            }
        }
    }
}
