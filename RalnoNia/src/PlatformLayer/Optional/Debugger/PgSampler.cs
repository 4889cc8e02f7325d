/*
 * Records nested timing samples and pass requests into a fixed ring of frames, all stored in
 * memory from one allocation context. A frame is opened through BeginFrame. Samples are pushed by
 * BeginSample and popped by EndSample on a bounded open-sample stack, and each closed sample is
 * written into the current frame's region of the shared sample array. EndFrame closes whatever is
 * still open and stamps the frame duration. Every buffer has a fixed cap, and overflow only sets
 * frame flags and drop counters. Sample names are interned with a hash and a color so repeated
 * names share one copy, and GetHistory exposes the same data for reading.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.Debugging;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct PgSampler : IDisposable {
    public bool IsAllocated() { return DataPtr != null; }

    public static PgSampler Create(AllocationContext allocator, string name) {
        PgSamplerCreateArgs args = new PgSamplerCreateArgs {
            Allocator = allocator,
            Name = name,
        };
        return Create(in args);
    }

    public static unsafe PgSampler Create(in PgSamplerCreateArgs args) {
        // Zero or negative limits fall back to defaults: 240 frames, 512 samples and 64 request
        // passes per frame, and 128 open samples.
        int maxFrames = args.MaxFrameCount > 0 ? args.MaxFrameCount : 240;
        int maxSamplesPerFrame = args.MaxSamplesPerFrame > 0 ? args.MaxSamplesPerFrame : 512;
        int maxPassesPerFrame = args.MaxRequestPassesPerFrame > 0 ? args.MaxRequestPassesPerFrame : 64;
        int maxOpenSamples = args.MaxOpenSamples > 0 ? args.MaxOpenSamples : 128;

        PgDebug.RuntimeAssert(!String.IsNullOrEmpty(args.Name), "Sampler name cannot be empty.");

        PgSamplerData* data = args.Allocator.AllocZeroed<PgSamplerData>();
        data->Allocator = args.Allocator;
        data->Name = CopyString(args.Allocator, args.Name);
        data->Frames = args.Allocator.AllocViewZeroed<PgSamplerFrameRecord>(maxFrames);
        // The product is computed as long so large limits cannot overflow int; with the defaults
        // it is 240 * 512 = 122880 records.
        data->Samples = args.Allocator.AllocViewZeroed<PgSamplerSampleRecord>(maxFrames * (long)maxSamplesPerFrame);
        data->RequestPasses = args.Allocator.AllocViewZeroed<PgSamplerRequestPassRecord>(maxFrames * (long)maxPassesPerFrame);
        data->OpenSamples = ArenaList<PgSamplerOpenSample>.Create(args.Allocator, maxOpenSamples);
        data->Names = ArenaList<PgSamplerName>.Create(args.Allocator, 32);
        data->MaxFrameCount = maxFrames;
        data->MaxSamplesPerFrame = maxSamplesPerFrame;
        data->MaxRequestPassesPerFrame = maxPassesPerFrame;
        data->MaxOpenSamples = maxOpenSamples;
        // -1 means no pass has begun, so the first BeginPass makes it 0.
        data->CurrentPassIndex = -1;

        PgSampler sampler;
        sampler.DataPtr = data;
        return sampler;
    }

    public unsafe void Dispose() {
        if (DataPtr == null) {
            return;
        }

        // Copied out before the data block itself is freed at the end.
        AllocationContext allocator = DataPtr->Allocator;
        // An empty name is stored as a default view with a null pointer, so it is skipped.
        if (DataPtr->Name.Bytes.Ptr != null) {
            allocator.Free(DataPtr->Name.Bytes.Ptr);
        }

        // Interned name text is freed while the list can still be read, before the list itself is
        // disposed.
        for (long i = 0; i < DataPtr->Names.Count; i++) {
            if (DataPtr->Names[i].Text.Bytes.Ptr != null) {
                allocator.Free(DataPtr->Names[i].Text.Bytes.Ptr);
            }
        }

        DataPtr->Names.Dispose();
        DataPtr->OpenSamples.Dispose();
        allocator.Free(DataPtr->RequestPasses.Ptr);
        allocator.Free(DataPtr->Samples.Ptr);
        allocator.Free(DataPtr->Frames.Ptr);
        allocator.Free(DataPtr);
        DataPtr = null;
    }

    /// <summary>
    /// Interned names are kept, so their text copies and colors survive a reset; only frame and
    /// open-sample state go back to empty.
    /// </summary>
    public unsafe void Reset() {
        if (DataPtr == null) {
            return;
        }

        DataPtr->NextFrameSlot = 0;
        DataPtr->FrameCount = 0;
        DataPtr->NextSequence = 0;
        DataPtr->CurrentFrame = null;
        DataPtr->CurrentPassIndex = -1;
        DataPtr->IgnoredOpenSampleDepth = 0;
        DataPtr->IsFrameOpen = false;
        DataPtr->OpenSamples.Reset();
    }

    public unsafe void BeginFrame() {
        // Forwards to the two-argument overload with a default id and the next sequence number, or
        // 0 when there is no data.
        BeginFrame(default, DataPtr != null ? DataPtr->NextSequence : 0);
    }

    public unsafe void EndFrame() {
        if (DataPtr == null || !DataPtr->IsFrameOpen) {
            return;
        }

        EndFrame(Stopwatch.GetTimestamp(), PgSamplerFrameFlags.None);
    }

    public unsafe void BeginSample(string name) {
        if (DataPtr == null || !DataPtr->IsFrameOpen) {
            return;
        }

        PgSamplerFrameRecord* frame = DataPtr->CurrentFrame;
        // When the stack is full the sample is not recorded but counted as ignored depth, so its
        // matching EndSample is absorbed without popping a real sample.
        if (DataPtr->OpenSamples.Count >= DataPtr->MaxOpenSamples) {
            frame->Flags |= PgSamplerFrameFlags.OpenSampleBufferOverflowed;
            frame->DroppedOpenSampleCount++;
            DataPtr->IgnoredOpenSampleDepth++;
            return;
        }

        PgSamplerName sampleName = GetOrAddName(name);
        // Depth is the stack size before the push, so a top-level sample has depth 0, and the pass
        // index records the pass it began in.
        DataPtr->OpenSamples.Add(new PgSamplerOpenSample {
            Name = sampleName.Text,
            Color = sampleName.Color,
            BeginTimestamp = Stopwatch.GetTimestamp(),
            PassIndex = DataPtr->CurrentPassIndex,
            Depth = (int)DataPtr->OpenSamples.Count,
        });
    }

    public unsafe void EndSample() {
        if (DataPtr == null || !DataPtr->IsFrameOpen) {
            return;
        }

        // Ignored samples were begun only while the stack was full, so they sit above every
        // recorded open sample and their ends must come first.
        if (DataPtr->IgnoredOpenSampleDepth > 0) {
            DataPtr->IgnoredOpenSampleDepth--;
            return;
        }

        PgSamplerFrameRecord* frame = DataPtr->CurrentFrame;
        // An end with nothing open is flagged on the frame and otherwise ignored.
        if (DataPtr->OpenSamples.Count <= 0) {
            frame->Flags |= PgSamplerFrameFlags.UnmatchedEndSample;
            return;
        }

        PgSamplerOpenSample open = DataPtr->OpenSamples.Pop();
        AddSample(frame, in open, Stopwatch.GetTimestamp(), PgSamplerSampleFlags.None, true);
    }

    public unsafe void BeginPass() {
        if (DataPtr == null || !DataPtr->IsFrameOpen) {
            return;
        }

        // Open samples deeper than the outermost one are moved into the new pass; the depth-0
        // sample keeps the pass it began in.
        DataPtr->CurrentPassIndex++;
        DataPtr->CurrentFrame->PassCount++;
        for (long i = 0; i < DataPtr->OpenSamples.Count; i++) {
            if (DataPtr->OpenSamples[i].Depth > 0) {
                DataPtr->OpenSamples[i].PassIndex = DataPtr->CurrentPassIndex;
            }
        }
    }

    public unsafe void RecordRequestPass(string reason, bool markLayoutDirty, ulong guiFrameIndex, int passIndex) {
        if (DataPtr == null || !DataPtr->IsFrameOpen) {
            return;
        }

        PgSamplerFrameRecord* frame = DataPtr->CurrentFrame;
        // A frame holds at most MaxRequestPassesPerFrame records, starting at RequestPassStart;
        // beyond that only the drop counter grows.
        if (frame->RequestPassCount >= DataPtr->MaxRequestPassesPerFrame) {
            frame->Flags |= PgSamplerFrameFlags.RequestPassBufferOverflowed;
            frame->DroppedRequestPassCount++;
            return;
        }

        PgSamplerName name = GetOrAddName(reason);
        // The reason is interned, so the record points to the shared text copy.
        DataPtr->RequestPasses[frame->RequestPassStart + frame->RequestPassCount++] = new PgSamplerRequestPassRecord {
            Reason = name.Text,
            Timestamp = Stopwatch.GetTimestamp(),
            GuiFrameIndex = guiFrameIndex,
            PassIndex = passIndex,
            MarkLayoutDirty = markLayoutDirty,
        };
    }

    public unsafe PgSamplerHistory GetHistory() {
        // The history shares this sampler's data pointer, so it sees live state and must not be
        // used after Dispose.
        return new PgSamplerHistory { DataPtr = DataPtr };
    }

    public unsafe StringView GetName() {
        return DataPtr != null ? DataPtr->Name : default;
    }

    /// <summary>
    /// Callers have already checked that a frame is open, because CurrentFrame is dereferenced
    /// directly.
    /// </summary>
    private unsafe void EndFrame(long timestamp, PgSamplerFrameFlags extraFlags) {
        PgSamplerFrameRecord* frame = DataPtr->CurrentFrame;
        frame->Flags |= extraFlags;
        // Ignored samples were never pushed, so they only mark the frame as having unclosed
        // samples.
        if (DataPtr->IgnoredOpenSampleDepth > 0) {
            frame->Flags |= PgSamplerFrameFlags.UnclosedSample;
            DataPtr->IgnoredOpenSampleDepth = 0;
        }

        // Every sample still open is closed at the frame end time with MissingEnd and no duration,
        // innermost first.
        while (DataPtr->OpenSamples.Count > 0) {
            PgSamplerOpenSample open = DataPtr->OpenSamples.Pop();
            frame->Flags |= PgSamplerFrameFlags.UnclosedSample;
            AddSample(frame, in open, timestamp, PgSamplerSampleFlags.MissingEnd, false);
        }

        frame->EndTimestamp = timestamp;
        frame->DurationTicks = timestamp - frame->BeginTimestamp;
        frame->HasDuration = true;
        // A timestamp earlier than the begin is clamped to zero duration, and the flag records
        // that this happened.
        if (frame->DurationTicks < 0) {
            frame->DurationTicks = 0;
            frame->Flags |= PgSamplerFrameFlags.NegativeDuration;
        }

        DataPtr->CurrentFrame = null;
        DataPtr->CurrentPassIndex = -1;
        DataPtr->IsFrameOpen = false;
    }

    private unsafe void AddSample(PgSamplerFrameRecord* frame, in PgSamplerOpenSample sample, long endTimestamp, PgSamplerSampleFlags flags, bool hasDuration) {
        // Checked before anything else, so a full frame drops the sample without touching the
        // sample array.
        if (frame->SampleCount >= DataPtr->MaxSamplesPerFrame) {
            frame->Flags |= PgSamplerFrameFlags.SampleBufferOverflowed;
            frame->DroppedSampleCount++;
            return;
        }

        long durationTicks = endTimestamp - sample.BeginTimestamp;
        // For example, begin 1000 and end 900 gives -100 ticks; the record keeps both timestamps,
        // but its duration becomes 0 and it counts as having none.
        if (durationTicks < 0) {
            durationTicks = 0;
            hasDuration = false;
            flags |= PgSamplerSampleFlags.NegativeDuration;
            frame->Flags |= PgSamplerFrameFlags.NegativeDuration;
        }

        DataPtr->Samples[frame->SampleStart + frame->SampleCount++] = new PgSamplerSampleRecord {
            Name = sample.Name,
            Color = sample.Color,
            BeginTimestamp = sample.BeginTimestamp,
            EndTimestamp = endTimestamp,
            DurationTicks = hasDuration ? durationTicks : 0,
            PassIndex = sample.PassIndex,
            Depth = sample.Depth,
            HasDuration = hasDuration,
            Flags = flags,
        };
    }

    /// <summary>
    /// Null is treated as empty. Lookup is a linear scan that compares the hash first and the text
    /// only when the hashes match. A miss copies the text into sampler memory, picks a color from
    /// the hash and appends the entry, which Dispose later frees.
    /// </summary>
    private unsafe PgSamplerName GetOrAddName(string? text) {
        text ??= String.Empty;
        uint hash = HashName(text);
        for (long i = 0; i < DataPtr->Names.Count; i++) {
            ref PgSamplerName name = ref DataPtr->Names[i];
            if (name.Hash == hash && EqualsString(name.Text, text)) {
                return name;
            }
        }

        PgSamplerName created = new PgSamplerName {
            Text = CopyString(DataPtr->Allocator, text),
            Color = ColorFromHash(hash),
            Hash = hash,
        };
        DataPtr->Names.Add(created);
        return created;
    }

    private static unsafe bool EqualsString(StringView view, string text) {
        // Only UTF-16 views can match, and the byte count must be twice the char count; for
        // example, "Layout" needs 12 bytes.
        if (view.Encoding != TextEncoding.Utf16 || view.Bytes.Count != text.Length * sizeof(char)) {
            return false;
        }

        char* chars = (char*)view.Bytes.Ptr;
        for (int i = 0; i < text.Length; i++) {
            if (chars[i] != text[i]) {
                return false;
            }
        }

        return true;
    }

    private static unsafe StringView CopyString(AllocationContext allocator, string text) {
        // Empty text yields a default view and allocates nothing.
        if (String.IsNullOrEmpty(text)) {
            return default;
        }

        View<char> chars = allocator.AllocView<char>(text.Length);
        text.CopyTo(chars.AsSpan());
        // The chars are reinterpreted as bytes, so the view's byte count is twice the text length.
        return StringView.FromUnmanaged(chars.Reinterpret<byte>(), TextEncoding.Utf16);
    }

    /// <summary>
    /// 32-bit FNV-1a over UTF-16 code units: each char is XORed in, then the hash is multiplied by
    /// the FNV prime, wrapping without overflow checks.
    /// </summary>
    private static uint HashName(string text) {
        unchecked {
            uint hash = 2166136261;
            for (int i = 0; i < text.Length; i++) {
                hash ^= text[i];
                hash *= 16777619;
            }

            return hash;
        }
    }

    private static PgColor ColorFromHash(uint hash) {
        // The remainder picks one of 12 fixed colors, so equal names always get the same color; a
        // hash of 25 gives 25 % 12 = 1, the second entry.
        return (hash % 12) switch {
            0 => (PgColor)0x0D9488FFu,
            1 => (PgColor)0x7C3AEDFFu,
            2 => (PgColor)0xEA580CFFu,
            3 => (PgColor)0x65A30DFFu,
            4 => (PgColor)0x0284C7FFu,
            5 => (PgColor)0xDB2777FFu,
            6 => (PgColor)0xCA8A04FFu,
            7 => (PgColor)0x4F46E5FFu,
            8 => (PgColor)0x059669FFu,
            9 => (PgColor)0xDC2626FFu,
            10 => (PgColor)0x0891B2FFu,
            _ => (PgColor)0x64748BFFu,
        };
    }
}
