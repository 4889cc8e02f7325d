/*
 * The data behind a sampler: a ring of frame records with their samples and request-pass records in
 * fixed per-frame slices, the samples still open, the interned sample names, and the frame being
 * recorded. A gui binding ties a sampler to one gui: the gui's "Frame" sample opens a sampler
 * frame, and the samples inside it are recorded.
 */
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public struct PgSamplerCreateArgs
{
    public AllocationContext Allocator;
    public string Name;
    public int MaxFrameCount;
    public int MaxSamplesPerFrame;
    public int MaxRequestPassesPerFrame;
    public int MaxOpenSamples;
}

public unsafe struct PgSamplerData
{
    public AllocationContext Allocator;
    public StringView Name;
    public View<PgSamplerFrameRecord> Frames;
    public View<PgSamplerSampleRecord> Samples;
    public View<PgSamplerRequestPassRecord> RequestPasses;
    public ArenaList<PgSamplerOpenSample> OpenSamples;
    public ArenaList<PgSamplerName> Names;
    public int MaxFrameCount;
    public int MaxSamplesPerFrame;
    public int MaxRequestPassesPerFrame;
    public int MaxOpenSamples;
    public int NextFrameSlot;
    public int FrameCount;
    public ulong NextSequence;
    public PgSamplerFrameRecord* CurrentFrame;
    public int CurrentPassIndex;
    public int IgnoredOpenSampleDepth;
    public bool IsFrameOpen;
    /// <summary>The gui whose frames a binding records into this sampler, if any.</summary>
    public GuiId BoundGuiId;
}

public unsafe partial struct PgSampler
{
    public PgSamplerData* DataPtr;

    /// <summary>
    /// Opens the next frame of the ring, overwriting the oldest once it is full; a frame still
    /// open is ended first and marked interrupted.
    /// </summary>
    public void BeginFrame(GuiId guiId, ulong frameIndex)
    {
        if (DataPtr == null)
            return;

        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (DataPtr->IsFrameOpen)
            EndFrame(now, PgSamplerFrameFlags.Interrupted);

        int slot = DataPtr->NextFrameSlot;
        PgSamplerFrameRecord* frame = DataPtr->Frames.Ptr + slot;
        *frame = new PgSamplerFrameRecord
        {
            GuiId = guiId,
            FrameIndex = frameIndex,
            Sequence = DataPtr->NextSequence++,
            Slot = slot,
            BeginTimestamp = now,
            SampleStart = slot * (long)DataPtr->MaxSamplesPerFrame,
            RequestPassStart = slot * (long)DataPtr->MaxRequestPassesPerFrame,
        };
        DataPtr->NextFrameSlot = (slot + 1) % DataPtr->MaxFrameCount;
        DataPtr->FrameCount = Math.Min(DataPtr->FrameCount + 1, DataPtr->MaxFrameCount);
        DataPtr->CurrentFrame = frame;
        DataPtr->CurrentPassIndex = -1;
        DataPtr->IgnoredOpenSampleDepth = 0;
        DataPtr->OpenSamples.Reset();
        DataPtr->IsFrameOpen = true;
    }
}

public unsafe partial struct PgSamplerHistory
{
    public PgSamplerData* DataPtr;
}

public unsafe struct PgSamplerGuiBindingData
{
    public AllocationContext Allocator;
    public PgSampler Sampler;
    public Gui Gui;
    public GuiId GuiId;
    public int SampleDepth;
    public bool IsStarted;
}

public unsafe partial struct PgSamplerGuiBinding
{
    const string ProcessFrameSampleName = "Frame";

    public PgSamplerGuiBindingData* DataPtr;
}
