/*
 * Reads the sampler's ring of frames by position, counting from the oldest or the newest closed
 * frame, and returns views of each frame's samples and request passes. A frame that is still open
 * is left out of the count and skipped.
 */
using RalnoNia;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct PgSamplerHistory {
    public bool IsAllocated() { return DataPtr != null; }

    public unsafe int GetFrameCount() {
        // FrameCount includes an open frame, so one is subtracted while a frame is open.
        return DataPtr != null ? DataPtr->FrameCount - (DataPtr->IsFrameOpen ? 1 : 0) : 0;
    }

    public unsafe PgSamplerFrameRecord* GetFrameFromOldest(int index) {
        PgDebug.RuntimeAssert(DataPtr != null, "Sampler history is not initialized.");
        PgDebug.RuntimeAssert(index >= 0 && index < GetFrameCount(), "Sampler history frame index is out of range.");
        // Before the ring fills, the oldest frame is in slot 0; after that it is the next slot to
        // be written. With 240 slots, NextFrameSlot 5 and index 238, the slot is (5 + 238) % 240 =
        // 3.
        int oldest = DataPtr->FrameCount < DataPtr->MaxFrameCount ? 0 : DataPtr->NextFrameSlot;
        return DataPtr->Frames.Ptr + (oldest + index) % DataPtr->MaxFrameCount;
    }

    public unsafe PgSamplerFrameRecord* GetFrameFromNewest(int index) {
        PgDebug.RuntimeAssert(DataPtr != null, "Sampler history is not initialized.");
        PgDebug.RuntimeAssert(index >= 0 && index < GetFrameCount(), "Sampler history frame index is out of range.");
        // Steps back from the slot before NextFrameSlot, one more if a frame is open. With
        // NextFrameSlot 0, no open frame and index 0 this gives -1, which wraps to 239 for 240
        // slots.
        int newest = DataPtr->NextFrameSlot - 1 - index - (DataPtr->IsFrameOpen ? 1 : 0);
        while (newest < 0) {
            newest += DataPtr->MaxFrameCount;
        }

        return DataPtr->Frames.Ptr + newest;
    }

    public unsafe PgSamplerFrameRecord* GetNewestFrameOrNull() {
        return GetFrameCount() > 0 ? GetFrameFromNewest(0) : null;
    }

    public unsafe View<PgSamplerSampleRecord> GetSamples(PgSamplerFrameRecord* frame) {
        return DataPtr != null && frame != null && frame->SampleCount > 0
            ? DataPtr->Samples.Slice(frame->SampleStart, frame->SampleCount)
            : default;
    }

    public unsafe View<PgSamplerRequestPassRecord> GetRequestPasses(PgSamplerFrameRecord* frame) {
        return DataPtr != null && frame != null && frame->RequestPassCount > 0
            ? DataPtr->RequestPasses.Slice(frame->RequestPassStart, frame->RequestPassCount)
            : default;
    }

    public static double TicksToMilliseconds(long ticks) {
        // Converts Stopwatch ticks to milliseconds; at 10,000,000 ticks per second, 25,000 ticks
        // is 2.5 ms.
        return (double)ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }
}
