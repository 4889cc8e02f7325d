/*
 * Registers the static BeginPass and EndPass as function pointers on the gui's pass events when
 * Init runs; EndPass pops the thread-static shape allocator.
 */
using RalnoNia.Internal.Sdf;

namespace RalnoNia.Internal;

public partial struct SdfAllocatorSystem
{
    public unsafe void Init(Gui gui)
    {
        gui.InternalData.Events.BeginPass.Add(&BeginPass);
        gui.InternalData.Events.EndPass.Add(&EndPass);
    }

    internal static void EndPass(Gui gui)
    {
        SdShapeAllocator.PopThreadStaticAllocator();
    }
}
