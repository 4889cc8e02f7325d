/*
 * The Input tab's data: its recordings of input events, the transport's state (recording, playing,
 * speed, the event replayed next), the timeline's view state, and the input log's rows and filter.
 * A recording keeps its events in time order with the text of text-input events in one byte list,
 * the ranges that group runs of pointer moves, and the breakpoints where playback pauses.
 */
using System.Numerics;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct InputDebugger
{
    const float MinPlaybackSpeed = 0.1f;
    const float MaxPlaybackSpeed = 10f;
    const float PPSMin = 100f;
    const float PPSMax = 2000f;
    const float TrackHeight = 35f;
    const double GroupingTimeThresholdSeconds = 0.05;

    public GuiInputRelay InputRelay;
    public AllocationContext Allocator;
    public DebuggerResources Resources;
    public ArenaList<Ptr<InputRecording>> Recordings;
    public InputRecording* RecordingThatsCurrentlySelected;
    public InputRecording* RecordingThatsCurrentlyPlaying;
    public TimelineState TimelineState;
    public Table InputLogTable;
    public InputLogSettings InputLogSetting;
    public float PlaybackSpeed;
    public float InputLogPanelWidth;
    public float SettingsPanelWidth;
    public int CurrentEventIndex;
    public bool IsRecording;
    public bool IsPlaying;
    public bool RepeatRecording;
    public bool SkipFramesWithNoChanges;

    public struct InputRecording
    {
        public ArenaList<RecordedEvent> RecordedEvents;
        public ArenaList<EventRange> EventRanges;
        public ArenaList<double> Breakpoints;
        public ArenaList<byte> TextBytes;
        public Gui UserGui;
        public double TotalRecordingDurationSeconds;
        public bool CreatedByProfilerCapture;
    }

    public struct RecordedEvent
    {
        public InputEvent Event;
        public double TimeOfRecordingSeconds;
    }

    /// <summary>A copy of a transport's state that the timeline's drawing edits; its owner takes the changes back.</summary>
    public struct RecordingTimelineContext
    {
        public InputDebugger.InputRecording* Recording;
        public TimelineState TimelineState;
        public double PlayheadTimeSeconds;
        public int CurrentEventIndex;
        public float PlaybackSpeed;
        public float InputLogPanelWidth;
        public float SettingsPanelWidth;
        public bool IsRecording;
        public bool IsPlaying;
        public bool UseInputDebuggerTransport;
        public bool ShowTransportControls;
        public bool ShowPlaybackRange;
        public double PlaybackRangeStartTime;
        public double PlaybackRangeEndTime;
        public bool ShowSettingsPanel;
        public bool ShowInputLog;
        public bool RepeatRecording;
        public bool SkipFramesWithNoChanges;
    }

    /// <summary>A run of events shown as one clip: Count events from Start.</summary>
    public struct EventRange
    {
        public long Start;
        public long Count;
    }

    private void DrawSelectionTooltip(Gui debuggerGui, LayoutNode timelineNode, ref RecordingTimelineContext context)
    {
        if (context.Recording == null || !timelineNode.GetInteractable().PassThroughPropagation().OnHover())
            return;

        ref TimelineState state = ref context.TimelineState;
        int eventCount = 0;
        for (long i = 0; i < context.Recording->RecordedEvents.Count; i++)
        {
            ref RecordedEvent recorded = ref context.Recording->RecordedEvents[i];
            int track = GetTrackIndex(recorded.Event.Type);
            if (recorded.TimeOfRecordingSeconds >= state.SelectionMinTime && recorded.TimeOfRecordingSeconds <= state.SelectionMaxTime &&
                track >= state.SelectionMinTrack && track <= state.SelectionMaxTrack)
                eventCount++;
        }

        using (DebuggerTooltip.EnterAtPointer(debuggerGui, "input-timeline-selection", Size.Fit, new Vector2(12f, 12f)))
        {
            debuggerGui.SetTextSize(11f);
            debuggerGui.SetTextColor(debuggerGui.GetDebuggerColors().textPrimary);
            debuggerGui.DrawText($"{state.SelectionMinTime:0.000}s – {state.SelectionMaxTime:0.000}s ({state.SelectionMaxTime - state.SelectionMinTime:0.000}s)");
            debuggerGui.SetTextColor(debuggerGui.GetDebuggerColors().textMuted);
            debuggerGui.DrawText($"{eventCount} events");
        }
    }
}

/// <summary>Which kinds of events the input log lists.</summary>
[Flags]
public enum InputLogSettings
{
    None = 0,
    SetCursorPosition = 1 << 0,
    MouseClick = 1 << 1,
    Keyboard = 1 << 2,
    Text = 1 << 3,
    Scroll = 1 << 4,
    All = SetCursorPosition | MouseClick | Keyboard | Text | Scroll,
}

/// <summary>How the timeline is scrolled and zoomed, where its playhead is, and what is selected on it.</summary>
public struct TimelineState
{
    public double PlayheadTimeSeconds;
    public float PixelsPerSecond;
    public float ScrollOffset;
    public float TargetScrollOffset;
    public bool AutoScroll;
    public bool HasPlaybackRange;
    public double PlaybackRangeStartTime;
    public double PlaybackRangeEndTime;
    public bool HasSelection;
    public double SelectionMinTime;
    public double SelectionMaxTime;
    public int SelectionMinTrack;
    public int SelectionMaxTrack;
    public Vector2 DragStartPos;
    public double DragStartTime;
}

/// <summary>The profiler's recording: the one it steps through frame by frame, and the capture of input while the app is paused.</summary>
public unsafe struct InputRecordingStepper
{
    public InputDebugger.InputRecording* SelectedRecording;
    public InputDebugger.InputRecording* ActiveCaptureRecording;
    public InputDebugger.RecordingTimelineContext EmbeddedInputTimelineState;
    public double PlayheadTimeSeconds;
    public int CurrentEventIndex;
    public bool PendingStep;
    public double PendingStepEndTimeSeconds;
    public double PendingStepDurationSeconds;
    public bool ShowInputRecorder;
    public bool CaptureInputWhileStopped;
    public bool InputFilterRegistered;
    public Gui CaptureUserGui;
    public long CaptureStartTick;
    public MouseButtons CapturedMouseButtons;
}

public struct InputLogRow
{
    public long EventIndex;
    public double EventTimeSeconds;
    public InputEvent.InputEventType EventType;
    public int EventTrack;
    public long RangeStart;
    public long RangeCount;
    public double RangeStartTimeSeconds;
    public double RangeEndTimeSeconds;
    public int RangeTrack;
}

public unsafe struct InputLogTableContext
{
    public InputDebugger.InputRecording* Recording;
    public InputDebugger.RecordingTimelineContext* TimelineContext;
    public View<InputLogRow> Rows;
    public View<byte> TextBytes;
}

public struct DrawTrackArgs
{
    public Gui DebuggerGui;
    public Gui UserGui;
    public int TrackIndex;
    public PgColor TrackColor;
    public DebuggerIcon Icon;
}

public unsafe struct DrawTrackClipsArgs
{
    public Gui DebuggerGui;
    public Gui UserGui;
    public PgRect TrackRect;
    public InputDebugger.InputRecording* Recording;
    public int TrackIndex;
    public PgColor TrackColor;
}

