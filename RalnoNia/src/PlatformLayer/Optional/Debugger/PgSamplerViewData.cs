/*
 * Views over a sampler's history for drawing: one frame with its samples and the time range they
 * cover, the newest frames as timeline entries, and a frame's samples as bars placed on that range.
 * A bar's stable id is made from its name, its parent's id and how many earlier siblings share its
 * name, so the same scope keeps its id from one frame to the next.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static unsafe class PgSamplerViewData
{
    public static PgSamplerFrameView GetFrameView(PgSamplerHistory history, PgSamplerFrameRecord* frame)
    {
        PgSamplerFrameView view = new PgSamplerFrameView { Frame = frame };
        if (frame == null || !history.IsAllocated())
            return view;

        view.Samples = history.GetSamples(frame);
        view.RequestPasses = history.GetRequestPasses(frame);
        long begin = frame->BeginTimestamp;
        long end = frame->HasDuration ? frame->EndTimestamp : begin;
        for (long i = 0; i < view.Samples.Count; i++)
        {
            ref PgSamplerSampleRecord sample = ref view.Samples[i];
            begin = Math.Min(begin, sample.BeginTimestamp);
            if (sample.HasDuration)
                end = Math.Max(end, sample.EndTimestamp);
        }
        view.TimelineBeginTimestamp = begin;
        view.TimelineDurationTicks = end - begin;
        view.HasTimelineRange = end > begin;
        return view;
    }

    /// <summary>Writes the newest frames that fit, oldest first (or newest first), and counts the older ones left out.</summary>
    public static PgSamplerTimelineBuildResult BuildTimeline(PgSamplerHistory history, View<PgSamplerTimelineFrame> destination, bool oldestFirst)
    {
        int frameCount = history.GetFrameCount();
        int written = (int)Math.Min(frameCount, destination.Count);
        for (int i = 0; i < written; i++)
        {
            PgSamplerFrameRecord* frame = history.GetFrameFromNewest(oldestFirst ? written - 1 - i : i);
            destination[i] = new PgSamplerTimelineFrame
            {
                GuiId = frame->GuiId,
                FrameIndex = frame->FrameIndex,
                Sequence = frame->Sequence,
                DurationTicks = frame->DurationTicks,
                PassCount = frame->PassCount,
                SampleCount = frame->SampleCount,
                RequestPassCount = frame->RequestPassCount,
                Flags = frame->Flags,
                HasDuration = frame->HasDuration,
            };
        }
        return new PgSamplerTimelineBuildResult { WrittenCount = written, DroppedOldFrameCount = frameCount - written };
    }

    /// <summary>
    /// Writes the frame's samples as bars, parents before their children; samples that don't fit,
    /// or whose parent didn't, are counted as dropped.
    /// </summary>
    public static PgSamplerSampleBarBuildResult BuildSampleBars(PgSamplerFrameView frameView, View<PgSamplerSampleBar> destination)
    {
        PgSamplerSampleBarBuildResult result = default;
        View<PgSamplerSampleRecord> samples = frameView.Samples;
        int maxDepth = 0;
        for (long i = 0; i < samples.Count; i++)
            maxDepth = Math.Max(maxDepth, samples[i].Depth);
        Span<ulong> parentIds = maxDepth < 256 ? stackalloc ulong[maxDepth + 1] : new ulong[maxDepth + 1];
        Span<bool> parentWritten = maxDepth < 256 ? stackalloc bool[maxDepth + 1] : new bool[maxDepth + 1];

        // Samples are stored as they end, so walking backwards meets each parent before its children.
        for (long i = samples.Count - 1; i >= 0; i--)
        {
            ref PgSamplerSampleRecord sample = ref samples[i];
            if (sample.Depth < 0 || (sample.Depth > 0 && !parentWritten[sample.Depth - 1]) || result.WrittenCount >= destination.Count)
            {
                if (sample.Depth >= 0)
                    parentWritten[sample.Depth] = false;
                result.DroppedSampleCount++;
                continue;
            }

            ulong parentId = sample.Depth > 0 ? parentIds[sample.Depth - 1] : 0;
            ulong nameHash = HashName(sample.Name);
            ulong occurrence = 0;
            for (int j = 0; j < result.WrittenCount; j++)
            {
                if (destination[j].ParentStableId == parentId && destination[j].Depth == sample.Depth && destination[j].Name.ContentEquals(in sample.Name))
                    occurrence++;
            }
            ulong stableId = Mix(Mix(Mix(14695981039346656037UL, parentId), nameHash), occurrence);
            parentIds[sample.Depth] = stableId;
            parentWritten[sample.Depth] = true;

            bool hasPosition = frameView.HasTimelineRange && sample.BeginTimestamp >= frameView.TimelineBeginTimestamp;
            long beginOffset = sample.BeginTimestamp - frameView.TimelineBeginTimestamp;
            destination[result.WrittenCount++] = new PgSamplerSampleBar
            {
                Name = sample.Name,
                Color = sample.Color,
                StableId = stableId,
                ParentStableId = parentId,
                BeginOffsetTicks = beginOffset,
                EndOffsetTicks = sample.HasDuration ? sample.EndTimestamp - frameView.TimelineBeginTimestamp : beginOffset,
                DurationTicks = sample.DurationTicks,
                PassIndex = sample.PassIndex,
                Depth = sample.Depth,
                HasDuration = sample.HasDuration,
                HasTimelinePosition = hasPosition,
                Flags = sample.Flags,
            };
        }
        return result;
    }

    static ulong HashName(in StringView name)
    {
        ulong hash = 14695981039346656037UL;
        for (long i = 0; i < name.Bytes.Count; i++)
            hash = (hash ^ name.Bytes[i]) * 1099511628211UL;
        return hash;
    }

    static ulong Mix(ulong hash, ulong value)
    {
        return (hash ^ value) * 1099511628211UL;
    }
}
