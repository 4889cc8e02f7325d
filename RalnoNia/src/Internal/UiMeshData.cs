/*
 * Owns the buffers that UiMesh fills for one layer. Reset empties them all for reuse, and Dispose
 * releases them, so a buffer added to the struct needs to appear in both. Reset also sets
 * LastFrameResourceSnapshotIndex to 0, which RestoreLastFrameResources treats as no state
 * captured, and marks the dirty flags NotComputed.
 */
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using System.Diagnostics;
using System;

namespace RalnoNia.Internal;

public unsafe partial struct UiMeshData : IDisposable
{
     public void Reset()
    {
        VertBuffer.Reset();
        IndexBuffer.Reset();
        EffectBuffer.Reset();
        SdShapeBuffer.Reset();
        GlyphRectBuffer.Reset();

        Runs.Reset();
        RunLayoutProperties.Reset();
        RunVisualProperties.Reset();

        DrawCommandBuffer.Reset();
        RenderEffects.Reset();
        RenderEffectArgsBuffer.Reset();

        LastFrameResourceSnapshotIndex = 0;
        BufferDirtyFlags = UiMeshBufferDirtyFlags.NotComputed;
    }

    public void Dispose()
    {
        VertBuffer.Dispose();
        IndexBuffer.Dispose();
        EffectBuffer.Dispose();
        SdShapeBuffer.Dispose();
        RenderEffects.Dispose();
        RenderEffectArgsBuffer.Dispose();
        GlyphRectBuffer.Dispose();
        Runs.Dispose();
        RunLayoutProperties.Dispose();
        RunVisualProperties.Dispose();
        DrawCommandBuffer.Dispose();
    }

    /// <summary>
    /// Calls are removed unless the VerifyIntegrity symbol is defined; the method walks each draw
    /// command by reference and switches on its buffer type.
    /// </summary>
    [Conditional("VerifyIntegrity")]
    public void VerifyIntegrity()
    {
        foreach (ref var drawCommand in DrawCommandBuffer.AsView())
        {
            switch (drawCommand.BufferType)
            {
                case BufferType.NoOp:
                case BufferType.Geometry:
                continue;

                case BufferType.Shape:
                continue;
                
                case BufferType.GlyphRect:
                continue;
            }
        }
    }
}
