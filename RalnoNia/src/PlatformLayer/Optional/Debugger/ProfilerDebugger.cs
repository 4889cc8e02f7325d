using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct ProfilerDebugger
{
    /// <summary>
    /// Allocates the zeroed recording stepper, builds the statistics table and returns a debugger
    /// that owns both. The eight columns are added in the order DrawProfilerStatisticsCell expects:
    /// that callback chooses what to draw by column index 0 to 7. Reordering the columns here
    /// without updating its switch puts values under the wrong headers.
    /// </summary>
    public static unsafe ProfilerDebugger Create(ref DebuggerCreateContext context)
    {
        AllocationContext allocator = context.Allocator;
        // The stepper's address is handed to the input relay as filter user data, so the stepper
        // has to stay in one place while copies of this struct come and go.
        InputRecordingStepper* recordingStepper = allocator.AllocZeroed<InputRecordingStepper>();
        Table statisticsTable = context.CreateTable();
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"sample" }, Title = (TagId)"Sample", Width = 190f, MinWidth = 100f });
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"this-frame" }, Title = (TagId)"This frame", Width = 80f, MinWidth = 60f });
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"frame-percent" }, Title = (TagId)"Frame %", Width = 66f, MinWidth = 54f });
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"pass" }, Title = (TagId)"Pass", Width = 50f, MinWidth = 42f });
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"average" }, Title = (TagId)"Avg", Width = 68f, MinWidth = 52f });
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"median" }, Title = (TagId)"Median", Width = 68f, MinWidth = 52f });
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"min" }, Title = (TagId)"Min", Width = 68f, MinWidth = 52f });
        statisticsTable.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"max" }, Title = (TagId)"Max", Width = 68f, MinWidth = 52f });
        statisticsTable.SetColumnPinned(new Table.ColumnId { Value = (TagId)"sample" }, true);
        return new ProfilerDebugger
        {
            Allocator = allocator,
            RecordingStepper = recordingStepper,
            SamplerPanel = GuiProfilerPanel.Create(allocator),
            StatisticsTable = statisticsTable,
            StatisticsPanelWidth = ProfilerStatisticsDefaultWidth,
        };
    }

    /// <summary>
    /// Releases the stepper, panel, table and frame-segment cache. The stepper pointer is nulled
    /// after freeing, and the recording methods test it for null first, so calls made after Dispose
    /// return early.
    /// </summary>
    public unsafe void Dispose()
    {
        if(RecordingStepper != null)
        {
            Allocator.Free(RecordingStepper);
            RecordingStepper = null;
        }
        SamplerPanel.Dispose();
        StatisticsTable.Dispose();
        SegmentCache.Dispose(Allocator);
    }

    /// <summary>
    /// Hook run before the user GUI processes its frame; it forwards the events of a pending
    /// playback step to that GUI.
    /// </summary>
    public void BeforeProcessUserGuiFrame(Gui userGui)
    {
        QueuePendingRecordingStep(userGui);
    }

    /// <summary>
    /// Hook run after the user GUI frame; it commits the step queued by the previous hook and moves
    /// the playhead.
    /// </summary>
    public void AfterProcessUserGuiFrame(Gui userGui)
    {
        CompletePendingRecordingStep(userGui);
    }

    /// <summary>
    /// Decides whether this frame advances the selected recording and, if so, prepares a pending
    /// step. It returns true and rewrites userGuiDeltaTime to the step length, so the user GUI
    /// simulates the same time span whose events BeforeProcessUserGuiFrame replays. It returns
    /// false when there is no stepper, when no step was asked for and the embedded timeline is not
    /// playing, when the input tab is playing or recording, when the selected recording is gone, or
    /// when the recording is used up without repeat.
    /// </summary>
    public unsafe bool OnPrepareFrame(ref InputDebugger inputView, bool stepRequested, ref double userGuiDeltaTime)
    {
        if(RecordingStepper == null)
        {
            return false;
        }

        // A step left from an earlier frame is dropped before deciding anew, so a false return
        // never leaves PendingStep set for the GUI hooks.
        RecordingStepper->PendingStep = false;

        bool embeddedPlaying = RecordingStepper->EmbeddedInputTimelineState.IsPlaying;
        // The input tab's own playback or recording wins; the embedded timeline is stopped so it
        // does not play alongside it.
        if((!stepRequested && !embeddedPlaying) || inputView.IsPlaying || inputView.IsRecording)
        {
            if(inputView.IsPlaying || inputView.IsRecording)
            {
                RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            }
            return false;
        }

        InputDebugger.InputRecording* recording = GetValidStepRecording(ref inputView);
        if(recording == null)
        {
            RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            return false;
        }

        // A used-up recording rewinds to zero only while playing with repeat on and with at least
        // one event. A single manual step at the end, or an empty recording, stops playback
        // instead.
        if(!HasRemainingRecordingStep(recording))
        {
            if(embeddedPlaying && RecordingStepper->EmbeddedInputTimelineState.RepeatRecording && recording->RecordedEvents.Count > 0)
            {
                ResetRecordingStepperForRepeat();
            }
            else
            {
                RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
                return false;
            }
        }

        // Manual steps always run at 1x; only continuous embedded playback applies the timeline
        // speed. That speed is normalized and written back so the stored value matches the one
        // used.
        float speed = 1.0f;
        if(embeddedPlaying)
        {
            speed = NormalizeEmbeddedPlaybackSpeed(RecordingStepper->EmbeddedInputTimelineState.PlaybackSpeed);
            RecordingStepper->EmbeddedInputTimelineState.PlaybackSpeed = speed;
        }

        // Worked example: a delta of 0.016 s at speed 2 gives a 0.032 s step, and with the
        // playhead at 1.0 s the pending end is 1.032 s. A zero, negative or non-finite delta falls
        // back to DefaultRecordingStepSeconds before scaling.
        double requestedSeconds = double.IsFinite(userGuiDeltaTime) && userGuiDeltaTime > 0.0 ? userGuiDeltaTime : DefaultRecordingStepSeconds;
        double step = NormalizeRecordingStepSeconds(requestedSeconds * speed);
        RecordingStepper->PendingStep = true;
        RecordingStepper->PendingStepEndTimeSeconds = RecordingStepper->PlayheadTimeSeconds + step;
        RecordingStepper->PendingStepDurationSeconds = step;
        // The caller's delta is replaced by the step, so the user GUI's clock and the replayed
        // event times move together.
        userGuiDeltaTime = step;
        return true;
    }

    /// <summary>
    /// Returns true while embedded playback still has frames to run, and performs the stop and
    /// repeat transitions on the way. An input-tab session stops playback. A removed recording
    /// clears the selection through GetValidStepRecording. A finished recording with repeat on and
    /// events present rewinds to zero and keeps playing.
    /// </summary>
    public unsafe bool WantsRecordingPlaybackFrame(ref InputDebugger inputView)
    {
        if(RecordingStepper == null || !RecordingStepper->EmbeddedInputTimelineState.IsPlaying)
        {
            return false;
        }
        if(inputView.IsPlaying || inputView.IsRecording)
        {
            RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            return false;
        }

        InputDebugger.InputRecording* recording = GetValidStepRecording(ref inputView);
        if(recording == null)
        {
            RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            return false;
        }

        if(HasRemainingRecordingStep(recording))
        {
            return true;
        }
        if(RecordingStepper->EmbeddedInputTimelineState.RepeatRecording && recording->RecordedEvents.Count > 0)
        {
            ResetRecordingStepperForRepeat();
            return true;
        }

        RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
        return false;
    }

    /// <summary>
    /// Returns true while the stopped-input filter is registered and its target recording is still
    /// in the input debugger's list. If that recording was removed elsewhere, the capture is torn
    /// down and a dangling selection is cleared.
    /// </summary>
    public unsafe bool IsRecordingInputForRuntime(ref InputDebugger inputView)
    {
        if(RecordingStepper == null || !RecordingStepper->InputFilterRegistered || RecordingStepper->ActiveCaptureRecording == null)
        {
            return false;
        }
        if(IsInputRecordingOwned(ref inputView, RecordingStepper->ActiveCaptureRecording))
        {
            return true;
        }

        StopStoppedInputCapture(ref inputView);
        EnsureSelectedRecordingIsPresent(ref inputView);
        return false;
    }

    /// <summary>
    /// Realigns capture and selection with the GUI now being inspected. A capture whose recording
    /// is gone, or that targets another GUI, is stopped. A selection that belongs to another GUI or
    /// is no longer listed is cleared. An unallocated GUI changes nothing.
    /// </summary>
    public unsafe void NormalizeInputRecordingForGui(ref InputDebugger inputView, Gui userGui)
    {
        if(RecordingStepper == null || !userGui.IsAllocated)
        {
            return;
        }

        // ActiveCaptureRecording is dereferenced only after IsInputRecordingOwned confirms it is
        // still listed; the short-circuit keeps a removed recording from being read.
        if(RecordingStepper->InputFilterRegistered &&
           (!IsInputRecordingOwned(ref inputView, RecordingStepper->ActiveCaptureRecording) ||
            RecordingStepper->ActiveCaptureRecording->UserGui != userGui))
        {
            StopStoppedInputCapture(ref inputView);
        }

        EnsureSelectedRecordingIsPresent(ref inputView, userGui);
    }

    /// <summary>
    /// Same transitions as WantsRecordingPlaybackFrame, but checks the selected recording directly.
    /// If the input view no longer owns it, this resets selection, playhead and event index and
    /// stops, without clearing the rest of the embedded timeline state.
    /// </summary>
    public unsafe bool IsPlayingInputForRuntime(ref InputDebugger inputView)
    {
        if(RecordingStepper == null || !RecordingStepper->EmbeddedInputTimelineState.IsPlaying)
        {
            return false;
        }
        if(inputView.IsPlaying || inputView.IsRecording)
        {
            RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            return false;
        }

        InputDebugger.InputRecording* recording = RecordingStepper->SelectedRecording;
        if(recording == null)
        {
            RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            return false;
        }
        if(!IsInputRecordingOwned(ref inputView, recording))
        {
            RecordingStepper->SelectedRecording = null;
            RecordingStepper->PlayheadTimeSeconds = 0.0;
            RecordingStepper->CurrentEventIndex = 0;
            RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            return false;
        }
        if(HasRemainingRecordingStep(recording))
        {
            return true;
        }
        if(RecordingStepper->EmbeddedInputTimelineState.RepeatRecording && recording->RecordedEvents.Count > 0)
        {
            ResetRecordingStepperForRepeat();
            return true;
        }

        RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
        return false;
    }

    /// <summary>
    /// Rewinds every copy of the playhead and event index to zero and drops any visible playback
    /// range. The copies live in the stepper, the embedded timeline and its nested timeline state.
    /// All of them are reset because DrawExpandedInputRecordingSurface copies values between
    /// stepper and timeline in both directions.
    /// </summary>
    private unsafe void ResetRecordingStepperForRepeat()
    {
        if(RecordingStepper == null)
        {
            return;
        }

        RecordingStepper->PlayheadTimeSeconds = 0.0;
        RecordingStepper->CurrentEventIndex = 0;
        RecordingStepper->EmbeddedInputTimelineState.PlayheadTimeSeconds = 0.0;
        RecordingStepper->EmbeddedInputTimelineState.CurrentEventIndex = 0;
        RecordingStepper->EmbeddedInputTimelineState.PlaybackRangeStartTime = 0.0;
        RecordingStepper->EmbeddedInputTimelineState.PlaybackRangeEndTime = 0.0;
        RecordingStepper->EmbeddedInputTimelineState.ShowPlaybackRange = false;
        RecordingStepper->EmbeddedInputTimelineState.TimelineState.PlayheadTimeSeconds = 0.0;
        RecordingStepper->EmbeddedInputTimelineState.TimelineState.HasPlaybackRange = false;
        RecordingStepper->EmbeddedInputTimelineState.TimelineState.PlaybackRangeStartTime = 0.0;
        RecordingStepper->EmbeddedInputTimelineState.TimelineState.PlaybackRangeEndTime = 0.0;
    }

    /// <summary>
    /// True from the moment OnPrepareFrame returns true until AfterProcessUserGuiFrame commits the
    /// step or the session is disabled.
    /// </summary>
    public unsafe bool HasPendingRecordingStep()
    {
        return RecordingStepper != null && RecordingStepper->PendingStep;
    }

    /// <summary>
    /// DrawToolbar calls this at its end to register or remove the input filter. Capture runs only
    /// when all of these hold: capture-while-stopped is on, the recorder surface is shown, the app
    /// is paused, a relay exists, and the input tab is neither recording nor playing. Any other
    /// combination removes a registered filter, and an unallocated GUI always stops capture.
    /// </summary>
    public unsafe void UpdateStoppedInputCapture(Gui userGui, ref InputDebugger inputView, bool appPaused)
    {
        if(RecordingStepper == null)
        {
            return;
        }
        if(!userGui.IsAllocated)
        {
            StopStoppedInputCapture(ref inputView);
            return;
        }

        // A filter left from another GUI or from a removed recording is dropped first, so the
        // checks below can start a fresh capture for the current GUI in this same call.
        if(RecordingStepper->InputFilterRegistered &&
           (!IsInputRecordingOwned(ref inputView, RecordingStepper->ActiveCaptureRecording) ||
            RecordingStepper->ActiveCaptureRecording->UserGui != userGui))
        {
            StopStoppedInputCapture(ref inputView);
            EnsureSelectedRecordingIsPresent(ref inputView, userGui);
        }

        bool shouldCapture = RecordingStepper->CaptureInputWhileStopped && RecordingStepper->ShowInputRecorder && appPaused && inputView.InputRelay.Ptr != null && !inputView.IsRecording && !inputView.IsPlaying;
        if(shouldCapture)
        {
            // Registration happens only on the transition into capture; a filter already
            // registered keeps appending to the same recording across frames.
            if(!RecordingStepper->InputFilterRegistered)
            {
                StartStoppedInputCapture(userGui, ref inputView);
            }
        }
        else if(RecordingStepper->InputFilterRegistered)
        {
            StopStoppedInputCapture(ref inputView);
        }
    }

    /// <summary>
    /// Stops capture and also turns off the capture-while-stopped switch, so
    /// UpdateStoppedInputCapture does not start it again next frame. Held-button tracking is
    /// cleared as well.
    /// </summary>
    public unsafe void DisableStoppedInputCapture(ref InputDebugger inputView)
    {
        StopStoppedInputCapture(ref inputView);
        if(RecordingStepper == null)
        {
            return;
        }

        RecordingStepper->CaptureInputWhileStopped = false;
        RecordingStepper->EmbeddedInputTimelineState.IsRecording = false;
        RecordingStepper->CapturedMouseButtons = MouseButtons.None;
    }

    /// <summary>
    /// Full shutdown used when the recorder surface is hidden: besides ending capture, it stops
    /// embedded playback and drops any pending step, so the next GUI frame replays nothing.
    /// </summary>
    public unsafe void DisableInputRecordingSession(ref InputDebugger inputView)
    {
        DisableStoppedInputCapture(ref inputView);
        if(RecordingStepper == null)
        {
            return;
        }

        RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
        RecordingStepper->PendingStep = false;
    }

    /// <summary>
    /// Removes the filter using the same function pointer and user data that registered it. It then
    /// trims idle time at both ends of a recording that is still listed, and resets the capture
    /// flags. With no filter registered it returns at once, so repeated calls do nothing.
    /// </summary>
    public unsafe void StopStoppedInputCapture(ref InputDebugger inputView)
    {
        if(RecordingStepper == null || !RecordingStepper->InputFilterRegistered)
        {
            return;
        }

        // Without a relay there is nothing to unregister, but the flags below are still cleared.
        if(inputView.InputRelay.Ptr != null)
        {
            inputView.InputRelay.RemoveInputEventFilter(&OnStoppedInputCaptureEvent, (ulong)RecordingStepper);
        }
        if(IsInputRecordingOwned(ref inputView, RecordingStepper->ActiveCaptureRecording))
        {
            InputRecordingUtilities.StripLeadingAndTrailingDeadSpace(RecordingStepper->ActiveCaptureRecording);
        }
        RecordingStepper->InputFilterRegistered = false;
        RecordingStepper->ActiveCaptureRecording = null;
        RecordingStepper->CapturedMouseButtons = MouseButtons.None;
        RecordingStepper->EmbeddedInputTimelineState.IsRecording = false;
    }

    /// <summary>
    /// Opens a new capture. Any earlier filter is removed first, so one stepper has at most one
    /// filter registered at a time. The new recording becomes both the capture target and the
    /// selection, the embedded timeline is reset to show it, and the capture clock starts now so
    /// event times count from zero.
    /// </summary>
    private unsafe void StartStoppedInputCapture(Gui userGui, ref InputDebugger inputView)
    {
        StopStoppedInputCapture(ref inputView);

        InputDebugger.InputRecording* capture = InputRecordingUtilities.CreateAndInsertRecording(Allocator, ref inputView.Recordings, userGui, true);
        RecordingStepper->ActiveCaptureRecording = capture;
        RecordingStepper->SelectedRecording = capture;
        RecordingStepper->PlayheadTimeSeconds = 0.0;
        RecordingStepper->CurrentEventIndex = 0;
        RecordingStepper->EmbeddedInputTimelineState = new InputDebugger.RecordingTimelineContext { Recording = capture };
        RecordingStepper->CaptureStartTick = Stopwatch.GetTimestamp();
        RecordingStepper->CaptureUserGui = userGui;
        RecordingStepper->CapturedMouseButtons = MouseButtons.None;
        // The filter reads CaptureStartTick, CaptureUserGui and ActiveCaptureRecording through the
        // stepper pointer, so those fields are all set before it is added.
        inputView.InputRelay.AddInputEventFilter(&OnStoppedInputCaptureEvent, (ulong)RecordingStepper);
        RecordingStepper->InputFilterRegistered = true;
    }

    /// <summary>
    /// Input relay filter; it is static because its address is taken as an unmanaged function
    /// pointer, and the stepper arrives through userData. It returns true for every event aimed at
    /// the captured GUI while capture is live, whether or not the event was appended, and false
    /// otherwise. Event times are seconds since CaptureStartTick.
    /// </summary>
    private static unsafe bool OnStoppedInputCaptureEvent(Gui targetGui, InputEvent inputEvent, ulong userData)
    {
        InputRecordingStepper* stepper = (InputRecordingStepper*)userData;
        if(stepper == null || !stepper->InputFilterRegistered || stepper->ActiveCaptureRecording == null || !targetGui.IsAllocated || stepper->CaptureUserGui != targetGui)
        {
            return false;
        }

        if(ShouldRecordStoppedInput(targetGui, stepper, inputEvent))
        {
            double recordingTimeSeconds = Stopwatch.GetElapsedTime(stepper->CaptureStartTick).TotalSeconds;
            InputRecordingUtilities.AppendEvent(stepper->ActiveCaptureRecording, inputEvent, recordingTimeSeconds);
            // Button state changes only for appended events. Button releases are always appended,
            // even outside the GUI, so the held mask that ShouldRecordStoppedInput tests stays in
            // step with the recording.
            ApplyCapturedMouseButtonState(stepper, inputEvent);
        }

        return true;
    }

    private static unsafe bool ShouldRecordStoppedInput(Gui targetGui, InputRecordingStepper* stepper, InputEvent inputEvent)
    {
        // Mouse position events are only stream anchors inside the captured GUI. Button events still pass through so
        // replays cannot leave a button held after the recorded pointer exits the GUI.
        return inputEvent.Type != InputEvent.InputEventType.SetCursorPosition || targetGui.Rect.Contains(inputEvent.Position) || stepper->CapturedMouseButtons != MouseButtons.None;
    }

    /// <summary>
    /// Tracks held buttons as a bit mask: a down event ORs its button in and an up event clears it.
    /// With Left and Right pressed and then Left released, only Right stays set. Other event types
    /// leave the mask alone.
    /// </summary>
    private static unsafe void ApplyCapturedMouseButtonState(InputRecordingStepper* stepper, InputEvent inputEvent)
    {
        if(inputEvent.Type == InputEvent.InputEventType.MouseButtonDown)
        {
            stepper->CapturedMouseButtons |= inputEvent.Button;
        }
        else if(inputEvent.Type == InputEvent.InputEventType.MouseButtonUp)
        {
            stepper->CapturedMouseButtons &= ~inputEvent.Button;
        }
    }

    /// <summary>
    /// Replays the recorded events up to the pending step's end time into the user GUI.
    /// CurrentEventIndex is passed by reference so the utility can move it past the events it
    /// queued. It does nothing when no step is pending, nothing is selected, or the recording
    /// belongs to another GUI.
    /// </summary>
    private unsafe void QueuePendingRecordingStep(Gui userGui)
    {
        if(RecordingStepper == null || !RecordingStepper->PendingStep || RecordingStepper->SelectedRecording == null)
        {
            return;
        }
        if((*RecordingStepper->SelectedRecording).UserGui != userGui)
        {
            return;
        }

        InputRecordingUtilities.QueueEventsThroughTime(new InputRecordingUtilities.QueueEventsThroughTimeArgs
        {
            Recording = RecordingStepper->SelectedRecording,
            UserGui = userGui,
            PlayheadTimeSeconds = RecordingStepper->PendingStepEndTimeSeconds,
        }, ref RecordingStepper->CurrentEventIndex);
    }

    /// <summary>
    /// Commits the step after the user GUI frame: the playhead jumps to the pending end time, and
    /// the embedded timeline gets the new playhead and event index. If continuous playback has now
    /// used up the recording, it rewinds for repeat or stops.
    /// </summary>
    private unsafe void CompletePendingRecordingStep(Gui userGui)
    {
        if(RecordingStepper == null || !RecordingStepper->PendingStep)
        {
            return;
        }
        // Same GUI check as QueuePendingRecordingStep; for another GUI the step stays pending
        // until the next OnPrepareFrame clears it.
        if(RecordingStepper->SelectedRecording == null || (*RecordingStepper->SelectedRecording).UserGui != userGui)
        {
            return;
        }

        RecordingStepper->PlayheadTimeSeconds = RecordingStepper->PendingStepEndTimeSeconds;
        RecordingStepper->EmbeddedInputTimelineState.PlayheadTimeSeconds = RecordingStepper->PlayheadTimeSeconds;
        RecordingStepper->EmbeddedInputTimelineState.CurrentEventIndex = RecordingStepper->CurrentEventIndex;
        RecordingStepper->PendingStep = false;

        InputDebugger.InputRecording* recording = RecordingStepper->SelectedRecording;
        if(RecordingStepper->EmbeddedInputTimelineState.IsPlaying && recording != null && !HasRemainingRecordingStep(recording))
        {
            if(RecordingStepper->EmbeddedInputTimelineState.RepeatRecording && recording->RecordedEvents.Count > 0)
            {
                ResetRecordingStepperForRepeat();
            }
            else
            {
                RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
            }
        }
    }

    /// <summary>
    /// Returns the selected recording if the input view still lists it. Otherwise it clears the
    /// selection and rewinds the stepper, so stepping never continues through a recording that was
    /// deleted.
    /// </summary>
    private unsafe InputDebugger.InputRecording* GetValidStepRecording(ref InputDebugger inputView)
    {
        if(RecordingStepper == null || RecordingStepper->SelectedRecording == null)
        {
            return null;
        }
        if(IsInputRecordingOwned(ref inputView, RecordingStepper->SelectedRecording))
        {
            return RecordingStepper->SelectedRecording;
        }

        RecordingStepper->SelectedRecording = null;
        RecordingStepper->PlayheadTimeSeconds = 0.0;
        RecordingStepper->CurrentEventIndex = 0;
        return null;
    }

    /// <summary>
    /// A recording has more to step while events remain to be queued or the playhead is short of
    /// the total duration, so trailing silence after the last event is still stepped through.
    /// Example: with all 10 events queued, a 2.5 s playhead and a 3.0 s duration, the result is
    /// true.
    /// </summary>
    private unsafe bool HasRemainingRecordingStep(InputDebugger.InputRecording* recording)
    {
        if(RecordingStepper == null || recording == null)
        {
            return false;
        }
        return RecordingStepper->CurrentEventIndex < recording->RecordedEvents.Count || RecordingStepper->PlayheadTimeSeconds < recording->TotalRecordingDurationSeconds;
    }

    /// <summary>
    /// Lays out the profiler tab: the input recorder surface sits above the profiler, inside a
    /// vertical scroll view whose bar is drawn in a separate gutter column. The gutter width comes
    /// from last frame's bar visibility. When visibility changes, the new value is stored and
    /// another GUI pass is requested, and the method returns before drawing the bar, so that pass
    /// lays out the gutter at the matching width.
    /// </summary>
    public void Draw(Gui gui, Gui userGui, ref DebuggerControls guiControls, ref InputDebugger inputView, View<PgSampler> samplers, bool selectedGuiPaused)
    {
        bool previousScrollBarVisible = ProfilerTabScrollBarVisible;
        LayoutNode profilerColumn;
        LayoutNode scrollBarGutter;
        using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.FlowX(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()))))
        {
            profilerColumn = LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand());
            scrollBarGutter = LayoutNodeExtensions.Node(gui, Size.Pixels(previousScrollBarVisible ? 10.0f : 0.0f), Size.Expand());
        }

        ScrollView scrollView;
        using(LayoutNodeExtensions.Enter(profilerColumn))
        {
            Interactable interactable = gui.GetInteractable(profilerColumn);
            // Both built-in bars are disabled; the vertical bar is drawn separately into the
            // gutter node further down.
            scrollView = gui.SetupScrollView(profilerColumn, interactable, new ScrollViewArgs
            {
                Flags = ScrollViewFlags.Vertical,
                VerticalBarVisibility = ScrollBarVisibility.Never,
                HorizontalBarVisibility = ScrollBarVisibility.Never,
                SmoothScrollSpeed = 0.0f,
            });
            // The content column is at least as tall as the viewport, so short content still fills
            // it, and it grows to fit longer content.
            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.FlowY(LayoutNodeExtensions.MinHeight(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Fit), Size.PercentOf(profilerColumn, 1.0f)))))
            {
                DrawInputRecordingSurface(gui, userGui, ref guiControls, ref inputView);
                DrawProfiler(gui, samplers);
            }
        }

        // Asks whether a 10 px vertical bar would be shown under Auto visibility for the current
        // content.
        bool nextScrollBarVisible = scrollView.TryGetVerticalScrollBarArgs(10.0f, out _, ScrollBarVisibility.Auto);
        if(nextScrollBarVisible != previousScrollBarVisible)
        {
            ProfilerTabScrollBarVisible = nextScrollBarVisible;
            gui.RequestPass("Profiler scrollbar visibility changed", true);
            return;
        }
        if(nextScrollBarVisible)
        {
            using DataScopeScope profilerTabScrollbarScope = gui.EnterDataScope("ProfilerTabScrollbar");
            DebuggerScrollView.DrawVerticalBar(gui, scrollView, scrollBarGutter);
        }
    }

    /// <summary>
    /// Draws the profiler body, or a one-line empty state when panel data is missing, no sampler
    /// can be selected, or the history has no frames yet. Otherwise it lays out a row of charts,
    /// splitter and statistics column, with the statistics width resolved before the nodes exist.
    /// It then draws the frame history, flame chart and table.
    /// </summary>
    private unsafe void DrawProfiler(Gui gui, View<PgSampler> samplers)
    {
        if(!SamplerPanel.IsAllocated() || SamplerPanel.DataPtr == null)
        {
            DrawUnavailable(gui, "Profiler panel state is not initialized.");
            return;
        }

        if(!TryGetSelectedSampler(gui, samplers, out PgSampler sampler, out PgSamplerHistory history))
        {
            DrawUnavailable(gui, "No sampler was supplied.");
            return;
        }

        PgSamplerFrameRecord* selected = ResolveSelectedFrame(history);
        PgSamplerFrameView selectedFrameView = PgSamplerViewData.GetFrameView(history, selected);
        if(!history.IsAllocated() || history.GetFrameCount() <= 0)
        {
            DrawUnavailable(gui, "Sampling data will appear after the next inspected app frame.");
            return;
        }

        LayoutNode profilerRow = LayoutNodeExtensions.FlowX(LayoutNodeExtensions.MinHeight(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()), Size.Fit));
        LayoutNode visualizersColumn;
        LayoutNode splitterNode;
        LayoutNode statisticsColumn;
        using(LayoutNodeExtensions.Enter(profilerRow))
        {
            float availableWidth = profilerRow.Rect.Width;
            // The stored width is clamped against the row width from layout before the child nodes
            // are created.
            float statisticsWidth = ResolveProfilerStatisticsWidth(availableWidth);
            visualizersColumn = LayoutNodeExtensions.FlowY(LayoutNodeExtensions.MinHeight(LayoutNodeExtensions.MinWidth(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()), ProfilerChartsMinWidth), Size.Fit));
            splitterNode = DebuggerVerticalSplitter.Node(gui);
            statisticsColumn = LayoutNodeExtensions.Node(gui, statisticsWidth, Size.Expand());
        }

        using(LayoutNodeExtensions.Enter(visualizersColumn))
        {
            DrawFrameAndSpanHistory(gui, history, selected);
            float flameChartVisibility = DrawFlameChart(gui, selectedFrameView);
            // Bottom padding fades out as the flame chart fades in: visibility 0 gives full
            // padding, 0.5 gives half and 1 gives none.
            LayoutNodeExtensions.Node(gui, Size.Expand(), ProfilerBottomPadding * (1.0f - flameChartVisibility));
        }

        // A drag writes StatisticsPanelWidth, which ResolveProfilerStatisticsWidth clamps again on
        // the next draw.
        DrawProfilerSplitter(gui, splitterNode, profilerRow.Rect);
        using(LayoutNodeExtensions.Enter(statisticsColumn))
        {
            DrawProfilerStatistics(gui, history, selected);
        }
    }

    /// <summary>
    /// Builds the merged statistics rows for the selected frame and draws them through the table's
    /// cell callback. If building fails, the views stay default and RowCount is 0, so the table
    /// draws no rows. The context struct lives on this method's stack, so the pointer passed as
    /// UserData stays valid only until this method returns.
    /// </summary>
    private unsafe void DrawProfilerStatistics(Gui gui, PgSamplerHistory history, PgSamplerFrameRecord* selected)
    {
        TryBuildProfilerStatistics(gui, history, selected, out View<ProfilerStatisticsRow> rows, out View<int> displayRows);
        ProfilerStatisticsTableContext context = new()
        {
            Rows = rows.Ptr,
            DisplayRows = displayRows.Ptr,
            RowCount = (int)displayRows.Count,
            SelectedFrameDurationTicks = selected != null ? selected->DurationTicks : 0,
            SelectedFrameHasDuration = selected != null && selected->HasDuration,
        };

        StatisticsTable.Draw(gui, new Table.DrawArgs
        {
            UserData = (nint)Unsafe.AsPointer(ref context),
            RowCount = context.RowCount,
            RowHeight = 22.0f,
            AlternatingRows = true,
            DrawCell = &DrawProfilerStatisticsCell,
        });
    }

    /// <summary>
    /// Clamps the stored statistics width. The upper limit leaves the charts their minimum width
    /// plus the 8 px splitter. The lower limit is the smaller of ProfilerStatisticsMinWidth and 70%
    /// of the row less the splitter. When the row is too narrow for both minimums, the upper limit
    /// is raised to the lower one so the clamp range stays valid. Example: a 208 px row gives a 70%
    /// bound of 140 px. A non-positive stored width is reset to the default first.
    /// </summary>
    private float ResolveProfilerStatisticsWidth(float availableWidth)
    {
        float maximumWidth = PgMath.Max(0.0f, availableWidth - ProfilerChartsMinWidth - 8.0f);
        float minimumWidth = PgMath.Min(ProfilerStatisticsMinWidth, PgMath.Max(0.0f, availableWidth - 8.0f) * 0.7f);
        if(maximumWidth < minimumWidth)
        {
            maximumWidth = minimumWidth;
        }
        if(StatisticsPanelWidth <= 0.0f)
        {
            StatisticsPanelWidth = ProfilerStatisticsDefaultWidth;
        }
        StatisticsPanelWidth = PgMath.Clamp(StatisticsPanelWidth, minimumWidth, maximumWidth);
        return StatisticsPanelWidth;
    }

    /// <summary>
    /// Converts between the stored statistics width and the splitter's left-pane width, with 8 px
    /// reserved for the splitter. Example: a 1000 px row with 300 px of statistics gives a 692 px
    /// left pane, and dragging that pane to 600 px stores 392 px.
    /// </summary>
    private void DrawProfilerSplitter(Gui gui, LayoutNode splitter, PgRect profilerRect)
    {
        float profilerWidth = profilerRect.Width;
        float desiredLeftPaneWidth = PgMath.Max(0.0f, profilerWidth - 8.0f - StatisticsPanelWidth);
        if(DebuggerVerticalSplitter.Draw(gui,
            splitter,
            "ProfilerDebuggerSplitter",
            profilerRect,
            desiredLeftPaneWidth,
            ProfilerChartsMinWidth,
            ProfilerStatisticsMinWidth,
            out float nextLeftPaneWidth))
        {
            StatisticsPanelWidth = profilerWidth - 8.0f - nextLeftPaneWidth;
        }
    }

    /// <summary>
    /// Table cell callback. rowIndex is a display position, and DisplayRows maps it to the storage
    /// row in depth-first order. A null context or an out-of-range row draws nothing. Columns
    /// follow the order added in Create. Averages use integer division, so 10 ticks over 3 frames
    /// shows 3 ticks.
    /// </summary>
    private static unsafe void DrawProfilerStatisticsCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered, bool rowSelected, Interactable rowInteractable)
    {
        ProfilerStatisticsTableContext* context = (ProfilerStatisticsTableContext*)userData;
        if(context == null || rowIndex < 0 || rowIndex >= context->RowCount)
        {
            return;
        }
        ProfilerStatisticsRow* row = context->Rows + context->DisplayRows[rowIndex];

        switch(columnIndex)
        {
        case 0:
            DrawProfilerStatisticsSampleCell(gui, row, rowInteractable);
            break;
        case 1:
            DrawProfilerStatisticsValueCell(gui, row->ThisFrameHasDuration, row->ThisFrameTicks, true, rowInteractable);
            break;
        case 2:
            // Frame % needs both this row's duration and the frame's duration; otherwise the cell
            // shows '-'.
            DrawProfilerStatisticsTextCell(gui, row->ThisFrameHasDuration && context->SelectedFrameHasDuration, FormatPercent(row->ThisFrameTicks, context->SelectedFrameDurationTicks), true, rowInteractable);
            break;
        case 3:
            // Pass numbers are shown one-based; a row whose samples came from different passes
            // holds -1 and shows '-'.
            DrawProfilerStatisticsTextCell(gui, row->ThisFramePassIndex >= 0, row->ThisFramePassIndex >= 0 ? (row->ThisFramePassIndex + 1).ToString() : "-", true, rowInteractable);
            break;
        case 4:
            DrawProfilerStatisticsValueCell(gui, row->ObservedFrameCount > 0, row->ObservedFrameCount > 0 ? row->SumTicks / row->ObservedFrameCount : 0, false, rowInteractable);
            break;
        case 5:
            DrawProfilerStatisticsValueCell(gui, row->ObservedFrameCount > 0, row->MedianTicks, false, rowInteractable);
            break;
        case 6:
            DrawProfilerStatisticsValueCell(gui, row->ObservedFrameCount > 0, row->MinTicks, false, rowInteractable);
            break;
        case 7:
            DrawProfilerStatisticsValueCell(gui, row->ObservedFrameCount > 0, row->MaxTicks, false, rowInteractable);
            break;
        }
    }

    /// <summary>
    /// Draws a 6 px color swatch and the sample name on one truncated line, indented 10 px per tree
    /// depth, so depth 2 starts 20 px in.
    /// </summary>
    private static unsafe void DrawProfilerStatisticsSampleCell(Gui gui, ProfilerStatisticsRow* row, Interactable rowInteractable)
    {
        using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.ContentAlignY(
            LayoutNodeExtensions.PaddingLeft(LayoutNodeExtensions.Gap(LayoutNodeExtensions.FlowX(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand())), 5.0f), row->Depth * 10.0f)
            , 0.5f)))
        {
            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.Node(gui, 6.0f, 6.0f)))
            {
                gui.DrawRect(gui.CurrentNode.Rect, row->Color);
            }
            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.ContentAlignY(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()), 0.5f)))
            {
                gui.SetTextSize(10.0f);
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.SetLineTruncation(new LineTruncation(1, LineTruncationMode.Character));
                DebuggerText.DrawSelectableCellText(gui, row->Name.ToString(), rowInteractable);
            }
        }
    }

    /// <summary>
    /// Shows '-' when there is no value, otherwise the formatted tick duration.
    /// </summary>
    private static void DrawProfilerStatisticsValueCell(Gui gui, bool hasValue, long ticks, bool currentFrame, Interactable rowInteractable)
    {
        DrawProfilerStatisticsTextCell(gui, hasValue, hasValue ? FormatDuration(ticks) : "-", currentFrame, rowInteractable);
    }

    /// <summary>
    /// Right-aligned text. Current-frame columns use the primary text color, history columns the
    /// secondary one, and missing values the disabled color.
    /// </summary>
    private static void DrawProfilerStatisticsTextCell(Gui gui, bool hasValue, string value, bool currentFrame, Interactable rowInteractable)
    {
        gui.SetTextSize(10.0f);
        gui.SetTextAlign(1.0f, 0.5f);
        gui.SetTextColor(hasValue ? currentFrame ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textDisabled);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        DebuggerText.DrawSelectableCellText(gui, hasValue ? value : "-", rowInteractable);
    }

    /// <summary>
    /// Builds the call tree of the selected frame. Samples are walked from last to first, each
    /// attached to the row last seen one depth up, and samples with the same name under the same
    /// parent merge into one row. Rows are linked through FirstChildIndex and NextSiblingIndex,
    /// flattened depth-first into display order, and then AccumulateProfilerStatistics fills in
    /// numbers from the whole history. Returns false when the history or selection is missing, the
    /// frame has no samples, or no row was created.
    /// </summary>
    private static unsafe bool TryBuildProfilerStatistics(Gui gui, PgSamplerHistory history, PgSamplerFrameRecord* selected, out View<ProfilerStatisticsRow> rows, out View<int> displayRows)
    {
        rows = default;
        displayRows = default;
        if(!history.IsAllocated() || selected == null)
        {
            return false;
        }

        View<PgSamplerSampleRecord> selectedSamples = history.GetSamples(selected);
        // Counts above int.MaxValue are refused because row indices are ints.
        if(selectedSamples.Count <= 0 || selectedSamples.Count > int.MaxValue)
        {
            return false;
        }

        // depthRows holds, for each depth, the row of the most recent sample at that depth on the
        // current path, or -1. It has one slot per possible open sample depth, and at least one
        // slot.
        int maximumDepthCount = PgMath.Max(1, history.DataPtr->MaxOpenSamples);
        View<int> depthRows = gui.Storage.Scratch.PushArray<int>(maximumDepthCount);
        ClearProfilerStatisticsDepthRows(depthRows);

        View<ProfilerStatisticsRow> mergedRows = gui.Storage.Scratch.PushArray<ProfilerStatisticsRow>(selectedSamples.Count);
        int rowCount = 0;
        int firstRootRow = -1;
        int previousDepth = -1;
        // During the backward walk each sample attaches to whatever row depthRows holds one level
        // up at that moment. Negative depths, and depths beyond the slots, are ignored.
        for(long sampleIndex = selectedSamples.Count - 1; sampleIndex >= 0; sampleIndex--)
        {
            ref PgSamplerSampleRecord sample = ref selectedSamples[sampleIndex];
            int depth = sample.Depth;
            if(depth < 0 || depth >= depthRows.Count)
            {
                continue;
            }

            // When the walk rises from depth 3 to depth 1, depths 2 and 3 are cleared, so a later
            // deep sample cannot attach to a row from another branch.
            ClearProfilerStatisticsDeeperRows(depthRows, depth, previousDepth);
            previousDepth = depth;
            int parentRow = depth == 0 ? -1 : depthRows[depth - 1];
            // A sample whose parent was skipped has no place in the tree. Marking its own depth -1
            // makes its descendants skip too.
            if(depth > 0 && parentRow < 0)
            {
                depthRows[depth] = -1;
                continue;
            }

            // Merging is by name within one parent: two calls of one function under one parent
            // share a row, while the same name under different parents stays separate.
            int rowIndex = FindProfilerStatisticsRow(mergedRows, parentRow, firstRootRow, in sample.Name);
            if(rowIndex < 0)
            {
                rowIndex = rowCount++;
                // MinTicks starts at long.MaxValue so the first observed frame replaces it.
                mergedRows[rowIndex] = new ProfilerStatisticsRow
                {
                    Name = sample.Name,
                    Color = sample.Color,
                    MinTicks = long.MaxValue,
                    FirstChildIndex = -1,
                    NextSiblingIndex = -1,
                    ThisFramePassIndex = -1,
                    Depth = depth,
                };
                // New rows are pushed onto the front of their sibling list, and rows are created
                // in backward sample order. Siblings therefore end up ordered by where each name
                // last occurs in the frame, earliest first.
                if(parentRow < 0)
                {
                    mergedRows[rowIndex].NextSiblingIndex = firstRootRow;
                    firstRootRow = rowIndex;
                }
                else
                {
                    mergedRows[rowIndex].NextSiblingIndex = mergedRows[parentRow].FirstChildIndex;
                    mergedRows[parentRow].FirstChildIndex = rowIndex;
                }
            }

            depthRows[depth] = rowIndex;
        }

        if(rowCount <= 0)
        {
            return false;
        }
        // Only the rows actually created are kept; the scratch array was sized for the worst case
        // of one row per sample.
        rows = mergedRows.Slice(0, rowCount);

        View<int> orderedRows = gui.Storage.Scratch.PushArray<int>(rowCount);
        int displayRowCount = 0;
        AppendProfilerStatisticsDisplayRows(rows, firstRootRow, orderedRows, ref displayRowCount);
        displayRows = orderedRows.Slice(0, displayRowCount);

        // depthRows is reused as scratch by the accumulation walk, which clears it before each
        // frame.
        AccumulateProfilerStatistics(gui, history, selected, rows, firstRootRow, depthRows);
        return displayRows.Count > 0;
    }

    /// <summary>
    /// For every retained frame, oldest first, re-walks that frame's samples against the existing
    /// tree without adding rows, so a path absent from the selected frame contributes nothing.
    /// Durations of all samples mapped to a row are summed per frame. Each frame in which a row had
    /// a duration adds one observation to its sum, min, max and its slice of the observations
    /// array. The selected frame, matched by Sequence, also fills the this-frame fields. Finally
    /// each row's median is selected from its observations.
    /// </summary>
    private static unsafe void AccumulateProfilerStatistics(Gui gui, PgSamplerHistory history, PgSamplerFrameRecord* selected, View<ProfilerStatisticsRow> rows, int firstRootRow, View<int> depthRows)
    {
        int frameCount = history.GetFrameCount();
        View<long> frameTotals = gui.Storage.Scratch.PushArray<long>(rows.Count);
        View<bool> frameObserved = gui.Storage.Scratch.PushArray<bool>(rows.Count);
        // observations is a rows by frames matrix. Row r's values start at r*frameCount and are
        // filled in order, with ObservedFrameCount as the next free column.
        View<long> observations = gui.Storage.Scratch.PushArray<long>((long)rows.Count * frameCount);
        for(int oldestFrameIndex = 0; oldestFrameIndex < frameCount; oldestFrameIndex++)
        {
            ClearProfilerStatisticsFrameValues(frameTotals, frameObserved);
            ClearProfilerStatisticsDepthRows(depthRows);
            PgSamplerFrameRecord* frame = history.GetFrameFromOldest(oldestFrameIndex);
            View<PgSamplerSampleRecord> samples = history.GetSamples(frame);
            bool selectedFrame = frame->Sequence == selected->Sequence;
            int previousDepth = -1;
            for(long sampleIndex = samples.Count - 1; sampleIndex >= 0; sampleIndex--)
            {
                ref PgSamplerSampleRecord sample = ref samples[sampleIndex];
                int depth = sample.Depth;
                if(depth < 0 || depth >= depthRows.Count)
                {
                    continue;
                }

                ClearProfilerStatisticsDeeperRows(depthRows, depth, previousDepth);
                previousDepth = depth;
                int parentRow = depth == 0 ? -1 : depthRows[depth - 1];
                if(depth > 0 && parentRow < 0)
                {
                    depthRows[depth] = -1;
                    continue;
                }

                int rowIndex = FindProfilerStatisticsRow(rows, parentRow, firstRootRow, in sample.Name);
                depthRows[depth] = rowIndex;
                if(rowIndex < 0)
                {
                    continue;
                }
                // The pass index comes from the first sample in the selected frame; a later sample
                // from a different pass sets it to -1.
                if(selectedFrame)
                {
                    ref ProfilerStatisticsRow row = ref rows[rowIndex];
                    row.ThisFrameSampleCount++;
                    if(row.ThisFrameSampleCount == 1)
                    {
                        row.ThisFramePassIndex = sample.PassIndex;
                    }
                    else if(row.ThisFramePassIndex != sample.PassIndex)
                    {
                        row.ThisFramePassIndex = -1;
                    }
                }
                // Samples without a duration still map to a row but add no time, and a frame where
                // none of a row's samples had one is not counted for that row.
                if(sample.HasDuration)
                {
                    frameTotals[rowIndex] += sample.DurationTicks;
                    frameObserved[rowIndex] = true;
                }
            }

            for(int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                ref ProfilerStatisticsRow row = ref rows[rowIndex];
                if(!frameObserved[rowIndex])
                {
                    continue;
                }
                long ticks = frameTotals[rowIndex];
                // Example: with 120 frames, row 3's fifth observation lands at 3*120+4 = 364.
                observations[(long)rowIndex * frameCount + row.ObservedFrameCount] = ticks;
                row.SumTicks += ticks;
                row.MinTicks = PgMath.Min(row.MinTicks, ticks);
                row.MaxTicks = PgMath.Max(row.MaxTicks, ticks);
                row.ObservedFrameCount++;
                if(selectedFrame)
                {
                    row.ThisFrameTicks = ticks;
                    row.ThisFrameHasDuration = true;
                }
            }
        }

        for(int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            ref ProfilerStatisticsRow row = ref rows[rowIndex];
            // A row seen in no frame gets MinTicks 0 instead of its long.MaxValue start, and its
            // median and max stay 0.
            if(row.ObservedFrameCount <= 0)
            {
                row.MinTicks = 0;
                continue;
            }
            long* rowObservations = observations.GetPtr((long)rowIndex * frameCount);
            // The value at index count/2 after partial selection is the upper middle, which is the
            // median for an odd count. For an even count, the lower middle is the largest value
            // before that index, because selection leaves only smaller or equal values there.
            // Example: observations 7, 3, 9, 5 give upper 7, lower 5 and a median of 5 + (7-5)/2 =
            // 6.
            int upperMiddleIndex = row.ObservedFrameCount / 2;
            long upperMiddle = SelectProfilerStatisticsValue(rowObservations, row.ObservedFrameCount, upperMiddleIndex);
            if((row.ObservedFrameCount & 1) != 0)
            {
                row.MedianTicks = upperMiddle;
                continue;
            }
            long lowerMiddle = *rowObservations;
            for(int remainingIndex = 1; remainingIndex < upperMiddleIndex; remainingIndex++)
            {
                lowerMiddle = PgMath.Max(lowerMiddle, rowObservations[remainingIndex]);
            }
            // Adding half the difference to the lower value keeps the sum of two large tick counts
            // from overflowing. The integer division rounds down, so 5 and 8 give 6.
            row.MedianTicks = lowerMiddle + (upperMiddle - lowerMiddle) / 2;
        }
    }

    /// <summary>
    /// Linear search of one sibling list: the roots when parentRow is -1, otherwise the parent's
    /// children. Returns -1 when no sibling has the name.
    /// </summary>
    private static int FindProfilerStatisticsRow(View<ProfilerStatisticsRow> rows, int parentRow, int firstRootRow, in StringView name)
    {
        for(int rowIndex = parentRow < 0 ? firstRootRow : rows[parentRow].FirstChildIndex; rowIndex >= 0; rowIndex = rows[rowIndex].NextSiblingIndex)
        {
            if(rows[rowIndex].Name.ContentEquals(in name))
            {
                return rowIndex;
            }
        }
        return -1;
    }

    /// <summary>
    /// Pre-order depth-first flattening: each row is followed by all its descendants before its
    /// next sibling, which is the order the table shows. Recursion depth equals tree depth.
    /// </summary>
    private static void AppendProfilerStatisticsDisplayRows(View<ProfilerStatisticsRow> rows, int rowIndex, View<int> displayRows, ref int displayCount)
    {
        for(; rowIndex >= 0; rowIndex = rows[rowIndex].NextSiblingIndex)
        {
            displayRows[displayCount++] = rowIndex;
            int firstChildIndex = rows[rowIndex].FirstChildIndex;
            if(firstChildIndex >= 0)
            {
                AppendProfilerStatisticsDisplayRows(rows, firstChildIndex, displayRows, ref displayCount);
            }
        }
    }

    /// <summary>
    /// Sets every depth slot to -1, meaning no row is on the current path.
    /// </summary>
    private static void ClearProfilerStatisticsDepthRows(View<int> depthRows)
    {
        for(long depthIndex = 0; depthIndex < depthRows.Count; depthIndex++)
        {
            depthRows[depthIndex] = -1;
        }
    }

    /// <summary>
    /// Clears only the slots between the new depth and the previous one; going deeper or staying
    /// level clears nothing.
    /// </summary>
    private static void ClearProfilerStatisticsDeeperRows(View<int> depthRows, int depth, int previousDepth)
    {
        for(int deeperDepth = depth + 1; deeperDepth <= previousDepth && deeperDepth < depthRows.Count; deeperDepth++)
        {
            depthRows[deeperDepth] = -1;
        }
    }

    /// <summary>
    /// Resets the per-frame sums and observed flags before each frame.
    /// </summary>
    private static void ClearProfilerStatisticsFrameValues(View<long> totals, View<bool> observed)
    {
        for(long rowIndex = 0; rowIndex < totals.Count; rowIndex++)
        {
            totals[rowIndex] = 0;
            observed[rowIndex] = false;
        }
    }

    /// <summary>
    /// In-place selection of the k-th smallest value, zero-based, among count values. Hoare
    /// partitioning around a median-of-three pivot narrows the range to the side holding k, and
    /// once the range is small it is finished by insertion sort. Afterwards, values before k are no
    /// greater than values[k], which the even-count median relies on. count must be at least 1 and
    /// k in range.
    /// </summary>
    private static unsafe long SelectProfilerStatisticsValue(long* values, int count, int k)
    {
        int lower = 0;
        int upper = count - 1;
        while(upper > lower)
        {
            if(upper - lower < FrameHistoryMaxGridTickCount)
            {
                for(int unsortedIndex = lower + 1; unsortedIndex <= upper; unsortedIndex++)
                {
                    long value = values[unsortedIndex];
                    int sortedIndex = unsortedIndex - 1;
                    for(; sortedIndex >= lower && values[sortedIndex] > value; sortedIndex--)
                    {
                        values[sortedIndex + 1] = values[sortedIndex];
                    }
                    values[sortedIndex + 1] = value;
                }
                break;
            }
            // After these swaps values[lower] <= values[middle] <= values[upper], and the middle
            // value becomes the pivot. That ordering also keeps both scans from running past the
            // range ends.
            int middle = lower + ((upper - lower) >> 1);
            if(values[middle] < values[lower])
            {
                long swap = values[middle];
                values[middle] = values[lower];
                values[lower] = swap;
            }
            if(values[upper] < values[lower])
            {
                long swap = values[upper];
                values[upper] = values[lower];
                values[lower] = swap;
            }
            if(values[upper] < values[middle])
            {
                long swap = values[upper];
                values[upper] = values[middle];
                values[middle] = swap;
            }
            long pivot = values[middle];
            int lowIndex = lower;
            int highIndex = upper;
            do
            {
                while(values[lowIndex] < pivot) lowIndex++;
                while(values[highIndex] > pivot) highIndex--;
                if(lowIndex <= highIndex)
                {
                    long swap = values[lowIndex];
                    values[lowIndex] = values[highIndex];
                    values[highIndex] = swap;
                    lowIndex++;
                    highIndex--;
                }
            }
            while(lowIndex <= highIndex);

            // After partitioning, indices up to highIndex hold values <= pivot and indices from
            // lowIndex on hold values >= pivot. When k falls between the two, values[k] already
            // equals the pivot and is final.
            if(k <= highIndex)
            {
                upper = highIndex;
            }
            else if(k >= lowIndex)
            {
                lower = lowIndex;
            }
            else
            {
                break;
            }
        }
        return values[k];
    }

    public static unsafe bool IsSamplerSelectable(Gui gui, PgSampler sampler)
    {
        // A sampler is disabled when its busy state is owned by the GUI doing the drawing.
        return sampler.IsAllocated() && sampler.DataPtr->BoundGuiId.Value != gui.GetId().Value;
    }

    /// <summary>
    /// Keeps the previously selected sampler if it is still supplied and selectable, and otherwise
    /// falls back to the first selectable one. With none, it clears the selection and returns
    /// false. When the resolved sampler differs from the stored one, the panel view is reset.
    /// </summary>
    public unsafe bool TryGetSelectedSampler(Gui gui, View<PgSampler> samplers, out PgSampler sampler, out PgSamplerHistory history)
    {
        PgSampler resolved = default;
        if(SelectedSampler != null)
        {
            for(long i = 0; i < samplers.Count; i++)
            {
                if(samplers[i].DataPtr == SelectedSampler && IsSamplerSelectable(gui, samplers[i]))
                {
                    resolved = samplers[i];
                    break;
                }
            }
        }
        if(!resolved.IsAllocated())
        {
            for(long i = 0; i < samplers.Count; i++)
            {
                if(IsSamplerSelectable(gui, samplers[i]))
                {
                    resolved = samplers[i];
                    break;
                }
            }
        }
        if(!resolved.IsAllocated())
        {
            SelectedSampler = null;
            sampler = default;
            history = default;
            return false;
        }

        if(SelectedSampler != resolved.DataPtr)
        {
            SelectedSampler = resolved.DataPtr;
            SamplerPanel.ResetView();
        }

        sampler = resolved;
        history = resolved.GetHistory();
        return true;
    }

    /// <summary>
    /// Draws a dropdown button showing the selected sampler. The button opens a popup listing the
    /// allocated samplers and does nothing when none are available.
    /// </summary>
    public void DrawSamplerSelector(Gui gui, View<PgSampler> suppliedSamplers)
    {
        View<PgSampler> samplers = GetAvailableSamplers(gui, suppliedSamplers);
        // Resolves against the full supplied list, which also updates SelectedSampler before the
        // label is drawn.
        TryGetSelectedSampler(gui, suppliedSamplers, out PgSampler selectedSampler, out _);

        using DataScopeScope selectorScope = gui.EnterDataScope("ProfilerSamplerSelector");
        float rowHeight = 22.0f;
        LayoutNode selectorNode = LayoutNodeExtensions.ContentAlignY(
            LayoutNodeExtensions.Gap(LayoutNodeExtensions.PaddingX(LayoutNodeExtensions.FlowX(LayoutNodeExtensions.Node(gui, Size.Fit, rowHeight)), 7.0f), 6.0f), 0.5f);
        Interactable selectorInteractable = gui.GetInteractable(selectorNode).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        Popup popup = gui.GetPopup();
        bool selectorEnabled = samplers.Count > 0;
        if(selectorEnabled && selectorInteractable.OnInteract())
        {
            popup.Open();
        }

        using(LayoutNodeExtensions.Enter(selectorNode))
        {
            bool active = selectorInteractable.OnHover() || popup.IsOpen();
            PgColor background = active ? gui.GetDebuggerColors().iconButtonBgHover : gui.GetDebuggerColors().iconButtonBg;
            gui.DrawSdRect(selectorNode.Rect, 3.0f)
                .SolidColor(background)
                .Stroke(gui.GetDebuggerColors().borderStrong, 1.0f);
            gui.SetTextSize(10.0f);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.ContentAlignY(LayoutNodeExtensions.Node(gui, Size.Fit, Size.Expand()), 0.5f)))
            {
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText("Sampler");
            }
            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.ContentAlignY(LayoutNodeExtensions.Node(gui, Size.Fit, Size.Expand()), 0.5f)))
            {
                gui.SetTextColor(!selectorEnabled ? gui.GetDebuggerColors().textDisabled : gui.GetDebuggerColors().textPrimary);
                gui.DrawText(selectedSampler.IsAllocated() ? selectedSampler.GetName().ToString() : "None");
            }
            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.ContentAlign(LayoutNodeExtensions.Node(gui, 8.0f, Size.Expand()), 0.5f, 0.5f)))
            {
                SdShape chevron = SdShape.EquilateralTriangle(6.0f, MathF.PI);
                gui.DrawSdShape(gui.CurrentNode.Rect.Center, chevron)
                    .SolidColor(!selectorEnabled ? gui.GetDebuggerColors().textDisabled : gui.GetDebuggerColors().textMuted);
            }
        }

        if(popup.IsOpen())
        {
            DrawSamplerSelectorPopup(gui, popup, selectorNode, samplers);
        }
    }

    /// <summary>
    /// Copies the allocated samplers into scratch storage; an empty input returns an empty view.
    /// Example: 4 supplied with 1 unallocated gives 3.
    /// </summary>
    private static View<PgSampler> GetAvailableSamplers(Gui gui, View<PgSampler> samplers)
    {
        if(samplers.Count <= 0)
        {
            return default;
        }

        View<PgSampler> available = gui.Storage.Scratch.PushArray<PgSampler>(samplers.Count);
        long availableCount = 0;
        for(long i = 0; i < samplers.Count; i++)
        {
            if(samplers[i].IsAllocated())
            {
                available[availableCount++] = samplers[i];
            }
        }
        return available.Slice(0, availableCount);
    }

    /// <summary>
    /// The popup is sized to its rows, up to 260 px; longer lists get a vertical scroll view.
    /// Example: 12 samplers at 26 px make 312 px, which exceeds 260, so the list scrolls inside a
    /// 260 px viewport plus 10 px padding.
    /// </summary>
    private void DrawSamplerSelectorPopup(Gui gui, Popup popup, LayoutNode anchor, View<PgSampler> samplers)
    {
        // Counts beyond int.MaxValue are capped because rows are indexed with int.
        int rowCount = samplers.Count > int.MaxValue ? int.MaxValue : (int)samplers.Count;
        float rowHeight = 26.0f;
        float rowsHeight = rowCount * rowHeight;
        float viewportHeight = PgMath.Min(260.0f, rowsHeight);
        bool needsScrollView = rowsHeight > viewportHeight;
        using(DebuggerDropdown.Enter(gui, popup, anchor, Size.Fit, viewportHeight + 10.0f))
        {
            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.Padding(LayoutNodeExtensions.MinWidth(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()), Size.Fit), 5.0f)))
            {
                if(needsScrollView)
                {
                    using DebuggerScrollView _ = DebuggerScrollView.EnterVerticalFitWidth(gui, gui.GetDebuggerColors().surface);
                    for(int i = 0; i < rowCount; i++)
                    {
                        DrawSamplerSelectorRow(gui, popup, samplers[i], LayoutNodeExtensions.Node(gui, Size.Expand(), rowHeight), rowHeight, i);
                    }
                    // Returning here skips the unscrolled loop; the using declaration closes the
                    // scroll view on the way out.
                    return;
                }

                for(int i = 0; i < rowCount; i++)
                {
                    DrawSamplerSelectorRow(gui, popup, samplers[i], LayoutNodeExtensions.Node(gui, Size.Expand(), rowHeight), rowHeight, i);
                }
            }
        }
    }

    /// <summary>
    /// Clicking a selectable row selects its sampler, resets the panel view if the selection
    /// changed, and closes the popup. Unselectable rows, such as a sampler bound to the drawing
    /// GUI, ignore clicks and hover and draw in the disabled color.
    /// </summary>
    private unsafe void DrawSamplerSelectorRow(Gui gui, Popup popup, PgSampler sampler, LayoutNode rowNode, float rowHeight, int index)
    {
        LayoutNode selectionRowNode = LayoutNodeExtensions.ContentAlignY(
            LayoutNodeExtensions.PaddingX(LayoutNodeExtensions.Height(LayoutNodeExtensions.MinWidth(LayoutNodeExtensions.Width(rowNode, Size.Expand()), Size.Fit), rowHeight), 8.0f), 0.5f);
        Interactable rowInteractable = gui.GetInteractable(selectionRowNode).MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        bool selected = sampler.DataPtr == SelectedSampler;
        bool selectable = IsSamplerSelectable(gui, sampler);
        if(selectable && rowInteractable.OnInteract())
        {
            if(!selected)
            {
                SelectedSampler = sampler.DataPtr;
                SamplerPanel.ResetView();
            }
            popup.Close();
        }

        using(LayoutNodeExtensions.Enter(selectionRowNode))
        {
            PgColor rowColor = selected ? gui.GetDebuggerColors().rowSelected : (index & 1) == 0 ? gui.GetDebuggerColors().rowEven : gui.GetDebuggerColors().rowOdd;
            if(selectable && rowInteractable.OnHover())
            {
                // Hover blends 65% toward the hover color, on top of the selected or striped base
                // color.
                rowColor = PgColor.Lerp(rowColor, gui.GetDebuggerColors().rowHover, 0.65f);
            }
            gui.DrawRect(selectionRowNode.Rect, rowColor);
            gui.SetTextSize(10.0f);
            gui.SetTextColor(!selectable ? gui.GetDebuggerColors().textDisabled : selected ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textSecondary);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(sampler.GetName().ToString());
        }
    }

    /// <summary>
    /// Returns the frame the panel has pinned by sequence number, if following is off and that
    /// frame is still in the history. Otherwise it returns the newest frame and turns following
    /// back on, so a pinned frame that has left the ring falls back to the live view. Returns null
    /// for an empty or unallocated history.
    /// </summary>
    private unsafe PgSamplerFrameRecord* ResolveSelectedFrame(PgSamplerHistory history)
    {
        if(!history.IsAllocated() || history.GetFrameCount() <= 0)
        {
            return null;
        }

        GuiProfilerPanelData* panelData = SamplerPanel.DataPtr;
        if(panelData != null && !panelData->FollowLatestFrame && panelData->HasSelectedFrameSequence)
        {
            int frameCount = history.GetFrameCount();
            for(int i = 0; i < frameCount; i++)
            {
                PgSamplerFrameRecord* candidate = history.GetFrameFromOldest(i);
                if(candidate->Sequence == panelData->SelectedFrameSequence)
                {
                    return candidate;
                }
            }
        }

        PgSamplerFrameRecord* newest = history.GetNewestFrameOrNull();
        if(newest != null && panelData != null)
        {
            panelData->SelectedFrameSequence = newest->Sequence;
            panelData->HasSelectedFrameSequence = true;
            panelData->FollowLatestFrame = true;
        }

        return newest;
    }

    /// <summary>
    /// Draws the frame-time bar graph with an axis on each side. Bars fill one slot per
    /// timeline-capacity entry, aligned right, and each is stacked from cached per-span segments.
    /// Hovering a bar shows a tooltip, and clicking selects its frame, with following left on only
    /// for the newest bar. Scrolling over the graph changes its millisecond scale, and the keys
    /// step the selection while the graph has focus.
    /// </summary>
    private unsafe void DrawFrameAndSpanHistory(Gui gui, PgSamplerHistory history, PgSamplerFrameRecord* selected)
    {
        LayoutNode graphRow = LayoutNodeExtensions.FlowY(LayoutNodeExtensions.MinHeight(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand()), FrameHistoryMinHeight));
        using(LayoutNodeExtensions.Enter(graphRow))
        {
            Interactable graphInteractable = gui.GetInteractable(graphRow);
            Interactable focusedInteractable = graphInteractable.MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
            HandleFrameHistoryKeyboardNavigation(focusedInteractable, history);

            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand())))
            {
            PgRect panel = gui.CurrentNode.Rect;
            // A panel this small draws only the bottom border.
            if(panel.Width <= 104.0f || panel.Height <= ProfilerBottomPadding)
            {
                gui.DrawRect(graphRow.Rect.AlignBottom(1), gui.GetDebuggerColors().borderStrong);
                return;
            }

            PgRect leftAxis = panel.AlignLeft(FrameHistoryAxisWidth);
            PgRect rightAxis = panel.AlignRight(FrameHistoryAxisWidth);
            PgRect graph = panel.AddX(FrameHistoryAxisWidth).AddWidth(-92.0f);

            // BuildTimeline fills the panel's fixed TimelineFrames buffer with the newest frames;
            // WrittenCount can be below its capacity while history is still filling.
            PgSamplerTimelineBuildResult timeline = PgSamplerViewData.BuildTimeline(history, SamplerPanel.DataPtr->TimelineFrames, true);
            GuiProfilerPanelData* panelData = SamplerPanel.DataPtr;
            // A non-positive scale counts as unset and starts at 8 ms.
            if(panelData->FrameHistoryScaleMs <= 0.0f)
            {
                panelData->FrameHistoryScaleMs = 8.0f;
            }
            float maxMs = GetFrameHistoryMaximumScaleMs(panelData->TimelineFrames, timeline.WrittenCount, panelData->FrameHistoryScaleMs);
            HandleFrameHistoryScaleInput(gui, focusedInteractable, panelData, maxMs);
            float displayMaxMs = PgMath.Max(0.01f, panelData->FrameHistoryScaleMs);
            // 20 px of the graph height stays above the value range.
            float graphHeight = PgMath.Max(1.0f, graph.Height - 20.0f);
            float minBarHeight = PgMath.Min(2.0f, graphHeight);
            int gridTickCount = GetFrameHistoryGridTickCount(graphHeight);
            int hoveredGridTickIndex = GetHoveredFrameHistoryGridTickIndex(graph, graphHeight, displayMaxMs, gridTickCount, gui.Input.MousePosition);
            DrawHistoryGrid(gui, leftAxis, rightAxis, graph, displayMaxMs, gridTickCount, hoveredGridTickIndex);

            // The slot count equals the TimelineFrames capacity, so bar width stays fixed as
            // history fills and bars sit at the right. Example: a capacity of 120 with 30 written
            // leaves 90 blank slots, so the first bar starts at slot 90. Display bar i then maps
            // to oldest-first history index frameCount - 30 + i.
            int displayCount = PgMath.Max(1, panelData->TimelineFrames.Count > int.MaxValue ? int.MaxValue : (int)panelData->TimelineFrames.Count);
            int leadingBlankSlots = PgMath.Max(0, displayCount - timeline.WrittenCount);
            float barSlotWidth = graph.Width / displayCount;
            // Bars are one pixel narrower than their slot, at least 1 px wide, and centered in it.
            float barWidth = PgMath.Max(1.0f, barSlotWidth - 1.0f);
            float barStart = PgMath.Max(0.0f, (barSlotWidth - barWidth) * 0.5f);
            int sampleCount = history.GetFrameCount();
            int firstSampleFrame = PgMath.Max(0, sampleCount - timeline.WrittenCount);
            PgSamplerTimelineFrame hoveredFrame = default;
            bool hovered = false;
            PgRect hoveredBar = default;
            for(int displayFrameIndex = 0; displayFrameIndex < timeline.WrittenCount; displayFrameIndex++)
            {
                ref PgSamplerTimelineFrame frame = ref panelData->TimelineFrames[displayFrameIndex];
                float value = frame.HasDuration ? (float)PgSamplerHistory.TicksToMilliseconds(frame.DurationTicks) : 0.0f;
                float x = graph.X + (leadingBlankSlots + displayFrameIndex) * barSlotWidth;
                // The hit rect spans the whole slot height, not only the bar.
                PgRect slotRect = new PgRect(x, graph.Y, PgMath.Max(barSlotWidth, 2.0f), graph.Height);
                if(!ProfilerDebugger.TryGetFrameHistoryBarRect(new ProfilerDebugger.FrameHistoryBarRectArgs
                {
                    Graph = graph,
                    GraphValueHeight = graphHeight,
                    ValueMs = value,
                    MaxMs = displayMaxMs,
                    X = x + barStart,
                    Width = barWidth,
                    MinBarHeight = minBarHeight,
                }, out PgRect bar))
                {
                    // Frames without duration get no bar and cannot be hovered or clicked.
                    continue;
                }

                Interactable frameInteractable = gui.GetInteractable(slotRect);
                bool selectedFrame = selected != null && frame.Sequence == selected->Sequence;
                bool frameHovered = frameInteractable.OnHover();
                if(selectedFrame && graph.Height > 4.0f)
                {
                    gui.DrawRect(new PgRect(bar.X - 2.0f, panel.Y, bar.Width + 4.0f, panel.Height), gui.GetDebuggerColors().accent.WithAlpha(MinEmbeddedPlaybackSpeed));
                }
                PgColor barColor = GetFrameColor(gui, in frame);
                PgSamplerFrameRecord* summaryFrame = history.GetFrameFromOldest(firstSampleFrame + displayFrameIndex);
                DrawStackedFrameHistoryBar(gui, ref SegmentCache, Allocator, history, summaryFrame, bar, barColor, selectedFrame ? 1.0f : frameHovered ? 0.92f : 0.72f);
                if(selectedFrame || frameHovered)
                {
                    PgRect outline = new PgRect(bar.X - 0.5f, bar.Y, bar.Width + 1.0f, bar.Height);
                    PgColor outlineColor = selectedFrame ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textPrimary;
                    gui.DrawRect(outline, outlineColor.WithAlpha(0.22f));
                }
                if(frameHovered)
                {
                    hoveredFrame = frame;
                    hovered = true;
                    hoveredBar = bar;
                }
                if(frameInteractable.OnClick(MouseButtons.Left))
                {
                    panelData->SelectedFrameSequence = frame.Sequence;
                    panelData->HasSelectedFrameSequence = true;
                    // Clicking the newest bar resumes following new frames; clicking any other bar
                    // pins the selection.
                    panelData->FollowLatestFrame = displayFrameIndex == timeline.WrittenCount - 1;
                    focusedInteractable.RequestFocus(FocusReason.Interact);
                }
            }

            if(hovered)
            {
                DrawFrameHistoryTooltip(gui, in hoveredFrame, graph, hoveredBar);
            }
            }

            gui.DrawRect(graphRow.Rect.AlignBottom(1), gui.GetDebuggerColors().borderStrong);
        }
    }

    /// <summary>
    /// Left and Right arrows move one frame. PageUp or Home jumps to the oldest frame, and PageDown
    /// or End to the newest. Keys are handled only while the graph has focus and are consumed.
    /// </summary>
    private void HandleFrameHistoryKeyboardNavigation(Interactable interactable, PgSamplerHistory history)
    {
        if(!interactable.HasFocus())
        {
            return;
        }

        if(interactable.OnKeyDownWithRepeat(Key.ArrowLeft, RalnoNia.Internal.KeyPropagationSettings.EatAll))
        {
            SelectAdjacentFrame(history, -1);
        }
        if(interactable.OnKeyDownWithRepeat(Key.ArrowRight, RalnoNia.Internal.KeyPropagationSettings.EatAll))
        {
            SelectAdjacentFrame(history, 1);
        }
        if(interactable.OnKeyDownWithRepeat(Key.PageUp, RalnoNia.Internal.KeyPropagationSettings.EatAll) || interactable.OnKeyDown(Key.Home, RalnoNia.Internal.KeyPropagationSettings.EatAll))
        {
            SelectFrameByChronologicalIndex(history, 0);
        }
        if(interactable.OnKeyDownWithRepeat(Key.PageDown, RalnoNia.Internal.KeyPropagationSettings.EatAll) || interactable.OnKeyDown(Key.End, RalnoNia.Internal.KeyPropagationSettings.EatAll))
        {
            SelectFrameByChronologicalIndex(history, history.GetFrameCount() - 1);
        }
    }

    /// <summary>
    /// Steps from the current chronological index and clamps at both ends, so Left on the oldest
    /// frame stays there.
    /// </summary>
    private void SelectAdjacentFrame(PgSamplerHistory history, int direction)
    {
        if(!history.IsAllocated() || history.GetFrameCount() <= 0 || direction == 0)
        {
            return;
        }
        int target = PgMath.Clamp(GetSelectedChronologicalFrameIndex(history) + direction, 0, history.GetFrameCount() - 1);
        SelectFrameByChronologicalIndex(history, target);
    }

    /// <summary>
    /// Selects by oldest-first index, clamped into range; following is on only when the newest
    /// frame is chosen.
    /// </summary>
    private unsafe void SelectFrameByChronologicalIndex(PgSamplerHistory history, int index)
    {
        if(!history.IsAllocated() || history.GetFrameCount() <= 0 || SamplerPanel.DataPtr == null)
        {
            return;
        }
        index = PgMath.Clamp(index, 0, history.GetFrameCount() - 1);
        PgSamplerFrameRecord* frame = history.GetFrameFromOldest(index);
        if(frame == null)
        {
            return;
        }
        SamplerPanel.DataPtr->SelectedFrameSequence = frame->Sequence;
        SamplerPanel.DataPtr->HasSelectedFrameSequence = true;
        SamplerPanel.DataPtr->FollowLatestFrame = index == history.GetFrameCount() - 1;
    }

    /// <summary>
    /// Finds the selected frame's oldest-first index by sequence. With no selection, or a sequence
    /// no longer in history, it reports the newest index, so stepping left from there reaches the
    /// second newest.
    /// </summary>
    private unsafe int GetSelectedChronologicalFrameIndex(PgSamplerHistory history)
    {
        if(!history.IsAllocated() || SamplerPanel.DataPtr == null || !SamplerPanel.DataPtr->HasSelectedFrameSequence)
        {
            return history.GetFrameCount() - 1;
        }
        int frameCount = history.GetFrameCount();
        for(int index = 0; index < frameCount; index++)
        {
            PgSamplerFrameRecord* candidate = history.GetFrameFromOldest(index);
            if(candidate->Sequence == SamplerPanel.DataPtr->SelectedFrameSequence)
            {
                return index;
            }
        }
        return frameCount - 1;
    }

    /// <summary>
    /// Draws the selected frame's spans as an animated flame chart and returns its visibility from
    /// 0 to 1, which DrawProfiler trades against bottom padding. While FlameChartSamplerTransition
    /// is set, the chart keeps its old bars, ignores input and fades out. Once fully hidden, the
    /// transition is finished, so the new sampler's data appears only after the fade.
    /// </summary>
    private unsafe float DrawFlameChart(Gui gui, PgSamplerFrameView frameView)
    {
        GuiProfilerPanelData* panelData = SamplerPanel.DataPtr;
        if(panelData == null)
        {
            return 0.0f;
        }
        bool switchingSamplers = panelData->FlameChartSamplerTransition;

        if(!switchingSamplers)
        {
            UpdateFlameChartTarget(panelData, frameView);
        }
        AnimateFlameChartBars(gui, panelData);

        int depthCount = GetFlameChartDepthCount(panelData->FlameChartBars, panelData->FlameChartBarCount);
        bool targetVisible = !switchingSamplers && panelData->HasFlameChartData && depthCount > 0;
        float targetVisibility = targetVisible ? 1.0f : 0.0f;
        Animations.SmoothLerp(gui, ref panelData->FlameChartVisibility, targetVisibility, FlameChartVisibilitySpeed);
        // Visibility within 0.001 of the target snaps to it, so the exact-zero test below can end
        // a transition.
        if(PgMath.Abs(panelData->FlameChartVisibility - targetVisibility) < 0.001f)
        {
            panelData->FlameChartVisibility = targetVisibility;
        }
        float visibility = PgMath.Clamp(panelData->FlameChartVisibility, 0.0f, 1.0f);
        if(switchingSamplers && visibility <= 0.0f)
        {
            SamplerPanel.FinishFlameChartSamplerTransition();
            return 0.0f;
        }
        if(panelData->FlameChartBarCount <= 0 || visibility <= 0.0f)
        {
            return visibility;
        }

        float contentHeight = depthCount * 22.0f + PgMath.Max(0, depthCount - 1) * 0.0f;
        // The row height blends from 0 to its fitted height by visibility, so the chart grows and
        // shrinks with the fade.
        LayoutNode chartRow = LayoutNodeExtensions.LerpHeight(LayoutNodeExtensions.Node(gui, Size.Expand(), 0.0f), Size.Fit, visibility);
        using(LayoutNodeExtensions.Enter(chartRow))
        {
            gui.SetClipRect(chartRow.Rect, false);
            gui.SetOpacity(visibility);
            if(switchingSamplers)
            {
                gui.SetGuiDisabled();
            }

            using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.PaddingY(LayoutNodeExtensions.FlowY(LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Fit)), 8.0f)))
            {
                // At least one tick, so the grid math never divides by zero.
                long totalTicks = PgMath.Max(1L, panelData->FlameChartTimelineDurationTicks);
                LayoutNode viewportNode = LayoutNodeExtensions.Node(gui, Size.Expand(), contentHeight);
                // Input is ignored during a sampler transition, but the clamp below still runs, so
                // a resized viewport cannot leave the scroll beyond the content.
                if(!switchingSamplers)
                {
                    HandleFlameChartViewportInput(gui, panelData, viewportNode.Rect);
                }
                ClampFlameChartViewport(panelData, viewportNode.Rect.Width);

                using(LayoutNodeExtensions.Enter(viewportNode))
                {
                    using(gui.EnterStateScope())
                    {
                        gui.SetClipRect(viewportNode.Rect, false);
                        DrawFlameChartRows(gui, viewportNode.Rect, depthCount);
                        DrawFlameChartGrid(gui, viewportNode.Rect, totalTicks, panelData->FlameChartZoom, panelData->FlameChartScrollOffset);
                        DrawFlameChartBars(gui, panelData->FlameChartBars, panelData->FlameChartBarCount, viewportNode.Rect, panelData->FlameChartZoom, panelData->FlameChartScrollOffset, panelData->FlameChartFrameDurationTicks, panelData->FlameChartFrameHasDuration);
                    }
                }

                // A positive dropped count from BuildSampleBars shows as a warning badge in the
                // top right.
                if(panelData->FlameChartDroppedSampleCount > 0)
                {
                    using(LayoutNodeExtensions.Enter(LayoutNodeExtensions.ContentAlignY(LayoutNodeExtensions.PaddingX(LayoutNodeExtensions.MarginTop(LayoutNodeExtensions.MarginRight(LayoutNodeExtensions.PositionRelativeToParent(LayoutNodeExtensions.Node(gui, Size.Fit, 18.0f), 1, 0, 1, 0), 10.0f), 8.0f), 6.0f), 0.5f)))
                    {
                        gui.DrawSdBackgroundRect(3.0f)
                            .SolidColor(gui.GetDebuggerColors().warning.WithAlpha(0.16f))
                            .Stroke(gui.GetDebuggerColors().warning.WithAlpha(0.45f), 1.0f);
                        gui.SetTextSize(10.0f);
                        gui.SetTextColor(gui.GetDebuggerColors().warning);
                        gui.DrawText($"{panelData->FlameChartDroppedSampleCount} spans hidden");
                    }
                }
            }
        }
        return visibility;
    }

    /// <summary>
    /// Retargets the animated bars when the selected frame changes, and does nothing for the same
    /// frame. Every current bar is first marked as leaving. Bars matching a new span by stable id,
    /// depth and name are retargeted, and unmatched spans get new bars. On a chart that already
    /// shows bars, new ones start collapsed at their begin and transparent, so they grow in; on an
    /// empty chart they appear at full size.
    /// </summary>
    private static unsafe void UpdateFlameChartTarget(GuiProfilerPanelData* panelData, PgSamplerFrameView frameView)
    {
        if(frameView.Frame == null)
        {
            return;
        }
        if(panelData->HasFlameChartFrameSequence && panelData->FlameChartFrameSequence == frameView.Frame->Sequence)
        {
            return;
        }

        PgSamplerSampleBarBuildResult written = PgSamplerViewData.BuildSampleBars(frameView, panelData->FlameChartTargetBars);
        // A frame counts as chart data only with a timeline range and at least two spans of
        // positive length. Otherwise every bar fades out and the duration fields keep their old
        // values.
        bool hasTargetData = frameView.HasTimelineRange && frameView.TimelineDurationTicks > 0 && GetFlameChartTimelineSpanCount(panelData->FlameChartTargetBars, written.WrittenCount) >= 2;
        panelData->FlameChartFrameSequence = frameView.Frame->Sequence;
        panelData->HasFlameChartFrameSequence = true;
        panelData->FlameChartDroppedSampleCount = written.DroppedSampleCount;
        panelData->HasFlameChartData = hasTargetData;
        for(int retiredBarIndex = 0; retiredBarIndex < panelData->FlameChartBarCount; retiredBarIndex++)
        {
            panelData->FlameChartBars[retiredBarIndex].HasTarget = false;
        }
        if(!hasTargetData)
        {
            return;
        }

        panelData->FlameChartTimelineDurationTicks = frameView.TimelineDurationTicks;
        panelData->FlameChartFrameDurationTicks = frameView.Frame->DurationTicks;
        panelData->FlameChartFrameHasDuration = frameView.Frame->HasDuration;

        for(int spanIndex = 0; spanIndex < written.WrittenCount; spanIndex++)
        {
            ref PgSamplerSampleBar targetSpan = ref panelData->FlameChartTargetBars[spanIndex];
            int activeSpanIndex = FindFlameChartBar(panelData->FlameChartBars, panelData->FlameChartBarCount, in targetSpan);
            if(activeSpanIndex >= 0)
            {
                SetFlameChartBarTarget(ref panelData->FlameChartBars[activeSpanIndex], in targetSpan, frameView.TimelineDurationTicks);
            }
        }

        bool hadAnimatedBars = panelData->FlameChartBarCount > 0;
        for(int targetIndex = 0; targetIndex < written.WrittenCount; targetIndex++)
        {
            ref PgSamplerSampleBar targetSpan = ref panelData->FlameChartTargetBars[targetIndex];
            if(FindTargetedFlameChartBar(panelData->FlameChartBars, panelData->FlameChartBarCount, in targetSpan) >= 0)
            {
                continue;
            }
            // When the buffer is full, this can reuse the slot of a bar that is fading out.
            int slot = FindFlameChartBarSlot(panelData);
            ref GuiProfilerFlameChartBar incomingBar = ref panelData->FlameChartBars[slot];
            float begin = NormalizeFlameChartTick(targetSpan.BeginOffsetTicks, frameView.TimelineDurationTicks);
            float end = NormalizeFlameChartTick(targetSpan.EndOffsetTicks, frameView.TimelineDurationTicks);
            incomingBar = new GuiProfilerFlameChartBar
            {
                Sample = targetSpan,
                Begin = begin,
                End = hadAnimatedBars ? begin : end,
                Depth = targetSpan.Depth,
                TargetBegin = begin,
                TargetEnd = end,
                TargetDepth = targetSpan.Depth,
                Opacity = hadAnimatedBars ? 0.0f : 1.0f,
                HasTarget = true,
            };
        }
    }

    /// <summary>
    /// Matches a bar by StableId, depth and name whether or not it has a target, so a bar that is
    /// fading out can be revived.
    /// </summary>
    private static int FindFlameChartBar(View<GuiProfilerFlameChartBar> bars, int count, in PgSamplerSampleBar target)
    {
        count = PgMath.Min(count, (int)bars.Count);
        for(int i = 0; i < count; i++)
        {
            ref GuiProfilerFlameChartBar bar = ref bars[i];
            if(bar.Sample.StableId == target.StableId && bar.Sample.Depth == target.Depth && bar.Sample.Name.ContentEquals(in target.Name))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Same match, but only among bars that have a target; it tells which target spans already got
    /// a bar during retargeting.
    /// </summary>
    private static int FindTargetedFlameChartBar(View<GuiProfilerFlameChartBar> bars, int count, in PgSamplerSampleBar target)
    {
        count = PgMath.Min(count, (int)bars.Count);
        for(int i = 0; i < count; i++)
        {
            ref GuiProfilerFlameChartBar bar = ref bars[i];
            if(bar.HasTarget && bar.Sample.StableId == target.StableId && bar.Sample.Depth == target.Depth && bar.Sample.Name.ContentEquals(in target.Name))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Appends while the buffer has room. When it is full, reuses the fading bar with the lowest
    /// opacity, and with no fading bar overwrites slot 0.
    /// </summary>
    private static unsafe int FindFlameChartBarSlot(GuiProfilerPanelData* panelData)
    {
        if(panelData->FlameChartBarCount < panelData->FlameChartBars.Count)
        {
            return panelData->FlameChartBarCount++;
        }

        int dyingSlot = -1;
        float lowestDyingOpacity = float.MaxValue;
        for(int i = 0; i < panelData->FlameChartBarCount; i++)
        {
            ref GuiProfilerFlameChartBar existingBar = ref panelData->FlameChartBars[i];
            if(!existingBar.HasTarget && existingBar.Opacity < lowestDyingOpacity)
            {
                dyingSlot = i;
                lowestDyingOpacity = existingBar.Opacity;
            }
        }
        return dyingSlot >= 0 ? dyingSlot : 0;
    }

    /// <summary>
    /// Updates a bar's span and targets but leaves its current Begin, End and Depth as the
    /// animation's starting point.
    /// </summary>
    private static void SetFlameChartBarTarget(ref GuiProfilerFlameChartBar bar, in PgSamplerSampleBar target, long timelineDurationTicks)
    {
        bar.Sample = target;
        bar.TargetBegin = NormalizeFlameChartTick(target.BeginOffsetTicks, timelineDurationTicks);
        bar.TargetEnd = NormalizeFlameChartTick(target.EndOffsetTicks, timelineDurationTicks);
        bar.TargetDepth = target.Depth;
        bar.HasTarget = true;
    }

    /// <summary>
    /// Maps a tick offset to 0..1 of the timeline, clamped. Example: 250 of 1000 ticks gives 0.25;
    /// a non-positive duration gives 0.
    /// </summary>
    private static float NormalizeFlameChartTick(long tick, long timelineDurationTicks)
    {
        if(timelineDurationTicks <= 0)
        {
            return 0.0f;
        }
        return PgMath.Clamp((float)((double)tick / timelineDurationTicks), 0.0f, 1.0f);
    }

    /// <summary>
    /// Moves each bar toward its targets and compacts the array in place. Bars with a target, or
    /// with opacity still above 0.001, are kept. Leaving bars collapse toward their begin while
    /// fading out. Each bar is read, updated and written back at the next kept index, so order is
    /// preserved.
    /// </summary>
    private static unsafe void AnimateFlameChartBars(Gui gui, GuiProfilerPanelData* panelData)
    {
        int activeCount = 0;
        int barCount = PgMath.Min(panelData->FlameChartBarCount, (int)panelData->FlameChartBars.Count);
        for(int i = 0; i < barCount; i++)
        {
            GuiProfilerFlameChartBar bar = panelData->FlameChartBars[i];
            float targetOpacity = bar.HasTarget ? 1.0f : 0.0f;
            if(!bar.HasTarget)
            {
                bar.TargetBegin = bar.Begin;
                bar.TargetEnd = bar.Begin;
                bar.TargetDepth = bar.Depth;
            }

            Animations.SmoothLerp(gui, ref bar.Begin, bar.TargetBegin, FlameChartBarAnimationSpeed);
            Animations.SmoothLerp(gui, ref bar.End, bar.TargetEnd, FlameChartBarAnimationSpeed);
            Animations.SmoothLerp(gui, ref bar.Depth, bar.TargetDepth, FlameChartBarAnimationSpeed);
            Animations.SmoothLerp(gui, ref bar.Opacity, targetOpacity, FlameChartBarAnimationSpeed);
            if(bar.HasTarget || bar.Opacity > 0.001f)
            {
                panelData->FlameChartBars[activeCount++] = bar;
            }
        }
        panelData->FlameChartBarCount = activeCount;
    }

    /// <summary>
    /// Upper limit for the frame-history scale: the largest of the current scale,
    /// FrameHistoryMinimumMaxScaleMs and 1.22 times the longest shown frame. Example: a 10 ms worst
    /// frame gives 12.2 ms unless one of the other terms is larger. Because the current scale is
    /// included, a scale already above the other terms is never pulled down here.
    /// </summary>
    private static float GetFrameHistoryMaximumScaleMs(View<PgSamplerTimelineFrame> frames, int frameCount, float currentScaleMs)
    {
        float maximumVisibleMs = 0.0f;

        for(int i = 0; i < frameCount; i++)
        {
            ref PgSamplerTimelineFrame frame = ref frames[i];
            if(!frame.HasDuration)
            {
                continue;
            }
            maximumVisibleMs = PgMath.Max(maximumVisibleMs, (float)PgSamplerHistory.TicksToMilliseconds(frame.DurationTicks));
        }

        return PgMath.Max(currentScaleMs, PgMath.Max(FrameHistoryMinimumMaxScaleMs, maximumVisibleMs * 1.22f));
    }

    /// <summary>
    /// Scrolling divides the scale by 1.22 per unit: one unit up turns 8 ms into about 6.56 ms, and
    /// one unit down into 9.76 ms. The result is clamped between FrameHistoryMinScaleMs and the
    /// maximum. The vertical component is used when present, else the horizontal one. Raw wheel
    /// input is read while hovering when the interactable reported none.
    /// </summary>
    private static unsafe void HandleFrameHistoryScaleInput(Gui gui, Interactable interactable, GuiProfilerPanelData* panelData, float maximumScaleMs)
    {
        if(panelData == null)
        {
            return;
        }

        bool scrolled = interactable.OnScrollXY(out Vector2 scroll);
        if(!scrolled && interactable.OnHover())
        {
            scroll = gui.Input.Devices.Mouse.ScrollDelta;
            scrolled = scroll != Vector2.Zero;
        }
        if(!scrolled)
        {
            return;
        }

        float scaleDelta = PgMath.Abs(scroll.Y) > 0.001f ? scroll.Y : scroll.X;
        if(PgMath.Abs(scaleDelta) <= 0.001f)
        {
            return;
        }

        float factor = PgMath.Pow(1.22f, scaleDelta);
        panelData->FrameHistoryScaleMs = PgMath.Clamp(panelData->FrameHistoryScaleMs / factor, FrameHistoryMinScaleMs, maximumScaleMs);
    }

    /// <summary>
    /// Ctrl with the wheel zooms around the pointer. Without Ctrl, wheel input moves the scroll
    /// target 54 px per unit. Middle-drag, or Shift with left-drag, pans by the mouse's horizontal
    /// movement. Panning changes only the target offset; the shown offset eases toward it.
    /// </summary>
    private static unsafe void HandleFlameChartViewportInput(Gui gui, GuiProfilerPanelData* panelData, PgRect viewport)
    {
        // A plain wheel pans through excess timeline detail.
        if(panelData == null || viewport.Width <= 1.0f || viewport.Height <= 1.0f)
        {
            return;
        }

        Interactable profilerInteractable = gui.GetInteractable(viewport).IgnorePropagation().MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        bool horizontalModifier = gui.Input.OnKeyHold(Key.LeftControl) || gui.Input.OnKeyHold(Key.RightControl);
        bool middlePanModifier = gui.Input.OnKeyHold(Key.LeftShift) || gui.Input.OnKeyHold(Key.RightShift);

        bool zoomGesture = profilerInteractable.OnScrollXY(out Vector2 scroll);
        if(!zoomGesture && profilerInteractable.OnHover())
        {
            scroll = gui.Input.Devices.Mouse.ScrollDelta;
            zoomGesture = scroll != Vector2.Zero;
        }
        if(zoomGesture)
        {
            if(horizontalModifier)
            {
                float scaleDelta = PgMath.Abs(scroll.Y) > 0.001f ? scroll.Y : scroll.X;
                if(PgMath.Abs(scaleDelta) > 0.001f)
                {
                    float factor = PgMath.Pow(1.22f, scaleDelta);
                    ZoomFlameChartAt(panelData, viewport, gui.Input.MousePosition.X, factor);
                }
            }
            else
            {
                // Most desktop wheels provide only Y, but direct X input still scrolls an already zoomed timeline.
                float panDelta = PgMath.Abs(scroll.X) > 0.001f ? scroll.X : -scroll.Y;
                if(PgMath.Abs(panDelta) > 0.001f)
                {
                    panelData->FlameChartTargetScrollOffset += panDelta * 54.0f;
                }
            }
        }
        bool panDrag = profilerInteractable.OnDrag(MouseButtons.Middle);
        if(middlePanModifier && profilerInteractable.OnDrag(MouseButtons.Left))
        {
            panDrag = true;
        }
        if(panDrag && PgMath.Abs(gui.Input.MouseDelta.X) > 0.001f)
        {
            panelData->FlameChartTargetScrollOffset -= gui.Input.MouseDelta.X;
        }

        // The shown offset covers 32% of the remaining distance each call and snaps within 0.35
        // px. Example: from 0 toward 100 it goes to 32, then 53.76, and so on.
        panelData->FlameChartScrollOffset = panelData->FlameChartScrollOffset + (panelData->FlameChartTargetScrollOffset - panelData->FlameChartScrollOffset) * 0.32f;
        if(PgMath.Abs(panelData->FlameChartScrollOffset - panelData->FlameChartTargetScrollOffset) < 0.35f)
        {
            panelData->FlameChartScrollOffset = panelData->FlameChartTargetScrollOffset;
        }
    }

    /// <summary>
    /// Zoom is clamped to 1..FlameChartMaxZoom, and a change under 0.001 is ignored. Example: a 500
    /// px viewport at zoom 1, pointer 250 px in, no scroll, factor 1.22. The anchor is 0.5, the new
    /// content width 610 px, and the new scroll 305 - 250 = 55 px. Both shown and target scroll are
    /// set, so the zoom jump does not ease.
    /// </summary>
    private static unsafe void ZoomFlameChartAt(GuiProfilerPanelData* panelData, PgRect viewport, float screenX, float factor)
    {
        if(panelData == null || viewport.Width <= 1.0f)
        {
            return;
        }

        // Keep the timestamp under the pointer fixed while the full timeline widens around that anchor.
        float oldZoom = PgMath.Clamp(panelData->FlameChartZoom <= 0.0f ? 1.0f : panelData->FlameChartZoom, 1.0f, FlameChartMaxZoom);
        float newZoom = PgMath.Clamp(oldZoom * factor, 1.0f, FlameChartMaxZoom);
        if(PgMath.Abs(newZoom - oldZoom) < 0.001f)
        {
            return;
        }

        float oldWidth = PgMath.Max(1.0f, viewport.Width * oldZoom);
        float localX = PgMath.Clamp(screenX - viewport.Left, 0.0f, viewport.Width);
        float anchor = PgMath.Clamp(PgMath.Clamp(localX + panelData->FlameChartScrollOffset, 0.0f, oldWidth) / oldWidth, 0.0f, 1.0f);
        float newWidth = PgMath.Max(1.0f, viewport.Width * newZoom);
        panelData->FlameChartZoom = newZoom;
        float updatedScroll = anchor * newWidth - localX;
        panelData->FlameChartScrollOffset = updatedScroll;
        panelData->FlameChartTargetScrollOffset = updatedScroll;
    }

    /// <summary>
    /// Keeps zoom in 1..FlameChartMaxZoom, treating non-positive as 1, and keeps scroll within the
    /// extra content width. Example: a 500 px viewport at zoom 2 allows scroll from 0 to 500.
    /// </summary>
    private static unsafe void ClampFlameChartViewport(GuiProfilerPanelData* panelData, float viewportWidth)
    {
        if(panelData == null)
        {
            return;
        }

        panelData->FlameChartZoom = PgMath.Clamp(panelData->FlameChartZoom <= 0.0f ? 1.0f : panelData->FlameChartZoom, 1.0f, FlameChartMaxZoom);
        float maximumScroll = PgMath.Max(0.0f, viewportWidth * panelData->FlameChartZoom - viewportWidth);
        panelData->FlameChartScrollOffset = PgMath.Clamp(panelData->FlameChartScrollOffset, 0.0f, maximumScroll);
        panelData->FlameChartTargetScrollOffset = PgMath.Clamp(panelData->FlameChartTargetScrollOffset, 0.0f, maximumScroll);
    }

    /// <summary>
    /// Counts spans placed on the timeline with a positive length.
    /// </summary>
    private static int GetFlameChartTimelineSpanCount(View<PgSamplerSampleBar> spans, int spanCount)
    {
        int result = 0;
        spanCount = PgMath.Min(spanCount, (int)spans.Count);
        for(int i = 0; i < spanCount; i++)
        {
            ref PgSamplerSampleBar span = ref spans[i];
            if(span.HasTimelinePosition && span.EndOffsetTicks > span.BeginOffsetTicks)
            {
                result++;
            }
        }
        return result;
    }

    /// <summary>
    /// Number of rows the chart needs: one more than the deepest visible bar. It takes the deeper
    /// of current and target depth and rounds up, so a bar animating from depth 1.4 toward 2
    /// already reserves row 2 and a count of 3. Bars at or below 0.001 opacity are ignored.
    /// </summary>
    private static int GetFlameChartDepthCount(View<GuiProfilerFlameChartBar> bars, int barCount)
    {
        int depthCount = 0;
        barCount = PgMath.Min(barCount, (int)bars.Count);
        for(int i = 0; i < barCount; i++)
        {
            ref GuiProfilerFlameChartBar visibleBar = ref bars[i];
            if(!visibleBar.Sample.HasTimelinePosition || visibleBar.Opacity <= 0.001f)
            {
                continue;
            }
            int lowerVisibleRow = PgMath.Max(0, (int)PgMath.Ceiling(PgMath.Max(visibleBar.Depth, visibleBar.TargetDepth)));
            depthCount = PgMath.Max(depthCount, lowerVisibleRow + 1);
        }
        return depthCount;
    }

    /// <summary>
    /// Separator lines every 22 px, at least one per depth and enough to fill the height, stopping
    /// once past the bottom.
    /// </summary>
    private static void DrawFlameChartRows(Gui gui, PgRect graph, int depthCount)
    {
        if(graph.Width <= 1.0f || graph.Height <= 1.0f)
        {
            return;
        }

        int lineCount = PgMath.Max(depthCount, (int)PgMath.Ceiling(graph.Height / 22.0f));
        for(int i = 0; i < lineCount; i++)
        {
            float y = graph.Top + i * 22.0f;
            if(y > graph.Bottom)
            {
                break;
            }
            gui.DrawRect(new PgRect(graph.Left, y + 22.0f, graph.Width, 1.0f), gui.GetDebuggerColors().borderStrong.WithAlpha(0.12f));
        }
    }

    /// <summary>
    /// Vertical time grid for the zoomed, scrolled chart. The major interval is rounded to a 1, 2
    /// or 5 multiple of a power of ten near 92 px, and minor lines subdivide it. Lines are drawn
    /// only between the visible start and end times. Example: 92 px covering 0.23 ms gives 0.2 ms
    /// majors split into 4 minors of 0.05 ms.
    /// </summary>
    private static void DrawFlameChartGrid(Gui gui, PgRect graph, long totalTicks, float zoom, float scrollOffset)
    {
        if(graph.Width <= 1.0f || graph.Height <= 1.0f || totalTicks <= 0)
        {
            return;
        }

        double durationMs = PgMath.Max(1e-06, PgSamplerHistory.TicksToMilliseconds(totalTicks));
        float contentWidth = PgMath.Max(1.0f, graph.Width * PgMath.Max(1.0f, zoom));
        double pixelsPerMs = contentWidth / durationMs;
        double majorInterval = GetFlameChartNiceInterval(92.0 / PgMath.Max(1e-06, pixelsPerMs), out int minorSubdivisions);
        double minorInterval = majorInterval / PgMath.Max(1, minorSubdivisions);
        double firstMs = PixelXToFlameChartMs(graph.Left, graph.Left, contentWidth, scrollOffset, durationMs);
        double lastMs = PixelXToFlameChartMs(graph.Right, graph.Left, contentWidth, scrollOffset, durationMs);
        double start = PgMath.Floor(firstMs / minorInterval) * minorInterval;
        for(double ms = start; ms <= lastMs + minorInterval; ms += minorInterval)
        {
            if(ms < -minorInterval)
            {
                continue;
            }
            float x = FlameChartMsToPixelX(ms, graph.Left, contentWidth, scrollOffset, durationMs);
            if(x < graph.Left || x > graph.Right)
            {
                continue;
            }
            bool major = IsFlameChartMajorTick(ms, majorInterval, minorInterval);
            gui.DrawRect(new PgRect(x, graph.Top, 1.0f, graph.Height), gui.GetDebuggerColors().border.WithAlpha(major ? 0.38f : 0.18f));
        }
    }

    /// <summary>
    /// Draws each visible animated bar at its interpolated position: x is the normalized time times
    /// the zoomed width minus scroll, and y is depth at 22 px per row. Example: graph left 0, width
    /// 500, zoom 2, scroll 100 and begin 0.25 give x = 250 - 100 = 150. Bars outside the viewport
    /// are skipped. Only bars with a target and at least half opacity react to hover, which
    /// brightens and outlines them and shows a tooltip. Each bar gets its own scopes keyed by its
    /// index.
    /// </summary>
    private static void DrawFlameChartBars(Gui gui, View<GuiProfilerFlameChartBar> bars, int barCount, PgRect graph, float zoom, float scrollOffset, long frameDurationTicks, bool frameHasDuration)
    {
        barCount = PgMath.Min(barCount, (int)bars.Count);
        for(int spanIndex = 0; spanIndex < barCount; spanIndex++)
        {
            ref GuiProfilerFlameChartBar animatedBar = ref bars[spanIndex];
            ref PgSamplerSampleBar span = ref animatedBar.Sample;
            if(!span.HasTimelinePosition || animatedBar.Opacity <= 0.001f)
            {
                continue;
            }

            float contentWidth = graph.Width * zoom;
            float normalizedBegin = PgMath.Clamp(animatedBar.Begin, 0.0f, 1.0f);
            // End is clamped to at least Begin, so a collapsing bar never gets a negative width;
            // the width is then at least 1 px.
            float normalizedEnd = PgMath.Clamp(animatedBar.End, normalizedBegin, 1.0f);
            float x = graph.Left + normalizedBegin * contentWidth - scrollOffset;
            float right = graph.Left + normalizedEnd * contentWidth - scrollOffset;
            float y = graph.Top + PgMath.Max(0.0f, animatedBar.Depth) * 22.0f;
            PgRect bar = new(x, y, PgMath.Max(1.0f, right - x), 22.0f);
            if(bar.Right < graph.Left || bar.Left > graph.Right || bar.Bottom < graph.Top || bar.Top > graph.Bottom)
            {
                continue;
            }

            using var _ = gui.EnterDataScope((TagId)spanIndex);
            using var __ = gui.EnterStateScope();
            PgRect visibleBar = ClipFlameChartBarToViewport(bar, graph);
            if(visibleBar.Width <= 0.0f || visibleBar.Height <= 0.0f)
            {
                continue;
            }
            // Bar opacity multiplies the opacity already set by the chart's fade.
            gui.SetOpacity(animatedBar.Opacity * gui.State.BlendColor.A);
            Interactable spanInteractable = animatedBar.HasTarget && animatedBar.Opacity >= 0.5f ? gui.GetInteractable(visibleBar) : default;
            bool hovered = animatedBar.HasTarget && animatedBar.Opacity >= 0.5f && spanInteractable.OnHover();
            PgColor spanColor = span.Color;
            PgColor barColor = hovered ? spanColor.WithAddedBrightness(0.12f) : spanColor;
            PgRect fillBar = GetFlameChartBarFillRect(bar);
            gui.DrawRect(fillBar, barColor.WithAlpha(0.86f));
            GetFlameChartContinuationMarkers(fillBar, graph, out bool hasLeftMarker, out bool hasRightMarker);
            DrawFlameChartContinuationMarkers(gui, fillBar, graph, hasLeftMarker, hasRightMarker, barColor);
            if(hovered)
            {
                gui.DrawRect(new PgRect(visibleBar.X - 1.0f, visibleBar.Y - 1.0f, visibleBar.Width + 2.0f, visibleBar.Height + 2.0f), gui.GetDebuggerColors().textPrimary.WithAlpha(0.24f));
            }
            if(TryGetFlameChartLabelRect(fillBar, graph, hasLeftMarker, hasRightMarker, out PgRect labelRect))
            {
                DrawFlameChartText(gui, labelRect, (string)span.Name, hovered ? (PgColor)0xFFFFFFFFu : (PgColor)0xFFFFFFD8u, 10f);
            }
            if(hovered)
            {
                DrawFlameChartSpanTooltip(gui, in span, frameDurationTicks, frameHasDuration);
            }
        }
    }

    /// <summary>
    /// Intersection of bar and viewport; no overlap gives zero width or height.
    /// </summary>
    private static PgRect ClipFlameChartBarToViewport(PgRect bar, PgRect viewport)
    {
        float clippedLeft = PgMath.Max(bar.Left, viewport.Left);
        float clippedRight = PgMath.Min(bar.Right, viewport.Right);
        float clippedTop = PgMath.Max(bar.Top, viewport.Top);
        float clippedBottom = PgMath.Min(bar.Bottom, viewport.Bottom);
        return new PgRect(clippedLeft, clippedTop, PgMath.Max(0.0f, clippedRight - clippedLeft), PgMath.Max(0.0f, clippedBottom - clippedTop));
    }

    /// <summary>
    /// Insets the bar by half a pixel on each side, leaving a seam between neighbors; bars 1 px or
    /// smaller are left as they are.
    /// </summary>
    private static PgRect GetFlameChartBarFillRect(PgRect bar)
    {
        if(bar.Width <= 1.0f || bar.Height <= 1.0f)
        {
            return bar;
        }
        return bar.AddX(0.5f).AddY(0.5f).AddWidth(-1.0f).AddHeight(-1.0f);
    }

    /// <summary>
    /// Text area inside the visible part of the bar: 5 px padding on the left, 3 px on the right,
    /// plus 9 px for each continuation marker. Returns false, and the bar gets no label, when the
    /// result is not wider than FlameChartMinLabelWidth.
    /// </summary>
    private static bool TryGetFlameChartLabelRect(PgRect fillBar, PgRect viewport, bool reserveLeftMarker, bool reserveRightMarker, out PgRect labelRect)
    {
        float visibleLeft = PgMath.Max(fillBar.Left, viewport.Left);
        float visibleRight = PgMath.Min(fillBar.Right, viewport.Right);
        float left = PgMath.Max(fillBar.Left + 5.0f, visibleLeft + 5.0f + (reserveLeftMarker ? 9.0f : 0.0f));
        float right = PgMath.Min(fillBar.Right - 3.0f, visibleRight - 3.0f - (reserveRightMarker ? 9.0f : 0.0f));
        float width = right - left;
        if(width <= FlameChartMinLabelWidth)
        {
            labelRect = default;
            return false;
        }
        labelRect = new PgRect(left, fillBar.Y, width, fillBar.Height);
        return true;
    }

    /// <summary>
    /// A marker goes on each side where the bar continues past the viewport. This requires the bar
    /// to be at least 8 px tall and its visible width to fit 9 px per needed marker. Example: a bar
    /// cut on both sides with 15 px visible gets no markers.
    /// </summary>
    private static void GetFlameChartContinuationMarkers(PgRect fillBar, PgRect viewport, out bool drawLeftMarker, out bool drawRightMarker)
    {
        float visibleLeft = PgMath.Max(fillBar.Left, viewport.Left);
        float visibleWidth = PgMath.Min(fillBar.Right, viewport.Right) - visibleLeft;
        bool heightCanShowMarker = fillBar.Height >= 8.0f;
        bool leftContinues = fillBar.Left < viewport.Left;
        bool rightContinues = fillBar.Right > viewport.Right;
        float requiredWidth = (leftContinues ? 9.0f : 0.0f) + (rightContinues ? 9.0f : 0.0f);
        drawLeftMarker = heightCanShowMarker && leftContinues && visibleWidth >= requiredWidth;
        drawRightMarker = heightCanShowMarker && rightContinues && visibleWidth >= requiredWidth;
    }

    /// <summary>
    /// Draws a 2 px edge strip and a triangle pointing toward the hidden part on each cut side. The
    /// marker color uses Rec. 709 luma weights: bars brighter than 0.55 get a darker marker, the
    /// others a lighter one.
    /// </summary>
    private static void DrawFlameChartContinuationMarkers(Gui gui, PgRect fillBar, PgRect viewport, bool drawLeftMarker, bool drawRightMarker, PgColor barColor)
    {
        if(!drawLeftMarker && !drawRightMarker)
        {
            return;
        }

        float brightness = barColor.R * 0.2126f + barColor.G * 0.7152f + barColor.B * 0.0722f;
        PgColor markerEdge = barColor.WithAddedBrightness(brightness > 0.55f ? -0.18f : 0.18f);
        PgColor markerColor = markerEdge.WithAlpha(1.0f);
        float markerTop = fillBar.Top + 2.0f;
        float markerBottom = fillBar.Bottom - 2.0f;
        float markerCenterY = fillBar.Center.Y;

        if(drawLeftMarker)
        {
            float markerLeft = viewport.Left + 1.0f;
            gui.DrawRect(new PgRect(viewport.Left, fillBar.Top, 2.0f, fillBar.Height), markerColor);
            gui.DrawTriangle(new System.Numerics.Vector2(markerLeft, markerCenterY), new System.Numerics.Vector2(markerLeft + 5.0f, markerTop), new System.Numerics.Vector2(markerLeft + 5.0f, markerBottom), markerColor);
        }

        if(drawRightMarker)
        {
            float markerRight = viewport.Right - 1.0f;
            gui.DrawRect(new PgRect(viewport.Right - 2.0f, fillBar.Top, 2.0f, fillBar.Height), markerColor);
            gui.DrawTriangle(new System.Numerics.Vector2(markerRight, markerCenterY), new System.Numerics.Vector2(markerRight - 5.0f, markerBottom), new System.Numerics.Vector2(markerRight - 5.0f, markerTop), markerColor);
        }
    }

    /// <summary>
    /// Draws one line of text clipped to rect and centered vertically by its laid-out height. The
    /// wrap width is unlimited, so only the clip cuts long names.
    /// </summary>
    private static unsafe void DrawFlameChartText(Gui gui, PgRect rect, string text, PgColor color, float textSize)
    {
        if(rect.Width <= 0.0f || rect.Height <= 0.0f || string.IsNullOrEmpty(text))
        {
            return;
        }
        using var _ = gui.EnterStateScope();
        gui.SetClipRect(rect, false);
        gui.SetTextSize(textSize);
        gui.SetTextColor(color);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        TextLayoutData textData = gui.PrepareText(text, rect.Position, float.MaxValue, gui.State.TextProperties);
        float bufferHeight = textData.TextLayout->YMax;
        textData.TextBounds = new PgRect(rect.X, rect.Y + (rect.Height - bufferHeight) * 0.5f, textData.TextLayout->MaxLineWidth, bufferHeight);
        textData.IsVisible = Experimental.IsVisible(gui, textData.TextBounds);
        gui.DrawText(ref textData);
    }

    private static float FlameChartTickToPixelX(long tickOffset, float left, float viewportWidth, float zoom, float scrollOffset, long totalTicks)
    {
        float contentWidth = PgMath.Max(1.0f, viewportWidth * PgMath.Max(1.0f, zoom));
        return left + (float)((double)tickOffset / PgMath.Max(1L, totalTicks) * contentWidth) - scrollOffset;
    }

    /// <summary>
    /// Converts a pixel x to milliseconds, clamped into the content width. Example: left 0, content
    /// 1000 px, scroll 200 and duration 10 ms map x 300 to content position 500 px, which is 5 ms.
    /// </summary>
    private static double PixelXToFlameChartMs(float x, float left, float contentWidth, float scrollOffset, double durationMs)
    {
        float localX = PgMath.Clamp(x - left + scrollOffset, 0.0f, PgMath.Max(1.0f, contentWidth));
        return localX / PgMath.Max(1.0f, contentWidth) * PgMath.Max(1e-06, durationMs);
    }

    /// <summary>
    /// Inverse of PixelXToFlameChartMs, without clamping.
    /// </summary>
    private static float FlameChartMsToPixelX(double ms, float left, float contentWidth, float scrollOffset, double durationMs)
    {
        return left + (float)(ms / PgMath.Max(1e-06, durationMs) * contentWidth) - scrollOffset;
    }

    /// <summary>
    /// A minor line counts as major when it lies within 1% of a minor interval from a major
    /// multiple. The tolerance absorbs floating-point drift from adding the interval repeatedly.
    /// </summary>
    private static bool IsFlameChartMajorTick(double ms, double majorIntervalMs, double minorIntervalMs)
    {
        double nearestMajorMs = PgMath.Round(ms / majorIntervalMs) * majorIntervalMs;
        return PgMath.Abs(ms - nearestMajorMs) < minorIntervalMs * 0.01;
    }

    /// <summary>
    /// Rounds a raw interval to 1, 2, 5 or 10 times its power of ten, with 5, 4, 5 and 5 minor
    /// subdivisions. Example: 3.2 has exponent 0 and normalized value 3.2, which gives 2 with 4
    /// subdivisions and a 0.5 minor step; 8 gives 10.
    /// </summary>
    private static double GetFlameChartNiceInterval(double rawInterval, out int minorSubdivisions)
    {
        rawInterval = PgMath.Max(rawInterval, 1e-06);
        double exponent = PgMath.Floor(PgMath.Log10(rawInterval));
        double factor = PgMath.Pow(10.0, exponent);
        double normalized = rawInterval / factor;
        if(normalized <= 1.5)
        {
            minorSubdivisions = 5;
            return factor;
        }
        if(normalized <= 3.5)
        {
            minorSubdivisions = 4;
            return 2.0 * factor;
        }
        if(normalized <= 7.5)
        {
            minorSubdivisions = 5;
            return 5.0 * factor;
        }
        minorSubdivisions = 5;
        return 10.0 * factor;
    }

    /// <summary>
    /// The header shows the span's duration or 'missing'. Rows follow for frame percentage, the
    /// one-based pass when known, and non-empty flags in the warning color.
    /// </summary>
    private static void DrawFlameChartSpanTooltip(Gui gui, in PgSamplerSampleBar span, long frameDurationTicks, bool frameHasDuration)
    {
        using var tooltip = DebuggerTooltip.EnterAtPointer(gui, "profiler-flame-chart-span", (Size)ProfilerStatisticsMinWidth, new Vector2(16f, 16f), 10f, 8f, 6f, false);
        DebuggerTooltip.DrawHeader(gui, (string)span.Name, span.HasDuration ? FormatDuration(span.DurationTicks) : "missing");

        bool hasFramePercent = span.HasDuration && frameHasDuration;
        DrawFlameChartTooltipRow(gui, "Frame %", hasFramePercent ? FormatPercent(span.DurationTicks, frameDurationTicks) : "-", gui.GetDebuggerColors().textSecondary, hasFramePercent);
        if(span.PassIndex >= 0)
        {
            DrawFlameChartTooltipRow(gui, "Pass", (span.PassIndex + 1).ToString(), gui.GetDebuggerColors().textSecondary, true);
        }
        if(span.Flags != PgSamplerSampleFlags.None)
        {
            DrawFlameChartTooltipRow(gui, "Flags", span.Flags.ToString(), gui.GetDebuggerColors().warning, true);
        }
    }

    private static void DrawFlameChartTooltipRow(Gui gui, string label, string value, PgColor color, bool enabled)
    {
        DebuggerTooltip.DrawTimingRow(gui, new DebuggerTimingRowArgs
        {
            Label = label,
            Value = value,
            Percent = string.Empty,
            Color = color,
            Enabled = enabled,
        });
    }

    /// <summary>
    /// Example: 250 ticks of 1000 gives '25%', and 1 of 3 gives '33.3%'. Non-positive inputs give
    /// '0%', and anything above 999.9 shows as '&gt;999%'.
    /// </summary>
    private static string FormatPercent(long ticks, long totalTicks)
    {
        if(ticks <= 0 || totalTicks <= 0)
        {
            return "0%";
        }
        double percent = (double)ticks / totalTicks * 100.0;
        if(percent > 999.9)
        {
            return ">999%";
        }
        return $"{percent:0.#}%";
    }

    public partial struct FrameSegmentCache
    {
        /// <summary>
        /// Frees both buffers and resets the views, so a second call finds null pointers and frees
        /// nothing.
        /// </summary>
        public unsafe void Dispose(AllocationContext allocator)
        {
            if(Entries.Ptr != null)
            {
                allocator.Free(Entries.Ptr);
            }
            if(Segments.Ptr != null)
            {
                allocator.Free(Segments.Ptr);
            }
            Entries = default;
            Segments = default;
        }
    }

    /// <summary>
    /// Adds duration to the segment with the same color, or appends a new segment when there is
    /// room. When every slot holds another color, the duration is dropped. Returns the new count.
    /// Example: red 5 then red 3 gives one red segment of 8.
    /// </summary>
    private static int AddTimingSegment(Span<DebuggerTimingBarSegment> destination, int count, long duration, PgColor color)
    {
        for(int i = 0; i < count; i++)
        {
            DebuggerTimingBarSegment segment = destination[i];
            if(segment.Color == color)
            {
                destination[i] = new DebuggerTimingBarSegment(segment.Value + duration, color);
                return count;
            }
        }

        if(count < destination.Length)
        {
            destination[count++] = new DebuggerTimingBarSegment(duration, color);
        }
        return count;
    }

    /// <summary>
    /// Returns the cached exclusive-time segments for a frame. They are built on first use and
    /// reused while the same frame stays in its ring slot. Entries are indexed by the frame's slot,
    /// and each slot's segments start at slot*16 in the shared pool. When a slot lies beyond
    /// capacity, both arrays grow to the largest of slot+1, double the old count and the sampler's
    /// maximum frame count, keeping existing entries.
    /// </summary>
    private static unsafe Span<DebuggerTimingBarSegment> GetFrameSegments(ref FrameSegmentCache cache, AllocationContext allocator, PgSamplerHistory history, PgSamplerFrameView frameView, out int segmentCount)
    {
        PgSamplerFrameRecord* frame = frameView.Frame;
        int slot = frame->Slot;
        if(slot >= cache.Entries.Count)
        {
            long newCapacity = PgMath.Max(slot + 1L, PgMath.Max(cache.Entries.Count * 2L, history.DataPtr->MaxFrameCount));
            View<FrameSegmentCacheEntry> entries = allocator.AllocViewZeroed<FrameSegmentCacheEntry>(newCapacity);
            View<DebuggerTimingBarSegment> segments = allocator.AllocViewZeroed<DebuggerTimingBarSegment>(newCapacity * 16L);
            if(cache.Entries.Ptr != null)
            {
                cache.Entries.CopyTo(entries.Slice(0, cache.Entries.Count));
                cache.Segments.CopyTo(segments.Slice(0, cache.Segments.Count));
            }
            cache.Dispose(allocator);
            cache.Entries = entries;
            cache.Segments = segments;
        }

        ref FrameSegmentCacheEntry entry = ref cache.Entries[slot];
        Span<DebuggerTimingBarSegment> segmentBuffer = new(cache.Segments.Ptr + slot * 16L, FrameHistoryMaxGridTickCount);
        // Any difference in sampler, sequence, timestamps or sample range means the slot now holds
        // another frame, so its segments are rebuilt.
        if(!entry.Valid || entry.Sampler != history.DataPtr || entry.Sequence != frame->Sequence || entry.BeginTimestamp != frame->BeginTimestamp || entry.EndTimestamp != frame->EndTimestamp || entry.SampleStart != frame->SampleStart || entry.SampleCount != frame->SampleCount)
        {
            // Slots are overwritten in place by the ring buffer, so the exact frame identity owns this raw span cache.
            entry.Sampler = history.DataPtr;
            entry.Sequence = frame->Sequence;
            entry.BeginTimestamp = frame->BeginTimestamp;
            entry.EndTimestamp = frame->EndTimestamp;
            entry.SampleStart = frame->SampleStart;
            entry.SampleCount = frame->SampleCount;
            entry.SegmentCount = BuildExclusiveTimingSegments(frameView, segmentBuffer);
            entry.Valid = true;
        }

        segmentCount = entry.SegmentCount;
        return segmentBuffer;
    }

    /// <summary>
    /// Draws a frame bar as a fallback-colored base with exclusive-time segments stacked upward
    /// from the bottom, each proportional to its ticks over the frame duration. Frames without a
    /// duration or without segments get only the base. Example: a 100 px bar for a 1000-tick frame
    /// with segments of 300 and 500 ticks gets 30 px and 50 px, leaving 20 px of base at the top.
    /// The first loop counts quads so the batch can be allocated at its exact size.
    /// </summary>
    private static unsafe void DrawStackedFrameHistoryBar(Gui gui, ref FrameSegmentCache cache, AllocationContext allocator, PgSamplerHistory history, PgSamplerFrameRecord* frame, PgRect bar, PgColor fallbackColor, float alpha)
    {
        PgSamplerFrameView frameView = PgSamplerViewData.GetFrameView(history, frame);
        if(frameView.Frame == null || !frameView.Frame->HasDuration || frameView.Frame->DurationTicks <= 0)
        {
            gui.DrawRect(bar, fallbackColor.WithAlpha(fallbackColor.A * alpha));
            return;
        }

        Span<DebuggerTimingBarSegment> segments = GetFrameSegments(ref cache, allocator, history, frameView, out int segmentCount);
        if(segmentCount <= 0)
        {
            gui.DrawRect(bar, fallbackColor.WithAlpha(fallbackColor.A * alpha));
            return;
        }

        double total = PgMath.Max(1L, frameView.Frame->DurationTicks);
        int quadCount = 1;
        float cursorY = bar.Bottom;
        for(int i = 0; i < segmentCount; i++)
        {
            float segmentHeight = GetStackedSegmentHeight(in segments[i], total, bar, cursorY);
            if(segmentHeight <= 0.0f)
            {
                continue;
            }
            cursorY -= segmentHeight;
            quadCount++;
        }

        // One fixed-function batch keeps many stack segments cheap. Missing spans stay covered by the fallback base.
        UiMesh currentUiMesh = gui.CurrentUiMesh;
        Drawing.SetWhiteTexture(currentUiMesh);
        View<PgVertexQuad> quads = Drawing.AddTriangulatedQuads(currentUiMesh, quadCount);
        ref PgVertexQuad firstQuad = ref quads[0];
        firstQuad.Set(bar, fallbackColor.WithAlpha(fallbackColor.A * alpha));
        int written = 1;
        cursorY = bar.Bottom;
        for(int i = 0; i < segmentCount; i++)
        {
            DebuggerTimingBarSegment segment = segments[i];
            float segmentHeight = GetStackedSegmentHeight(in segment, total, bar, cursorY);
            if(segmentHeight <= 0.0f)
            {
                continue;
            }
            cursorY -= segmentHeight;
            ref PgVertexQuad quad = ref quads[written++];
            PgRect sub = new(bar.X, cursorY, bar.Width, segmentHeight);
            quad.Set(sub, segment.Color.WithAlpha(segment.Color.A * alpha));
        }
    }

    /// <summary>
    /// Height of one segment, limited to the room left between y and the bar top, so oversized
    /// totals cannot push segments above the bar. Non-positive values give 0 and are skipped.
    /// </summary>
    private static float GetStackedSegmentHeight(in DebuggerTimingBarSegment segment, double total, PgRect bar, float y)
    {
        if(segment.Value <= 0)
        {
            return 0.0f;
        }
        return PgMath.Min((float)(segment.Value / total) * bar.Height, y - bar.Y);
    }

    /// <summary>
    /// Highlights the hovered column, then shows the frame number, its duration or 'missing', and
    /// any non-empty frame flags as wrapped warning text.
    /// </summary>
    private static void DrawFrameHistoryTooltip(Gui gui, in PgSamplerTimelineFrame frame, PgRect graph, PgRect bar)
    {
        using DataAndStateScope tooltipScope = gui.EnterDataAndStateScope((TagId)"profiler-frame-history-tooltip", 0.18f);
        if(graph.Height > 4.0f)
        {
            gui.DrawRect(new PgRect(bar.X - 1.0f, graph.Y, bar.Width + 2.0f, graph.Height), gui.GetDebuggerColors().textPrimary.WithAlpha(0.08f));
        }
        using var tooltip = DebuggerTooltip.EnterAtPointer(gui, "profiler-frame-history", (Size)270.0f, new Vector2(16f, 16f), 10f, 8f, 6f, false);
        DebuggerTooltip.DrawHeader(gui, $"Frame #{frame.FrameIndex}", frame.HasDuration ? FormatDuration(frame.DurationTicks) : "missing");

        if(frame.Flags != PgSamplerFrameFlags.None)
        {
            gui.SetTextSize(10.0f);
            gui.SetTextColor(gui.GetDebuggerColors().warning);
            gui.SetWordWrap(WordWrap.Word);
            gui.DrawText(frame.Flags.ToString());
        }
    }

    private static void DrawUnavailable(Gui gui, string message)
    {
        DebuggerViewUi.DrawEmptyState(gui, message);
    }

    /// <summary>
    /// Color precedence: disabled without a duration, then warning when flags are set, error when a
    /// pass was requested, warning for more than one pass, and success otherwise.
    /// </summary>
    private static PgColor GetFrameColor(Gui gui, in PgSamplerTimelineFrame frame)
    {
        if(!frame.HasDuration)
        {
            return gui.GetDebuggerColors().textDisabled;
        }
        if(frame.Flags != PgSamplerFrameFlags.None)
        {
            return gui.GetDebuggerColors().warning;
        }
        if(frame.RequestPassCount > 0)
        {
            return gui.GetDebuggerColors().error;
        }
        return frame.PassCount > 1 ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().success;
    }

    private static unsafe bool SampleNameEquals(StringView name, string expected)
    {
        if(name.Encoding != TextEncoding.Utf16 || name.Bytes.Count != expected.Length * 2L)
        {
            return false;
        }
        char* actual = (char*)name.Bytes.Ptr;
        for(int i = 0; i < expected.Length; i++)
        {
            if(actual[i] != expected[i])
            {
                return false;
            }
        }
        return true;
    }

    private static string FormatDuration(long ticks)
    {
        return GuiDebuggerFormatting.DurationTicks(ticks);
    }

    /// <summary>
    /// Toolbar with the sampler selector, step buttons and input recorder toggle. The step buttons
    /// only write requests into guiControls, and 'Step all paused' is disabled when no GUI is
    /// paused. Hiding the recorder ends the whole recording session. A muted hint appears when
    /// capture is switched on but cannot run. The method ends by updating stopped-input capture, so
    /// capture follows the toolbar state on each draw.
    /// </summary>
    public unsafe void DrawToolbar(Gui gui, Gui userGui, ref DebuggerControls guiControls, ref InputDebugger inputView, bool selectedGuiPaused, int pausedGuiCount, View<PgSampler> samplers)
    {
        DrawSamplerSelector(gui, samplers);

        DrawTextButton(gui, "Step selected", false, out bool selectedClicked, "Ctrl+Right / Ctrl+L");
        if(selectedClicked)
        {
            guiControls.PauseRequest = DebuggerPauseRequest.PauseSelected;
            guiControls.StepRequest = DebuggerStepRequest.Selected;
        }

        DrawTextButton(gui, "Step all paused", false, out bool allClicked, "Ctrl+Shift+Right / Ctrl+Shift+L", pausedGuiCount > 0);
        if(allClicked)
        {
            guiControls.StepRequest = DebuggerStepRequest.AllPaused;
        }

        if(RecordingStepper != null)
        {
            DrawTextButton(gui, RecordingStepper->ShowInputRecorder ? "Hide input" : "Capture input", RecordingStepper->ShowInputRecorder, out bool inputClicked);
            if(inputClicked)
            {
                RecordingStepper->ShowInputRecorder = !RecordingStepper->ShowInputRecorder;
                if(!RecordingStepper->ShowInputRecorder)
                {
                    DisableInputRecordingSession(ref inputView);
                }
            }

            bool inputTabActive = inputView.IsPlaying || inputView.IsRecording;
            bool canEnableInputCapture = selectedGuiPaused && !inputTabActive;
            if(RecordingStepper->CaptureInputWhileStopped && !canEnableInputCapture)
            {
                gui.SetTextSize(10.0f);
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.DrawText(inputTabActive ? "input tab active" : "pause selected GUI to capture");
            }
        }
        LayoutNodeExtensions.Node(gui, Size.Expand(), Size.Expand());
        UpdateStoppedInputCapture(userGui, ref inputView, selectedGuiPaused);
    }

    /// <summary>
    /// Animates the recorder surface open and closed up to InputRecordingSurfaceExpandedHeight. The
    /// stored animation value is initialized to the current state, so the first draw does not
    /// animate, and nothing is drawn once fully closed. A stale selection is cleared first.
    /// </summary>
    private unsafe void DrawInputRecordingSurface(Gui gui, Gui userGui, ref DebuggerControls guiControls, ref InputDebugger inputView)
    {
        if(RecordingStepper == null)
        {
            return;
        }

        EnsureSelectedRecordingIsPresent(ref inputView, userGui);

        InputDebugger.InputRecording* recording = RecordingStepper->SelectedRecording;
        bool showInputRecorder = RecordingStepper->ShowInputRecorder;

        using DataScopeScope _ = gui.EnterDataScope("ProfilerInputRecordingSurface");
        ref float animation = ref gui.Storage.GetFloat(showInputRecorder ? 1.0f : 0.0f);
        Animations.SmoothLerp(gui, ref animation, showInputRecorder ? 1.0f : 0.0f, 18.0f);
        if(animation <= 0.001f)
        {
            return;
        }

        LayoutNode surface = LayoutNodeExtensions.LerpHeight(LayoutNodeExtensions.Node(gui, Size.Expand(), 0.0f), (Size)InputRecordingSurfaceExpandedHeight, animation);
        using(LayoutNodeExtensions.Enter(surface))
        using(gui.EnterStateScope())
        {
            gui.SetClipRect(surface.Rect, false);
            gui.SetOpacity(PgMath.Clamp(animation, 0.0f, 1.0f) * gui.State.BlendColor.A);
            DrawExpandedInputRecordingSurface(gui, userGui, ref guiControls, ref inputView, recording);
        }
    }

    /// <summary>
    /// Copies stepper state into the embedded timeline, lets the input debugger draw and edit it,
    /// then copies selection, playhead, event index and the capture switch back. The playback range
    /// marks the pending step's window and is hidden while recording or at the end. When the
    /// timeline has just started playing, capture is switched off and the selected GUI is paused
    /// and stepped, which starts stepping through OnPrepareFrame.
    /// </summary>
    private unsafe void DrawExpandedInputRecordingSurface(Gui gui, Gui userGui, ref DebuggerControls guiControls, ref InputDebugger inputView, InputDebugger.InputRecording* recording)
    {
        if(RecordingStepper == null)
        {
            return;
        }

        double recordingDuration = GetRecordingDisplayDurationSeconds(recording);
        // The playhead is kept non-negative but may exceed the duration.
        double playhead = PgMath.Clamp(RecordingStepper->PlayheadTimeSeconds, 0.0, PgMath.Max(recordingDuration, RecordingStepper->PlayheadTimeSeconds));
        double remainingStep = NormalizeRecordingStepSeconds(RecordingStepper->PendingStepDurationSeconds);
        // Example: a 1.0 s playhead, a 0.032 s step and a 5 s duration give a range of 1.0 to
        // 1.032 s; near the end the range stops at the duration.
        double playbackEnd = PgMath.Min(PgMath.Max(recordingDuration, playhead), playhead + remainingStep);
        int eventCount = recording == null ? 0 : (int)PgMath.Min(int.MaxValue, recording->RecordedEvents.Count);
        int currentEventIndex = PgMath.Clamp(RecordingStepper->CurrentEventIndex, 0, eventCount);
        bool recordingActive = recording != null && RecordingStepper->ActiveCaptureRecording == recording && RecordingStepper->CaptureInputWhileStopped;
        bool reachedPlaybackEnd = eventCount > 0 && currentEventIndex >= eventCount && playhead >= recordingDuration;
        if(recordingActive)
        {
            // During capture the recording's stored duration grows with the playhead.
            recording->TotalRecordingDurationSeconds = PgMath.Max(recording->TotalRecordingDurationSeconds, playhead);
        }

        RecordingStepper->EmbeddedInputTimelineState.Recording = recording;
        RecordingStepper->EmbeddedInputTimelineState.PlayheadTimeSeconds = playhead;
        RecordingStepper->EmbeddedInputTimelineState.CurrentEventIndex = currentEventIndex;
        RecordingStepper->EmbeddedInputTimelineState.PlaybackRangeStartTime = playhead;
        RecordingStepper->EmbeddedInputTimelineState.PlaybackRangeEndTime = playbackEnd;
        bool wasPlaying = RecordingStepper->EmbeddedInputTimelineState.IsPlaying;
        RecordingStepper->EmbeddedInputTimelineState.IsRecording = recordingActive;
        RecordingStepper->EmbeddedInputTimelineState.IsPlaying = !recordingActive && wasPlaying;
        RecordingStepper->EmbeddedInputTimelineState.UseInputDebuggerTransport = false;
        RecordingStepper->EmbeddedInputTimelineState.ShowSettingsPanel = true;
        RecordingStepper->EmbeddedInputTimelineState.ShowTransportControls = true;
        RecordingStepper->EmbeddedInputTimelineState.ShowPlaybackRange = !reachedPlaybackEnd && !recordingActive && playbackEnd > playhead;
        RecordingStepper->EmbeddedInputTimelineState.ShowInputLog = true;
        RecordingStepper->EmbeddedInputTimelineState.PlaybackSpeed = NormalizeEmbeddedPlaybackSpeed(RecordingStepper->EmbeddedInputTimelineState.PlaybackSpeed);

        inputView.DrawRecordingSurface(gui, userGui, ref RecordingStepper->EmbeddedInputTimelineState);

        InputDebugger.InputRecording* updatedRecording = RecordingStepper->EmbeddedInputTimelineState.Recording;
        bool updatedCapture = RecordingStepper->EmbeddedInputTimelineState.IsRecording;
        bool updatedPlaying = RecordingStepper->EmbeddedInputTimelineState.IsPlaying;
        RecordingStepper->SelectedRecording = updatedRecording;
        RecordingStepper->PlayheadTimeSeconds = RecordingStepper->EmbeddedInputTimelineState.PlayheadTimeSeconds;
        RecordingStepper->CurrentEventIndex = RecordingStepper->EmbeddedInputTimelineState.CurrentEventIndex;
        RecordingStepper->CaptureInputWhileStopped = updatedCapture;
        if(updatedCapture)
        {
            RecordingStepper->EmbeddedInputTimelineState.IsPlaying = false;
        }

        if(!wasPlaying && updatedPlaying)
        {
            RecordingStepper->CaptureInputWhileStopped = false;
            guiControls.PauseRequest = DebuggerPauseRequest.PauseSelected;
            guiControls.StepRequest = DebuggerStepRequest.Selected;
        }
    }

    /// <summary>
    /// Longest of the stored duration, the last event's time and, for the recording being captured,
    /// the wall time since capture began, so a live capture's timeline keeps growing between
    /// events.
    /// </summary>
    private unsafe double GetRecordingDisplayDurationSeconds(InputDebugger.InputRecording* recording)
    {
        if(recording == null)
        {
            return 0.0;
        }

        double duration = recording->TotalRecordingDurationSeconds;
        if(recording->RecordedEvents.Count > 0)
        {
            duration = PgMath.Max(duration, recording->RecordedEvents[recording->RecordedEvents.Count - 1].TimeOfRecordingSeconds);
        }
        if(RecordingStepper != null && RecordingStepper->ActiveCaptureRecording == recording && RecordingStepper->CaptureStartTick != 0)
        {
            double elapsedCaptureSeconds = (double)(Stopwatch.GetTimestamp() - RecordingStepper->CaptureStartTick) / Stopwatch.Frequency;
            duration = PgMath.Max(duration, elapsedCaptureSeconds);
        }
        return duration;
    }

    /// <summary>
    /// Clears a selection the input view no longer lists.
    /// </summary>
    private unsafe void EnsureSelectedRecordingIsPresent(ref InputDebugger inputView)
    {
        if(RecordingStepper == null || RecordingStepper->SelectedRecording == null)
        {
            return;
        }
        if(IsInputRecordingOwned(ref inputView, RecordingStepper->SelectedRecording))
        {
            return;
        }

        ClearSelectedRecording();
    }

    /// <summary>
    /// Stricter form: also clears a selection that belongs to another GUI, and any selection when
    /// the GUI is unallocated.
    /// </summary>
    private unsafe void EnsureSelectedRecordingIsPresent(ref InputDebugger inputView, Gui userGui)
    {
        if(RecordingStepper == null || RecordingStepper->SelectedRecording == null)
        {
            return;
        }
        if(userGui.IsAllocated && RecordingStepper->SelectedRecording->UserGui == userGui &&
           IsInputRecordingOwned(ref inputView, RecordingStepper->SelectedRecording))
        {
            return;
        }

        ClearSelectedRecording();
    }

    /// <summary>
    /// Drops the selection and resets the whole embedded timeline state, including its playing,
    /// repeat and speed settings.
    /// </summary>
    private unsafe void ClearSelectedRecording()
    {
        if(RecordingStepper == null)
        {
            return;
        }
        RecordingStepper->SelectedRecording = null;
        RecordingStepper->PlayheadTimeSeconds = 0.0;
        RecordingStepper->CurrentEventIndex = 0;
        RecordingStepper->EmbeddedInputTimelineState = default;
    }

    /// <summary>
    /// Searches the input view's recordings by pointer identity; null is never owned.
    /// </summary>
    private static unsafe bool IsInputRecordingOwned(ref InputDebugger inputView, InputDebugger.InputRecording* recording)
    {
        if(recording == null)
        {
            return false;
        }

        for(int i = 0; i < inputView.Recordings.Count; i++)
        {
            if((InputDebugger.InputRecording*)inputView.Recordings[i] == recording)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Non-finite or non-positive speeds become 1x; others are clamped between
    /// MinEmbeddedPlaybackSpeed and 10.
    /// </summary>
    private static float NormalizeEmbeddedPlaybackSpeed(float speed)
    {
        if(!float.IsFinite(speed) || speed <= 0.0f)
        {
            return 1.0f;
        }
        return PgMath.Clamp(speed, MinEmbeddedPlaybackSpeed, 10.0f);
    }

    /// <summary>
    /// Non-finite or non-positive steps become DefaultRecordingStepSeconds; others are raised to at
    /// least 1 ms.
    /// </summary>
    private static double NormalizeRecordingStepSeconds(double seconds)
    {
        if(!double.IsFinite(seconds) || seconds <= 0.0)
        {
            return DefaultRecordingStepSeconds;
        }
        return PgMath.Max(0.001, seconds);
    }

    /// <summary>
    /// Y for a value on the graph: up from the bottom by value over max of the value height, never
    /// above the top. Example: a bottom of 200, a value height of 100 and 4 of 8 ms give 150.
    /// </summary>
    public static float GetFrameHistoryValueY(in ProfilerDebugger.FrameHistoryValueYArgs args)
    {
        float baseline = GetFrameHistoryBarBottomY(args.Graph);
        float valueHeight = PgMath.Max(0.0f, args.ValueMs / PgMath.Max(0.01f, args.MaxMs)) * args.GraphValueHeight;
        return PgMath.Max(args.Graph.Top, baseline - valueHeight);
    }

    /// <summary>
    /// Bar from the baseline up to the value's y, at least MinBarHeight tall; values of 0 or less
    /// give no bar.
    /// </summary>
    public static bool TryGetFrameHistoryBarRect(in ProfilerDebugger.FrameHistoryBarRectArgs args, out PgRect bar)
    {
        bar = default;
        if(args.ValueMs <= 0.0f)
        {
            return false;
        }

        float baseline = GetFrameHistoryBarBottomY(args.Graph);
        float top = GetFrameHistoryValueY(new ProfilerDebugger.FrameHistoryValueYArgs
        {
            Graph = args.Graph,
            GraphValueHeight = args.GraphValueHeight,
            ValueMs = args.ValueMs,
            MaxMs = args.MaxMs,
        });
        float height = PgMath.Max(args.MinBarHeight, baseline - top);
        bar = new PgRect(args.X, baseline - height, args.Width, height);
        return true;
    }

    /// <summary>
    /// Grid values run from maxMs at tick 0 down to 0 at the last tick. Example: 8 ms with 5 ticks
    /// gives 8, 6, 4, 2, 0. Fewer than 2 ticks count as 2.
    /// </summary>
    public static float GetFrameHistoryGridValueMs(float maxMs, int tickIndex, int tickCount)
    {
        tickCount = PgMath.Max(2, tickCount);
        float fraction = PgMath.Clamp(tickIndex, 0, tickCount - 1) / (float)(tickCount - 1);
        return PgMath.Max(0.01f, maxMs) * (1.0f - fraction);
    }

    public static string FormatFrameHistoryScaleLabel(float ms)
    {
        return GuiDebuggerFormatting.RoundedMilliseconds(ms);
    }

    public static float GetFrameHistoryBaselineY(PgRect graph)
    {
        return graph.Bottom;
    }

    public static float GetFrameHistoryBarBottomY(PgRect graph)
    {
        return graph.Bottom;
    }

    /// <summary>
    /// The last tick is pinned to the baseline; the others go through the value mapping.
    /// </summary>
    public static float GetFrameHistoryGridLineY(in ProfilerDebugger.FrameHistoryGridLineYArgs args)
    {
        int tickCount = PgMath.Max(2, args.TickCount);
        int tickIndex = PgMath.Clamp(args.TickIndex, 0, tickCount - 1);
        if(tickIndex == tickCount - 1)
        {
            return GetFrameHistoryBaselineY(args.Graph);
        }
        float ms = GetFrameHistoryGridValueMs(args.MaxMs, tickIndex, tickCount);
        return GetFrameHistoryValueY(new ProfilerDebugger.FrameHistoryValueYArgs
        {
            Graph = args.Graph,
            GraphValueHeight = args.GraphValueHeight,
            ValueMs = ms,
            MaxMs = args.MaxMs,
        });
    }

    /// <summary>
    /// Keeps labels at least 18 px below the top and 9 px above the bottom; in graphs shorter than
    /// that, labels are centered.
    /// </summary>
    public static float GetFrameHistoryGridLabelY(PgRect graph, float y)
    {
        float minY = graph.Y + 18.0f;
        float maxY = graph.Bottom - 9.0f;
        if(maxY < minY)
        {
            return graph.Center.Y;
        }
        return PgMath.Clamp(y, minY, maxY);
    }

    /// <summary>
    /// Finds the grid line nearest to a y by linear scan; ties keep the lower index.
    /// </summary>
    public static int GetClosestFrameHistoryGridTickIndex(in ProfilerDebugger.ClosestFrameHistoryGridTickIndexArgs args)
    {
        int tickCount = PgMath.Max(2, args.TickCount);
        int closestIndex = 0;
        float closestDistance = float.MaxValue;
        for(int i = 0; i < tickCount; i++)
        {
            float lineY = GetFrameHistoryGridLineY(new ProfilerDebugger.FrameHistoryGridLineYArgs
            {
                Graph = args.Graph,
                GraphValueHeight = args.GraphValueHeight,
                MaxMs = args.MaxMs,
                TickIndex = i,
                TickCount = tickCount,
            });
            float distance = PgMath.Abs(args.Y - lineY);
            if(distance < closestDistance)
            {
                closestDistance = distance;
                closestIndex = i;
            }
        }
        return closestIndex;
    }

    /// <summary>
    /// One line per FrameHistoryGridTargetSpacing of height, plus one, clamped between 5 and
    /// FrameHistoryMaxGridTickCount.
    /// </summary>
    public static int GetFrameHistoryGridTickCount(float graphValueHeight)
    {
        return PgMath.Clamp((int)(graphValueHeight / FrameHistoryGridTargetSpacing) + 1, 5, FrameHistoryMaxGridTickCount);
    }

    /// <summary>
    /// Returns -1 when the mouse is outside the graph.
    /// </summary>
    private static int GetHoveredFrameHistoryGridTickIndex(PgRect graph, float graphValueHeight, float maxMs, int tickCount, Vector2 mouse)
    {
        if(!graph.Contains(mouse))
        {
            return -1;
        }

        return GetClosestFrameHistoryGridTickIndex(new ProfilerDebugger.ClosestFrameHistoryGridTickIndexArgs
        {
            Graph = graph,
            GraphValueHeight = graphValueHeight,
            MaxMs = maxMs,
            Y = mouse.Y,
            TickCount = tickCount,
        });
    }

    /// <summary>
    /// Draws both axis panels and every grid line except the baseline, labeled on both axes. The
    /// hovered line and its labels use the accent color.
    /// </summary>
    private static void DrawHistoryGrid(Gui gui, PgRect leftAxis, PgRect rightAxis, PgRect graph, float maxMs, int tickCount, int highlightedTickIndex)
    {
        float graphHeight = PgMath.Max(1.0f, graph.Height - 20.0f);
        DrawHistoryAxisBackground(gui, leftAxis, true);
        DrawHistoryAxisBackground(gui, rightAxis, false);
        for(int i = 0; i < tickCount; i++)
        {
            float ms = GetFrameHistoryGridValueMs(maxMs, i, tickCount);
            float lineY = GetFrameHistoryGridLineY(new ProfilerDebugger.FrameHistoryGridLineYArgs
            {
                Graph = graph,
                GraphValueHeight = graphHeight,
                MaxMs = maxMs,
                TickIndex = i,
                TickCount = tickCount,
            });
            bool baseline = i == tickCount - 1;
            bool highlightedGridLine = i == highlightedTickIndex;
            PgColor lineColor = GetFrameHistoryGridLineColor(gui, highlightedGridLine);
            if(!baseline)
            {
                DrawFrameHistoryScaleLine(gui, graph, lineY, lineColor);
                string label = FormatFrameHistoryScaleLabel(ms);
                float labelY = GetFrameHistoryGridLabelY(graph, lineY);
                gui.SetTextSize(9.0f);
                gui.SetTextColor(GetFrameHistoryGridLabelColor(gui, highlightedGridLine));
                gui.DrawTextAtPosition(label, new Vector2(leftAxis.Center.X, labelY));
                gui.DrawTextAtPosition(label, new Vector2(rightAxis.Center.X, labelY));
            }
        }
    }

    /// <summary>
    /// The border is drawn on the side facing the graph.
    /// </summary>
    private static void DrawHistoryAxisBackground(Gui gui, PgRect axis, bool left)
    {
        gui.DrawRect(axis, GetFrameHistoryAxisBackgroundColor(gui));
        float borderX = left ? axis.Right - 1.0f : axis.X;
        gui.DrawLine(new Vector2(borderX, axis.Y), new Vector2(borderX, axis.Bottom), gui.GetDebuggerColors().borderStrong.WithAlpha(0.7f), 1.0f);
    }

    private static PgColor GetFrameHistoryAxisBackgroundColor(Gui gui)
    {
        return PgColor.Lerp(gui.GetDebuggerColors().surface, gui.GetDebuggerColors().borderStrong, 0.08f);
    }

    private static void DrawFrameHistoryScaleLine(Gui gui, PgRect graph, float y, PgColor color)
    {
        gui.DrawLine(new Vector2(graph.Left, y), new Vector2(graph.Right, y), color, 1.0f);
    }

    private static PgColor GetFrameHistoryGridLineColor(Gui gui, bool highlighted)
    {
        return highlighted ? gui.GetDebuggerColors().accent.WithAlpha(0.62f) : gui.GetDebuggerColors().borderStrong.WithAlpha(0.36f);
    }

    private static PgColor GetFrameHistoryGridLabelColor(Gui gui, bool highlighted)
    {
        return highlighted ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted;
    }

    private static double TicksToMs(long ticks)
    {
        return Stopwatch.GetElapsedTime(0, ticks).TotalMilliseconds;
    }

    private static string FormatBytes(long bytes)
    {
        double value = bytes;
        string suffix = "B";
        if(PgMath.Abs(value) >= 1024.0)
        {
            value /= 1024.0;
            suffix = "KB";
        }
        if(PgMath.Abs(value) >= 1024.0)
        {
            value /= 1024.0;
            suffix = "MB";
        }
        return $"{value:0.#} {suffix}";
    }

    /// <summary>
    /// Disabled buttons are not focusable, show no hover or tooltip, and never report a click. An
    /// active button keeps its accent background when hovered.
    /// </summary>
    private static void DrawTextButton(Gui gui, string label, bool active, out bool clicked, string shortcut = null, bool enabled = true)
    {
        LayoutNode buttonNode = LayoutNodeExtensions.ContentAlign(LayoutNodeExtensions.PaddingX(LayoutNodeExtensions.Node(gui, Size.Fit, (Size)22.0f), 9.0f), 0.5f, 0.5f);
        Interactable interactable = buttonNode.GetInteractable();
        if(enabled)
        {
            interactable.MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
        }
        bool hovered = enabled && interactable.OnHover();

        using(LayoutNodeExtensions.Enter(buttonNode))
        {
            PgColor background = active ? gui.GetDebuggerColors().accentSubtle : gui.GetDebuggerColors().surface;
            if(hovered)
            {
                background = active ? gui.GetDebuggerColors().accentSubtle : gui.GetDebuggerColors().surfaceHover;
            }
            gui.DrawSdRect(buttonNode.Rect, 3.0f)
                .SolidColor(background)
                .Stroke(active ? gui.GetDebuggerColors().accent.WithAlpha(0.55f) : gui.GetDebuggerColors().borderStrong, 1.0f);
            gui.SetTextSize(10.0f);
            gui.SetTextColor(enabled ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textDisabled);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(label);
        }

        if(enabled && hovered && !string.IsNullOrEmpty(shortcut))
        {
            DebuggerShortcutHints.DrawTooltip(gui, "profiler-toolbar-" + label, buttonNode, shortcut);
        }
        clicked = enabled && interactable.OnInteract();
    }
}
