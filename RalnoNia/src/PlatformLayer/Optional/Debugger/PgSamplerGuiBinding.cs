/*
 * Connects a PgSampler to a Gui by registering five static handlers on the Gui's internal events,
 * passing the binding's data pointer as user data. The process-frame sample opens a sampler frame,
 * nested Gui samples become sampler samples, and ending the outermost sample closes the frame.
 * Pass starts and pass requests are forwarded as well. StartSamplingGui must come before any
 * recording. StopSamplingGui, Dispose, or disposal of the Gui removes the handlers and releases
 * the sampler's bound Gui id.
 */
using System;
using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct PgSamplerGuiBinding : IDisposable {
    public bool IsAllocated() { return DataPtr != null; }

    public static unsafe PgSamplerGuiBinding Create(PgSampler sampler) {
        // An unallocated sampler yields an unallocated binding.
        if (!sampler.IsAllocated()) return default;
        PgSamplerGuiBindingData* data = sampler.DataPtr->Allocator.AllocZeroed<PgSamplerGuiBindingData>();
        data->Allocator = sampler.DataPtr->Allocator;
        data->Sampler = sampler;
        return new PgSamplerGuiBinding { DataPtr = data };
    }

    public unsafe void Dispose() {
        if (DataPtr == null) return;
        // Handlers are removed before the block is freed, so no event keeps holding its address.
        StopSamplingGui();
        AllocationContext allocator = DataPtr->Allocator;
        allocator.Free(DataPtr);
        DataPtr = null;
    }

    public unsafe void StartSamplingGui(Gui gui) {
        if (DataPtr == null || !gui.IsAllocated) return;
        // Starting on the Gui that is already bound does nothing. A different Gui is unbound
        // first, so the handlers are never registered twice.
        if (DataPtr->IsStarted && DataPtr->Gui == gui) return;

        StopSamplingGui();
        DataPtr->Gui = gui;
        DataPtr->GuiId = gui.GetId();
        DataPtr->IsStarted = true;
        // The sampler records which Gui id currently drives it.
        DataPtr->Sampler.DataPtr->BoundGuiId = DataPtr->GuiId;
        gui.InternalData.Events.BeginSample.Add(&OnBeginSample, (ulong)DataPtr);
        gui.InternalData.Events.EndSample.Add(&OnEndSample, (ulong)DataPtr);
        gui.InternalData.Events.BeginPass.Add(&OnBeginPass, (ulong)DataPtr);
        gui.InternalData.Events.RequestPreparePass.Add(&OnRequestPass, (ulong)DataPtr);
        gui.InternalData.Events.DisposeGui.Add(&OnGuiDisposed, (ulong)DataPtr);
    }

    public unsafe void StopSamplingGui() {
        if (DataPtr == null || !DataPtr->IsStarted) return;
        Gui gui = DataPtr->Gui;
        // Handlers are removed only while the Gui is still allocated; the binding's own state is
        // reset either way.
        if (gui.IsAllocated) {
            gui.InternalData.Events.BeginSample.Remove(&OnBeginSample, (ulong)DataPtr);
            gui.InternalData.Events.EndSample.Remove(&OnEndSample, (ulong)DataPtr);
            gui.InternalData.Events.BeginPass.Remove(&OnBeginPass, (ulong)DataPtr);
            gui.InternalData.Events.RequestPreparePass.Remove(&OnRequestPass, (ulong)DataPtr);
            gui.InternalData.Events.DisposeGui.Remove(&OnGuiDisposed, (ulong)DataPtr);
        }
        // The bound id is cleared only if it still names this binding's Gui, so a sampler rebound
        // elsewhere keeps its newer id.
        if (DataPtr->Sampler.DataPtr != null && DataPtr->Sampler.DataPtr->BoundGuiId.Value == DataPtr->GuiId.Value) {
            DataPtr->Sampler.DataPtr->BoundGuiId = default;
        }
        DataPtr->Gui = default;
        DataPtr->GuiId = default;
        DataPtr->IsStarted = false;
        DataPtr->SampleDepth = 0;
    }

    private static unsafe void OnBeginSample(Gui gui, string name, ulong userData) {
        PgSamplerGuiBindingData* data = GetMatchingData(gui, userData);
        if (data == null) return;

        // The process-frame sample starts a frame keyed by the Gui id and the completed frame
        // count, then is recorded as the outermost sample. Any other sample arriving at depth 0
        // falls outside a frame and is dropped.
        if (name == ProcessFrameSampleName) {
            data->Sampler.BeginFrame(data->GuiId, gui.State.CompletedFrameCount);
            data->SampleDepth = 0;
        } else if (data->SampleDepth == 0) {
            return;
        }

        data->Sampler.BeginSample(name);
        data->SampleDepth++;
    }

    private static unsafe void OnEndSample(Gui gui, ulong userData) {
        PgSamplerGuiBindingData* data = GetMatchingData(gui, userData);
        if (data == null || data->SampleDepth == 0) return;

        data->Sampler.EndSample();
        data->SampleDepth--;
        // Ending the outermost sample ends the frame, so each frame spans one process-frame
        // sample.
        if (data->SampleDepth == 0) {
            data->Sampler.EndFrame();
        }
    }

    private static unsafe void OnBeginPass(Gui gui, ulong userData) {
        PgSamplerGuiBindingData* data = GetMatchingData(gui, userData);
        if (data == null) return;
        data->Sampler.BeginPass();
    }

    private static unsafe void OnRequestPass(Gui gui, RalnoNia.Internal.GuiEvents.RequestPreparePassMethodPointerArg args, ulong userData) {
        PgSamplerGuiBindingData* data = GetMatchingData(gui, userData);
        if (data == null) return;
        data->Sampler.RecordRequestPass(args.RequestPassReason, args.MarkLayoutDirty, gui.State.CompletedFrameCount, (int)gui.State.CompletedPassesThisFrame);
    }

    /// <summary>
    /// Does the same unbinding as StopSamplingGui, but works from the Gui and user data passed in
    /// by the event.
    /// </summary>
    private static unsafe void OnGuiDisposed(Gui gui, ulong userData) {
        PgSamplerGuiBindingData* data = GetMatchingData(gui, userData);
        if (data == null) return;

        gui.InternalData.Events.BeginSample.Remove(&OnBeginSample, userData);
        gui.InternalData.Events.EndSample.Remove(&OnEndSample, userData);
        gui.InternalData.Events.BeginPass.Remove(&OnBeginPass, userData);
        gui.InternalData.Events.RequestPreparePass.Remove(&OnRequestPass, userData);
        gui.InternalData.Events.DisposeGui.Remove(&OnGuiDisposed, userData);
        if (data->Sampler.DataPtr != null && data->Sampler.DataPtr->BoundGuiId.Value == data->GuiId.Value) {
            data->Sampler.DataPtr->BoundGuiId = default;
        }
        data->Gui = default;
        data->GuiId = default;
        data->IsStarted = false;
        data->SampleDepth = 0;
    }

    /// <summary>
    /// User data is the binding's data pointer given at registration. A call is rejected unless the
    /// binding is started for this same Gui and the stored and current ids are both valid and
    /// equal, which shuts out a Gui whose id has changed since binding.
    /// </summary>
    private static unsafe PgSamplerGuiBindingData* GetMatchingData(Gui gui, ulong userData) {
        PgSamplerGuiBindingData* data = (PgSamplerGuiBindingData*)(nuint)userData;
        if (data == null || !data->IsStarted || data->Gui != gui) return null;
        GuiId currentId = gui.GetId();
        if (!data->GuiId.IsValid() || !currentId.IsValid() || data->GuiId.Value != currentId.Value) return null;
        return data;
    }
}
