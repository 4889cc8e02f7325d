/*
 * The Pass tab's state: the gui and sampler frame it shows, the selected pass, the split between the
 * pass table and the details, and the tables of passes, pass requests, the requests that caused the
 * selected pass, and its samples. PassStats sums one pass's "Pass" samples and its requests.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger
{
    public unsafe partial struct PassDebugger
    {
        const float DefaultSplitRatio = 0.45f;
        const float PassTableMinWidth = 300f;
        const float DetailsMinWidth = 280f;
        const float FrameHistoryHeight = 92f;
        const float RowHeight = 24f;

        public Table PassTable;
        public Table RequestTable;
        public Table CauseRequestTable;
        public Table SampleTable;
        public float SplitRatio;
        public GuiId SelectedTargetGuiId;
        public ulong SelectedFrameSequence;
        public int SelectedPassIndex;
    }

    public struct PassStats
    {
        public int PassIndex;
        public bool HasPassSpan;
        public PgSamplerSampleFlags SpanFlags;
        public bool HasDuration;
        public long DurationTicks;
        public int RequestPassCount;
        public int LayoutDirtyRequestCount;
    }

    public unsafe struct PassTableContext
    {
        public PassDebugger* Debugger;
        public PgSamplerFrameView FrameView;
    }
}
