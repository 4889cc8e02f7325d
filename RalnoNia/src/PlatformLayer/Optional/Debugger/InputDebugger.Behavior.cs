/*
 * Runs the input debugger's lifecycle and its per-frame hooks around the user GUI. Create builds
 * the instance and its log table, and Dispose frees each recording held in Recordings through the
 * stored allocator. Recording registers the static OnEventDispatched on the input relay, with the
 * selected recording's address as callback data. AfterProcessUserGuiFrame then grows that
 * recording's duration each frame, and that duration is the time stamped on appended events.
 * Playback takes three calls per user frame, in order: OnPrepareFrame scales the delta time,
 * BeforeProcessUserGuiFrame queues recorded events up to the playhead, and
 * AfterProcessUserGuiFrame advances the playhead and stops at breakpoints.
 */
using RalnoNia.Memory;
using RalnoNia.Debugging;
using System.Numerics;
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

// Lifecycle, transport state, recording ownership, and runtime replay behavior.
public partial struct InputDebugger
{
    /// <summary>
    /// Starts with an empty recording list on the context's allocator, speed 1 and
    /// InputLogSettings.All as the log filter. The input-log table is built here because
    /// DrawInputLogPanel draws it without checking that it exists.
    /// </summary>
    public static InputDebugger Create(GuiInputRelay inputRelay, ref DebuggerCreateContext context)
    {
        AllocationContext allocator = context.Allocator;
        InputDebugger instance = new()
        {
            InputRelay = inputRelay,
            Allocator = allocator,
            Resources = context.Resources,
            Recordings = ArenaList<Ptr<InputRecording>>.Create(allocator),
            PlaybackSpeed = 1f,
            InputLogSetting = InputLogSettings.All
        };
        instance.EnsureInputLogTable(ref context);
        return instance;
    }

    /// <summary>
    /// When recording, the relay registration is removed before any recording memory is freed. Then
    /// each recording's four lists and the recording block itself are released, skipping null
    /// slots, and finally the list. The checks on the table columns and the list pointer let a
    /// default instance be disposed without touching unallocated storage.
    /// </summary>
    public unsafe void Dispose()
    {
        if (IsRecording) StopInvalidRecording();
        if (InputLogTable.Columns.Ptr != null) InputLogTable.Dispose();
        if (Recordings.Ptr == null) return;
        for (int i = 0; i < Recordings.Count; i++)
        {
            InputRecording* recording = Recordings[i];
            if (recording == null) continue;
            recording->RecordedEvents.Dispose();
            recording->EventRanges.Dispose();
            recording->Breakpoints.Dispose();
            recording->TextBytes.Dispose();
            Allocator.Free(recording);
        }
        Recordings.Dispose();
    }

