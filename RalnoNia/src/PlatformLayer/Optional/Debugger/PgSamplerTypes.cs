/*
 * Records kept by the optional debugger's sampler: per-frame records with the samples and
 * request-pass entries that belong to them, the bars and timeline frames built from them for
 * display, and summaries over a frame history. PgSamplerFrameFlags and PgSamplerSampleFlags are
 * bit sets, so one record can carry several conditions at once, such as an overflowed buffer
 * together with an unclosed sample.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

[Flags]
public enum PgSamplerFrameFlags
{
    None = 0,
    SampleBufferOverflowed = 1 << 0,
    RequestPassBufferOverflowed = 1 << 1,
    OpenSampleBufferOverflowed = 1 << 2,
    UnmatchedEndSample = 1 << 3,
    UnclosedSample = 1 << 4,
    NegativeDuration = 1 << 5,
    Interrupted = 1 << 6,
}

/// <summary>
/// SampleStart and RequestPassStart are long while their counts are int, and the Dropped counters
/// are kept separate from SampleCount and RequestPassCount.
/// </summary>
public struct PgSamplerFrameRecord
{
    public GuiId GuiId;
    public ulong FrameIndex;
    public ulong Sequence;
    public int Slot;
    public int PassCount;
    public long BeginTimestamp;
    public long EndTimestamp;
    public long DurationTicks;
    public long SampleStart;
    public int SampleCount;
    public long RequestPassStart;
    public int RequestPassCount;
    public int DroppedSampleCount;
    public int DroppedRequestPassCount;
    public int DroppedOpenSampleCount;
    public PgSamplerFrameFlags Flags;
    public bool HasDuration;
}

/// <summary>
/// Bundles a raw pointer to one frame record with views of its samples and request passes, plus a
/// timeline begin and duration next to a HasTimelineRange flag.
/// </summary>
public struct PgSamplerFrameView
{
    public unsafe PgSamplerFrameRecord* Frame;
    public View<PgSamplerSampleRecord> Samples;
    public View<PgSamplerRequestPassRecord> RequestPasses;
    public long TimelineBeginTimestamp;
    public long TimelineDurationTicks;
    public bool HasTimelineRange;
}

/// <summary>
/// Frame and sample counts are int, while the minimum, maximum and total tick values are long;
/// CombinedFlags is a single PgSamplerFrameFlags set.
/// </summary>
public struct PgSamplerHistorySummary
{
    public int FrameCount;
    public int FlaggedFrameCount;
    public int TotalSampleCount;
    public int TotalRequestPassCount;
    public int TotalDroppedSampleCount;
    public int TotalDroppedRequestPassCount;
    public int TotalDroppedOpenSampleCount;
    public int MaxPassCount;
    public int MaxSampleCount;
    public int MaxRequestPassCount;
    public long MinFrameTicks;
    public long MaxFrameTicks;
    public long TotalFrameTicks;
    public PgSamplerFrameFlags CombinedFlags;
}

public struct PgSamplerName
{
    public StringView Text;
    public PgColor Color;
    public uint Hash;
}

public struct PgSamplerOpenSample
{
    public StringView Name;
    public PgColor Color;
    public long BeginTimestamp;
    public int PassIndex;
    public int Depth;
}

public struct PgSamplerRequestPassRecord
{
    public StringView Reason;
    public long Timestamp;
    public ulong GuiFrameIndex;
    public int PassIndex;
    public bool MarkLayoutDirty;
}

/// <summary>
/// Unlike a sample record, a bar stores its begin and end as tick offsets and links to its parent
/// through StableId and ParentStableId.
/// </summary>
public struct PgSamplerSampleBar
{
    public StringView Name;
    public PgColor Color;
    public ulong StableId;
    public ulong ParentStableId;
    public long BeginOffsetTicks;
    public long EndOffsetTicks;
    public long DurationTicks;
    public int PassIndex;
    public int Depth;
    public bool HasDuration;
    public bool HasTimelinePosition;
    public PgSamplerSampleFlags Flags;
}

public struct PgSamplerSampleBarBuildResult
{
    public int WrittenCount;
    public int DroppedSampleCount;
}

[Flags]
public enum PgSamplerSampleFlags
{
    None = 0,
    MissingEnd = 1 << 0,
    NegativeDuration = 1 << 1,
}

public struct PgSamplerSampleRecord
{
    public StringView Name;
    public PgColor Color;
    public long BeginTimestamp;
    public long EndTimestamp;
    public long DurationTicks;
    public int PassIndex;
    public int Depth;
    public bool HasDuration;
    public PgSamplerSampleFlags Flags;
}

public struct PgSamplerTimelineBuildResult
{
    public int WrittenCount;
    public int DroppedOldFrameCount;
}

public struct PgSamplerTimelineFrame
{
    public GuiId GuiId;
    public ulong FrameIndex;
    public ulong Sequence;
    public long DurationTicks;
    public int PassCount;
    public int SampleCount;
    public int RequestPassCount;
    public PgSamplerFrameFlags Flags;
    public bool HasDuration;
}
