/*
 * Builds, extends and replays input recordings. AppendEvent stores a text-input event's bytes in
 * the recording's TextBytes list and keeps only an offset in the event. It also raises the
 * duration to the latest event time and extends the grouping in EventRanges.
 * QueueEventsThroughTime replays events up to a playhead and turns each stored offset back into a
 * view over TextBytes before scheduling the event on the user gui. FindEventIndexAfterTime and the
 * replay loop give correct results only while event times are in non-decreasing order.
 * StripLeadingAndTrailingDeadSpace rebases times to the first event and rebuilds the ranges.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using RalnoNia;
using RalnoNia.Text;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static class InputRecordingUtilities
{
    private const double GroupedEventMaxGapSeconds = 0.05;

    public static unsafe InputDebugger.InputRecording* CreateRecording(AllocationContext allocator, Gui userGui, bool createdByProfilerCapture = false)
    {
        // The lists start empty, except TextBytes, which is created with a capacity of 64. The
        // recording struct itself lives in allocator memory.
        var recording = allocator.Alloc<InputDebugger.InputRecording>();
        *recording = new InputDebugger.InputRecording
        {
            RecordedEvents = ArenaList<InputDebugger.RecordedEvent>.Create(allocator, 0),
            EventRanges = ArenaList<InputDebugger.EventRange>.Create(allocator, 0),
            Breakpoints = ArenaList<double>.Create(allocator, 0),
            TextBytes = ArenaList<byte>.Create(allocator, 64),
            UserGui = userGui,
            TotalRecordingDurationSeconds = 0,
            CreatedByProfilerCapture = createdByProfilerCapture
        };
        return recording;
    }

    public static unsafe InputDebugger.InputRecording* CreateAndInsertRecording(
        AllocationContext allocator,
        ref ArenaList<Ptr<InputDebugger.InputRecording>> recordings,
        Gui userGui,
        bool createdByProfilerCapture = false)
    {
        var recording = CreateRecording(allocator, userGui, createdByProfilerCapture);
        // Inserting at index 0 keeps the newest recording first in the list.
        recordings.Insert(0, recording);
        return recording;
    }

    public static unsafe void AppendEvent(InputDebugger.InputRecording* recording, InputEvent inputEvent, double eventTimeSeconds)
    {
        if (recording == null) return;

        if (inputEvent.Type == InputEvent.InputEventType.TextInput)
        {
            // The text is appended to TextBytes, and the event keeps the starting offset in its
            // pointer field with the original length. For example, with 10 bytes already stored, a
            // 3-byte text is kept as pointer value 10 with count 3.
            var textOffset = recording->TextBytes.Count;
            recording->TextBytes.AddRange(inputEvent.TextInput.String.Bytes);
            inputEvent.TextInput.String.Bytes = new View<byte>(
                (byte*)(nuint)textOffset,
                inputEvent.TextInput.String.Bytes.Count);
        }

        recording->RecordedEvents.Add(new InputDebugger.RecordedEvent
        {
            Event = inputEvent,
            TimeOfRecordingSeconds = eventTimeSeconds
        });

        // Max keeps the duration from shrinking if an event arrives with an earlier time than one
        // already recorded.
        recording->TotalRecordingDurationSeconds = PgMath.Max(recording->TotalRecordingDurationSeconds, eventTimeSeconds);

        // The grouping is extended one event at a time, so EventRanges stays in step without a
        // full rebuild.
        AddEventRangeForLastEvent(recording);
    }

    public static unsafe InputEvent ResolveEventForReplay(InputDebugger.InputRecording* recording, InputEvent inputEvent)
    {
        if (recording == null || inputEvent.Type != InputEvent.InputEventType.TextInput)
        {
            return inputEvent;
        }

        var recordedTextBytes = recording->TextBytes.AsView();
        // The pointer field holds the offset that AppendEvent stored, not an address.
        var offset = (long)inputEvent.TextInput.String.Bytes.Ptr;
        var length = inputEvent.TextInput.String.Bytes.Count;
        // The bound is written as length <= Count - offset so that offset + length is never
        // computed. For example, with 10 bytes stored, offset 7 and length 3 pass, while length 4
        // fails. Empty text or a failed check leaves the event with a default, empty view.
        if (length > 0 &&
            recordedTextBytes.Ptr != null &&
            offset >= 0 &&
            length <= recordedTextBytes.Count - offset)
        {
            inputEvent.TextInput.String.Bytes = new View<byte>(
                (byte*)recordedTextBytes.Ptr + offset,
                length);
        }
        else
        {
            inputEvent.TextInput.String.Bytes = default;
        }

        return inputEvent;
    }

    public struct QueueEventsThroughTimeArgs
    {
        public unsafe InputDebugger.InputRecording* Recording;
        public double PlayheadTimeSeconds;
        public Gui UserGui;
    }

    /// <summary>
    /// Queues every recorded event at or before the playhead time that has not
    /// been queued yet, advancing <paramref name="currentEventIndex"/> past the queued events.
    /// Returns the number of queued events.
    /// </summary>
    public static unsafe int QueueEventsThroughTime(in QueueEventsThroughTimeArgs args, ref int currentEventIndex)
    {
        int queuedEventCount = 0;
        if (args.Recording == null || !args.UserGui.IsAllocated)
        {
            return queuedEventCount;
        }

        // The loop stops at the first event later than the playhead, so an event exactly at the
        // playhead time is queued. Because currentEventIndex carries over between calls, no event
        // is queued twice.
        while (currentEventIndex < args.Recording->RecordedEvents.Count)
        {
            ref readonly var recordedEvent = ref args.Recording->RecordedEvents[currentEventIndex];
            if (args.PlayheadTimeSeconds < recordedEvent.TimeOfRecordingSeconds)
            {
                break;
            }

            args.UserGui.Input.Devices.ScheduleInputEventForNextFrame(
                ResolveEventForReplay(args.Recording, recordedEvent.Event));
            currentEventIndex++;
            queuedEventCount++;
        }

        return queuedEventCount;
    }

    public static unsafe int FindEventIndexAfterTime(InputDebugger.InputRecording* recording, double timeSeconds)
    {
        if (recording == null || recording->RecordedEvents.Count == 0)
        {
            return 0;
        }

        // This is an upper-bound binary search: it returns the index of the first event later than
        // timeSeconds, or Count if there is none. For example, times 0.1, 0.2, 0.2, 0.5 with t =
        // 0.2 give 3.
        long low = 0;
        long high = recording->RecordedEvents.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (recording->RecordedEvents[middle].TimeOfRecordingSeconds <= timeSeconds)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return (int)low;
    }

    public static unsafe void StripLeadingAndTrailingDeadSpace(InputDebugger.InputRecording* recording)
    {
        if (recording == null)
        {
            return;
        }

        if (recording->RecordedEvents.Count == 0)
        {
            recording->TotalRecordingDurationSeconds = 0;
            return;
        }

        var firstEventTimeSeconds = recording->RecordedEvents[0].TimeOfRecordingSeconds;
        // Times are shifted only when the first event is later than 0. For example, times 1.5 and
        // 2.0 become 0 and 0.5.
        if (firstEventTimeSeconds > 0)
        {
            for (long i = 0; i < recording->RecordedEvents.Count; i++)
            {
                recording->RecordedEvents[i].TimeOfRecordingSeconds =
                    recording->RecordedEvents[i].TimeOfRecordingSeconds - firstEventTimeSeconds;
            }
        }

        // The duration becomes the last event's time, which drops any idle time recorded after it.
        recording->TotalRecordingDurationSeconds = recording->RecordedEvents[recording->RecordedEvents.Count - 1].TimeOfRecordingSeconds;
        RebuildEventRanges(recording);
    }

    public static unsafe void RebuildEventRanges(InputDebugger.InputRecording* recording)
    {
        if (recording == null)
        {
            return;
        }

        // Setting Count to 0 empties the ranges, which are then rebuilt by feeding every event
        // through the same grouping as AppendEvent.
        recording->EventRanges.Count = 0;
        for (long i = 0; i < recording->RecordedEvents.Count; i++)
        {
            AddEventRange(recording, i);
        }
    }

    public static bool IsGroupableEventType(InputEvent.InputEventType type)
    {
        // Only cursor-position events are grouped; every other event gets a range of its own.
        return type is InputEvent.InputEventType.SetCursorPosition;
    }

    private static unsafe void AddEventRangeForLastEvent(InputDebugger.InputRecording* recording)
    {
        var eventIndex = recording->RecordedEvents.Count - 1;
        AddEventRange(recording, eventIndex);
    }

    private static unsafe void AddEventRange(InputDebugger.InputRecording* recording, long eventIndex)
    {
        ref readonly var recordedEvent = ref recording->RecordedEvents[eventIndex];
        if (recording->EventRanges.Count == 0)
        {
            recording->EventRanges.Add(new InputDebugger.EventRange
            {
                Start = eventIndex,
                Count = 1
            });
            return;
        }

        ref var lastRange = ref recording->EventRanges[recording->EventRanges.Count - 1];
        // The range's type comes from its first event and its end time from its last event.
        var groupType = recording->RecordedEvents[lastRange.Start].Event.Type;
        var groupEndTime = recording->RecordedEvents[lastRange.Start + lastRange.Count - 1].TimeOfRecordingSeconds;
        var sameEventType = recordedEvent.Event.Type == groupType;
        var groupableType = IsGroupableEventType(recordedEvent.Event.Type);
        // The gap must be strictly under 0.05 s. A cursor move 0.04 s after the range's last event
        // joins it, and one 0.06 s after starts a new range.
        var withinGroupTime = recordedEvent.TimeOfRecordingSeconds - groupEndTime < GroupedEventMaxGapSeconds;

        // Only the last range is checked, so any other event between two cursor moves ends the
        // run.
        if (sameEventType && groupableType && withinGroupTime)
        {
            lastRange.Count++;
            return;
        }

        recording->EventRanges.Add(new InputDebugger.EventRange
        {
            Start = eventIndex,
            Count = 1
        });
    }
}
