
/*
 * Tracks one debugger frame across the target GUIs. ShouldProcessGuiFrame gates each target
 * against the frame plan and hands back the selected target's rect and delta-time overrides. The
 * first time a GUI passes this check, it also begins inspection of that GUI and records it.
 * Afterwards, ProcessDebuggerFrame (which also draws the debugger) or Complete ends every recorded
 * inspection and sets IsProcessed. From then on, every call returns early, so inspections are
 * ended at most once per frame.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public ref partial struct PgDebuggerFrame
{
    public unsafe bool ShouldProcessGuiFrame(Gui gui, out PgDebuggerGuiFrameOverrides overrides)
    {
        overrides = default;
        // After processing, this returns false, so no inspection can begin after the end pass has
        // already run.
        if (!Debugger.IsAllocated() || IsProcessed || !ContainsTarget(gui))
            return false;

        if (!Debugger.DataPtr->ShouldProcessTargetFrame(gui, FramePlan))
            return false;

        // Only the selected GUI gets overrides, and each override is applied only when the plan's
        // flag for it is set.
        var isSelectedTarget = FramePlan.SelectedGuiId.Value == gui.GetId().Value;
        if (isSelectedTarget && FramePlan.HasSelectedTargetRectOverride)
        {
            overrides.Rect = FramePlan.SelectedTargetRect;
            overrides.HasRectOverride = true;
        }

        if (isSelectedTarget && FramePlan.HasSelectedTargetDeltaTimeOverride)
        {
            overrides.DeltaTime = FramePlan.SelectedTargetDeltaTime;
            overrides.HasDeltaTimeOverride = true;
        }

        // When the same GUI is processed more than once, inspection begins only once, and the
        // array stays within its capacity.
        if (!ContainsProcessedGui(gui))
        {
            Debugger.DataPtr->BeginTargetInspection(gui);
            ProcessedGuis[ProcessedGuiCount++] = gui;
        }

        return true;
    }

    public unsafe void ProcessDebuggerFrame(in ProcessDebuggerFrameArgs args, ref PgDebuggerFrameRequests requests)
    {
        requests = PgDebuggerFrameRequests.None;
        if (!Debugger.IsAllocated() || IsProcessed)
            return;

        // Target inspections are closed before the debugger draws, so drawing sees the finished
        // target frames.
        FinishTargetFrames();
        Debugger.DataPtr->DrawDebuggerFrame(new PgDebuggerDrawFrameArgs
        {
            DebuggerGui = args.DebuggerGui,
            Scratch = Scratch,
            DebuggerFrameBuffer = args.DebuggerFrameBuffer,
            ResourcesToDebug = args.Resources,
            TargetGuis = TargetGuis,
            Samplers = Samplers,
            WindowPresentationSampler = WindowPresentationSampler,
            IsWindowIdle = IsWindowIdle,
            WindowIdleFramesPerSecond = WindowIdleFramesPerSecond,
        });
        // Requests are read before ClearFrameContext, which runs right after.
        requests = Debugger.DataPtr->GetFrameRequests();
        Debugger.DataPtr->ClearFrameContext();
        IsProcessed = true;
    }

    /// <summary>
    /// Ends the target inspections without drawing, for frames where the debugger GUI is not
    /// processed.
    /// </summary>
    public void Complete()
    {
        if (!Debugger.IsAllocated() || IsProcessed)
            return;

        FinishTargetFrames();
        IsProcessed = true;
    }

    private unsafe void FinishTargetFrames()
    {
        for (var i = 0; i < ProcessedGuiCount; i++)
            Debugger.DataPtr->EndTargetInspection(ProcessedGuis[i]);
    }

    private bool ContainsTarget(Gui gui)
    {
        for (long i = 0; i < TargetGuis.Count; i++)
        {
            // This is a linear scan that uses Gui's equality operator, and it costs O(n) for each
            // call.
            if (TargetGuis[i].Gui == gui)
                return true;
        }
        return false;
    }

    private bool ContainsProcessedGui(Gui gui)
    {
        for (var i = 0; i < ProcessedGuiCount; i++)
        {
            if (ProcessedGuis[i] == gui)
                return true;
        }
        return false;
    }
}
