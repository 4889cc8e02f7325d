using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer;

/// <summary>
///     RAII wrapper around <see cref="FrameDataSwapBufferData" /> from C#.
/// </summary>
public unsafe partial struct FrameDataSwapBuffer : IDisposable
{
    public bool IsAllocated => DataPtr is not null;

    /// <summary>
    ///     Marks the frame as rendered so that the next <see cref="SwapIfRendered" /> call swaps the buffers.
    /// </summary>
    public void MarkRendered()
    {
        DataPtr->RenderedSinceLastSwap = true;
    }

    public void SwapIfRendered()
    {
        if (!DataPtr->RenderedSinceLastSwap)
            return;

        DataPtr->RenderedSinceLastSwap = false;
        SwapBuffers();
    }

    public void Dispose()
    {
        if (DataPtr is null)
            return;

        // Buffers
        DataPtr->PreviousTarget.Dispose();
        DataPtr->LatestTarget.Dispose();

        // The host itself
        AllocationContext allocContext = DataPtr->AllocationContext;
        allocContext.Free(DataPtr);
        DataPtr = null;
    }
}
