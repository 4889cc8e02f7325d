/*
 * Keeps the debugger's recording pointers valid against the owned list and the current user GUI,
 * and bridges its fields to the RecordingTimelineContext that the drawing code works on. Draw and
 * DrawToolbar share one order: normalize the selection for the user GUI, copy fields into a
 * context, draw with the context by reference, then copy it back. An edit made while drawing
 * therefore lands only if it is in the context by then. Toolbar buttons either call the transport
 * methods and resync the context, or, with UseInputDebuggerTransport off, change only the context.
 */
using System.Diagnostics;
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

// Recording ownership checks, timeline context exchange, and toolbar transport controls.
public partial struct InputDebugger
{
    /// <summary>
    /// Checks only the flags and the event count. NormalizePlaybackForRuntime also requires the
    /// pointer to be one of Recordings.
    /// </summary>
    public unsafe bool IsPlayingValidRecording()
        => IsPlaying &&
           RecordingThatsCurrentlyPlaying != null &&
           RecordingThatsCurrentlyPlaying->RecordedEvents.Count > 0;

    /// <summary>
    /// Returns true only when playback can go on; otherwise playback is torn down so callers can
    /// simply return.
    /// </summary>
    public unsafe bool NormalizePlaybackForRuntime()
    {
        if (!IsPlaying) return false;
        if (IsOwnedRecording(RecordingThatsCurrentlyPlaying) &&
            RecordingThatsCurrentlyPlaying->RecordedEvents.Count > 0)
        {
            return true;
        }

        StopInvalidPlayback();
        return false;
    }

    /// <summary>
    /// Same pattern for recording: a selection that is not owned ends the recording and clears the
    /// selection.
    /// </summary>
    public unsafe bool NormalizeRecordingForRuntime()
    {
        if (!IsRecording) return false;
        if (IsOwnedRecording(RecordingThatsCurrentlySelected)) return true;

        StopInvalidRecording();
        return false;
    }

    /// <summary>
    /// A plain pointer comparison over the list, so a recording already removed from Recordings is
    /// rejected without being dereferenced. Null is never owned.
    /// </summary>
    private unsafe bool IsOwnedRecording(InputRecording* recording)
    {
        if (recording == null) return false;
        for (int i = 0; i < Recordings.Count; i++)
        {
            if ((InputRecording*)Recordings[i] == recording) return true;
        }
        return false;
    }

    /// <summary>
    /// Matches on the recording's UserGui; an unallocated GUI never matches.
    /// </summary>
    private static unsafe bool IsRecordingForGui(
        InputRecording* recording,
        Gui userGui)
        => recording != null &&
           userGui.IsAllocated &&
           recording->UserGui == userGui;

    /// <summary>
    /// Sums over recordings made on userGui only; both outputs stay 0 for an unallocated GUI.
    /// </summary>
    private unsafe void CountRecordingsForGui(
        Gui userGui,
        out long recordingCount,
        out long eventCount)
    {
        recordingCount = 0;
        eventCount = 0;
        if (!userGui.IsAllocated) return;

        for (int i = 0; i < Recordings.Count; i++)
        {
            InputRecording* recording = Recordings[i];
            if (!IsRecordingForGui(recording, userGui)) continue;
            recordingCount++;
            eventCount += recording->RecordedEvents.Count;
        }
    }

    /// <summary>
    /// Runs at the start of every draw. Without an allocated GUI, recording and playback stop and
    /// the selection is cleared. Otherwise, playback of a recording from another GUI is stopped,
    /// and a selection from another GUI is dropped with the timeline reset.
    /// </summary>
    public unsafe void NormalizeSelectedRecordingForGui(Gui userGui)
    {
        if (!userGui.IsAllocated)
        {
            if (IsRecording) StopRecording();
            if (IsPlaying) StopPlaying();
            RecordingThatsCurrentlySelected = null;
            ResetTimelineSelection();
            return;
        }

        if (RecordingThatsCurrentlyPlaying != null &&
            !IsRecordingForGui(RecordingThatsCurrentlyPlaying, userGui))
        {
            // StopInvalidPlayback also clears the index and range, which StopPlaying would keep.
            StopInvalidPlayback();
        }

        if (RecordingThatsCurrentlySelected == null ||
            IsRecordingForGui(RecordingThatsCurrentlySelected, userGui))
        {
            return;
        }

        if (IsRecording) StopRecording();
        if (IsPlaying) StopPlaying();

        RecordingThatsCurrentlySelected = null;
        ResetTimelineSelection();
    }

