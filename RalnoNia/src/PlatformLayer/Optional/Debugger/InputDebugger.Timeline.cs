/*
 * Draws the debugger's recording surface: an optional sidebar with the recordings list and
 * transport controls, a timeline with a time ruler and five event tracks, and an input-log table.
 * All of them read and write a RecordingTimelineContext passed by reference. Time and horizontal
 * pixels convert through TimeToPixelX and PixelXToTime, using PixelsPerSecond and a ScrollOffset
 * that eases toward TargetScrollOffset each frame. Events are drawn per EventRange as clips on the
 * track chosen by GetTrackIndex. Box selection, breakpoints, playhead scrubbing and the delete
 * keys edit the selected recording in place.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

// Timeline and input-log rendering, selection, zoom/scroll behavior, and replay drawing.
public partial struct InputDebugger
{
    /// <summary>
    /// Draws a label and a range slider in a 245 px row and writes the result back rounded, either
    /// to whole numbers or to two decimals; a speed of 1.234 is stored as 1.23. Range limits are
    /// left to the slider, and the speed is clamped later by NormalizePlaybackSpeed.
    /// </summary>
    private static void DrawToolbarSlider(
        Gui gui,
        string label,
        ref float value,
        float min,
        float max,
        string valueFormat,
        string minText,
        string maxText,
        bool roundToInteger)
    {
        using var row = gui.Node(245f, Size.Expand())
            .FlowX()
            .Gap(6f)
            .ContentAlignY(0.5f)
            .Enter();

        using (gui.Node(64f, Size.Fit).Enter())
        {
            gui.SetTextSize(MaxPlaybackSpeed);
            gui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                .textMuted);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(label);
        }

        var slider = DebuggerSlider.Range(gui, new DebuggerSlider.RangeArgs
        {
            Value = value,
            Min = min,
            Max = max,
            ValueFormat = valueFormat,
            MinText = minText,
            MaxText = maxText
        });
        value = roundToInteger
            ? PgMath.Round(slider.Value)
            : PgMath.Round(slider.Value, 2);
    }

    /// <summary>
    /// Fit-width accent button: background and border brighten on hover, and a left click requests
    /// focus and returns true for that frame only.
    /// </summary>
    private static bool DrawMiniToolbarButton(Gui gui, string text)
    {
        using var node = gui.Node(Size.Fit, 22f)
            .PaddingX(9f)
            .ContentAlign(0.5f)
            .Enter();
        Interactable i = gui.CurrentNode.GetInteractable();
        bool hovered = i.OnHover();
        PgColor borderColor = DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .accent;
        gui.DrawSdBackgroundRect(3f)
            .SolidColor(borderColor.WithAlpha(hovered ? 0.20f : 0.12f))
            .Stroke(
                borderColor.WithAlpha(hovered ? 0.45f : 0.30f),
                1f);
        gui.SetTextSize(MaxPlaybackSpeed);
        gui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .textPrimary);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        DebuggerText.DrawSelectableText(gui, text);
        i.MakeFocusable();
        if (i.OnClick(MouseButtons.Left))
        {
            i.RequestFocus(FocusReason.Interact);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same look and click behavior as DrawMiniToolbarButton, but it expands to share the row's
    /// width and leaves word wrap unchanged. The embedded sidebar controls use it.
    /// </summary>
    private static bool MiniButton(Gui gui, string text)
    {
        using var node = gui.Node(Size.Expand(), 22f)
            .ContentAlign(0.5f)
            .Enter();
        Interactable i = gui.CurrentNode.GetInteractable();
        bool hovered = i.OnHover();
        PgColor selectionColor = DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .accent;
        gui.DrawSdBackgroundRect(3f)
            .SolidColor(selectionColor.WithAlpha(hovered ? 0.20f : 0.12f))
            .Stroke(
                selectionColor.WithAlpha(hovered ? 0.45f : 0.30f),
                1f);
        gui.SetTextSize(11f);
        gui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .textPrimary);
        DebuggerText.DrawSelectableText(gui, text);
        i.MakeFocusable();
        if (i.OnClick(MouseButtons.Left))
        {
            i.RequestFocus(FocusReason.Interact);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Copies the context's separate playhead and range fields into TimelineState before drawing,
    /// because the code below reads TimelineState, and copies the playhead back afterwards. Layout
    /// follows the flags: a settings sidebar with a splitter, a transport strip above, or the body
    /// alone.
    /// </summary>
    public unsafe void DrawRecordingSurface(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        // Same 100 px/s floor as Draw, applied to the context's copy.
        if (context.TimelineState.PixelsPerSecond < 100f) context.TimelineState.PixelsPerSecond = 100f;
        context.TimelineState.PlayheadTimeSeconds = context.PlayheadTimeSeconds;
        context.TimelineState.HasPlaybackRange = context.ShowPlaybackRange;
        context.TimelineState.PlaybackRangeStartTime = context.PlaybackRangeStartTime;
        context.TimelineState.PlaybackRangeEndTime = context.PlaybackRangeEndTime;
        context.PlaybackSpeed = NormalizePlaybackSpeed(context.PlaybackSpeed);

        debuggerGui.DrawRect(
            debuggerGui.CurrentNode.Rect,
            DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .surface);
        // With the sidebar, the node flows horizontally: sidebar, splitter, then a node that takes
        // the remaining space for the timeline and log.
        if (context.ShowSettingsPanel)
        {
            debuggerGui.CurrentNode.FlowX();
            PgRect settingsContentRect = debuggerGui.CurrentNode.Rect;
            DrawRecordingSettingsPanel(debuggerGui, userGui, ref context);
            DrawSettingsPanelSplitter(debuggerGui, settingsContentRect);

            using (debuggerGui.Node(Size.Expand(), Size.Expand()).Enter())
            {
                DrawRecordingSurfaceBody(debuggerGui, userGui, ref context);
            }
        }
        else if (context.ShowTransportControls)
        {
            debuggerGui.CurrentNode.FlowY();
            DrawRecordingTransportControls(debuggerGui, ref context);

            using (debuggerGui.Node(Size.Expand(), Size.Expand()).Enter())
            {
                DrawRecordingSurfaceBody(debuggerGui, userGui, ref context);
            }
        }
        else
        {
            DrawRecordingSurfaceBody(debuggerGui, userGui, ref context);
        }
        context.PlayheadTimeSeconds = context.TimelineState.PlayheadTimeSeconds;
        // While the debugger's own transport is playing, BeforeProcessUserGuiFrame owns
        // CurrentEventIndex. The index is recomputed from the playhead only in the other cases,
        // for example after a scrub or a deletion.
        if (!context.UseInputDebuggerTransport || !context.IsPlaying)
            context.CurrentEventIndex = InputRecordingUtilities.FindEventIndexAfterTime(
                context.Recording, context.TimelineState.PlayheadTimeSeconds);
        DrawPlaybackOverlay(debuggerGui, userGui, ref context);
    }

    /// <summary>
    /// During playback, marks the replayed cursor position with a 3 px white dot over the user GUI.
    /// It starts from the debugger GUI's base state, clips to the user GUI's rect and raises the Z
    /// index, so the dot draws above that content.
    /// </summary>
    public void DrawPlaybackOverlay(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        if (!context.IsPlaying || !userGui.IsAllocated) return;

        using (debuggerGui.EnterStateScope(debuggerGui.State.BaseState))
        {
            debuggerGui.SetClipRect(userGui.Rect, true);
            debuggerGui.SetZIndex(1000);
            debuggerGui.DrawCircle(
                userGui.Input.Devices.Mouse.Position,
                3f,
                PgColor.White);
        }
    }

    /// <summary>
    /// Inverse of ApplyTimelineContext. After a transport method has changed the debugger's fields,
    /// this refreshes the context so the rest of the frame and the final ApplyTimelineContext see
    /// the new state.
    /// </summary>
    public unsafe void SyncInputDebuggerStateToContext(ref RecordingTimelineContext context)
    {
        context.Recording = RecordingThatsCurrentlySelected;
        context.TimelineState = TimelineState;
        context.PlayheadTimeSeconds = TimelineState.PlayheadTimeSeconds;
        context.CurrentEventIndex = CurrentEventIndex;
        context.PlaybackSpeed = NormalizePlaybackSpeed(PlaybackSpeed);
        context.IsRecording = IsRecording;
        context.IsPlaying = IsPlaying;
        context.ShowPlaybackRange = TimelineState.HasPlaybackRange;
        context.PlaybackRangeStartTime = TimelineState.PlaybackRangeStartTime;
        context.PlaybackRangeEndTime = TimelineState.PlaybackRangeEndTime;
        context.RepeatRecording = RepeatRecording;
        context.SkipFramesWithNoChanges = SkipFramesWithNoChanges;
    }

    /// <summary>
    /// NaN, zero and negative speeds become 1, positive infinity becomes MaxPlaybackSpeed, and
    /// anything else is clamped to [MinPlaybackSpeed, MaxPlaybackSpeed].
    /// </summary>
    private static float NormalizePlaybackSpeed(float playbackSpeed)
    {
        if (float.IsNaN(playbackSpeed) || playbackSpeed <= 0f) return 1f;
        if (float.IsPositiveInfinity(playbackSpeed)) return MaxPlaybackSpeed;
        return PgMath.Clamp(playbackSpeed, MinPlaybackSpeed, MaxPlaybackSpeed);
    }

    /// <summary>
    /// Decides where playback starts. NaN, infinite or negative playheads, and any playhead at or
    /// after the last event, start at 0; otherwise playback resumes at the playhead. With the last
    /// event at 5.0 s, 5.0 gives 0 and 2.0 gives 2.0.
    /// </summary>
    private static double NormalizePlaybackStartTime(double playheadTimeSeconds, double lastEventTimeSeconds)
    {
        if (double.IsNaN(playheadTimeSeconds) || double.IsInfinity(playheadTimeSeconds) || playheadTimeSeconds < 0)
            return 0;

        return playheadTimeSeconds >= lastEventTimeSeconds ? 0 : playheadTimeSeconds;
    }

    /// <summary>
    /// Returns the earliest breakpoint in the half-open interval (previous, current]. Excluding the
    /// start lets playback resume from a breakpoint it stopped on without stopping again. The list
    /// is scanned in full rather than assumed sorted. With previous 1.0, current 1.5 and
    /// breakpoints 1.0, 1.4 and 1.2, the 1.0 is excluded and 1.2 is returned. A playhead that did
    /// not advance finds nothing.
    /// </summary>
    private static unsafe bool TryFindFirstCrossedBreakpoint(
        InputRecording* recording,
        double previousPlayheadTimeSeconds,
        double currentPlayheadTimeSeconds,
        out double breakpointTimeSeconds)
    {
        breakpointTimeSeconds = 0;
        if (recording == null || currentPlayheadTimeSeconds <= previousPlayheadTimeSeconds)
            return false;

        bool found = false;
        double earliestBreakpointTimeSeconds = currentPlayheadTimeSeconds;
        for (long i = 0; i < recording->Breakpoints.Count; i++)
        {
            double candidate = recording->Breakpoints[i];
            // NaN or infinite breakpoints are skipped so the range comparisons below stay
            // meaningful.
            if (double.IsNaN(candidate) || double.IsInfinity(candidate)) continue;
            if (candidate <= previousPlayheadTimeSeconds || candidate > currentPlayheadTimeSeconds) continue;
            if (!found || candidate < earliestBreakpointTimeSeconds)
            {
                earliestBreakpointTimeSeconds = candidate;
                found = true;
            }
        }

        if (!found) return false;
        breakpointTimeSeconds = earliestBreakpointTimeSeconds;
        return true;
    }

    /// <summary>
    /// With the input log, the node flows horizontally as timeline, splitter, then log panel;
    /// without it, the timeline fills the node alone. A zero or negative log width falls back to
    /// 300 px.
    /// </summary>
    public void DrawRecordingSurfaceBody(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        if (context.ShowInputLog)
        {
            if (InputLogPanelWidth <= 0f) InputLogPanelWidth = 300f;
            debuggerGui.CurrentNode.FlowX();
            PgRect surfaceRect = debuggerGui.CurrentNode.Rect;

            DrawTimelineTracks(debuggerGui, userGui, ref context);

            DrawInputLogSplitter(debuggerGui, surfaceRect);
            DrawInputLogPanel(debuggerGui, ref context);
        }
        else
        {
            debuggerGui.CurrentNode.FlowY();
            DrawTimelineTracks(debuggerGui, userGui, ref context);
        }
    }

    /// <summary>
    /// Play, repeat and skip strip that changes only the context; it never calls StartPlaying or
    /// StopPlaying. Starting at or after the last event rewinds the playhead, index and range
    /// bounds to 0. Play is dimmed to 35% when the recording has no events.
    /// </summary>
    public unsafe void DrawRecordingTransportControls(
        Gui debuggerGui,
        ref RecordingTimelineContext context)
    {
        LayoutNode root = debuggerGui.Node(Size.Expand(), 35f)
            .HorizontalLayout()
            .ContentAlignX(0.5f)
            .Gap(MaxPlaybackSpeed);

        using (root.Enter())
        {
            debuggerGui.DrawRect(root.Rect, DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .surface);

            LayoutNode playButtonNode = debuggerGui.Node()
                .Width(Size.Ratio(1f))
                .Height(Size.Expand());
            LayoutNode repeatButtonNode = debuggerGui.Node()
                .Width(Size.Ratio(1f))
                .Height(Size.Expand());
            LayoutNode skipIdleButtonNode = debuggerGui.Node()
                .Width(Size.Ratio(1f))
                .Height(Size.Expand());

            bool playbackAvailable = context.Recording != null &&
                context.Recording->RecordedEvents.Count > 0;
            using (debuggerGui.EnterStateScope())
            {
                if (!playbackAvailable)
                    debuggerGui.SetOpacity(0.35f);

                if (InputToolbarButton(
                        debuggerGui,
                        playButtonNode,
                        GuiShapes.Play(14f),
                        DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui).success,
                        context.IsPlaying && playbackAvailable))
                {
                    if (playbackAvailable)
                    {
                        context.IsPlaying = !context.IsPlaying;
                        context.TimelineState.AutoScroll = context.IsPlaying;
                        double lastTime = context.Recording->RecordedEvents[
                            context.Recording->RecordedEvents.Count - 1].TimeOfRecordingSeconds;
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
                    repeatButtonNode,
                    GuiShapes.Repeat(11f),
                    DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui).textPrimary,
                    context.RepeatRecording))
            {
                context.RepeatRecording = !context.RepeatRecording;
            }

            if (InputToolbarButton(
                    debuggerGui,
                    skipIdleButtonNode,
                    GuiShapes.StepRight(11f),
                    DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui).textPrimary,
                    context.SkipFramesWithNoChanges))
            {
                context.SkipFramesWithNoChanges = !context.SkipFramesWithNoChanges;
            }
        }

        DrawEdges(debuggerGui, root, Edge.Bottom);
    }

    /// <summary>
    /// Relay callback, static so that its address can be passed to AddOnEventDispatched. The data
    /// argument carries the recording pointer registered by StartRecording, and events dispatched
    /// to another GUI are ignored. Each event is appended with the recording's current duration as
    /// its time. AfterProcessUserGuiFrame advances that duration once per frame, so events
    /// dispatched between two such updates receive the same time value.
    /// </summary>
    private static unsafe void OnEventDispatched(Gui userGui, InputEvent inputEvent, ulong data)
    {
        InputRecording* recording = (InputRecording*)data;

        PgDebug.RuntimeAssert(userGui.IsAllocated, "The user gui must be allocated.");
        PgDebug.RuntimeAssert(recording != null, "The replay pointer must not be null.");
        if (recording->UserGui != userGui) return;

        InputRecordingUtilities.AppendEvent(recording, inputEvent,
                                            recording->TotalRecordingDurationSeconds);
    }

    private static unsafe void StripLeadingAndTrailingDeadSpace(InputRecording* recording)
    {
        InputRecordingUtilities.StripLeadingAndTrailingDeadSpace(recording);
    }

    private static unsafe void RebuildEventRanges(InputRecording* recording)
    {
        InputRecordingUtilities.RebuildEventRanges(recording);
    }

    /// <summary>
    /// Empties the selected recording in place; it stays in Recordings and stays selected.
    /// Recording and playback are stopped first. In transport mode this goes through StopRecording
    /// and StopPlaying, so the relay registration is removed; otherwise only the context flags
    /// change.
    /// </summary>
    private unsafe void ClearSelectedRecording(ref RecordingTimelineContext context)
    {
        if (context.Recording == null) return;

        if (context.UseInputDebuggerTransport)
        {
            StopRecording();
            StopPlaying();
            context.IsRecording = IsRecording;
            context.IsPlaying = IsPlaying;
        }
        else
        {
            context.IsRecording = false;
            context.IsPlaying = false;
        }

        ClearRecording(ref context);
    }

    /// <summary>
    /// Only the list counts are reset; the lists are not disposed. The duration, playhead, playback
    /// range, event index and box selection all return to zero, in both the context and its
    /// TimelineState copy.
    /// </summary>
    private static unsafe void ClearRecording(ref RecordingTimelineContext context)
    {
        if (context.Recording == null) return;
        context.Recording->RecordedEvents.Count = 0;
        context.Recording->EventRanges.Count = 0;
        context.Recording->Breakpoints.Count = 0;
        context.Recording->TextBytes.Count = 0;
        context.Recording->TotalRecordingDurationSeconds = 0;
        context.PlayheadTimeSeconds = 0;
        context.TimelineState.PlayheadTimeSeconds = 0;
        context.PlaybackRangeStartTime = 0;
        context.PlaybackRangeEndTime = 0;
        context.ShowPlaybackRange = false;
        context.TimelineState.HasPlaybackRange = false;
        context.TimelineState.PlaybackRangeStartTime = 0;
        context.TimelineState.PlaybackRangeEndTime = 0;
        context.CurrentEventIndex = 0;
        context.TimelineState.HasSelection = false;
        context.TimelineState.SelectionMinTime = 0;
        context.TimelineState.SelectionMaxTime = 0;
        context.TimelineState.SelectionMinTrack = 0;
        context.TimelineState.SelectionMaxTrack = 0;
    }

    /// <summary>
    /// Removes every event whose time and track both lie in the box selection, and does nothing
    /// while recording or playing. The compaction is in place and stable: writeIndex trails i, so
    /// survivors keep their order. For events (track 0, 1.0 s), (track 2, 1.1 s) and (track 0, 1.2
    /// s), with a selection of 1.0–1.2 s on track 0 only, just the track 2 event remains.
    /// </summary>
    public unsafe void DeleteSelectedEvents(ref RecordingTimelineContext context)
    {
        if (!context.TimelineState.HasSelection || context.Recording == null ||
            context.IsRecording || context.IsPlaying) return;

        InputRecording* r = context.Recording;
        long writeIndex = 0;
        for (long i = 0; i < r->RecordedEvents.Count; i++)
        {
            ref RecordedEvent ev = ref r->RecordedEvents[i];
            int track = GetTrackIndex(ev.Event.Type);
            if (!(ev.TimeOfRecordingSeconds >= context.TimelineState.SelectionMinTime &&
                  ev.TimeOfRecordingSeconds <= context.TimelineState.SelectionMaxTime &&
                  track >= context.TimelineState.SelectionMinTrack &&
                  track <= context.TimelineState.SelectionMaxTrack))
            {
                r->RecordedEvents[writeIndex] = r->RecordedEvents[i];
                writeIndex++;
            }
        }
        r->RecordedEvents.Count = writeIndex;

        // Dropped TextInput events leave their bytes in TextBytes. Compacting removes those bytes
        // and rewrites the surviving offsets, and the ranges are then rebuilt for the shorter
        // event list.
        CompactTextPayloads(r);
        RebuildEventRanges(r);

        // Remove any breakpoints that fall in the selection
        for (long i = r->Breakpoints.Count - 1; i >= 0; i--)
        {
            // Breakpoints in the selected time span are removed regardless of track. The walk runs
            // backwards so RemoveAt never shifts an element that has not been checked yet.
            double bp = r->Breakpoints[i];
            if (bp >= context.TimelineState.SelectionMinTime &&
                bp <= context.TimelineState.SelectionMaxTime)
            {
                r->Breakpoints.RemoveAt(i);
            }
        }

        // Duration becomes the last surviving event's time. Deleting the tail shortens the
        // recording, deleting from the middle does not, and an emptied recording has duration 0.
        // The playhead is then clamped into the new length and the event index recomputed from it.
        r->TotalRecordingDurationSeconds = r->RecordedEvents.Count > 0
            ? r->RecordedEvents[r->RecordedEvents.Count - 1].TimeOfRecordingSeconds
            : 0;
        context.TimelineState.PlayheadTimeSeconds = PgMath.Clamp(
            context.TimelineState.PlayheadTimeSeconds, 0, r->TotalRecordingDurationSeconds);
        context.PlayheadTimeSeconds = context.TimelineState.PlayheadTimeSeconds;
        context.CurrentEventIndex = InputRecordingUtilities.FindEventIndexAfterTime(
            r, context.TimelineState.PlayheadTimeSeconds);
        context.TimelineState.HasSelection = false;
    }

    /// <summary>
    /// TextInput events keep their text as an offset into TextBytes, stored in the Ptr field of the
    /// byte view, plus a byte count. This builds a new buffer holding only the spans still
    /// referenced, in event order, and rewrites each offset. With old bytes "abcdef" and surviving
    /// spans (0, 2) and (4, 2), the new buffer is "abef" with offsets 0 and 2.
    /// </summary>
    private static unsafe void CompactTextPayloads(InputRecording* recording)
    {
        if (recording == null || recording->TextBytes.Count == 0) return;

        bool hasText = false;
        for (long i = 0; i < recording->RecordedEvents.Count; i++)
        {
            if (recording->RecordedEvents[i].Event.Type != InputEvent.InputEventType.TextInput) continue;
            hasText = true;
            break;
        }
        // With no TextInput event left, resetting the count is enough.
        if (!hasText)
        {
            recording->TextBytes.Count = 0;
            return;
        }

        ArenaList<byte> oldText = recording->TextBytes;
        ArenaList<byte> compacted = ArenaList<byte>.Create(
            oldText.AllocationContext, oldText.Count);
        for (long i = 0; i < recording->RecordedEvents.Count; i++)
        {
            ref InputEvent inputEvent = ref recording->RecordedEvents[i].Event;
            if (inputEvent.Type != InputEvent.InputEventType.TextInput) continue;

            // The pointer field holds an offset, not an address, so it is cast to long and never
            // dereferenced directly.
            long oldOffset = (long)inputEvent.TextInput.String.Bytes.Ptr;
            long length = inputEvent.TextInput.String.Bytes.Count;
            long newOffset = compacted.Count;
            // A span is copied only if it lies wholly inside the old buffer. Otherwise nothing is
            // appended, and the rewritten view gets length 0 at the current end.
            if (length > 0 && oldText.Ptr != null && oldOffset >= 0 && oldOffset <= oldText.Count &&
                length <= oldText.Count - oldOffset)
            {
                compacted.AddRange(oldText.Ptr + oldOffset, length);
            }
            inputEvent.TextInput.String.Bytes = new View<byte>((byte*)newOffset, compacted.Count - newOffset);
        }
        // The old buffer is released only after every span has been copied out of it.
        oldText.Dispose();
        recording->TextBytes = compacted;
    }

    /// <summary>
    /// Maps time to screen x. At 100 px/s, area left 50 and scroll 120, time 2 s lands at 50 + 200
    /// − 120 = 130, and PixelXToTime(130, 50, 100, 120) returns 2 s again. The two functions are
    /// inverses up to float rounding.
    /// </summary>
    private static float TimeToPixelX(double timeSec, float areaLeft, float pps, float scroll)
        => areaLeft + (float)(timeSec * pps) - scroll;

    private static double PixelXToTime(float px, float areaLeft, float pps, float scroll)
        => (px - areaLeft + scroll) / pps;

    /// <summary>
    /// Widens the track by extraPixels on each side so clips starting or ending just outside the
    /// view still draw; at 100 px/s, 18 px widens the range by 0.18 s each way. The swap keeps
    /// minTime at or below maxTime.
    /// </summary>
    private static void GetVisibleTimelineTimeRange(
        PgRect trackRect,
        float pps,
        float scrollOffset,
        float extraPixels,
        out double minTime,
        out double maxTime)
    {
        minTime = PixelXToTime(trackRect.Left - extraPixels, trackRect.Left, pps, scrollOffset);
        maxTime = PixelXToTime(trackRect.Right + extraPixels, trackRect.Left, pps, scrollOffset);
        if (minTime > maxTime) (minTime, maxTime) = (maxTime, minTime);
    }

    /// <summary>
    /// Track rows: 0 cursor moves, 1 mouse buttons, 2 keys, 3 text, 4 scroll. These numbers must
    /// match the five DrawTrack calls and the 0–4 track clamps in box selection. Types not listed
    /// share track 4.
    /// </summary>
    private static int GetTrackIndex(InputEvent.InputEventType type) => type switch
    {
        InputEvent.InputEventType.SetCursorPosition => 0,
        InputEvent.InputEventType.MouseButtonDown or InputEvent.InputEventType.MouseButtonUp => 1,
        InputEvent.InputEventType.KeyDown or InputEvent.InputEventType.KeyUp => 2,
        InputEvent.InputEventType.TextInput => 3,
        InputEvent.InputEventType.MouseScroll => 4,
        _ => 4
    };

    /// <summary>
    /// Mostly matches the track colors in DrawTimelineTracks, except that mouse up uses the error
    /// color while the mouse-button track is drawn in the warning color. The input log and its
    /// filter buttons use the same colors.
    /// </summary>
    private static PgColor GetEventColor(Gui gui, InputEvent.InputEventType eventType) => eventType switch
    {
        InputEvent.InputEventType.KeyDown => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .success,
        InputEvent.InputEventType.KeyUp => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .success,
        InputEvent.InputEventType.TextInput => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .accent,
        InputEvent.InputEventType.MouseButtonDown => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .warning,
        InputEvent.InputEventType.MouseButtonUp => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .error,
        InputEvent.InputEventType.MouseScroll => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .Scroll(),
        InputEvent.InputEventType.SetCursorPosition => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .accent,
        _ => DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
            .textDisabled
    };

    /// <summary>
    /// Short caption taken from a range's first event. Text is looked up in TextBytes through the
    /// stored offset, and "T" is shown when the span does not fit. Scroll shows its Y amount
    /// without decimals. Types not listed yield an empty string, which DrawTrackClips skips.
    /// </summary>
    private static unsafe string GetClipLabel(InputEvent inputEvent, View<byte> textBytes)
    {
        if (inputEvent.Type == InputEvent.InputEventType.TextInput)
        {
            long offset = (long)inputEvent.TextInput.String.Bytes.Ptr;
            long length = inputEvent.TextInput.String.Bytes.Count;
            if (length > 0 && textBytes.Ptr != null && offset + length <= textBytes.Count)
            {
                return new StringView(new View<byte>(textBytes.Ptr + offset, length),
                                      inputEvent.TextInput.String.Encoding).ToString();
            }
            return "T";
        }

        return inputEvent.Type switch
        {
            InputEvent.InputEventType.KeyDown => inputEvent.Key.ToString(),
            InputEvent.InputEventType.KeyUp => inputEvent.Key.ToString(),
            InputEvent.InputEventType.MouseButtonDown => inputEvent.Button.ToString(),
            InputEvent.InputEventType.MouseButtonUp => inputEvent.Button.ToString(),
            InputEvent.InputEventType.MouseScroll => $"{inputEvent.Scroll.Y:F0}",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Longer form for the log's Data column: quoted text, both scroll axes to two decimals and
    /// cursor positions to one decimal. Text that cannot be resolved prints as TextInput.
    /// </summary>
    private static unsafe string GetEventDataString(InputEvent inputEvent, View<byte> textBytes)
    {
        if (inputEvent.Type == InputEvent.InputEventType.TextInput)
        {
            long offset = (long)inputEvent.TextInput.String.Bytes.Ptr;
            long length = inputEvent.TextInput.String.Bytes.Count;
            if (length > 0 && textBytes.Ptr != null && offset + length <= textBytes.Count)
            {
                StringView text = new(new View<byte>(textBytes.Ptr + offset, length),
                                      inputEvent.TextInput.String.Encoding);
                return $"\"{text}\"";
            }
            return "TextInput";
        }

        return inputEvent.Type switch
        {
            InputEvent.InputEventType.KeyDown => inputEvent.Key.ToString(),
            InputEvent.InputEventType.KeyUp => inputEvent.Key.ToString(),
            InputEvent.InputEventType.MouseButtonDown => inputEvent.Button.ToString(),
            InputEvent.InputEventType.MouseButtonUp => inputEvent.Button.ToString(),
            InputEvent.InputEventType.MouseScroll => $"({inputEvent.Scroll.X:F2}, {inputEvent.Scroll.Y:F2})",
            InputEvent.InputEventType.SetCursorPosition =>
                $"({inputEvent.Position.X:F1}, {inputEvent.Position.Y:F1})",
            _ => "Unknown"
        };
    }

    private static string GetShortEventTypeName(InputEvent.InputEventType eventType) => eventType switch
    {
        InputEvent.InputEventType.KeyDown => "Key ↓",
        InputEvent.InputEventType.KeyUp => "Key ↑",
        InputEvent.InputEventType.TextInput => "Char",
        InputEvent.InputEventType.MouseButtonDown => "Mouse Down",
        InputEvent.InputEventType.MouseButtonUp => "Mouse Up",
        InputEvent.InputEventType.MouseScroll => "Scroll",
        InputEvent.InputEventType.SetCursorPosition => "Move",
        _ => "Unknown"
    };

    private static bool IsGroupableEventType(InputEvent.InputEventType type)
        => InputRecordingUtilities.IsGroupableEventType(type);

    /// <summary>
    /// Scales RGB and keeps alpha: 0.5 halves brightness and 1 leaves the color unchanged.
    /// </summary>
    private static PgColor Darken(PgColor color, float amount)
    {
        color.R *= amount;
        color.G *= amount;
        color.B *= amount;
        return color;
    }

    /// <summary>
    /// Sidebar with a header, optional transport controls and the recordings list. The header chips
    /// count recordings and events across every recording of this GUI, not just the selected one,
    /// and show "none" without a GUI.
    /// </summary>
    public void DrawRecordingSettingsPanel(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        // Fixed/resizable sidebar width.
        if (SettingsPanelWidth <= 0) SettingsPanelWidth = 300f;

        using var sidebar = debuggerGui.Node(SettingsPanelWidth, Size.Expand()).Enter();

        CountRecordingsForGui(userGui, out long recordingCount, out long eventCount);
        DebuggerViewUi.DrawInspectorHeader(debuggerGui, new DebuggerViewUi.InspectorHeaderArgs
        {
            Title = "Input recordings",
            ChipCount = 2,
            Chip0 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Selected GUI",
                Value = userGui.IsAllocated
                    ? recordingCount.ToString(CultureInfo.InvariantCulture)
                    : "none",
                ValueColor = userGui.IsAllocated
                    ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textPrimary
                    : DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textMuted
            },
            Chip1 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Events",
                Value = eventCount.ToString(CultureInfo.InvariantCulture),
                ValueColor = eventCount > 0
                    ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .success
                    : DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textMuted
            }
        });

        if (context.ShowTransportControls)
        {
            DrawEmbeddedRecordingControls(debuggerGui, userGui, ref context);
        }

        DrawRecordingsList(debuggerGui, userGui, ref context);
    }

    /// <summary>
    /// Lets the user drag the sidebar width between 300 and the larger of 320 and the content width
    /// minus 608 (8 for the splitter, 600 left for the timeline). For 1200 px of content the
    /// maximum is 592; below 928 px of content it stays at 320.
    /// </summary>
    private void DrawSettingsPanelSplitter(Gui gui, PgRect contentRect)
    {
        LayoutNode splitter = DebuggerVerticalSplitter.Node(gui);
        float minWidth = 300f;
        float maxWidth = PgMath.Max(
            320f,
            contentRect.Width - 8f - 600f);
        if (DebuggerVerticalSplitter.Draw(
                gui,
                splitter,
                "InputSettingsSplitter",
                contentRect,
                SettingsPanelWidth,
                minWidth,
                maxWidth,
                out float width))
        {
            SettingsPanelWidth = width;
        }
    }

    /// <summary>
    /// Sidebar version of the toolbar: the shared transport buttons at slightly larger sizes,
    /// labeled speed and zoom sliders, then New and Clear. The speed is only rounded here;
    /// NormalizePlaybackSpeed clamps it in DrawRecordingSurface and ApplyTimelineContext.
    /// </summary>
    private void DrawEmbeddedRecordingControls(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        LayoutNode root = debuggerGui.Node(Size.Expand(), 35f)
            .HorizontalLayout()
            .ContentAlignX(0.5f)
            .Gap(MaxPlaybackSpeed);

        using (root.Enter())
        {
            debuggerGui.DrawRect(root.Rect, DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .surface);

            LayoutNode recordButtonNode = debuggerGui.Node()
                .Width(Size.Ratio(1f))
                .Height(Size.Expand());
            LayoutNode playButtonNode = debuggerGui.Node()
                .Width(Size.Ratio(1f))
                .Height(Size.Expand());
            LayoutNode repeatButtonNode = debuggerGui.Node()
                .Width(Size.Ratio(1f))
                .Height(Size.Expand());
            LayoutNode skipFramesButtonNode = debuggerGui.Node()
                .Width(Size.Ratio(1f))
                .Height(Size.Expand());

            DrawRecordingTransportButtons(
                debuggerGui,
                userGui,
                ref context,
                recordButtonNode,
                playButtonNode,
                repeatButtonNode,
                skipFramesButtonNode,
                recordRadius: 7f,
                playSize: 14f,
                repeatSize: 11f,
                skipSize: 11f);
        }

        DrawEdges(debuggerGui, root, Edge.Bottom);

        LayoutNode sliders = debuggerGui.Node()
            .Width(Size.Expand())
            .Padding(MaxPlaybackSpeed)
            .Gap(8f);

        using (sliders.Enter())
        {
            using (debuggerGui.Node().Width(Size.Expand())
                       .FlowX()
                       .Gap(MaxPlaybackSpeed)
                       .ContentAlignY(0.5f)
                       .Enter())
            {
                using (debuggerGui.Node(110f, Size.Fit).Enter())
                {
                    debuggerGui.SetTextSize(11f);
                    debuggerGui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textMuted);
                    DebuggerText.DrawSelectableText(debuggerGui, "Speed");
                }

                float speed = context.PlaybackSpeed;
                var speedSlider = DebuggerSlider.Range(debuggerGui, new DebuggerSlider.RangeArgs
                {
                    Value = speed,
                    Min = MinPlaybackSpeed,
                    Max = MaxPlaybackSpeed,
                    ValueFormat = "0.00",
                    MinText = "0.1",
                    MaxText = "10"
                });
                speed = speedSlider.Value;
                context.PlaybackSpeed = PgMath.Round(speed, 2);
            }

            float pps = context.TimelineState.PixelsPerSecond;
            using (debuggerGui.Node().Width(Size.Expand())
                       .FlowX()
                       .Gap(MaxPlaybackSpeed)
                       .ContentAlignY(0.5f)
                       .Enter())
            {
                using (debuggerGui.Node(110f, Size.Fit).Enter())
                {
                    debuggerGui.SetTextSize(11f);
                    debuggerGui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textMuted);
                    DebuggerText.DrawSelectableText(debuggerGui, "Pixels / sec");
                }

                var zoomSlider = DebuggerSlider.Range(debuggerGui, new DebuggerSlider.RangeArgs
                {
                    Value = pps,
                    Min = 100f,
                    Max = 2000f,
                    ValueFormat = "0",
                    MinText = PPSMin.ToString("0"),
                    MaxText = PPSMax.ToString("0")
                });
                pps = zoomSlider.Value;
                // Zoom is stored as a whole number of pixels per second.
                context.TimelineState.PixelsPerSecond = PgMath.Round(pps);
            }
        }

        DrawEdges(debuggerGui, sliders, Edge.Bottom);

        using (debuggerGui.Node()
                   .Width(Size.Expand())
                   .Padding(MaxPlaybackSpeed)
                   .HorizontalLayout()
                   .Gap(8f)
                   .Enter())
        {
            // Same New and Clear actions as the toolbar.
            if (MiniButton(debuggerGui, "New"))
                CreateAndSelectRecording(userGui, ref context);
            if (MiniButton(debuggerGui, "Clear"))
                ClearSelectedRecording(ref context);
        }
    }

    /// <summary>
    /// Lists only recordings made on the user GUI. i is the position in Recordings, used for
    /// deletion and row striping, while displayIndex numbers the shown rows from 1.
    /// </summary>
    private unsafe void DrawRecordingsList(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        DebuggerScrollView scroll = DebuggerScrollView.EnterVertical(
            debuggerGui,
            DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .surface);
        long displayIndex = 0;
        for (int i = 0; i < Recordings.Count; i++)
        {
            InputRecording* recording = Recordings[i];
            if (!IsRecordingForGui(recording, userGui)) continue;
            DrawRecordingsListItem(debuggerGui, recording, i, displayIndex, ref context);
            displayIndex++;
        }

        scroll.Dispose();
        DrawEdges(debuggerGui, scroll.OuterNode, Edge.Top);
    }

    /// <summary>
    /// One selectable row. A click selects it, stopping recording and playback first in transport
    /// mode. With the row selected and focused, Delete or Backspace removes it from Recordings and
    /// selects the entry now at the same position, or the new last one; removing index 2 of 3
    /// selects index 1.
    /// </summary>
    private unsafe void DrawRecordingsListItem(
        Gui debuggerGui,
        InputRecording* recording,
        long index,
        long displayIndex,
        ref RecordingTimelineContext context)
    {
        using var list = debuggerGui.Node(Size.Expand(), 30f)
            .HorizontalLayout()
            .Spacing(Spacing.SpaceBetween)
            .ContentAlignY(0.5f)
            .Padding(MaxPlaybackSpeed, MaxPlaybackSpeed, 0, 0)
            .Enter();

        // The click is handled before isSelected is computed, so the row already shows as selected
        // in the same frame.
        Interactable i = list.Node.GetInteractable();
        if (i.OnClick(MouseButtons.Left))
        {
            if (context.UseInputDebuggerTransport)
            {
                StopRecording();
                StopPlaying();
                RecordingThatsCurrentlySelected = recording;
                SyncInputDebuggerStateToContext(ref context);
            }
            else
            {
                context.IsRecording = false;
                context.IsPlaying = false;
            }

            context.Recording = recording;
            i.RequestFocus(FocusReason.Interact);
        }

        bool isSelected = recording == context.Recording;
        bool isPlaying = context.IsPlaying && recording == context.Recording;
        bool isRecording = context.IsRecording && recording == context.Recording;

        if (isSelected && i.HasFocus())
        {
            if (i.OnKeyDown(Key.Delete, KeyPropagationSettings.EatAll) ||
                i.OnKeyDown(Key.Backspace, KeyPropagationSettings.EatAll))
            {
                if (context.UseInputDebuggerTransport)
                {
                    StopRecording();
                    StopPlaying();
                }

                Recordings.RemoveAt(index);
                if (Recordings.Count == 0)
                {
                    context.Recording = null;
                    if (context.UseInputDebuggerTransport)
                        RecordingThatsCurrentlySelected = null;
                    // Nothing is left to select, and the rest of this row is not drawn.
                    return;
                }

                long selectedIndex = PgMath.Min(index, Recordings.Count - 1);
                context.Recording = Recordings[selectedIndex];
                if (context.UseInputDebuggerTransport)
                    RecordingThatsCurrentlySelected = context.Recording;
            }
        }

        LayoutNode row = list.Node;

        // Background priority: selected first, then hovered, then alternating by list position.
        PgColor backgroundColor =
            isSelected ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .rowSelected :
            i.OnHover() ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .rowHover :
            index % 2 == 0 ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .rowEven : DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .rowOdd;

        debuggerGui.DrawRect(row.Rect, backgroundColor);

        debuggerGui.SetTextSize(11f);

        // Only the focused row gets primary text color.
        PgColor textColor = i.HasFocus()
            ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .textPrimary
            : DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .textMuted;

        debuggerGui.SetTextColor(textColor);

        using (debuggerGui.Node(Size.Expand()).HorizontalLayout().Gap(4f).ContentAlignY(0.5f).Enter())
        {
            if (isPlaying)
            {
                LayoutNode tri = debuggerGui.Node()
                    .Width(Size.Ratio(.5f))
                    .Height(Size.Expand());
                debuggerGui.DrawSdShape(tri.Rect.Center,
                                        GuiShapes.Play(MaxPlaybackSpeed))
                    .SolidColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .success);
            }
            if (isRecording)
            {
                LayoutNode dot = debuggerGui.Node()
                    .Width(Size.Ratio(.5f))
                    .Height(Size.Expand());
                debuggerGui.DrawSdShape(dot.Rect.Center,
                                        SdShape.Circle(6f))
                    .SolidColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .Recording());
            }
            debuggerGui.DrawText($"Recording {displayIndex + 1}");
        }

        debuggerGui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
            .textDisabled);
        // A recording counts as empty when it has no events or no positive duration. Otherwise its
        // length shows with two decimals, for example "3.40 s".
        bool isEmpty = recording->TotalRecordingDurationSeconds <= 0 ||
            recording->RecordedEvents.Count == 0;
        debuggerGui.DrawText(
            isEmpty ? "Empty" : recording->TotalRecordingDurationSeconds.ToString("F2") + " s");
    }

    /// <summary>
    /// Right-hand log panel. Five filter toggles flip their flag in InputLogSetting with XOR. The
    /// rows for the selected recording are then rebuilt and drawn through InputLogTable with static
    /// callbacks.
    /// </summary>
    public unsafe void DrawInputLogPanel(
        Gui debuggerGui,
        ref RecordingTimelineContext context)
    {
        // Fixed right sidebar width.
        if (InputLogPanelWidth <= 0f) InputLogPanelWidth = 300f;

        using var inputLogPanel = debuggerGui.Node(InputLogPanelWidth, Size.Expand()).Enter();

        LayoutNode log = debuggerGui.Node(Size.Expand(), 35f)
            .HorizontalLayout()
            .ContentAlignX(0.5f)
            .Gap(MaxPlaybackSpeed);
        using (log.Enter())
        {
            debuggerGui.DrawRect(log.Rect, DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .surface);

            LayoutNode mouseMovementLayoutNode = debuggerGui.Node()
                .Width(Size.Ratio(1))
                .Height(Size.Expand());
            LayoutNode mouseClickLayoutNode = debuggerGui.Node()
                .Width(Size.Ratio(1))
                .Height(Size.Expand());
            LayoutNode keyboardLayoutNode = debuggerGui.Node()
                .Width(Size.Ratio(1))
                .Height(Size.Expand());
            LayoutNode textLayoutNode = debuggerGui.Node()
                .Width(Size.Ratio(1))
                .Height(Size.Expand());
            LayoutNode scrollLayoutNode = debuggerGui.Node()
                .Width(Size.Ratio(1))
                .Height(Size.Expand());

            if (InputToolbarButton(
                    debuggerGui,
                    mouseMovementLayoutNode,
                    Resources.IconFont,
                    DebuggerIcon.Mouse,
                    GetEventColor(debuggerGui, InputEvent.InputEventType.SetCursorPosition),
                    HasInputLogSetting(InputLogSetting, InputLogSettings.SetCursorPosition),
                    14f))
            {
                // XOR flips only this bit and leaves the other filters as they were.
                InputLogSetting ^= InputLogSettings.SetCursorPosition;
            }

            if (InputToolbarButton(debuggerGui,
                                   mouseClickLayoutNode,
                                   Resources.IconFont,
                                   DebuggerIcon.HandPointer,
                                   GetEventColor(debuggerGui, InputEvent.InputEventType.MouseButtonDown),
                                   HasInputLogSetting(InputLogSetting, InputLogSettings.MouseClick),
                                   14f))
            {
                InputLogSetting ^= InputLogSettings.MouseClick;
            }

            if (InputToolbarButton(debuggerGui,
                                   keyboardLayoutNode,
                                   Resources.IconFont,
                                   DebuggerIcon.Keyboard,
                                   GetEventColor(debuggerGui, InputEvent.InputEventType.KeyDown),
                                   HasInputLogSetting(InputLogSetting, InputLogSettings.Keyboard),
                                   14f))
            {
                InputLogSetting ^= InputLogSettings.Keyboard;
            }

            if (InputToolbarButton(debuggerGui,
                                   textLayoutNode,
                                   Resources.IconFont,
                                   DebuggerIcon.Font,
                                   GetEventColor(debuggerGui, InputEvent.InputEventType.TextInput),
                                   HasInputLogSetting(InputLogSetting, InputLogSettings.Text),
                                   14f))
            {
                InputLogSetting ^= InputLogSettings.Text;
            }

            if (InputToolbarButton(
                    debuggerGui,
                    scrollLayoutNode,
                    Resources.IconFont,
                    DebuggerIcon.ArrowsUpDown,
                    GetEventColor(debuggerGui, InputEvent.InputEventType.MouseScroll),
                    HasInputLogSetting(InputLogSetting, InputLogSettings.Scroll),
                    14f))
            {
                InputLogSetting ^= InputLogSettings.Scroll;
            }
        }

        // Draw event rows below the filter toolbar.
        if (context.Recording != null)
        {
            // Row storage comes from the debugger GUI and is reset every frame, so rows always
            // follow the current filters and any edits made earlier in the frame.
            StorageList<InputLogRow> rows = debuggerGui.Storage.GetStorageList<InputLogRow>(256);
            rows.Reset();
            BuildInputLogRows(context.Recording, rows, InputLogSetting);

            // The table receives raw pointers to the caller's context and to the local
            // tableContext. They are only valid while InputLogTable.Draw runs, and the callbacks
            // read through them only during that call.
            InputLogTableContext tableContext = new()
            {
                Recording = context.Recording,
                TimelineContext = (RecordingTimelineContext*)Unsafe.AsPointer(ref context),
                Rows = rows.AsView(),
                TextBytes = context.Recording->TextBytes.AsView()
            };
            Table.DrawArgs tableArgs = new()
            {
                UserData = (IntPtr)Unsafe.AsPointer(ref tableContext),
                RowCount = rows.Count > int.MaxValue ? int.MaxValue : (int)rows.Count,
                RowHeight = 30f,
                AlternatingRows = true,
                IsRowSelected = &IsInputLogRowSelected,
                OnRowPressed = &OnInputLogRowPressed,
                DrawCell = &DrawInputLogCell,
            };
            InputLogTable.Draw(debuggerGui, in tableArgs);
        }
        DrawEdges(debuggerGui, log, Edge.Bottom);
    }

    /// <summary>
    /// The splitter measures the timeline's width to its left, so the log width is derived back
    /// from it as content width minus 8 minus timeline width. With 1000 px of content and a 300 px
    /// log, the timeline is 692 px; dragging it to 600 px leaves a 392 px log.
    /// </summary>
    private void DrawInputLogSplitter(Gui gui, PgRect contentRect)
    {
        LayoutNode splitter = DebuggerVerticalSplitter.Node(gui);
        float timelineWidth = PgMath.Max(0f, contentRect.Width - 8f - InputLogPanelWidth);
        float minWidth = PgMath.Max(
            320f,
            contentRect.Width - 8f - 600f);
        if (DebuggerVerticalSplitter.Draw(
                gui,
                splitter,
                "InputLogSplitter",
                contentRect,
                timelineWidth,
                minWidth,
                300f,
                out float width))
        {
            InputLogPanelWidth = contentRect.Width - 8f - width;
        }
    }

    /// <summary>
    /// Walks events range by range so that each row also carries its range's start, count, first
    /// and last times, and track. OnInputLogRowPressed uses these to select the whole clip.
    /// Filtering is skipped entirely when the settings equal All.
    /// </summary>
    private static unsafe void BuildInputLogRows(
        InputRecording* recording,
        StorageList<InputLogRow> rows,
        InputLogSettings settings)
    {
        bool showAll = settings == InputLogSettings.All;
        for (long rangeIndex = 0; rangeIndex < recording->EventRanges.Count; rangeIndex++)
        {
            EventRange range = recording->EventRanges[rangeIndex];
            // Empty ranges are skipped before their first and last events are read.
            if (range.Count <= 0) continue;
            long lastEventIndex = range.Start + range.Count - 1;
            ref RecordedEvent first = ref recording->RecordedEvents[range.Start];
            ref RecordedEvent last = ref recording->RecordedEvents[lastEventIndex];
            // The range's track comes from its first event, the same rule DrawTrackClips uses to
            // place the clip.
            int rangeTrack = GetTrackIndex(first.Event.Type);

            for (long eventIndex = range.Start; eventIndex < range.Start + range.Count; eventIndex++)
            {
                ref RecordedEvent inputEvent = ref recording->RecordedEvents[eventIndex];
                InputEvent.InputEventType type = inputEvent.Event.Type;
                if (!showAll && !ShouldShowInputLogEvent(type, settings)) continue;
                rows.Add(new InputLogRow
                {
                    EventIndex = eventIndex,
                    EventTimeSeconds = inputEvent.TimeOfRecordingSeconds,
                    EventType = type,
                    EventTrack = GetTrackIndex(type),
                    RangeStart = range.Start,
                    RangeCount = range.Count,
                    RangeStartTimeSeconds = first.TimeOfRecordingSeconds,
                    RangeEndTimeSeconds = last.TimeOfRecordingSeconds,
                    RangeTrack = rangeTrack
                });
            }
        }
    }

    private static bool HasInputLogSetting(InputLogSettings settings, InputLogSettings flag)
        => (settings & flag) != 0;

    /// <summary>
    /// Maps each event type to its filter flag; types without a flag are always shown.
    /// </summary>
    private static bool ShouldShowInputLogEvent(
        InputEvent.InputEventType type,
        InputLogSettings settings) => type switch
    {
        InputEvent.InputEventType.KeyDown or InputEvent.InputEventType.KeyUp =>
            HasInputLogSetting(settings, InputLogSettings.Keyboard),
        InputEvent.InputEventType.TextInput =>
            HasInputLogSetting(settings, InputLogSettings.Text),
        InputEvent.InputEventType.MouseButtonDown or InputEvent.InputEventType.MouseButtonUp =>
            HasInputLogSetting(settings, InputLogSettings.MouseClick),
        InputEvent.InputEventType.MouseScroll =>
            HasInputLogSetting(settings, InputLogSettings.Scroll),
        // Filters the row list only; the summary timeline tracks remain visible.
        InputEvent.InputEventType.SetCursorPosition =>
            HasInputLogSetting(settings, InputLogSettings.SetCursorPosition),
        _ => true
    };

    /// <summary>
    /// Fails for a null context, a row index outside the rows view, or an event index that is no
    /// longer inside the recording's events.
    /// </summary>
    private static unsafe bool TryGetInputLogRow(
        InputLogTableContext* context,
        int rowIndex,
        out InputLogRow row)
    {
        if (context == null || rowIndex < 0 || rowIndex >= context->Rows.Count)
        {
            row = default;
            return false;
        }

        row = context->Rows[rowIndex];
        return row.EventIndex >= 0 && row.EventIndex < context->Recording->RecordedEvents.Count;
    }

    /// <summary>
    /// Same test as DeleteSelectedEvents, inclusive on both time and track, so highlighted rows are
    /// exactly the events that Delete would remove.
    /// </summary>
    private static unsafe bool IsInputLogRowSelected(IntPtr userData, int rowIndex)
    {
        InputLogTableContext* context = (InputLogTableContext*)userData;
        if (!TryGetInputLogRow(context, rowIndex, out InputLogRow row)) return false;
        RecordingTimelineContext* timelineContext = context->TimelineContext;
        if (timelineContext == null || !timelineContext->TimelineState.HasSelection) return false;
        return row.EventTimeSeconds >= timelineContext->TimelineState.SelectionMinTime &&
               row.EventTimeSeconds <= timelineContext->TimelineState.SelectionMaxTime &&
               row.EventTrack >= timelineContext->TimelineState.SelectionMinTrack &&
               row.EventTrack <= timelineContext->TimelineState.SelectionMaxTrack;
    }

    /// <summary>
    /// Selects the pressed row's whole range on its track, not just one event, and scrolls so the
    /// event sits 150 px right of the timeline's left edge. An event at 4 s at 200 px/s targets a
    /// scroll of 650. Auto-scroll is turned off so following the playhead does not pull the view
    /// back.
    /// </summary>
    private static unsafe void OnInputLogRowPressed(IntPtr userData, int rowIndex)
    {
        InputLogTableContext* context = (InputLogTableContext*)userData;
        if (!TryGetInputLogRow(context, rowIndex, out InputLogRow row) || row.RangeCount <= 0) return;

        RecordingTimelineContext* timelineContext = context->TimelineContext;
        if (timelineContext == null) return;

        long lastEventIndex = row.RangeStart + row.RangeCount - 1;
        // The stored range is checked against the current event count before it is used.
        if (row.RangeStart < 0 ||
            row.RangeStart >= context->Recording->RecordedEvents.Count ||
            lastEventIndex < row.RangeStart ||
            lastEventIndex >= context->Recording->RecordedEvents.Count)
        {
            return;
        }

        timelineContext->TimelineState.SelectionMinTime = row.RangeStartTimeSeconds;
        timelineContext->TimelineState.SelectionMaxTime = row.RangeEndTimeSeconds;
        timelineContext->TimelineState.SelectionMinTrack = row.RangeTrack;
        timelineContext->TimelineState.SelectionMaxTrack = row.RangeTrack;
        timelineContext->TimelineState.HasSelection = true;
        timelineContext->TimelineState.TargetScrollOffset =
            (float)(row.EventTimeSeconds * timelineContext->TimelineState.PixelsPerSecond)
            - 150f;
        timelineContext->TimelineState.AutoScroll = false;
    }

    /// <summary>
    /// Column indices follow the order in which EnsureInputLogTable added the columns: time, type,
    /// data.
    /// </summary>
    private static unsafe void DrawInputLogCell(
        Gui gui,
        IntPtr userData,
        int rowIndex,
        int columnIndex,
        bool rowHovered,
        bool rowSelected,
        Interactable rowInteractable)
    {
        InputLogTableContext* context = (InputLogTableContext*)userData;
        if (!TryGetInputLogRow(context, rowIndex, out InputLogRow row)) return;

        gui.SetTextSize(11f);
        switch (columnIndex)
        {
            case 0:
                gui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                    .textMuted);
                DebuggerText.DrawSelectableCellText(gui,
                                                    FormatEventTime(row.EventTimeSeconds),
                                                    rowInteractable);
                break;
            case 1:
                gui.SetTextColor(GetEventColor(gui, row.EventType));
                DebuggerText.DrawSelectableCellText(gui,
                                                    GetShortEventTypeName(row.EventType),
                                                    rowInteractable);
                break;
            case 2:
                ref RecordedEvent recorded =
                    ref context->Recording->RecordedEvents[row.EventIndex];
                gui.SetTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                    .textMuted);
                DebuggerText.DrawSelectableCellText(gui,
                                                    GetEventDataString(recorded.Event, context->TextBytes),
                                                    rowInteractable);
                break;
        }
    }

    /// <summary>
    /// Times of one second or more show two decimals with "s"; shorter times show whole
    /// milliseconds. 1.234 gives "1.23s" and 0.0456 gives "46ms".
    /// </summary>
    private static string FormatEventTime(double timeSeconds)
    {
        return timeSeconds >= 1.0
            ? $"{timeSeconds:F2}s"
            : $"{timeSeconds * 1000.0:F0}ms";
    }

    /// <summary>
    /// Draws the ruler and the five event tracks, then filler rows down to the bottom, then
    /// overlays on top: the end-of-recording shade, box selection, playhead and scroll shadows.
    /// Zoom and scroll are handled first, so every element drawn this frame uses the same offset.
    /// </summary>
    public void DrawTimelineTracks(
        Gui debuggerGui,
        Gui userGui,
        ref RecordingTimelineContext context)
    {
        using var timeline = debuggerGui.Node(Size.Expand()).Enter();
        debuggerGui.SetClipRect(timeline.Node.Rect, false);

        HandleTimelineZoomAndScroll(debuggerGui, timeline.Node, ref context);
        DrawTimeTrack(debuggerGui, ref context);

        using (debuggerGui.EnterDataScope("InputTimelineClips"))
        {
            DrawTrack(new DrawTrackArgs
            {
                DebuggerGui = debuggerGui,
                UserGui = userGui,
                TrackIndex = 0,
                TrackColor = DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                    .accent,
                Icon = DebuggerIcon.Mouse
            }, ref context);
            DrawTrack(new DrawTrackArgs
            {
                DebuggerGui = debuggerGui,
                UserGui = userGui,
                TrackIndex = 1,
                TrackColor = DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                    .warning,
                Icon = DebuggerIcon.HandPointer
            }, ref context);
            DrawTrack(new DrawTrackArgs
            {
                DebuggerGui = debuggerGui,
                UserGui = userGui,
                TrackIndex = 2,
                TrackColor = DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                    .success,
                Icon = DebuggerIcon.Keyboard
            }, ref context);
            DrawTrack(new DrawTrackArgs
            {
                DebuggerGui = debuggerGui,
                UserGui = userGui,
                TrackIndex = 3,
                TrackColor = DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                    .accent,
                Icon = DebuggerIcon.Font
            }, ref context);
            DrawTrack(new DrawTrackArgs
            {
                DebuggerGui = debuggerGui,
                UserGui = userGui,
                TrackIndex = 4,
                TrackColor = DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                    .Scroll(),
                Icon = DebuggerIcon.ArrowsUpDown
            }, ref context);
        }

        // Draw empty fill tracks to occupy the remaining vertical area
        int totalTracks = 5;
        // 210 px is the ruler plus five 35 px tracks, so a 300 px timeline gets ceil(90 / 35) = 3
        // filler rows. A shorter node gives zero or a negative count and no filler. Filler indices
        // continue from 5 so the stripes keep alternating.
        int emptyTracks = (int)PgMath.Ceiling((timeline.Node.Rect.Height - 210f) / 35f);
        for (int t = 0; t < emptyTracks; t++)
        {
            DrawEmptyTrack(debuggerGui, totalTracks + t);
        }

        DrawEndOfRecordingMarker(debuggerGui, timeline.Node, ref context);
        HandleBoxSelection(debuggerGui, timeline.Node, ref context);
        DrawPlayhead(debuggerGui, timeline.Node, ref context);
        DrawScrollShadows(debuggerGui, timeline.Node, ref context);
    }

    /// <summary>
    /// Ctrl+wheel zooms; plain wheel and middle-drag pan, and panning turns auto-scroll off. It
    /// then applies auto-scroll, eases ScrollOffset toward its target, and clamps both to the
    /// recording's width.
    /// </summary>
    public unsafe void HandleTimelineZoomAndScroll(
        Gui debuggerGui,
        LayoutNode n,
        ref RecordingTimelineContext context)
    {
        double totalDuration = context.Recording != null ? context.Recording->TotalRecordingDurationSeconds : 0;
        float totalTimelineWidth = (float)(totalDuration * context.TimelineState.PixelsPerSecond);

        // 35 px is the square header column at the left of every row.
        float timelineAreaWidth = n.Rect.Width - 35f;

        // Zoom and Scroll
        Interactable i = InteractableElementUtils.GetInteractable(debuggerGui, n.Rect);
        if (i.OnScrollY(out float scrollY))
        {
            if (debuggerGui.Input.OnKeyHold(Key.LeftControl))
            {
                // Each wheel step multiplies the zoom by 1.1, and the result is clamped to
                // 100–2000 px/s. The scroll is then solved so the time under the mouse stays put.
                // At 100 px/s, scroll 0 and the mouse 300 px past the anchor (3 s), one step gives
                // 110 px/s and scroll 3 × 110 − 300 = 30.
                float zoomFactor = PgMath.Pow(1.1f, scrollY);
                float mouseAnchorX = n.Rect.Left + 35f;

                double oldTimeAtMouse = PixelXToTime(
                    debuggerGui.Input.MousePosition.X,
                    mouseAnchorX,
                    context.TimelineState.PixelsPerSecond,
                    context.TimelineState.ScrollOffset);

                context.TimelineState.PixelsPerSecond *= zoomFactor;
                context.TimelineState.PixelsPerSecond = PgMath.Clamp(context.TimelineState.PixelsPerSecond,
                    100f,
                    2000f);

                // Keep mouse anchored over the exact same time after zoom
                context.TimelineState.ScrollOffset =
                    (float)(oldTimeAtMouse * context.TimelineState.PixelsPerSecond) -
                    (debuggerGui.Input.MousePosition.X - mouseAnchorX);
                // The target is set too, so the easing below does not pull away from the anchored
                // offset.
                context.TimelineState.TargetScrollOffset = context.TimelineState.ScrollOffset;
            }
            else
            {
                // Pans 40 px per wheel unit.
                context.TimelineState.TargetScrollOffset -= scrollY * 40f;
                context.TimelineState.AutoScroll = false;
            }
        }

        // Middle-drag pans by the mouse's horizontal movement; dragging right brings earlier times
        // into view.
        if (i.OnHold(MouseButtons.Middle))
        {
            context.TimelineState.TargetScrollOffset -= debuggerGui.Input.MouseDelta.X;
            context.TimelineState.AutoScroll = false;
        }

        // Auto-scroll handling (follows playhead)
        if (context.IsPlaying || context.IsRecording)
        {
            // Follows the recording's end while recording and the playhead while playing. Passing
            // 75% of the visible width sets the target so the marker sits on that 75% line.
            // Falling left of the view sets the target to the marker's x minus visibleWidth ×
            // MinPlaybackSpeed.
            if (totalDuration > 0 && context.TimelineState.AutoScroll)
            {
                float timelineAreaLeft = n.Rect.Left + 35f;
                float visibleWidth = n.Rect.Right - timelineAreaLeft;
                float playheadPixelX = (float)((
                    context.IsRecording
                        ? totalDuration
                        : context.TimelineState.PlayheadTimeSeconds) *
                    context.TimelineState.PixelsPerSecond);

                if (playheadPixelX > context.TimelineState.ScrollOffset + visibleWidth * 0.75f)
                    context.TimelineState.TargetScrollOffset = playheadPixelX - visibleWidth * 0.75f;

                if (playheadPixelX < context.TimelineState.ScrollOffset)
                    context.TimelineState.TargetScrollOffset =
                        playheadPixelX - visibleWidth * MinPlaybackSpeed;
            }
        }

        // Ease the scroll offset toward its target and snap when close
        context.TimelineState.ScrollOffset +=
            (context.TimelineState.TargetScrollOffset - context.TimelineState.ScrollOffset) * 0.3f;
        // The offset moves 30% of the remaining distance each frame and snaps once within half a
        // pixel; 100 px away takes steps of 30, 21, 14.7 and so on.
        if (PgMath.Abs(context.TimelineState.ScrollOffset - context.TimelineState.TargetScrollOffset) < 0.5f)
        {
            context.TimelineState.ScrollOffset = context.TimelineState.TargetScrollOffset;
        }

        // Both offsets are clamped to the recording's pixel width minus the visible area, so a
        // recording narrower than the view cannot scroll at all.
        float maxScroll = PgMath.Max(0f, totalTimelineWidth - timelineAreaWidth);
        context.TimelineState.ScrollOffset = PgMath.Clamp(context.TimelineState.ScrollOffset, 0f, maxScroll);
        context.TimelineState.TargetScrollOffset = PgMath.Clamp(context.TimelineState.TargetScrollOffset, 0f, maxScroll);
    }

    public unsafe void DrawTimeTrack(
        Gui debuggerGui,
        ref RecordingTimelineContext context)
    {
        // Track 0: Time track
        using var topLevelLayout = debuggerGui.Node(Size.Expand(), 35f)
            .HorizontalLayout()
            .Enter();

        // Ruler row: an empty header cell, then tick marks with labels and breakpoint diamonds,
        // clipped to the ruler's timeline area.
        LayoutNode Hdr = debuggerGui.Node()
            .Width(Size.Ratio(1f))
            .Height(Size.Expand());
        LayoutNode timelineArea = debuggerGui.Node(Size.Expand());

        debuggerGui.State.PushClipRect(timelineArea.Rect, false);

        // Time ruler
        double visiblePixelsPerSecond = context.TimelineState.PixelsPerSecond;
        // Aims for about one major tick per 100 px, rounded to 1, 2, 5 or 10 times a power of ten.
        // At 300 px/s: step 0.333, magnitude 0.1, normalized 3.33, so major ticks are 0.2 s apart
        // with four 0.05 s subdivisions. Decimals are ceil(−log10 0.2) = 1, giving the format
        // "0.#".
        double timeStep = 100.0 / visiblePixelsPerSecond;
        double magnitude = PgMath.Pow(10d, PgMath.Floor(PgMath.Log10(timeStep)));
        double normalized = timeStep / magnitude;

        double majorStep;
        int subdivisions;
        if (normalized <= 1.5)
        {
            majorStep = magnitude;
            subdivisions = 5;
        }
        else if (normalized <= 3.5)
        {
            majorStep = 2 * magnitude;
            subdivisions = 4;
        }
        else if (normalized <= 7.5)
        {
            majorStep = 5 * magnitude;
            subdivisions = 5;
        }
        else
        {
            majorStep = 10 * magnitude;
            subdivisions = 5;
        }

        double minorStep = majorStep / subdivisions;
        int decimalPlaces = PgMath.Max(0, (int)PgMath.Ceiling(-PgMath.Log10(majorStep)));
        string timeFormat = decimalPlaces switch
        {
            0 => "0",
            1 => "0.#",
            2 => "0.##",
            3 => "0.###",
            _ => "0.####"
        };

        // Visible span in seconds. Ticks start at the multiple of the minor step at or before it
        // and run one minor step past the end.
        double startTime = context.TimelineState.ScrollOffset / visiblePixelsPerSecond;
        double endTime = (context.TimelineState.ScrollOffset + timelineArea.Rect.Width) / visiblePixelsPerSecond;

        double t = PgMath.Floor(startTime / minorStep) * minorStep;
        while (t <= endTime + minorStep)
        {
            float pixelX = TimeToPixelX(t,
                                        timelineArea.Rect.Left,
                                        context.TimelineState.PixelsPerSecond,
                                        context.TimelineState.ScrollOffset);
            if (pixelX >= timelineArea.Rect.Left - 50f &&
                pixelX <= timelineArea.Rect.Right + MaxPlaybackSpeed)
            {
                // t is built by repeated addition, so major ticks are recognized within 1% of a
                // minor step rather than by exact equality.
                bool isMajor = PgMath.Abs(t - PgMath.Round(t / majorStep) * majorStep) < minorStep * 0.01;
                float tickHeight = isMajor ? timelineArea.Rect.Height * 0.3f :
                    timelineArea.Rect.Height * 0.15f;
                debuggerGui.DrawLine(
                    new Vector2(pixelX, timelineArea.Rect.Bottom - 2 - tickHeight),
                    new Vector2(pixelX, timelineArea.Rect.Bottom - 2),
                    isMajor ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textMuted :
                    DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textDisabled,
                    1f);

                // The label at time 0 is left out.
                if (isMajor && PgMath.Abs(t) > minorStep * 0.01)
                {
                    debuggerGui.State.PushTextSize(9f);
                    debuggerGui.State.PushTextColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .textDisabled);
                    debuggerGui.DrawTextAtPosition(
                        t.ToString(timeFormat, CultureInfo.InvariantCulture),
                        new Vector2(pixelX, timelineArea.Rect.Top + 15));
                    debuggerGui.State.PopTextColor();
                    debuggerGui.State.PopTextSize();
                }
            }

            t += minorStep;
        }

        // Draw breakpoint markers
        InputRecording* activeRec = context.Recording;
        if (activeRec != null)
        {
            PgColor bpColor = DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                .BreakpointDiamond();
            for (long i = 0; i < activeRec->Breakpoints.Count; i++)
            {
                float px = TimeToPixelX(
                    activeRec->Breakpoints[i],
                    timelineArea.Rect.Left,
                    context.TimelineState.PixelsPerSecond,
                    context.TimelineState.ScrollOffset);
                if (px < timelineArea.Rect.Left - 5f ||
                    px > timelineArea.Rect.Right + 5f) continue;
                // Draw a small diamond near the bottom of the track.
                float triY = timelineArea.Rect.Bottom - 2 - 5f - 2f;
                // Each breakpoint draws as a 10 px diamond made from an up-pointing and a
                // down-pointing triangle. Markers more than 5 px outside the area are skipped.
                Vector2 a = new(px, triY - 5f);
                Vector2 b = new(px + 5f, triY);
                Vector2 c = new(px - 5f, triY);
                debuggerGui.DrawTriangle(a, b, c, bpColor);
                debuggerGui.DrawTriangle(new Vector2(px - 5f, triY),
                                         new Vector2(px + 5f, triY),
                                         new Vector2(px, triY + 5f),
                                         bpColor);
            }
        }

        debuggerGui.State.PopClipArea();

        DrawEdges(debuggerGui, Hdr, Edge.Right);
        DrawEdges(debuggerGui, timelineArea, Edge.Bottom);
    }

    /// <summary>
    /// One 35 px event track: icon header, striped background, playback range shading, mouse hold
    /// bars on track 1, then the clips, all clipped to the track's timeline area.
    /// </summary>
    public unsafe void DrawTrack(
        in DrawTrackArgs args,
        ref RecordingTimelineContext context)
    {
        Gui gui = args.DebuggerGui;
        using var topLevelLayout = gui.Node(Size.Expand(), 35f)
            .HorizontalLayout()
            .Enter();

        LayoutNode Hdr = gui.Node()
            .Width(Size.Ratio(1f))
            .Height(Size.Expand());
        LayoutNode timelineArea = gui.Node(Size.Expand());

        gui.State.PushTextSize(14f);
        gui.State.PushTextColor(args.TrackColor
            .WithAlpha(0.8f));
        DrawIcon(
            gui,
            Resources.IconFont,
            Hdr.Rect.Center,
            args.Icon,
            args.TrackColor,
            14f);
        gui.State.PopTextColor();
        gui.State.PopTextSize();

        // Clip clips to the timeline area
        gui.State.PushClipRect(timelineArea.Rect, false);

        // Alternating background for the track row
        gui.DrawRect(timelineArea.Rect,
                     args.TrackIndex % 2 != 0
                         ? DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                             .rowOdd
                         : DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                             .rowEven);

        // Draw playback range overlay behind clips
        if (context.IsPlaying)
        {
            // While playing, the range end follows the playhead, so the shaded stretch is what has
            // played since StartPlaying. The value is written into the context and kept when the
            // context is applied. Shading is drawn only when the range has positive length.
            context.TimelineState.PlaybackRangeEndTime = context.TimelineState.PlayheadTimeSeconds;
        }

        if (context.TimelineState.HasPlaybackRange &&
            context.TimelineState.PlaybackRangeStartTime < context.TimelineState.PlaybackRangeEndTime)
        {
            float rangeStartX = TimeToPixelX(
                context.TimelineState.PlaybackRangeStartTime,
                timelineArea.Rect.Left,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);
            float rangeEndX = TimeToPixelX(
                context.TimelineState.PlaybackRangeEndTime,
                timelineArea.Rect.Left,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);

            // Clamp to visible area
            rangeStartX = PgMath.Max(rangeStartX, timelineArea.Rect.Left);
            // Clamped to the visible area, so a range that is off-screen draws nothing.
            rangeEndX = PgMath.Min(rangeEndX, timelineArea.Rect.Right);

            if (rangeEndX > rangeStartX)
            {
                PgRect rangeRect = new(rangeStartX, timelineArea.Rect.Top, rangeEndX - rangeStartX,
                                       timelineArea.Rect.Height);
                gui.DrawRect(rangeRect, DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                    .PlaybackRange());
            }
        }

        // Draw "Hold Stall" visualization on Track 1
        if (args.TrackIndex == 1 && context.Recording != null)
        {
            // Notch position for the hold bars: the recording's end while recording, otherwise the
            // playhead, truncated to a whole pixel as in DrawPlayhead.
            float playheadX = (int)TimeToPixelX(
                context.IsRecording
                    ? context.Recording->TotalRecordingDurationSeconds
                    : context.TimelineState.PlayheadTimeSeconds,
                timelineArea.Rect.Left,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);
            DrawMouseHoldBars(gui,
                              timelineArea.Rect,
                              context.Recording,
                              args.TrackColor,
                              context.TimelineState.PixelsPerSecond,
                              context.TimelineState.ScrollOffset,
                              playheadX);
        }

        // Draw recorded events as clips
        DrawTrackClips(new DrawTrackClipsArgs
        {
            DebuggerGui = gui,
            UserGui = args.UserGui,
            TrackRect = timelineArea.Rect,
            Recording = context.Recording,
            TrackIndex = args.TrackIndex,
            TrackColor = args.TrackColor
        }, ref context);

        gui.State.PopClipArea();

        DrawEdges(gui, Hdr, Edge.Right);
        DrawEdges(gui, timelineArea, Edge.Bottom);
    }

    /// <summary>
    /// Filler row that only continues the striped background and edges below the real tracks.
    /// </summary>
    private void DrawEmptyTrack(Gui debuggerGui, int trackIndex)
    {
        using var topLevelLayout = debuggerGui.Node(Size.Expand(), 35f)
            .HorizontalLayout()
            .Enter();

        LayoutNode Hdr = debuggerGui.Node()
            .Width(Size.Ratio(1f))
            .Height(Size.Expand());
        LayoutNode timelineArea = debuggerGui.Node(Size.Expand());

        debuggerGui.DrawRect(timelineArea.Rect,
                             trackIndex % 2 == 0
                                 ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                     .rowEven
                                 : DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                     .rowOdd);

        DrawEdges(debuggerGui, Hdr, Edge.Right);
        DrawEdges(debuggerGui, timelineArea, Edge.Bottom);
    }

    /// <summary>
    /// Shades the ruler row from the recording's end to the right edge, with an inner-shadow strip
    /// reaching 500 px left of the end when the end itself is visible. Skipped while recording, for
    /// a recording without positive duration, and when the end is past the right edge.
    /// </summary>
    public unsafe void DrawEndOfRecordingMarker(
        Gui debuggerGui,
        LayoutNode timelineNode,
        ref RecordingTimelineContext context)
    {
        if (context.IsRecording || context.Recording == null ||
            context.Recording->TotalRecordingDurationSeconds <= 0) return;

        double endTime = context.Recording->TotalRecordingDurationSeconds;
        float timelineAreaLeft = timelineNode.Rect.Left + 35f;
        float markerX = TimeToPixelX(
            endTime,
            timelineAreaLeft,
            context.TimelineState.PixelsPerSecond,
            context.TimelineState.ScrollOffset);

        if (markerX > timelineNode.Rect.Right) return;

        // When the end is scrolled off to the left, the shading starts at the area's left edge.
        float overlayStartX = PgMath.Max(markerX, timelineAreaLeft);
        float overlayWidth = timelineNode.Rect.Right - overlayStartX;
        if (overlayWidth <= 0) return;

        debuggerGui.State.PushClipRect(
            new PgRect(timelineAreaLeft, timelineNode.Rect.Top,
                       timelineNode.Rect.Right - timelineAreaLeft,
                       timelineNode.Rect.Height),
            false);

        PgRect overlayRect = new(overlayStartX,
                                 timelineNode.Rect.Top,
                                 overlayWidth,
                                 35f);
        debuggerGui.DrawRect(overlayRect, DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
            .EndOverlay());

        if (markerX >= timelineAreaLeft)
        {
            PgRect margin = new(
                markerX - 500f,
                timelineNode.Rect.Top,
                500f + overlayWidth,
                35f);
            debuggerGui.DrawSdRect(margin, 0).SolidColor(PgColor.TransparentBlack)
                .InnerShadow(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                 .EndOverlay(),
                             new Vector2(-3f, 0),
                             3f);
        }

        debuggerGui.State.PopClipArea();
    }

    /// <summary>
    /// Handles the 35 px ruler strip: right click toggles a breakpoint, and a left press or drag
    /// scrubs the playhead with edge auto-scroll. It then draws breakpoint lines, and the playhead
    /// marker with a time badge while playing, recording, hovered or held.
    /// </summary>
    public unsafe void DrawPlayhead(
        Gui debuggerGui,
        LayoutNode timelineNode,
        ref RecordingTimelineContext context)
    {
        // Playhead interactions (dragging)
        var totalDuration = context.Recording != null ? context.Recording->TotalRecordingDurationSeconds : 0;
        float timelineAreaLeft = timelineNode.Rect.Left + 35f;
        PgRect timelineAreaRect =
            new(timelineAreaLeft, timelineNode.Rect.Top, timelineNode.Rect.Width - 35f,
                35f);
        Interactable i = InteractableElementUtils.GetInteractable(debuggerGui, timelineAreaRect);
        bool playheadHovered = i.OnHover() || i.OnHold(MouseButtons.Left);

        // Right-click to place / remove breakpoints
        if (context.Recording != null && !context.IsRecording && i.OnClick(MouseButtons.Right))
        {
            // Breakpoints can only be toggled inside [0, duration] and not while recording.
            double rightClickTime =
                PixelXToTime(debuggerGui.Input.MousePosition.X, timelineAreaLeft,
                             context.TimelineState.PixelsPerSecond,
                             context.TimelineState.ScrollOffset);
            if (rightClickTime >= 0 && rightClickTime <= context.Recording->TotalRecordingDurationSeconds)
            {
                // Check if clicking near an existing breakpoint
                double bpGrabRadius = 5d / context.TimelineState.PixelsPerSecond;
                // A click within 5 px of a breakpoint removes the first one found in list order;
                // at 200 px/s that is 0.025 s. Otherwise the time is inserted before the first
                // larger value, so Breakpoints stays ascending.
                long foundIdx = -1;
                for (long bpIndex = 0; bpIndex < context.Recording->Breakpoints.Count; bpIndex++)
                {
                    if (PgMath.Abs(context.Recording->Breakpoints[bpIndex] - rightClickTime) <= bpGrabRadius)
                    {
                        foundIdx = bpIndex;
                        break;
                    }
                }

                if (foundIdx >= 0)
                {
                    // Remove existing breakpoint
                    context.Recording->Breakpoints.RemoveAt(foundIdx);
                }
                else
                {
                    // Insert in sorted order
                    long insertIdx = context.Recording->Breakpoints.Count;
                    for (long bpIndex = 0; bpIndex < context.Recording->Breakpoints.Count; bpIndex++)
                    {
                        if (context.Recording->Breakpoints[bpIndex] > rightClickTime)
                        {
                            insertIdx = bpIndex;
                            break;
                        }
                    }

                    context.Recording->Breakpoints.Insert(insertIdx, rightClickTime);
                }
            }
        }

        if (totalDuration > 0 &&
            i.OnDrag(MouseButtons.Left) |
            i.OnPointerDown(MouseButtons.Left))
        {
            // Scrubbing ends playback and recording. In transport mode this goes through
            // StopPlaying and StopRecording, which removes the relay registration and trims the
            // recording; otherwise only the context flags are cleared.
            if (context.IsPlaying)
            {
                if (context.UseInputDebuggerTransport)
                    StopPlaying();
                context.IsPlaying = false;
            }

            if (context.IsRecording)
            {
                if (context.UseInputDebuggerTransport)
                    StopRecording();
                context.IsRecording = false;
            }

            double newTime = PixelXToTime(debuggerGui.Input.MousePosition.X, timelineAreaLeft,
                                          context.TimelineState.PixelsPerSecond,
                                          context.TimelineState.ScrollOffset);
            // The new time is clamped to [0, duration] and the event index follows it. Auto-scroll
            // is turned off so the view stays where the user is dragging.
            newTime = PgMath.Clamp(newTime, 0, totalDuration);
            context.TimelineState.PlayheadTimeSeconds = newTime;
            context.PlayheadTimeSeconds = newTime;
            context.CurrentEventIndex = InputRecordingUtilities.FindEventIndexAfterTime(context.Recording, newTime);
            context.TimelineState.AutoScroll = false;

            // Auto-scroll near edges
            float timelineAreaWidth = timelineNode.Rect.Right - timelineAreaLeft;
            float totalTimelineWidth = (float)(totalDuration * context.TimelineState.PixelsPerSecond);
            float maxScroll = PgMath.Max(0f, totalTimelineWidth - timelineAreaWidth);
            // Edge auto-scroll speed grows linearly from 0 at the margin to 15 × pps / 100 px per
            // frame at the edge. At 200 px/s with the mouse halfway into the margin, that is 0.5 ×
            // 15 × 2 = 15 px. The left side is not clamped here; HandleTimelineZoomAndScroll
            // clamps it at 0 on the next frame.
            float scrollMargin = timelineAreaWidth * MinPlaybackSpeed;
            float mouseX = debuggerGui.Input.MousePosition.X;

            float distToRight = timelineNode.Rect.Right - mouseX;
            float distToLeft = mouseX - timelineAreaLeft;

            if (distToRight < scrollMargin && context.TimelineState.TargetScrollOffset < maxScroll)
            {
                float intensity = (1.0f - distToRight / scrollMargin) *
                    15f * context.TimelineState.PixelsPerSecond / 100.0f;
                context.TimelineState.TargetScrollOffset += intensity;
                context.TimelineState.TargetScrollOffset = PgMath.Min(context.TimelineState.TargetScrollOffset,
                                                                      maxScroll);
            }
            else if (distToLeft < scrollMargin)
            {
                float intensity = (1.0f - distToLeft / scrollMargin) *
                    15f * context.TimelineState.PixelsPerSecond / 100.0f;
                context.TimelineState.TargetScrollOffset -= intensity;
            }
        }

        // Draw breakpoint vertical lines
        if (context.Recording != null)
        {
            // Breakpoint lines run from under the ruler to the bottom, clipped to the timeline
            // columns.
            debuggerGui.State.PushClipRect(
                new PgRect(timelineAreaLeft, timelineNode.Rect.Top,
                           timelineNode.Rect.Right - timelineAreaLeft,
                           timelineNode.Rect.Height),
                false);
            var headerBottomY = timelineNode.Rect.Top + 35f;
            for (long bpIndex = 0; bpIndex < context.Recording->Breakpoints.Count; bpIndex++)
            {
                float px = TimeToPixelX(
                    context.Recording->Breakpoints[bpIndex],
                    timelineAreaLeft,
                    context.TimelineState.PixelsPerSecond,
                    context.TimelineState.ScrollOffset);
                if (px >= timelineAreaLeft && px <= timelineNode.Rect.Right)
                {
                    debuggerGui.DrawLine(
                        new Vector2(px, headerBottomY),
                        new Vector2(px, timelineNode.Rect.Bottom),
                        DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                            .BreakpointLine(),
                        1f);
                }
            }

            debuggerGui.State.PopClipArea();
        }

        if (totalDuration > 0 || context.IsRecording || context.IsPlaying)
        {
            // While recording the marker sits on the growing end, otherwise on the playhead; its
            // color distinguishes recording, playing and idle.
            double markerTime = context.IsRecording
                ? totalDuration
                : context.TimelineState.PlayheadTimeSeconds;
            float playheadX = (int)TimeToPixelX(
                markerTime,
                timelineAreaLeft,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);

            PgColor timeMarkerColor =
                context.IsRecording
                    ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .Recording() :
                    context.IsPlaying
                        ? DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                            .success
                        : DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                            .textPrimary;

            // Drawn only within 12 px of the area, so the triangle head still shows at the edges.
            if (playheadX >= timelineAreaLeft - 12f &&
                playheadX <= timelineNode.Rect.Right + 12f)
            {
                debuggerGui.State.PushClipRect(
                    new PgRect(timelineAreaLeft, timelineNode.Rect.Top,
                               timelineNode.Rect.Right - timelineAreaLeft,
                               timelineNode.Rect.Height),
                    false);
                float playheadBottomY = timelineNode.Rect.Top + 35f;
                float mHalf = 8f;
                float mH = 13f;
                // A 16 × 13 px triangle head sits in the ruler with its tip on the ruler's bottom
                // edge, and the line runs from there to the bottom.
                float triBottom = playheadBottomY - mH;
                debuggerGui.DrawTriangle(new Vector2(playheadX - mHalf, triBottom),
                                         new Vector2(playheadX + mHalf, triBottom),
                                         new Vector2(playheadX, playheadBottomY),
                                         timeMarkerColor);
                debuggerGui.DrawLine(new Vector2(playheadX, playheadBottomY - 1f),
                                     new Vector2(playheadX, timelineNode.Rect.Bottom),
                                     timeMarkerColor,
                                     1f);

                // Time string in rounded box (visible while playing, recording, or hovered/dragged)
                if (context.IsPlaying || context.IsRecording || playheadHovered)
                {
                    string timeString =
                        markerTime >= 1.0
                            ? $"{markerTime:F2}s"
                            : $"{markerTime * 1000.0:F0}ms";
                    // The badge width is estimated from the character count rather than from
                    // measured text.
                    float textWidth = timeString.Length * MaxPlaybackSpeed * 0.55f + 12f;
                    float textHeight = 16f;
                    float labelX = playheadX - textWidth / 2;
                    float labelY = triBottom - textHeight - 3f;
                    // Keep the badge inside the timeline area.
                    float minLabelX = timelineAreaLeft + 2f;
                    float maxLabelX = timelineNode.Rect.Right - textWidth - 2f;
                    // The clamp keeps the badge inside the area, and is skipped when the area is
                    // narrower than the badge.
                    if (maxLabelX >= minLabelX)
                        labelX = PgMath.Clamp(labelX, minLabelX, maxLabelX);
                    PgRect labelRect = new(labelX, labelY, textWidth, textHeight);
                    debuggerGui.DrawSdRect(labelRect, 3f)
                        .SolidColor(timeMarkerColor.WithAlpha(0.85f));
                    // White text on the recording color, black on the others.
                    PgColor labelTextColor = context.IsRecording
                        ? PgColor.White
                        : PgColor.Black;
                    debuggerGui.State.PushTextSize(MaxPlaybackSpeed);
                    debuggerGui.State.PushTextColor(labelTextColor);
                    debuggerGui.DrawTextAtPosition(timeString, labelRect.Center);
                    debuggerGui.State.PopTextColor();
                    debuggerGui.State.PopTextSize();
                }

                debuggerGui.State.PopClipArea();
            }
        }
    }

    /// <summary>
    /// Edge shadows that show content lies off-screen. The left one fades in over the first 50 px
    /// scrolled: at scroll 25 its strength is 0.5 and the blur 1.5 px. The right one shows while
    /// the target is more than 1 px short of maxScroll, and fades over the last 50 px.
    /// </summary>
    public unsafe void DrawScrollShadows(
        Gui debuggerGui,
        LayoutNode timelineNode,
        ref RecordingTimelineContext context)
    {
        // Auto-scroll shadow effect (like workarea panning shadow)
        float timelineAreaLeft = timelineNode.Rect.Left + 35f;
        float totalTimelineWidth = (float)(((context.Recording != null) ? context.Recording->TotalRecordingDurationSeconds : 0) *
                                           context.TimelineState.PixelsPerSecond);
        float timelineAreaWidth = timelineNode.Rect.Right - timelineAreaLeft;
        float maxScroll = PgMath.Max(0f, totalTimelineWidth - timelineAreaWidth);

        float leftShadow = context.TimelineState.TargetScrollOffset > 1f
            ? PgMath.Clamp(context.TimelineState.ScrollOffset / 50f, 0f, 1f)
            : 0f;
        float deltaRight = maxScroll - context.TimelineState.TargetScrollOffset;
        float rightShadow = maxScroll > 0f && deltaRight > 1f
            ? PgMath.Clamp((maxScroll - context.TimelineState.ScrollOffset) /
                    50f,
                    0f, 1f)
            : 0f;

        // The rect extends 500 px above and below the node, so only its left and right inner
        // shadows fall on the visible tracks.
        PgRect trackAreaRect = new(timelineAreaLeft,
                                   timelineNode.Rect.Top - 500f,
                                   timelineAreaWidth,
                                   timelineNode.Rect.Height +
                                   1000f);

        if (leftShadow > 0.01f)
        {
            float blur = 3f * leftShadow;
            debuggerGui.DrawSdRect(trackAreaRect, 0).SolidColor(PgColor.TransparentBlack)
                .InnerShadow(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                 .Shadow()
                                 .WithAlpha(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                                .Shadow().A * leftShadow),
                             new Vector2(blur, 0), blur);
        }

        if (rightShadow > 0.01f)
        {
            float blur = 3f * rightShadow;
            debuggerGui.DrawSdRect(trackAreaRect, 0).SolidColor(PgColor.TransparentBlack)
                .InnerShadow(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                 .Shadow()
                                 .WithAlpha(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                                .Shadow().A * rightShadow),
                             new Vector2(-blur, 0), blur);
        }
    }

    /// <summary>
    /// Box selection over the five track rows (175 px) below the ruler. A press clears the
    /// selection and, over a clip, selects that clip's time span on its track; a drag then replaces
    /// it with a box from the press point. Delete or Backspace with focus removes the selected
    /// events. The marquee and tooltip draw whenever a selection exists.
    /// </summary>
    public unsafe void HandleBoxSelection(
        Gui debuggerGui,
        LayoutNode timelineNode,
        ref RecordingTimelineContext context)
    {
        float timelineAreaLeft = timelineNode.Rect.Left + 35f;
        float timelineAreaTop = timelineNode.Rect.Top + 35f;
        float timelineAreaBottom = timelineAreaTop + 175f;
        PgRect timelineAreaRect = new(timelineAreaLeft,
                                      timelineAreaTop,
                                      timelineNode.Rect.Right - timelineAreaLeft,
                                      timelineAreaBottom - timelineAreaTop);

        Interactable i = InteractableElementUtils.PassThroughPropagation(
            InteractableElementUtils.GetInteractable(debuggerGui, timelineAreaRect));

        // Begin box-selection
        if (i.OnPointerDown(MouseButtons.Left))
        {
            context.TimelineState.DragStartPos = debuggerGui.Input.MousePosition;
            context.TimelineState.DragStartTime =
                PixelXToTime(debuggerGui.Input.MousePosition.X, timelineAreaLeft,
                             context.TimelineState.PixelsPerSecond,
                             context.TimelineState.ScrollOffset);
            // Every press clears the selection first, so clicking empty space deselects.
            context.TimelineState.HasSelection = false;

            // Check if clicking on a clip
            InputRecording* recording = context.Recording;
            if (recording != null)
            {
                Vector2 mousePos = debuggerGui.Input.MousePosition;
                // The row comes from y: 80 px below the area top gives (int)(80 / 35) = 2, the key
                // track.
                int trackIndex = (int)((mousePos.Y - timelineAreaTop) / 35f);
                if (trackIndex >= 0 && trackIndex <= 4)
                {
                    for (int r = 0; r < recording->EventRanges.Count; r++)
                    {
                        EventRange range = recording->EventRanges[r];
                        RecordedEvent e1 = recording->RecordedEvents[range.Start];
                        int track = GetTrackIndex(e1.Event.Type);
                        if (track != trackIndex) continue;

                        RecordedEvent e2 = recording->RecordedEvents[range.Start + range.Count - 1];
                        float start = TimeToPixelX(
                            e1.TimeOfRecordingSeconds,
                            timelineAreaLeft,
                            context.TimelineState.PixelsPerSecond,
                            context.TimelineState.ScrollOffset);
                        // Hit widths use the same 4 px minimum as the clip drawing, so
                        // single-event clips can be clicked.
                        float width = PgMath.Max(
                            TimeToPixelX(
                                e2.TimeOfRecordingSeconds,
                                timelineAreaLeft,
                                context.TimelineState.PixelsPerSecond,
                                context.TimelineState.ScrollOffset) - start,
                            4f);

                        // The first matching range wins and the loop stops.
                        if (mousePos.X >= start && mousePos.X <= start + width)
                        {
                            context.TimelineState.SelectionMinTime = e1.TimeOfRecordingSeconds;
                            context.TimelineState.SelectionMaxTime = e2.TimeOfRecordingSeconds;
                            context.TimelineState.SelectionMinTrack = track;
                            context.TimelineState.SelectionMaxTrack = track;
                            context.TimelineState.HasSelection = true;

                            i.RequestFocus(FocusReason.Interact);
                            break;
                        }
                    }
                }
            }
        }

        // The drag uses the stored press time and y, so the box stays anchored in time while the
        // view scrolls; track indices are clamped to 0–4.
        if (i.OnDrag(MouseButtons.Left))
        {
            Vector2 currentMousePos = debuggerGui.Input.MousePosition;
            double currentTime =
                PixelXToTime(currentMousePos.X, timelineAreaLeft, context.TimelineState.PixelsPerSecond,
                             context.TimelineState.ScrollOffset);

            context.TimelineState.SelectionMinTime = PgMath.Min(context.TimelineState.DragStartTime, currentTime);
            context.TimelineState.SelectionMaxTime = PgMath.Max(context.TimelineState.DragStartTime, currentTime);

            int trackStart = (int)((context.TimelineState.DragStartPos.Y - timelineAreaTop) / 35f);
            int trackEnd = (int)((currentMousePos.Y - timelineAreaTop) / 35f);
            context.TimelineState.SelectionMinTrack =
                PgMath.Clamp(PgMath.Min(trackStart, trackEnd), 0, 4);
            context.TimelineState.SelectionMaxTrack =
                PgMath.Clamp(PgMath.Max(trackStart, trackEnd), 0, 4);

            context.TimelineState.HasSelection = true;
            // Focus is requested so that the Delete and Backspace handling below receives the
            // keys.
            i.RequestFocus(FocusReason.Interact);

            // Autoscroll drag
            double totalDuration = context.Recording != null ? context.Recording->TotalRecordingDurationSeconds : 0;
            float timelineAreaWidth = timelineNode.Rect.Right - timelineAreaLeft;
            float totalTimelineWidth = (float)(totalDuration * context.TimelineState.PixelsPerSecond);
            float maxScroll = PgMath.Max(0f, totalTimelineWidth - timelineAreaWidth);
            float scrollMargin = timelineAreaWidth * MinPlaybackSpeed;
            float mouseX = debuggerGui.Input.MousePosition.X;

            float distToRight = timelineNode.Rect.Right - mouseX;
            float distToLeft = mouseX - timelineAreaLeft;

            // Same edge auto-scroll as scrubbing in DrawPlayhead.
            if (distToRight < scrollMargin && context.TimelineState.TargetScrollOffset < maxScroll)
            {
                float intensity = (1.0f - distToRight / scrollMargin) *
                    15f * context.TimelineState.PixelsPerSecond / 100.0f;
                context.TimelineState.TargetScrollOffset += intensity;
                context.TimelineState.TargetScrollOffset = PgMath.Min(context.TimelineState.TargetScrollOffset,
                                                                      maxScroll);
            }
            else if (distToLeft < scrollMargin)
            {
                float intensity = (1.0f - distToLeft / scrollMargin) *
                    15f * context.TimelineState.PixelsPerSecond / 100.0f;
                context.TimelineState.TargetScrollOffset -= intensity;
            }

            context.TimelineState.AutoScroll = false;
        }

        // Delete selection with keys
        if (context.TimelineState.HasSelection && i.HasFocus())
        {
            if (i.OnKeyDown(Key.Delete, KeyPropagationSettings.EatAll) ||
                i.OnKeyDown(Key.Backspace, KeyPropagationSettings.EatAll))
            {
                DeleteSelectedEvents(ref context);
            }
        }

        // Draw selection marquee
        if (context.TimelineState.HasSelection)
        {
            float startX = TimeToPixelX(
                context.TimelineState.SelectionMinTime,
                timelineAreaLeft,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);
            float endX = TimeToPixelX(
                context.TimelineState.SelectionMaxTime,
                timelineAreaLeft,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);
            float startY = timelineAreaTop + context.TimelineState.SelectionMinTrack * TrackHeight;
            float endY = timelineAreaTop + (context.TimelineState.SelectionMaxTrack + 1) * TrackHeight;

            // Clip marquee to timeline area
            startX = PgMath.Max(startX, timelineAreaLeft);
            // Clipped horizontally to the timeline columns; a selection that is entirely
            // off-screen draws no marquee.
            endX = PgMath.Min(endX, timelineNode.Rect.Right);

            if (endX > startX)
            {
                PgRect selectionRect = new(startX, startY, endX - startX, endY - startY);
                debuggerGui.DrawSdRect(selectionRect, 2f)
                    .SolidColor(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                        .accentSubtle)
                    .Stroke(DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                                .SelectionStroke(),
                            1f);
            }

            DrawSelectionTooltip(debuggerGui, timelineNode, ref context);
        }
    }

    /// <summary>
    /// Pairs each MouseButtonDown with the next MouseButtonUp of the same button and draws a faint
    /// bar between them. The button slot is Log2 of the flag, so 4 maps to slot 2, and slots from 9
    /// up are ignored. Scanning starts at the first event and stops past the visible range once no
    /// hold is open, so a hold that starts before the view and ends inside it still draws.
    /// </summary>
    private static unsafe void DrawMouseHoldBars(
        Gui debuggerGui,
        PgRect trackRect,
        InputRecording* recording,
        PgColor trackColor,
        float pps,
        float scrollOffset,
        float playheadX)
    {
        Span<double> clickDownTime = stackalloc double[9];
        // -1 marks a slot with no open hold.
        clickDownTime.Fill(-1);

        GetVisibleTimelineTimeRange(
            trackRect,
            pps,
            scrollOffset,
            18f,
            out double minTime,
            out double maxTime);

        int activeHolds = 0;
        for (int i = 0; i < recording->RecordedEvents.Count; i++)
        {
            ref RecordedEvent input = ref recording->RecordedEvents[i];
            bool afterMaxTime = input.TimeOfRecordingSeconds > maxTime;

            if (afterMaxTime && activeHolds == 0) break;

            if (input.Event.Type == InputEvent.InputEventType.MouseButtonDown)
            {
                if (!afterMaxTime)
                {
                    int button = BitOperations.Log2((uint)input.Event.Button);
                    if (button < 9)
                    {
                        // A repeated Down on an already open button moves its start time without
                        // counting the hold twice.
                        if (clickDownTime[button] < 0) activeHolds++;
                        clickDownTime[button] = input.TimeOfRecordingSeconds;
                    }
                }
            }
            else if (input.Event.Type == InputEvent.InputEventType.MouseButtonUp)
            {
                int button = BitOperations.Log2((uint)input.Event.Button);
                if (button < 9 && clickDownTime[button] >= 0)
                {
                    activeHolds--;

                    // Holds that ended before the visible range are closed without drawing.
                    if (input.TimeOfRecordingSeconds < minTime)
                    {
                        clickDownTime[button] = -1;
                        continue;
                    }

                    float startX = TimeToPixelX(clickDownTime[button], trackRect.Left, pps, scrollOffset);
                    float endX = TimeToPixelX(input.TimeOfRecordingSeconds, trackRect.Left, pps, scrollOffset);
                    float verticalPadding = 6f;

                    // The bar spans the track height minus 6 px at top and bottom.
                    PgRect barRect = new(startX, trackRect.Top + verticalPadding, endX - startX,
                                         trackRect.Height - verticalPadding * 2);

                    SdShapePos barShape = SdShapePos.RectangleRounded(barRect, 4f);

                    float distToPlayheadLeft = playheadX - barRect.Left;
                    float distToPlayheadRight = barRect.Right - playheadX;
                    float minDistToPlayhead = PgMath.Min(distToPlayheadLeft, distToPlayheadRight);

                    // When the playhead is inside the bar, circles above and below are subtracted
                    // to cut notches at the playhead. Their radius eases by smoothstep from 0 at
                    // the bar's edge to 12 px at 18 px inside. At 9 px inside, t = 0.5, smoothstep
                    // gives 0.5 and the radius is 6.
                    if (minDistToPlayhead >= 0)
                    {
                        float transition = PgMath.Clamp(
                            minDistToPlayhead / 18f, 0f, 1f);
                        transition = transition * transition * (3.0f - 2.0f * transition);

                        float radius = 12f * transition;

                        if (radius > MinPlaybackSpeed)
                        {
                            float intersectionOffset = 2f * transition;

                            SdShapePos topNotch =
                                SdShapePos.Circle(
                                    new Vector2(playheadX, barRect.Top - radius + intersectionOffset), radius);
                            SdShapePos bottomNotch =
                                SdShapePos.Circle(
                                    new Vector2(playheadX, barRect.Bottom + radius - intersectionOffset), radius);

                            barShape = barShape - topNotch - bottomNotch;
                        }
                    }

                    debuggerGui.DrawSdShape(barShape)
                        .SolidColor(trackColor.WithAlpha(0.15f));

                    clickDownTime[button] = -1;
                }

                // Once past the visible range with every hold closed, nothing else can draw.
                if (afterMaxTime && activeHolds == 0) break;
            }
        }
    }

    /// <summary>
    /// Draws this track's clips, one per EventRange, skipping ranges that belong to other tracks.
    /// The break on the first range starting after the view relies on EventRanges being ordered by
    /// start time.
    /// </summary>
    public unsafe void DrawTrackClips(
        in DrawTrackClipsArgs args,
        ref RecordingTimelineContext context)
    {
        if (args.Recording == null) return;
        Gui gui = args.DebuggerGui;
        InputRecording* r = args.Recording;
        PgRect trackRect = args.TrackRect;

        GetVisibleTimelineTimeRange(
            trackRect,
            context.TimelineState.PixelsPerSecond,
            context.TimelineState.ScrollOffset,
            18f,
            out double minTime,
            out double maxTime);

        for (int i = 0; i < r->EventRanges.Count; i++)
        {
            EventRange range = r->EventRanges[i];
            RecordedEvent e1 = r->RecordedEvents[range.Start];
            RecordedEvent e2 = r->RecordedEvents[range.Start + range.Count - 1];

            if (e2.TimeOfRecordingSeconds < minTime) continue;
            if (e1.TimeOfRecordingSeconds > maxTime) break;

            if (GetTrackIndex(e1.Event.Type) != args.TrackIndex) continue;

            // A per-range data scope keeps each clip's GUI state separate.
            using var _ = gui.EnterDataScope((TagId)i);

            float start = TimeToPixelX(
                e1.TimeOfRecordingSeconds,
                trackRect.Left,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);
            // Clips get at least 4 px, so single-event ranges, which have zero duration, stay
            // visible.
            float width = PgMath.Max(
                TimeToPixelX(
                    e2.TimeOfRecordingSeconds,
                    trackRect.Left,
                    context.TimelineState.PixelsPerSecond,
                    context.TimelineState.ScrollOffset) - start,
                4f);
            int verticalPadding = 6;

            PgRect clipRect = new(start, trackRect.Top + verticalPadding, width,
                                  trackRect.Height - verticalPadding * 2);

            // Positioned from the root at the computed rect rather than through the row's layout
            // flow.
            LayoutNode clipNode =
                gui.Node(clipRect.Width, clipRect.Height)
                    .PositionRelativeToRoot()
                    .SelfOffset(clipRect.Position)
                    .Padding(MaxPlaybackSpeed);

            gui.DrawRect(clipNode.Rect,
                         DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                             .Recording()
                             .WithAlpha(0.2f));

            SdShapePos clipShape = SdShapePos.RectangleRounded(clipNode.Rect, 3f);

            // Notch position is chosen the same way as for the hold bars: the recording's end
            // while recording, otherwise the playhead.
            float playheadX = (int)TimeToPixelX(
                context.IsRecording ? r->TotalRecordingDurationSeconds : context.TimelineState.PlayheadTimeSeconds,
                trackRect.Left,
                context.TimelineState.PixelsPerSecond,
                context.TimelineState.ScrollOffset);

            float distToPlayheadLeft = playheadX - clipNode.Rect.Left;
            float distToPlayheadRight = clipNode.Rect.Right - playheadX;
            float minDistToPlayhead = PgMath.Min(distToPlayheadLeft, distToPlayheadRight);

            // Same smoothstep playhead notch as the hold bars, applied to the clip's rect.
            if (minDistToPlayhead >= 0)
            {
                float transition = PgMath.Clamp(
                    minDistToPlayhead / 18f, 0f, 1f);
                transition = transition * transition * (3.0f - 2.0f * transition);

                float radius = 12f * transition;

                if (radius > MinPlaybackSpeed)
                {
                    float intersectionOffset = 2f * transition;

                    SdShapePos topNotch =
                        SdShapePos.Circle(
                            new Vector2(playheadX, clipNode.Rect.Top - radius + intersectionOffset), radius);
                    SdShapePos bottomNotch =
                        SdShapePos.Circle(
                            new Vector2(playheadX, clipNode.Rect.Bottom + radius - intersectionOffset), radius);

                    clipShape = clipShape - topNotch - bottomNotch;
                }
            }

            // Check if this clip is within highlighted selection
            bool isSelected =
                context.TimelineState.HasSelection &&
                args.TrackIndex >= context.TimelineState.SelectionMinTrack &&
                args.TrackIndex <= context.TimelineState.SelectionMaxTrack &&
                e1.TimeOfRecordingSeconds <= context.TimelineState.SelectionMaxTime &&
                e2.TimeOfRecordingSeconds >= context.TimelineState.SelectionMinTime;

            // A clip is highlighted when selected, under the mouse, or when the playhead lies
            // inside it; the width terms reduce to its left and right edges.
            var hovered = isSelected ||
                clipNode.Rect.Contains(gui.Input.MousePosition) ||
                (playheadX < clipNode.Rect.Left + clipNode.Rect.Width &&
                 playheadX > clipNode.Rect.Right - clipNode.Rect.Width
                );

            // Calculate shadow offset based on distance to playhead
            float distToPlayhead;
            // Zero inside the clip, otherwise the distance to the nearer edge.
            if (playheadX < clipNode.Rect.Left)
                distToPlayhead = clipNode.Rect.Left - playheadX;
            else if (playheadX > clipNode.Rect.Right)
                distToPlayhead = playheadX - clipNode.Rect.Right;
            else
                distToPlayhead = 0f;

            // Outside the clip, brightness and glow fade with pixel distance to the playhead. The
            // fade distance is 0.3 × pps and the glow offset 0.05 × pps, each clamped. With a 60
            // px fade distance and a 10 px maximum offset, a clip 30 px away gets proximity 0.5,
            // smoothstep 0.5, color scaled by 0.75 and a 5 px shadow offset.
            float maxDistForEffect = PgMath.Clamp(
                context.TimelineState.PixelsPerSecond * 0.3f,
                MaxPlaybackSpeed,
                100f);

            float maxShadowOffset = PgMath.Clamp(
                context.TimelineState.PixelsPerSecond * 0.05f,
                2f,
                15f);

            // Proximity curve: 0 when far, 1 when exactly at playhead
            float proximity = 1.0f - PgMath.Clamp(distToPlayhead / maxDistForEffect, 0f, 1f);

            // S-curve for smoothness
            proximity = proximity * proximity * (3.0f - 2.0f * proximity);

            // Highlighted clips use the full track color; the others are darkened to between 50%
            // and 100% brightness by proximity.
            PgColor fillColor =
                hovered
                    ? args.TrackColor
                    : Darken(
                        args.TrackColor,
                        0.5f + 0.5f * proximity);

            // Selected clips get a 1.5 px white outline and the others a 1 px track-colored one,
            // plus a glow whose strength and offset follow proximity.
            gui.DrawSdShape(clipShape)
                .SolidColor(Animations.SmoothLerpColor(gui, fillColor, 20f))
                .Stroke(
                    isSelected
                        ? PgColor.White
                        : args.TrackColor,
                    isSelected
                        ? 1.5f
                        : 1f)
                .OuterShadow(args.TrackColor
                                 .WithAlpha(proximity * 0.35f),
                             proximity * maxShadowOffset);

            string label = GetClipLabel(
                e1.Event,
                r->TextBytes.AsView());
            // The label comes from the range's first event; an empty label draws nothing.
            if (!string.IsNullOrEmpty(label))
            {
                gui.State.PushTextSize(9f);
                gui.State.PushTextColor(PgColor.White
                                            .WithAlpha(0.9f));
                gui.DrawTextAtPosition(label, clipNode.Rect.Center);
                gui.State.PopTextColor();
                gui.State.PopTextSize();
            }

            // Draw mouse path visualization for mouse movement clips on track 0
            if (args.TrackIndex == 0 && clipNode.Rect.Contains(gui.Input.MousePosition))
            {
                // Hovering a cursor clip maps the mouse's position across the clip to 0–1 and
                // previews that point of the path over the user GUI.
                float hoverX = (gui.Input.MousePosition.X - clipNode.Rect.Left) / clipNode.Rect.Width;
                hoverX = PgMath.Clamp(hoverX, 0f, 1f);
                DrawMousePathVisualization(gui, args.UserGui, r, range, hoverX);
            }
        }
    }

    /// <summary>
    /// Draws over the user GUI, from the base state with the user GUI's clip and the highest Z
    /// index. It shows the range's positions as a translucent polyline, plus a marker at the
    /// hovered point.
    /// </summary>
    private unsafe void DrawMousePathVisualization(
        Gui gui,
        Gui userGui,
        InputRecording* recording,
        EventRange eventRange,
        float hoverT)
    {
        using (gui.EnterStateScope(gui.State.BaseState))
        {
            gui.SetClipRect(userGui.Rect, true);
            gui.SetZIndex(int.MaxValue);

            View<RecordedEvent> events =
                recording->RecordedEvents.Slice(eventRange.Start, eventRange.Count);

            if (events.Count > 1)
            {
                // Draw complete path (all positions from this clip) - muted/transparent
                Span<Vector2> positions = gui.Storage.Scratch.PushArray<Vector2>(events.Count).AsSpan();
                // Path points come straight from each event's Position, in GUI scratch storage
                // sized to the range.
                for (int i = 0; i < positions.Length; i++)
                {
                    positions[i] = events[i].Event.Position;
                }

                gui.DrawLine(positions, PgColor.White.WithAlpha(0.4f), 2f);

                // For the selected position, calculate a smooth local directional vector
                float exactIndex = hoverT * (events.Count - 1);
                // hoverT picks a position between samples: 0.5 over 11 events gives index 5.0, and
                // 0.25 over 5 events gives 1.0. The marker is linearly interpolated between the
                // two nearest samples.
                int idx = (int)exactIndex;
                int idxNext = PgMath.Min(idx + 1, (int)(events.Count - 1));
                float interpT = exactIndex - idx;
                Vector2 selectedPos = Vector2.Lerp(events[idx].Event.Position, events[idxNext].Event.Position, interpT);

                // Triangle pointer: average direction over window of samples centered at hovered sample (weighted).
                int chosenIndex = (int)PgMath.Round(exactIndex);
                // Direction is a weighted sum of up to eight segment vectors around the nearest
                // sample, each weighted 1 / (1 + distance from the exact index), so nearby
                // segments count most.
                int secondaryStart = PgMath.Max(
                    0,
                    chosenIndex - 4);
                int secondaryEnd = PgMath.Min(
                    (int)(events.Count - 1),
                    chosenIndex + 4);

                Vector2 secondaryDirection = Vector2.Zero;
                for (int i = secondaryStart; i < secondaryEnd; i++)
                {
                    Vector2 segmentDirection = events[i + 1].Event.Position - events[i].Event.Position;
                    float distance = PgMath.Abs(i - exactIndex);
                    float weight = 1f / (1f + distance);
                    secondaryDirection += segmentDirection * weight;
                }

                // A near-zero sum, for example when the cursor did not move, falls back to a white
                // dot.
                if (secondaryDirection.LengthSquared() > 0.001f)
                {
                    float angle = PgMath.Atan2(secondaryDirection.Y, secondaryDirection.X);

                    SdShape triangle = SdShape.Triangle(
                        new Vector2(MaxPlaybackSpeed, 0),
                        new Vector2(-5f, -5.5f),
                        new Vector2(-5f, 5.5f));

                    // The triangle's tip points along +x, so rotating it by the atan2 angle aims
                    // it along the averaged direction.
                    SdShape rotatedTriangle = triangle.Rotate((Angle)angle) + 1f;

                    gui.DrawSdShape(selectedPos, rotatedTriangle)
                        .SolidColor(PgColor.Red)
                        .Stroke(PgColor.White, 1f)
                        .OuterShadow(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                                         .Recording()
                                         .WithAlpha(0.3f),
                                     MaxPlaybackSpeed);
                }
                else
                {
                    // Fallback to a bright, clearly visible circle dot
                    gui.DrawSdShape(selectedPos, SdShape.Circle(5f))
                        .SolidColor(PgColor.White)
                        .OuterShadow(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                                         .DropShadow()
                                         .WithAlpha(0.6f),
                                     4f);
                }
            }
            else if (events.Count == 1)
            {
                // A range with a single sample just shows a dot at that position.
                gui.DrawSdShape(events[0].Event.Position,
                                SdShape.Circle(6f))
                    .SolidColor(PgColor.White.WithAlpha(0.5f))
                    .OuterShadow(DebuggerThemeGuiExtensions.GetDebuggerColors(gui)
                                     .DropShadow()
                                     .WithAlpha(0.6f),
                                 4f);
            }
        }
    }

    /// <summary>
    /// Icons are glyphs: the enum value is drawn as a character in the given icon font. This
    /// happens inside its own state scope, so the font, size and color do not carry over to later
    /// drawing.
    /// </summary>
    private static void DrawIcon(
        Gui debuggerGui,
        PgFont iconFont,
        Vector2 position,
        DebuggerIcon icon,
        PgColor color,
        float size = 30f)
    {
        using var _ = debuggerGui.EnterStateScope();

        debuggerGui.SetTextFont(iconFont);
        debuggerGui.SetTextSize(size);
        debuggerGui.SetTextColor(color);
        debuggerGui.DrawTextAtPosition(((char)icon).ToString(), position);
    }

    /// <summary>
    /// Shape toggle: when on, it is filled with its color plus a colored glow; when off, it is grey
    /// with a faint 1 px white highlight below. Multiplying by 0 or 1 switches each shadow off.
    /// Returns true on a left click.
    /// </summary>
    private static bool InputToolbarButton(
        Gui gui,
        LayoutNode n,
        SdShape iconShape,
        PgColor color,
        bool on)
    {
        var center = n.Rect.Center;
        var c = on ? color : PgColor.Grey;

        gui
            .DrawSdShape(center, iconShape)
            .SolidColor(c)
            .OuterShadow(color.WithAlpha(MinPlaybackSpeed * (on ? 1 : 0) * color.A),
                         15f)
            .OuterShadow(PgColor.White.WithAlpha(0.05f * (!on ? 1 : 0)),
                         new Vector2(0, 1f),
                         1f);

        Interactable i = n.GetInteractable();
        return i.OnClick(MouseButtons.Left);
    }

    /// <summary>
    /// Icon-font version of the same toggle, without the shadows.
    /// </summary>
    private static bool InputToolbarButton(
        Gui gui,
        LayoutNode n,
        PgFont iconFont,
        DebuggerIcon icon,
        PgColor color,
        bool on,
        float size = 30f)
    {
        var center = n.Rect.Center;
        var c = on ? color : PgColor.Grey;

        DrawIcon(gui, iconFont, center, icon, c, size);

        Interactable i = n.GetInteractable();
        return i.OnClick(MouseButtons.Left);
    }

    /// <summary>
    /// Uses the subtle divider color.
    /// </summary>
    private void DrawEdges(Gui debuggerGui,
                           LayoutNode node,
                           Edge edges,
                           bool doubleEdge = true)
        => DrawEdges(debuggerGui,
                     node,
                     edges,
                     DebuggerThemeGuiExtensions.GetDebuggerColors(debuggerGui)
                         .dividerSubtle);

    /// <summary>
    /// Draws a 1 px strip along each edge whose flag is set.
    /// </summary>
    private static void DrawEdges(Gui debuggerGui,
                                  LayoutNode node,
                                  Edge edges,
                                  PgColor color)
    {
        PgRect rect = node.Rect;

        if (edges.HasFlag(Edge.Top))
            debuggerGui.DrawRect(rect.AlignTop(1f), color);
        if (edges.HasFlag(Edge.Bottom))
            debuggerGui.DrawRect(rect.AlignBottom(1f), color);
        if (edges.HasFlag(Edge.Left))
            debuggerGui.DrawRect(rect.AlignLeft(1f), color);
        if (edges.HasFlag(Edge.Right))
            debuggerGui.DrawRect(rect.AlignRight(1f), color);
    }
}
