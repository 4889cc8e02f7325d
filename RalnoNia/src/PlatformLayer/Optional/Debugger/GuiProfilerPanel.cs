/*
 * Holds the state of a profiler panel in one zeroed block taken from an allocation context. The
 * block has fixed-capacity buffers for timeline frames, flame chart target bars and flame chart
 * bars, plus view settings such as zoom, scroll, selection and visibility. Create must come before
 * the other calls, and Dispose returns every block to the allocator stored in that data. ResetView
 * either clears the flame chart at once or, while a visible chart has data, only raises a
 * transition flag, leaving the clearing to FinishFlameChartSamplerTransition.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.Debugging;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct GuiProfilerPanel : IDisposable {
    public unsafe bool IsAllocated() { return DataPtr != null; }

    /// <summary>
    /// Capacities are fixed here at 240 timeline frames, 512 target bars and 1024 bars. Zeroed
    /// memory leaves every field not set below at zero or false.
    /// </summary>
    public static unsafe GuiProfilerPanel Create(AllocationContext allocator) {
        GuiProfilerPanelData* data = allocator.AllocZeroed<GuiProfilerPanelData>();
        data->Allocator = allocator;
        data->TimelineFrames = allocator.AllocViewZeroed<PgSamplerTimelineFrame>(240L);
        data->FlameChartTargetBars = allocator.AllocViewZeroed<PgSamplerSampleBar>(512L);
        data->FlameChartBars = allocator.AllocViewZeroed<GuiProfilerFlameChartBar>(1024L);
        data->FollowLatestFrame = true;
        data->FlameChartZoom = 1f;

        GuiProfilerPanel panel;
        panel.DataPtr = data;
        return panel;
    }

    public unsafe void Dispose() {
        if (DataPtr == null) return;
        // The allocator is copied out first because it lives inside the block that is freed last.
        AllocationContext a = DataPtr->Allocator;
        a.Free(DataPtr->FlameChartBars.Ptr);
        a.Free(DataPtr->FlameChartTargetBars.Ptr);
        a.Free(DataPtr->TimelineFrames.Ptr);
        a.Free(DataPtr);
        DataPtr = null;
    }

    public unsafe void ResetView() {
        if (DataPtr == null) {
            return;
        }

        // A chart at or below 0.001 visibility has nothing left to show, so it is cleared at once
        // instead of entering the transition.
        bool canTransition = DataPtr->HasFlameChartData && DataPtr->FlameChartVisibility > 0.001f;
        DataPtr->SelectedFrameSequence = 0;
        DataPtr->HasSelectedFrameSequence = false;
        DataPtr->FollowLatestFrame = true;
        DataPtr->FrameHistoryScaleMs = 0f;
        if (canTransition) {
            DataPtr->FlameChartSamplerTransition = true;
        } else {
            ClearFlameChart();
        }
    }

    public unsafe void FinishFlameChartSamplerTransition() {
        if (DataPtr == null) {
            return;
        }

        ClearFlameChart();
    }

    /// <summary>
    /// Callers check DataPtr for null first; this method does not.
    /// </summary>
    private unsafe void ClearFlameChart() {
        DataPtr->FlameChartZoom = 1f;
        DataPtr->FlameChartScrollOffset = 0f;
        DataPtr->FlameChartTargetScrollOffset = 0f;
        DataPtr->FlameChartVisibility = 0f;
        DataPtr->FlameChartFrameSequence = 0;
        DataPtr->FlameChartBarCount = 0;
        DataPtr->FlameChartDroppedSampleCount = 0;
        DataPtr->FlameChartTimelineDurationTicks = 0;
        DataPtr->FlameChartFrameDurationTicks = 0;
        DataPtr->HasFlameChartFrameSequence = false;
        DataPtr->HasFlameChartData = false;
        DataPtr->FlameChartFrameHasDuration = false;
        DataPtr->FlameChartSamplerTransition = false;
    }
}