    /// <summary>
    /// Resets the playhead, playback range and box selection together; zoom and scroll are left as
    /// they are.
    /// </summary>
    private void ResetTimelineSelection()
    {
        CurrentEventIndex = 0;
        TimelineState.AutoScroll = false;
        TimelineState.PlayheadTimeSeconds = 0;
        TimelineState.HasPlaybackRange = false;
        TimelineState.PlaybackRangeStartTime = 0;
        TimelineState.PlaybackRangeEndTime = 0;
        TimelineState.HasSelection = false;
        TimelineState.SelectionMinTime = 0;
        TimelineState.SelectionMaxTime = 0;
        TimelineState.SelectionMinTrack = 0;
        TimelineState.SelectionMaxTrack = 0;
    }
    /// <summary>
    /// The 100 px/s floor matches the zoom slider's minimum and the lower bound of the Ctrl+wheel
    /// clamp.
    /// </summary>
    public void Draw(
        Gui debuggerGui,
        Gui userGui)
    {
        NormalizeSelectedRecordingForGui(userGui);
        if (TimelineState.PixelsPerSecond < 100f) TimelineState.PixelsPerSecond = 100f;

        RecordingTimelineContext context = CreateTimelineContext();

        DrawRecordingSurface(debuggerGui, userGui, ref context);

        // Runs after drawing, so selection, playhead and flag changes made by the UI this frame
        // are stored back into the debugger.
        ApplyTimelineContext(context);
    }

    public void DrawToolbar(
        Gui debuggerGui,
        Gui userGui)
    {
        NormalizeSelectedRecordingForGui(userGui);
        if (TimelineState.PixelsPerSecond < 100f) TimelineState.PixelsPerSecond = 100f;

        RecordingTimelineContext context = CreateTimelineContext();

        DrawRecordingToolbar(debuggerGui, userGui, ref context);

        ApplyTimelineContext(context);
    }

    private unsafe RecordingTimelineContext CreateTimelineContext()
    {
        return new RecordingTimelineContext
        {
            Recording = RecordingThatsCurrentlySelected,
            TimelineState = TimelineState,
            PlayheadTimeSeconds = TimelineState.PlayheadTimeSeconds,
            CurrentEventIndex = CurrentEventIndex,
            PlaybackSpeed = PlaybackSpeed,
            IsRecording = IsRecording,
            IsPlaying = IsPlaying,
            UseInputDebuggerTransport = true,
            ShowPlaybackRange = TimelineState.HasPlaybackRange,
            PlaybackRangeStartTime = TimelineState.PlaybackRangeStartTime,
            PlaybackRangeEndTime = TimelineState.PlaybackRangeEndTime,
            ShowSettingsPanel = true,
            ShowInputLog = true,
            RepeatRecording = RepeatRecording,
            SkipFramesWithNoChanges = SkipFramesWithNoChanges
        };
    }

    /// <summary>
    /// TimelineState is copied whole first, and then its playhead and range fields are overwritten
    /// from the context's own copies. Those separate fields therefore win when both were changed.
    /// </summary>
    private unsafe void ApplyTimelineContext(RecordingTimelineContext context)
    {
        RecordingThatsCurrentlySelected = context.Recording;
        TimelineState = context.TimelineState;
        TimelineState.PlayheadTimeSeconds = context.PlayheadTimeSeconds;
        TimelineState.HasPlaybackRange = context.ShowPlaybackRange;
        TimelineState.PlaybackRangeStartTime = context.PlaybackRangeStartTime;
        TimelineState.PlaybackRangeEndTime = context.PlaybackRangeEndTime;
        CurrentEventIndex = context.CurrentEventIndex;
        // The slider paths only round the speed; clamping happens here.
        PlaybackSpeed = NormalizePlaybackSpeed(context.PlaybackSpeed);
        IsPlaying = context.IsPlaying;
        IsRecording = context.IsRecording;
        RepeatRecording = context.RepeatRecording;
        SkipFramesWithNoChanges = context.SkipFramesWithNoChanges;
    }

