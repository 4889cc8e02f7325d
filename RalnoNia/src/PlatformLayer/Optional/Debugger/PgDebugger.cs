/*
 * Wraps a pointer to debugger state that lives in memory from a caller-supplied allocator. Every
 * member checks that pointer for null, so a default or disposed handle reads as hidden and not
 * recording, and it yields empty frames. Create allocates zeroed state and fills it from the
 * arguments. Dispose releases the state through the allocator kept inside it. CreateFrame asks the
 * state for a frame plan and hands back a frame that carries this handle, the plan and per-frame
 * scratch storage.
 */
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct PgDebuggerInputRecording
{
    public unsafe bool IsRecording => DataPtr is not null && DataPtr->InputView.IsRecording;

    public unsafe bool IsPlaying => DataPtr is not null && DataPtr->InputView.IsPlaying;
}

public partial struct PgDebugger : IDisposable
{
    public unsafe bool IsVisible
    {
        get => DataPtr is not null && DataPtr->ShowDebugger;
        set
        {
            if (DataPtr is not null)
                DataPtr->ShowDebugger = value;
        }
    }

    /// <summary>
    /// The view shares this pointer, so its properties also report false once the pointer is null.
    /// </summary>
    public unsafe PgDebuggerInputRecording InputRecording => new() { DataPtr = DataPtr };

    public unsafe bool IsAllocated() => DataPtr is not null;

    public static unsafe PgDebugger Create(in CreateArgs args)
    {
        var data = args.Allocator.AllocZeroed<PgDebuggerState>();
        *data = PgDebuggerState.Create(new PgDebuggerState.CreateArgs
        {
            Allocator = args.Allocator,
            InputRelay = args.InputRelay,
            Resources = args.Resources,
            InitialTheme = args.InitialTheme,
        });
        return new PgDebugger { DataPtr = data };
    }

    public unsafe void Dispose()
    {
        if (DataPtr is null)
            return;
        // The allocator is read before the state is disposed and freed, because it lives inside
        // the block being released.
        var allocator = DataPtr->Allocator;
        DataPtr->Dispose();
        allocator.Free(DataPtr);
        // Clearing the pointer turns a second Dispose into a no-op and makes the other members
        // report an unallocated debugger.
        DataPtr = null;
    }

    public unsafe PgDebuggerFrame CreateFrame(PgDebuggerFrameArgs args)
    {
        // A default frame has a null debugger pointer, so every method on it returns immediately.
        if (DataPtr is null)
            return default;

        var framePlan = DataPtr->CreateFramePlan(args.Rect, args.TargetGuis);

        return new PgDebuggerFrame
        {
            Debugger = this,
            FramePlan = framePlan,
            TargetGuis = args.TargetGuis,
            Samplers = args.Samplers,
            WindowPresentationSampler = args.WindowPresentationSampler,
            IsWindowIdle = args.IsWindowIdle,
            WindowIdleFramesPerSecond = args.WindowIdleFramesPerSecond,
            ProcessedGuis = args.Scratch.PushArrayZeroed<Gui>(args.TargetGuis.Count),
            Scratch = args.Scratch,
        };
    }
}
