/*
 * The data half of UiMesh: the buffers one z-index draws into during a pass (geometry, SD shapes
 * with their effects, glyph rects with their run properties, render effects and the draw commands
 * that slice them), the frame resource table the commands' snapshots index into, and the handle's
 * accessors onto them.
 */
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.Text;

namespace RalnoNia.Internal;

public unsafe partial struct UiMeshData
{
    public ZIndexId ZIndexId;
    public FrameResourceTable* FrameResourceTablePtr;
    public int LastFrameResourceSnapshotIndex;
    public UiMeshBufferDirtyFlags BufferDirtyFlags;

    public ArenaList<PgVertex> VertBuffer;
    public ArenaList<uint> IndexBuffer;
    public ArenaList<Effect> EffectBuffer;
    public ArenaList<SdShapeInstruction> SdShapeBuffer;
    public ArenaList<GlyphRect> GlyphRectBuffer;
    public ArenaList<ShapedRun> Runs;
    public ArenaList<GlyphLayoutProperties> RunLayoutProperties;
    public ArenaList<GlyphVisualProperties> RunVisualProperties;
    public ArenaList<DrawCommand> DrawCommandBuffer;
    public ArenaList<RenderEffect> RenderEffects;
    public ArenaList<byte> RenderEffectArgsBuffer;

    /// <summary>Creates the empty buffers of a mesh on <paramref name="allocationContext"/>.</summary>
    public static UiMeshData Create(AllocationContext allocationContext, ZIndexId zIndexId, FrameResourceTable* frameResourceTable)
    {
        return new UiMeshData
        {
            ZIndexId = zIndexId,
            FrameResourceTablePtr = frameResourceTable,
            VertBuffer = ArenaList<PgVertex>.Create(allocationContext, 0),
            IndexBuffer = ArenaList<uint>.Create(allocationContext, 0),
            EffectBuffer = ArenaList<Effect>.Create(allocationContext, 0),
            SdShapeBuffer = ArenaList<SdShapeInstruction>.Create(allocationContext, 0),
            GlyphRectBuffer = ArenaList<GlyphRect>.Create(allocationContext, 0),
            Runs = ArenaList<ShapedRun>.Create(allocationContext, 0),
            RunLayoutProperties = ArenaList<GlyphLayoutProperties>.Create(allocationContext, 0),
            RunVisualProperties = ArenaList<GlyphVisualProperties>.Create(allocationContext, 0),
            DrawCommandBuffer = ArenaList<DrawCommand>.Create(allocationContext, 0),
            RenderEffects = ArenaList<RenderEffect>.Create(allocationContext, 0),
            RenderEffectArgsBuffer = ArenaList<byte>.Create(allocationContext, 0),
        };
    }
}

public unsafe partial struct UiMesh
{
    public UiMeshData* UiMeshDataPtr;

    public ZIndexId ZIndexId => UiMeshDataPtr->ZIndexId;
    public ref UiMeshBufferDirtyFlags BufferDirtyFlags => ref UiMeshDataPtr->BufferDirtyFlags;
    public ref ArenaList<PgVertex> VertBuffer => ref UiMeshDataPtr->VertBuffer;
    public ref ArenaList<uint> IndexBuffer => ref UiMeshDataPtr->IndexBuffer;
    public ref ArenaList<Effect> EffectBuffer => ref UiMeshDataPtr->EffectBuffer;
    public ref ArenaList<SdShapeInstruction> SdShapeBuffer => ref UiMeshDataPtr->SdShapeBuffer;
    public ref ArenaList<GlyphRect> GlyphRectBuffer => ref UiMeshDataPtr->GlyphRectBuffer;
    public ref ArenaList<ShapedRun> Runs => ref UiMeshDataPtr->Runs;
    public ref ArenaList<GlyphLayoutProperties> RunLayoutProperties => ref UiMeshDataPtr->RunLayoutProperties;
    public ref ArenaList<GlyphVisualProperties> RunVisualProperties => ref UiMeshDataPtr->RunVisualProperties;
    public ref ArenaList<DrawCommand> DrawCommandBuffer => ref UiMeshDataPtr->DrawCommandBuffer;
    public ref ArenaList<RenderEffect> RenderEffects => ref UiMeshDataPtr->RenderEffects;
    public ref ArenaList<byte> RenderEffectArgsBuffer => ref UiMeshDataPtr->RenderEffectArgsBuffer;

    /// <summary>Adds one quad (two triangles) as a geometry command and returns it to be filled in.</summary>
    public ref PgVertexQuad AddTriangulatedQuad() => ref this.AddTriangulatedQuads(1)[0];
}