    /// <summary>
    /// Compact one-row toolbar: transport buttons, speed and zoom sliders, New and Clear, then a
    /// status text. The counts mix scopes: recordings are counted for this GUI, but events only for
    /// the selected recording.
    /// </summary>
    private unsafe void DrawRecordingToolbar(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        LayoutNode recordButtonNode = debuggerGui.Node(26f, Size.Expand());
        LayoutNode playButtonNode = debuggerGui.Node(26f, Size.Expand());
        LayoutNode repeatButtonNode = debuggerGui.Node(26f, Size.Expand());
        LayoutNode skipFramesButtonNode = debuggerGui.Node(26f, Size.Expand());
        DrawRecordingTransportButtons(
            debuggerGui,
            userGui,
            ref context,
            recordButtonNode,
            playButtonNode,
            repeatButtonNode,
            skipFramesButtonNode,
            recordRadius: 6f,
            playSize: 13f,
            repeatSize: MaxPlaybackSpeed,
            skipSize: MaxPlaybackSpeed);

        DrawToolbarSlider(debuggerGui, "Speed", ref context.PlaybackSpeed, MinPlaybackSpeed, MaxPlaybackSpeed, "0.00", "0.1", "10", roundToInteger: false);
        DrawToolbarSlider(debuggerGui, "Pixels / sec", ref context.TimelineState.PixelsPerSecond, 100f, 2000f, "0", PPSMin.ToString("0"), PPSMax.ToString("0"), roundToInteger: true);

        if (DrawMiniToolbarButton(debuggerGui, "New"))
            CreateAndSelectRecording(userGui, ref context);
        if (DrawMiniToolbarButton(debuggerGui, "Clear"))
            ClearSelectedRecording(ref context);

        debuggerGui.Node(Size.Expand(), Size.Expand());
        debuggerGui.SetTextSize(11f);
        debuggerGui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
            .textSecondary);
        CountRecordingsForGui(userGui, out long recordingCount, out long eventCount);
        long totalEventCount = context.Recording == null ? 0L : context.Recording->RecordedEvents.Count;
        debuggerGui.DrawText(
            $"{recordingCount} recording{(recordingCount == 1 ? "" : "s")}  |  {totalEventCount} events");
    }

    /// <summary>
    /// In transport mode, the buttons call ToggleRecording or TogglePlaying and then copy the
    /// debugger's fields back into the context, replacing context edits made earlier in the frame.
    /// Otherwise only the context changes, and starting to record creates a recording if none is
    /// selected and rewinds to 0. The repeat and skip flags always flip in the context only.
    /// </summary>
    private unsafe void DrawRecordingTransportButtons(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context,
        LayoutNode record,
        LayoutNode play,
        LayoutNode repeat,
        LayoutNode skipFrames,
        float recordRadius,
        float playSize,
        float repeatSize,
        float skipSize)
    {
        if (InputToolbarButton(
                debuggerGui,
                record,
                SdShape.Circle(recordRadius),
                DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui).Recording(),
                context.IsRecording))
        {
            // With no user GUI, the record button only clears the flag.
            if (!userGui.IsAllocated)
            {
                context.IsRecording = false;
            }
            else if (context.UseInputDebuggerTransport)
            {
                ToggleRecording(userGui);
                SyncInputDebuggerStateToContext(ref context);
            }
            else
            {
                context.IsRecording = !context.IsRecording;
                if (context.IsRecording)
                {
                    if (context.Recording == null)
                        context.Recording = InputRecordingUtilities.CreateAndInsertRecording(
                            Allocator, ref Recordings, userGui);
                    context.PlayheadTimeSeconds = 0;
                    context.TimelineState.PlayheadTimeSeconds = 0;
                    context.CurrentEventIndex = 0;
                    context.IsPlaying = false;
                }
            }
        }

        // Play is dimmed to 35% when the selected recording has no events. In transport mode the
        // click still reaches TogglePlaying, which refuses an empty recording.
        bool playbackAvailable = context.Recording != null &&
            context.Recording->RecordedEvents.Count > 0;
        using (debuggerGui.EnterStateScope())
        {
            if (!playbackAvailable)
                debuggerGui.SetOpacity(0.35f);

            if (InputToolbarButton(
                    debuggerGui,
                    play,
                    GuiShapes.Play(playSize),
                    DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui).success,
                    context.IsPlaying && playbackAvailable))
            {
                if (context.UseInputDebuggerTransport)
                {
                    TogglePlaying();
                    SyncInputDebuggerStateToContext(ref context);
                }
                else if (playbackAvailable)
                {
                    context.IsPlaying = !context.IsPlaying;
                    context.IsRecording = false;
                    context.TimelineState.AutoScroll = context.IsPlaying;
                    double lastTime = context.Recording->RecordedEvents[
                        context.Recording->RecordedEvents.Count - 1].TimeOfRecordingSeconds;
                    // Starting at or after the last event rewinds to 0, mirroring
                    // NormalizePlaybackStartTime in the transport path.
                    if (context.IsPlaying && context.TimelineState.PlayheadTimeSeconds >= lastTime)
                    {
                        context.TimelineState.PlayheadTimeSeconds = 0;
                        context.PlayheadTimeSeconds = 0;
                        context.CurrentEventIndex = 0;
                        context.TimelineState.PlaybackRangeStartTime = 0;
                        context.TimelineState.PlaybackRangeEndTime = 0;
                    }
                }
            }
        }
        if (InputToolbarButton(
                debuggerGui,
                repeat,
                GuiShapes.Repeat(repeatSize),
                DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui).textPrimary,
                context.RepeatRecording))
        {
            context.RepeatRecording = !context.RepeatRecording;
        }

        if (InputToolbarButton(
                debuggerGui,
                skipFrames,
                GuiShapes.StepRight(skipSize),
                DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui).textPrimary,
                context.SkipFramesWithNoChanges))
        {
            context.SkipFramesWithNoChanges = !context.SkipFramesWithNoChanges;
        }
    }

    /// <summary>
    /// In transport mode, AddAndSelectRecording also ends an active recording first. The
    /// context-only path creates and selects a recording and clears both flags in the context.
    /// </summary>
    private unsafe void CreateAndSelectRecording(
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        if (!userGui.IsAllocated) return;

        if (context.UseInputDebuggerTransport)
        {
            AddAndSelectRecording(userGui);
            SyncInputDebuggerStateToContext(ref context);
            return;
        }

        context.Recording = InputRecordingUtilities.CreateAndInsertRecording(
            Allocator, ref Recordings, userGui);
        context.PlayheadTimeSeconds = 0;
        context.TimelineState.PlayheadTimeSeconds = 0;
        context.CurrentEventIndex = 0;
        context.IsPlaying = false;
        context.IsRecording = false;
    }
}
