using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional;

public static partial class PlatformLayerMeshExtensions
{
    /// <summary>
    /// The textures one draw command samples: the texture of its snapshot and, for SD shapes, the
    /// textures of their texture effects; each once.
    /// </summary>
    private static unsafe void CollectCommandTextures(UiMesh mesh, FrameResourceTable* frameResources, DrawCommand* command,
        View<PgTextureRef> commandTextures, out int commandTextureCount)
    {
        commandTextureCount = 0;
        var textures = frameResources->Textures;
        var snapshot = frameResources->Snapshots[command->FrameResourceSnapshotIndex];
        AddUniqueTexture(commandTextures, ref commandTextureCount, in textures[snapshot.TextureIndex]);

        if (command->BufferType != BufferType.Shape)
            return;

        for (var i = 0; i < command->Count; i++)
        {
            var range = mesh.SdShapeBuffer[command->Start + i].EffectRange;
            for (var e = 0; e < range.Count; e++)
            {
                ref var effect = ref mesh.EffectBuffer[range.Start + e];
                if (effect.EffectType == EffectType.Texture && effect.Texture.TextureIndex >= 0)
                    AddUniqueTexture(commandTextures, ref commandTextureCount, in textures[effect.Texture.TextureIndex]);
            }
        }
    }

    /// <summary>How many of the command's textures the batch does not hold yet.</summary>
    private static int CountMissingBatchTextures(SamplerLimitedDrawPlan.SamplerLimitedDrawBatch batch,
        View<PgTextureRef> commandTextures, int commandTextureCount)
    {
        var missing = 0;
        for (var i = 0; i < commandTextureCount; i++)
        {
            if (FindTextureIndex(batch.Textures, in commandTextures[i]) == -1)
                missing++;
        }
        return missing;
    }

    /// <summary>
    /// For each SD shape instruction: a quad covering the shape and what its effects draw around
    /// it, and the shape's and effects' instructions as floats. Each vertex holds the float offset
    /// of its shape's instructions (Reserved0), the number of shape floats (Reserved1) and of effect
    /// floats (Reserved2); its UV is its position relative to the shape's centre. With batches given,
    /// texture effects index the textures of their shape's batch.
    /// </summary>
    public static unsafe void GenerateSdShapeMeshAndInstructions(
        this UiMesh mesh,
        ScratchArena scratch,
        View<int> shapeToBatchIndex,
        View<SamplerLimitedDrawPlan.SamplerLimitedDrawBatch> batches,
        out View<PgVertex> dstSdShapeVertBuffer,
        out View<uint> dstSdShapeIndexBuffer,
        out View<float> dstSdInstructionBufferFloats)
    {
        var shapes = mesh.SdShapeBuffer.AsView();
        var shapeCount = (int)shapes.Count;
        dstSdShapeVertBuffer = scratch.PushArrayZeroed<PgVertex>(shapeCount * 4);
        dstSdShapeIndexBuffer = scratch.PushArray<uint>(shapeCount * 6);
        var allTextures = mesh.UiMeshDataPtr->FrameResourceTablePtr->Textures.AsView();
        var remap = batches.Count > 0;

        var instructions = scratch.GetScratchList<byte>();
        for (var i = 0; i < shapeCount; i++)
        {
            ref var shape = ref shapes[i];
            var effects = new View<Effect>(mesh.EffectBuffer.Ptr + shape.EffectRange.Start, shape.EffectRange.Count);
            var offset = instructions.Count / sizeof(float);
            shape.SdShape.PushSdShapeInstructions(ref instructions, out var shapeFloats);
            PushSdEffectInstructions(effects, ref instructions, out var effectFloats, allTextures,
                remap ? batches[shapeToBatchIndex[i]].Textures : default, remap);

            var bounds = shape.SdShape.ComputeBounds(effects);
            var quad = dstSdShapeVertBuffer.Reinterpret<PgVertexQuad>().GetPtr(i);
            quad->SetCorners(bounds.TL + shape.Position, bounds.TR + shape.Position, bounds.BR + shape.Position, bounds.BL + shape.Position);
            quad->TL.Uv = bounds.TL;
            quad->TR.Uv = bounds.TR;
            quad->BR.Uv = bounds.BR;
            quad->BL.Uv = bounds.BL;
            quad->SetColor(PgColor.White);
            for (var v = 0; v < 4; v++)
            {
                ref var vertex = ref dstSdShapeVertBuffer[i * 4 + v];
                vertex.Reserved0 = (int)offset;
                vertex.Reserved1 = (int)shapeFloats;
                vertex.Reserved2 = (int)effectFloats;
            }

            var idx = (uint)(i * 4);
            var dstIndex = dstSdShapeIndexBuffer.GetPtr(i * 6);
            dstIndex[0] = idx + 0;
            dstIndex[1] = idx + 1;
            dstIndex[2] = idx + 2;
            dstIndex[3] = idx + 0;
            dstIndex[4] = idx + 2;
            dstIndex[5] = idx + 3;
        }

        dstSdInstructionBufferFloats = instructions.GetValues().Reinterpret<float>();
    }
}