    /// <summary>
    /// Builds the Time, Type and Data columns once; later calls return at the first check. The
    /// order matters, because DrawInputLogCell chooses what to draw by column index 0, 1 and 2.
    /// </summary>
    private unsafe void EnsureInputLogTable(ref DebuggerCreateContext context)
    {
        if (InputLogTable.Columns.Ptr != null) return;
        InputLogTable = context.CreateTable();
        InputLogTable.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = ((TagId)"input.time") },
            Title = (TagId)"Time",
            Width = 76f,
            MinWidth = 54f,
        });
        InputLogTable.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = ((TagId)"input.type") },
            Title = (TagId)"Type",
            Width = 92f,
            MinWidth = 64f,
        });
        InputLogTable.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = ((TagId)"input.data") },
            Title = (TagId)"Data",
            Width = 240f,
            MinWidth = 120f,
        });
    }

    /// <summary>
    /// While playing, multiplies the user GUI's delta time by the clamped playback speed, so at
    /// speed 2 a 16 ms step becomes 32 ms. A playing state whose recording is gone or has no events
    /// is torn down instead.
    /// </summary>
    public void OnPrepareFrame(
        bool forceFrame,
        ref double userGuiDeltaTime)
    {
        if (!IsPlaying) return;

        if (!IsPlayingValidRecording())
        {
            StopInvalidPlayback();
            return;
        }

        // Writing the normalized value back also turns a NaN, zero or negative speed into 1 before
        // it can scale time.
        PlaybackSpeed = NormalizePlaybackSpeed(PlaybackSpeed);
        userGuiDeltaTime *= PlaybackSpeed;
    }

    /// <summary>
    /// Runs before the user GUI processes its frame, so the events queued here are handled in that
    /// same frame. CurrentEventIndex is passed by reference so QueueEventsThroughTime can move it.
    /// An index at or past the event count afterwards marks the end of the recording.
    /// </summary>
    public unsafe void BeforeProcessUserGuiFrame(Gui userGui)
    {
        if (!IsPlaying) return;
        if (!IsPlayingValidRecording())
        {
            StopInvalidPlayback();
            return;
        }
        // Playback only feeds events into the GUI the recording was made on; any other GUI passes
        // through untouched.
        if (!IsRecordingForGui(RecordingThatsCurrentlyPlaying, userGui)) return;

        InputRecordingUtilities.QueueEventsThroughTime(new InputRecordingUtilities.QueueEventsThroughTimeArgs
        {
            Recording = RecordingThatsCurrentlyPlaying,
            UserGui = userGui,
            PlayheadTimeSeconds = TimelineState.PlayheadTimeSeconds
        }, ref CurrentEventIndex);

        if (CurrentEventIndex >= RecordingThatsCurrentlyPlaying->RecordedEvents.Count)
        {
            // With repeat on, the index, playhead and playback range rewind to zero, and the next
            // frame replays from the first event. Without repeat, playback stops and the playhead
            // stays where it ended.
            if (RepeatRecording)
            {
                CurrentEventIndex = 0;
                TimelineState.PlayheadTimeSeconds = 0;
                TimelineState.HasPlaybackRange = false;
                TimelineState.PlaybackRangeStartTime = 0;
                TimelineState.PlaybackRangeEndTime = 0;
            }
            else
            {
                StopPlaying();
            }
        }
    }

    /// <summary>
    /// While recording, each frame adds its raw delta to the selected recording's duration and the
    /// playhead follows that end. OnEventDispatched stamps incoming events with this duration, so
    /// the duration serves as the recording clock.
    /// </summary>
    public unsafe void AfterProcessUserGuiFrame(Gui userGui, bool changeDetected = false)
    {
        // The user's GUI has finished processing this frame.
        // Advance the replay clock using the user GUI's delta time.
        if (IsRecording)
        {
            // Stops and deselects if the selected recording is no longer in Recordings, so the
            // pointer is not read after removal.
            if (!NormalizeRecordingForRuntime()) return;
            if (!IsRecordingForGui(RecordingThatsCurrentlySelected, userGui)) return;

            RecordingThatsCurrentlySelected->TotalRecordingDurationSeconds += userGui.Time.RawDeltaTime;
            TimelineState.PlayheadTimeSeconds =
                RecordingThatsCurrentlySelected->TotalRecordingDurationSeconds;
        }
        else if (IsPlaying)
        {
            if (!IsPlayingValidRecording())
            {
                StopInvalidPlayback();
                return;
            }
            if (!IsRecordingForGui(RecordingThatsCurrentlyPlaying, userGui)) return;

            // The pre-advance time limits the breakpoint search to exactly the stretch covered
            // this frame.
            double previousPlayheadTimeSeconds = TimelineState.PlayheadTimeSeconds;
            TimelineState.PlayheadTimeSeconds += userGui.Time.RawDeltaTime;

            // Idle skip: when the next event is more than GroupingTimeThresholdSeconds ahead, the
            // playhead jumps to it. With the advanced playhead at 1.0 s, the next event at 4.0 s
            // and a 0.5 s threshold, it lands on 4.0 s. The jump happens before the breakpoint
            // search, so a breakpoint inside the skipped gap still stops playback.
            if (SkipFramesWithNoChanges &&
                RecordingThatsCurrentlyPlaying != null &&
                CurrentEventIndex < RecordingThatsCurrentlyPlaying->RecordedEvents.Count)
            {
                double nextEventTime =
                    RecordingThatsCurrentlyPlaying->RecordedEvents[CurrentEventIndex].TimeOfRecordingSeconds;
                if (nextEventTime - TimelineState.PlayheadTimeSeconds > GroupingTimeThresholdSeconds)
                {
                    TimelineState.PlayheadTimeSeconds = nextEventTime;
                }
            }

            if (TryFindFirstCrossedBreakpoint(
                    RecordingThatsCurrentlyPlaying,
                    previousPlayheadTimeSeconds,
                    TimelineState.PlayheadTimeSeconds,
                    out double breakpointTimeSeconds))
            {
                // The playhead is pinned on the earliest crossed breakpoint. The search interval
                // excludes its start, so resuming from here does not stop on the same breakpoint
                // again.
                TimelineState.PlayheadTimeSeconds = breakpointTimeSeconds;
                StopPlaying();
            }
        }
    }

    public void ToggleRecording(Gui userGui)
    {
        if (IsRecording)
            StopRecording();
        else
            StartRecording(userGui);
    }

    /// <summary>
    /// Does nothing while playing or without an allocated GUI. A selection that is no longer owned,
    /// or that belongs to another GUI, is dropped and the timeline reset. A fresh recording is
    /// created when nothing remains selected.
    /// </summary>
    public unsafe void StartRecording(Gui userGui)
    {
        PgDebug.RuntimeAssert(InputRelay.Ptr != null, nameof(InputRelay) + " is not initialized");

        if (!userGui.IsAllocated) return;
        if (IsPlaying) return;

        if (RecordingThatsCurrentlySelected != null &&
            (!IsOwnedRecording(RecordingThatsCurrentlySelected) ||
             !IsRecordingForGui(RecordingThatsCurrentlySelected, userGui)))
        {
            RecordingThatsCurrentlySelected = null;
            CurrentEventIndex = 0;
            TimelineState.PlayheadTimeSeconds = 0;
            TimelineState.HasPlaybackRange = false;
            TimelineState.PlaybackRangeStartTime = 0;
            TimelineState.PlaybackRangeEndTime = 0;
        }

        if (RecordingThatsCurrentlySelected == null)
            AddAndSelectRecording(userGui);

        IsRecording = true;
        TimelineState.AutoScroll = true;

        // The recording's address is the callback data that the static OnEventDispatched casts
        // back. StopRecording and StopInvalidRecording remove the registration using the same
        // pointer value.
        InputRelay.AddOnEventDispatched(&OnEventDispatched, (ulong)RecordingThatsCurrentlySelected);

        // If the playhead is at the very end, rewind it to 0 so they can record fresh, 
        // but if they scrolled back in time previously, keep it there to insert/overwrite.
        if (TimelineState.PlayheadTimeSeconds >=
            RecordingThatsCurrentlySelected->TotalRecordingDurationSeconds)
        {
            TimelineState.PlayheadTimeSeconds = 0;
        }
    }
    /// <summary>
    /// Removes the callback, trims dead space at both ends and parks the playhead at the trimmed
    /// duration. A later StartRecording finds the playhead at the end and rewinds it to 0.
    /// </summary>
    public unsafe void StopRecording()
    {
        PgDebug.RuntimeAssert(InputRelay.Ptr != null, nameof(InputRelay) + " is not initialized");

        IsRecording = false;
        if (RecordingThatsCurrentlySelected != null)
        {
            InputRelay.RemoveOnEventDispatched(&OnEventDispatched, (ulong)RecordingThatsCurrentlySelected);
            StripLeadingAndTrailingDeadSpace(RecordingThatsCurrentlySelected);
            TimelineState.PlayheadTimeSeconds =
                RecordingThatsCurrentlySelected->TotalRecordingDurationSeconds;
        }
    }

    public void TogglePlaying()
    {
        if (IsPlaying)
            StopPlaying();
        else
            StartPlaying();
    }

    /// <summary>
    /// Needs an owned, non-empty selection and no active recording; a stale selection is cleared
    /// instead of played. A playhead at or past the last event restarts from 0. With the last event
    /// at 2.5 s, a playhead of 3.0 s restarts at 0, while 1.2 s resumes there and
    /// SyncEventIndexToPlayhead looks up the event index.
    /// </summary>
    public unsafe void StartPlaying()
    {
        if (IsPlaying || IsRecording || RecordingThatsCurrentlySelected == null)
            return;
        if (!IsOwnedRecording(RecordingThatsCurrentlySelected))
        {
            RecordingThatsCurrentlySelected = null;
            CurrentEventIndex = 0;
            TimelineState.HasPlaybackRange = false;
            TimelineState.PlaybackRangeStartTime = 0;
            TimelineState.PlaybackRangeEndTime = 0;
            return;
        }
        if (RecordingThatsCurrentlySelected->RecordedEvents.Count == 0)
            return;

        IsPlaying = true;
        TimelineState.AutoScroll = true;
        RecordingThatsCurrentlyPlaying = RecordingThatsCurrentlySelected;
        // Normalize playhead time to be 0 if it is not set,
        // or if the playhead is currently at the end of the recording.
        double lastEventTime = RecordingThatsCurrentlySelected->RecordedEvents[
            RecordingThatsCurrentlySelected->RecordedEvents.Count - 1].TimeOfRecordingSeconds;
        TimelineState.PlayheadTimeSeconds = NormalizePlaybackStartTime(
            TimelineState.PlayheadTimeSeconds, lastEventTime);
        // From the start, the events at time 0 (a recording's first, once its dead space is stripped) are still to play.
        if (TimelineState.PlayheadTimeSeconds == 0)
            CurrentEventIndex = 0;
        else
            SyncEventIndexToPlayhead();
        // Initialize playback range
        TimelineState.HasPlaybackRange = true;
        // The range starts collapsed on the start point; DrawTrack stretches its end to the
        // playhead while playing.
        TimelineState.PlaybackRangeStartTime = TimelineState.PlayheadTimeSeconds;
        TimelineState.PlaybackRangeEndTime = TimelineState.PlayheadTimeSeconds;
    }
    /// <summary>
    /// Keeps the event index, playhead and range, so the played stretch stays shaded and playback
    /// can resume. StopInvalidPlayback clears these instead.
    /// </summary>
    public unsafe void StopPlaying()
    {
        if (!IsPlaying)
            return;
        IsPlaying = false;
        RecordingThatsCurrentlyPlaying = null;
    }

    private unsafe void StopInvalidPlayback()
    {
        IsPlaying = false;
        RecordingThatsCurrentlyPlaying = null;
        CurrentEventIndex = 0;
        TimelineState.HasPlaybackRange = false;
        TimelineState.PlaybackRangeStartTime = 0;
        TimelineState.PlaybackRangeEndTime = 0;
    }

    /// <summary>
    /// Used when the selection is not owned, and from Dispose. It only uses the pointer's value and
    /// never reads through it, so it neither trims nor touches the recording's data.
    /// </summary>
    private unsafe void StopInvalidRecording()
    {
        if (InputRelay.Ptr != null && RecordingThatsCurrentlySelected != null)
        {
            InputRelay.RemoveOnEventDispatched(&OnEventDispatched, (ulong)RecordingThatsCurrentlySelected);
        }
        IsRecording = false;
        RecordingThatsCurrentlySelected = null;
        TimelineState.AutoScroll = false;
        TimelineState.PlayheadTimeSeconds = 0;
    }

    /// <summary>
    /// Uses the playing recording while playing and the selected one otherwise. With no recording
    /// or no events, the index is 0.
    /// </summary>
    public unsafe void SyncEventIndexToPlayhead()
    {
        InputRecording* recording = IsPlaying ? RecordingThatsCurrentlyPlaying : RecordingThatsCurrentlySelected;
        if (recording == null || recording->RecordedEvents.Count == 0)
            CurrentEventIndex = 0;
        else
            CurrentEventIndex = InputRecordingUtilities.FindEventIndexAfterTime(
                recording, TimelineState.PlayheadTimeSeconds);
    }

    /// <summary>
    /// StopRecording runs first, so any registration keyed by the old selection is removed before
    /// the selection changes. Returns null and changes nothing when the GUI is not allocated.
    /// </summary>
    public unsafe InputRecording* AddAndSelectRecording(Gui userGui)
    {
        if (!userGui.IsAllocated) return null;

        StopRecording();
        InputRecording* newRecording =
            InputRecordingUtilities.CreateAndInsertRecording(Allocator, ref Recordings, userGui);
        RecordingThatsCurrentlySelected = newRecording;
        return newRecording;
    }
}
