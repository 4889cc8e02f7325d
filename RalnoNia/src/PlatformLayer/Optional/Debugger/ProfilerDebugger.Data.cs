/*
 * The Profiler tab's state: its sampler panel (frame history, flame chart), the statistics table with
 * its merged sample tree, the per-frame cache of stacked history bars, and the recording stepper it
 * shares with the embedded input timeline. The statistics rows form a tree by first child and next
 * sibling; the table shows them in depth-first order.
 */
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct ProfilerDebugger
{
    /// <summary>
    /// Widths and padding of the statistics and chart panels.
    /// </summary>
    const float ProfilerStatisticsDefaultWidth = 520.0f;
    const float ProfilerStatisticsMinWidth = 260.0f;
    const float ProfilerChartsMinWidth = 280.0f;
    const float ProfilerBottomPadding = 12.0f;
    /// <summary>
    /// One recording step is 1/60 s, about 0.0167 s.
    /// </summary>
    const double DefaultRecordingStepSeconds = 1.0 / 60.0;
    const float MinEmbeddedPlaybackSpeed = 0.1f;
    const float InputRecordingSurfaceExpandedHeight = 220.0f;
    const float FlameChartBarAnimationSpeed = 18.0f;
    const float FlameChartVisibilitySpeed = 14.0f;
    const float FlameChartMaxZoom = 1000.0f;
    const float FlameChartMinLabelWidth = 24.0f;
    const int FrameHistoryMaxGridTickCount = 16;
    const float FrameHistoryAxisWidth = 46.0f;
    const float FrameHistoryMinHeight = 120.0f;
    const float FrameHistoryGridTargetSpacing = 28.0f;
    const float FrameHistoryMinScaleMs = 0.5f;
    /// <summary>
    /// Together with FrameHistoryMinScaleMs, sets the limits of the frame history's millisecond
    /// scale.
    /// </summary>
    const float FrameHistoryMinimumMaxScaleMs = 33.3f;

    public AllocationContext Allocator;
    /// <summary>
    /// Held by pointer so the embedded input timeline steps the same recording.
    /// </summary>
    public InputRecordingStepper* RecordingStepper;
    public GuiProfilerPanel SamplerPanel;
    public Table StatisticsTable;
    public float StatisticsPanelWidth;
    /// <summary>
    /// Built per ring slot of the sampler, so it must be rebuilt when a slot holds a newer frame.
    /// </summary>
    public FrameSegmentCache SegmentCache;
    public PgSamplerData* SelectedSampler;
    public bool ProfilerTabScrollBarVisible;

    /// <summary>Per ring slot of the sampler, the stacked segments of that frame's history bar, up to 16 a frame.</summary>
    public partial struct FrameSegmentCache
    {
        /// <summary>
        /// Entries records which frame each slot's segments came from, and Segments holds those
        /// segments.
        /// </summary>
        public View<FrameSegmentCacheEntry> Entries;
        public View<DebuggerTimingBarSegment> Segments;
    }

    /// <summary>
    /// Inputs for placing a millisecond value on the frame history graph.
    /// </summary>
    public struct FrameHistoryValueYArgs
    {
        public PgRect Graph;
        public float GraphValueHeight;
        public float ValueMs;
        public float MaxMs;
    }

    public struct FrameHistoryBarRectArgs
    {
        public PgRect Graph;
        public float GraphValueHeight;
        public float ValueMs;
        public float MaxMs;
        public float X;
        public float Width;
        public float MinBarHeight;
    }

    public struct FrameHistoryGridLineYArgs
    {
        public PgRect Graph;
        public float GraphValueHeight;
        public float MaxMs;
        public int TickIndex;
        public int TickCount;
    }

    public struct ClosestFrameHistoryGridTickIndexArgs
    {
        public PgRect Graph;
        public float GraphValueHeight;
        public float MaxMs;
        public float Y;
        public int TickCount;
    }

    /// <summary>
    /// Sums each sample's own time (its duration less its direct children's) by colour into the
    /// destination. Samples are recorded when they end, so children come before their parent.
    /// </summary>
    private static int BuildExclusiveTimingSegments(PgSamplerFrameView frameView, Span<DebuggerTimingBarSegment> destination)
    {
        View<PgSamplerSampleRecord> samples = frameView.Samples;
        int maxDepth = 0;
        for (long i = 0; i < samples.Count; i++)
            maxDepth = PgMath.Max(maxDepth, samples[i].Depth);
        // Sized maxDepth + 2 because a sample at depth d reads and clears slot d + 1. Up to depth
        // 255 the buffer is on the stack, and beyond that on the heap.
        Span<long> childTicks = maxDepth < 256 ? stackalloc long[maxDepth + 2] : new long[maxDepth + 2];
        int count = 0;
        // Goes forward through the samples: each child ends before its parent, so by the time the
        // parent is reached its children's time is already in the slot below it.
        for (long i = 0; i < samples.Count; i++)
        {
            ref PgSamplerSampleRecord sample = ref samples[i];
            if (sample.Depth < 0)
                continue;
            // Takes the time of this sample's direct children and clears the slot, so the next
            // sibling at this depth starts again from zero.
            long children = childTicks[sample.Depth + 1];
            childTicks[sample.Depth + 1] = 0;
            // A sample without a duration still clears its children's slot, but adds nothing to
            // its parent and makes no segment.
            if (!sample.HasDuration)
                continue;
            // Adds this sample's full duration to its parent's children slot.
            childTicks[sample.Depth] += sample.DurationTicks;
            // For example, a 10-tick parent with children of 3 and 4 ticks gives 10 - 7 = 3 ticks
            // of its own time.
            long exclusive = sample.DurationTicks - children;
            // Zero or negative own time, which happens when the children take the whole duration
            // or more, makes no segment.
            if (exclusive > 0)
                count = AddTimingSegment(destination, count, exclusive, sample.Color);
        }
        // The number of segments written to the destination.
        return count;
    }
}

