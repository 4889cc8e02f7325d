/*
 * Describes a draw split into batches, each with its own texture list and its own draw commands,
 * which keep the original command next to a remapped texture index, plus optional remapped shape
 * buffers.
 */
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer.Optional;

public struct SamplerLimitedDrawPlan
{
    /// <summary>
    /// Set together with RemappedShapeDrawData, which is required even when this flag is false.
    /// </summary>
    public required bool HasRemappedShapeDrawData;
    public required RemappedSdShapeDrawData RemappedShapeDrawData;
    public required View<SamplerLimitedDrawBatch> Batches;

    public struct RemappedSdShapeDrawData
    {
        public required View<float> ShapeInstructionBufferFloats;
        public required View<PgVertex> ShapeShapeVertBuffer;
        public required View<uint> ShapeShapeIndexBuffer;
    }

    public struct SamplerLimitedDrawBatch
    {
        public required View<PgTextureRef> Textures;
        public required View<RemappedDrawCommand> RemappedDrawCommands;
    }

    public struct RemappedDrawCommand
    {
        public required int RemappedTextureIndex;
        public required DrawCommand OriginalCommand;
    }
}
