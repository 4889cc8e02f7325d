/*
 * Registers the static BeginPass and EndPass as function pointers on the gui's pass events when
 * Init runs; BeginPass makes the SDF allocator of the frame buffer the thread-static shape
 * allocator, and EndPass pops it.
 */
namespace RalnoNia.Internal;

public partial struct SdfAllocatorSystem
{
    public unsafe void Init(Gui gui)
    {
        gui.InternalData.Events.BeginPass.Add(&BeginPass);
        gui.InternalData.Events.EndPass.Add(&EndPass);
    }

    /// <summary>Shapes made during the pass live in the SDF allocator of the frame buffer the gui draws into.</summary>
    internal static unsafe void BeginPass(Gui gui)
    {
        SdShapeAllocator.PushThreadStaticAllocator(&gui.InternalData.TargetFrameDataBuffer.DataPtr->SdfAllocator);
    }

    internal static void EndPass(Gui gui)
    {
        SdShapeAllocator.PopThreadStaticAllocator();
    }
}