/// <summary>
/// The sampler, sequence, timestamps and sample slice of the frame whose segments were cached, with
/// the segment count and a Valid flag.
/// </summary>
public struct FrameSegmentCacheEntry
{
    public unsafe PgSamplerData* Sampler;
    /// <summary>
    /// Sequence grows by one on every sampler frame, while slots wrap around the ring, so the
    /// sequence tells a reused slot's new frame from its old one.
    /// </summary>
    public ulong Sequence;
    public long BeginTimestamp;
    public long EndTimestamp;
    public long SampleStart;
    public int SampleCount;
    public int SegmentCount;
    public bool Valid;
}

/// <summary>
/// Min, max, median and sum are over ObservedFrameCount frames; the ThisFrame fields describe only
/// the selected frame.
/// </summary>
public struct ProfilerStatisticsRow
{
    public StringView Name;
    public PgColor Color;
    public int Depth;
    public int FirstChildIndex;
    public int NextSiblingIndex;
    public int ObservedFrameCount;
    public long SumTicks;
    public long MinTicks;
    public long MaxTicks;
    public long MedianTicks;
    public long ThisFrameTicks;
    public bool ThisFrameHasDuration;
    public int ThisFrameSampleCount;
    public int ThisFramePassIndex;
}

public unsafe struct ProfilerStatisticsTableContext
{
    public ProfilerStatisticsRow* Rows;
    /// <summary>
    /// Row indices in display order, giving the depth-first order of the tree in Rows.
    /// </summary>
    public int* DisplayRows;
    public int RowCount;
    public long SelectedFrameDurationTicks;
    public bool SelectedFrameHasDuration;
}

public unsafe partial struct GuiProfilerPanel
{
    public GuiProfilerPanelData* DataPtr;
}

public struct GuiProfilerPanelData
{
    public AllocationContext Allocator;
    /// <summary>
    /// Buffers that the panel fills each frame from the sampler history.
    /// </summary>
    public View<PgSamplerTimelineFrame> TimelineFrames;
    public View<PgSamplerSampleBar> FlameChartTargetBars;
    /// <summary>
    /// FlameChartTargetBars holds the bars built from the frame, and FlameChartBars the bars as
    /// drawn; only the first FlameChartBarCount bars are used.
    /// </summary>
    public View<GuiProfilerFlameChartBar> FlameChartBars;
    public int FlameChartBarCount;
    public int FlameChartDroppedSampleCount;
    /// <summary>
    /// While this is set the panel shows the newest frame. Otherwise SelectedFrameSequence names
    /// the frame, which is valid only when HasSelectedFrameSequence is set.
    /// </summary>
    public bool FollowLatestFrame;
    public ulong SelectedFrameSequence;
    public bool HasSelectedFrameSequence;
    public float FrameHistoryScaleMs;
    public float FlameChartZoom;
    public float FlameChartScrollOffset;
    public float FlameChartTargetScrollOffset;
    public float FlameChartVisibility;
    /// <summary>
    /// The sequence of the frame the flame chart shows; it means something only while
    /// HasFlameChartFrameSequence is set.
    /// </summary>
    public ulong FlameChartFrameSequence;
    public bool HasFlameChartFrameSequence;
    public bool HasFlameChartData;
    public bool FlameChartSamplerTransition;
    public long FlameChartTimelineDurationTicks;
    public long FlameChartFrameDurationTicks;
    public bool FlameChartFrameHasDuration;
}

/// <summary>
/// A ref struct because it holds a ReadOnlySpan, so it can live only on the stack and cannot be
/// stored in a field of a normal struct or class.
/// </summary>
public ref struct DebuggerTimingBarArgs
{
    public LayoutNode BarNode;
    public string ScopeId;
    public PgColor BackgroundColor;
    public double TotalValue;
    public ReadOnlySpan<DebuggerTimingBarSegment> Segments;
    public float AnimationSpeed;
    public bool DisableAnimation;
}
