/*
 * Prepares a UiMesh's draw data for rendering. Draw commands are grouped into batches whose
 * combined textures fit a fixed number of sampler slots. Signed-distance shape trees and effect
 * lists are serialized into byte streams: each instruction is an SdOperation opcode followed by
 * its 4-byte operands. Text glyph rects are turned into textured quads through an SDF font atlas.
 * ComputeSamplerLimitedDrawPlan records which batch owns each shape and passes that map and the
 * batches to GenerateSdShapeMeshAndInstructions. The shape serializer carries an accumulated
 * transform and scale down the tree and wraps each non-transform node in inverse and restore
 * instructions.
 */
using System.Numerics;
using RalnoNia.Debugging;
using static RalnoNia.Drawing;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional.Text;

namespace RalnoNia.PlatformLayer.Optional;

public static partial class PlatformLayerMeshExtensions
{
    /// <summary>
    /// Opcodes written as a uint at the head of each serialized instruction, grouped by hundreds:
    /// primitives from 1, combinators from 100, coordinate transforms from 200 and effects from
    /// 300. The numeric values are part of the stream format, so renumbering a member changes every
    /// stream produced by the code below.
    /// </summary>
    public enum SdOperation : uint
    {
        // primitives
        Op_Circle = 1,
        Op_Rectangle = 2,
        Op_RectangleRounded = 3,
        Op_Arc = 4,
        Op_Pie = 5,
        Op_Triangle = 6,
        Op_Ellipse = 7,
    
        // booleans
        Op_Union = 100,
        Op_Intersect = 101,
        Op_Subtract = 102,
        Op_UnionSmooth = 103,
    
        // transforms
        Op_AddRotation = 200,
        Op_AddOffset = 201,
        Op_AddTransform = 202,
        Op_Inverse = 203,
        Op_Expand = 204,
        Op_Onion = 205,
        Op_Mix = 206,
        Op_Scale = 207,
        Op_AddPerspectiveTransform = 208,
    
        // fx
        Op_FxSolidColor = 300,
        Op_FxStroke = 301,
        Op_FxOuterShadow = 302,
        Op_FxInnerShadow = 303,
        Op_FxLinearGradient = 304,
        Op_FxRadialGradient = 305,
        Op_FxGrain = 306,
        Op_FxTexture = 307,  
    }

    public static SamplerLimitedDrawPlan ComputeSamplerLimitedDrawPlan(this UiMesh mesh, ScratchArena scratch, int textureSamplerLimit)
    {
        // The remapped shape vertex, index and instruction buffers are rebuilt only when the mesh
        // marks its SD buffers dirty. Otherwise the plan comes back with HasRemappedShapeDrawData
        // false.
        var computeRemappedSdInstructionBuffer =
            mesh.BufferDirtyFlags.HasFlag(UiMeshBufferDirtyFlags.SdBuffers);

        return mesh.ComputeSamplerLimitedDrawPlan(scratch,
            textureSamplerLimit,
            computeRemappedSdInstructionBuffer);
    }

    /// <summary>
    /// Returns one batch when all frame textures fit in the sampler limit. Otherwise it walks the
    /// draw commands in order and starts a new batch whenever the next command's textures would
    /// overflow the current one. Order is preserved: batch k holds a contiguous run of commands.
    /// Every array it returns lives in scratch, so the plan is valid only as long as that arena is.
    /// </summary>
    public static unsafe SamplerLimitedDrawPlan ComputeSamplerLimitedDrawPlan(
        this UiMesh mesh,
        ScratchArena scratch,
        int textureSamplerLimit,
        bool computeRemappedSdInstructionBuffer)
    {
        // With zero slots no textured command could be placed, and the split logic below would
        // never make progress.
        PgDebug.RuntimeAssert(textureSamplerLimit > 0, "Sampler-limited rendering needs at least one frame texture sampler slot.");

        var frameResources = mesh.UiMeshDataPtr->FrameResourceTablePtr;
        var textures = frameResources->Textures;
        // Fast path. For example, with a limit of 16 and 10 frame textures, everything fits in one
        // batch whose texture list is the whole frame table. No per-batch texture lookup is
        // needed.
        if (textures.Count <= textureSamplerLimit)
        {
            // Not zeroed, because the loop below fills every one of the DrawCommandBuffer.Count
            // slots.
            var remappedDrawCommands = scratch.PushArray<SamplerLimitedDrawPlan.RemappedDrawCommand>(mesh.DrawCommandBuffer.Count);
            var batch = new SamplerLimitedDrawPlan.SamplerLimitedDrawBatch
            {
                Textures = textures.AsView(),
                RemappedDrawCommands = remappedDrawCommands,
            };

            var plan = new SamplerLimitedDrawPlan()
            {
                HasRemappedShapeDrawData = false,
                RemappedShapeDrawData = default,
                Batches = scratch.PushArray((ReadOnlySpan<SamplerLimitedDrawPlan.SamplerLimitedDrawBatch>)[batch]) 
            };

            if (computeRemappedSdInstructionBuffer)
            {
                // This overload passes no shape-to-batch map, since there is only one batch.
                mesh.GenerateSdShapeMeshAndInstructions(
                    scratch,
                    out plan.RemappedShapeDrawData.ShapeShapeVertBuffer,
                    out plan.RemappedShapeDrawData.ShapeShapeIndexBuffer,
                    out plan.RemappedShapeDrawData.ShapeInstructionBufferFloats);
                plan.HasRemappedShapeDrawData = true;
            }
            else
            {
                plan.RemappedShapeDrawData = default;
                plan.HasRemappedShapeDrawData = false;
            }

            
            // Every command here gets RemappedTextureIndex -1. The general path instead stores the
            // command's texture position within its batch list.
            for (var i = 0; i < mesh.DrawCommandBuffer.Count; i++)
            {
                plan.Batches[0].RemappedDrawCommands[i] = new SamplerLimitedDrawPlan.RemappedDrawCommand()
                {
                    OriginalCommand = mesh.DrawCommandBuffer[i],
                    RemappedTextureIndex = -1
                };
            }
            return plan;
        }

        // The batch array is sized for the worst case of one batch per command. Max(1, …)
        // guarantees batch 0 exists even when there are no draw commands.
        var result = new SamplerLimitedDrawPlan
        {
            RemappedShapeDrawData = default,
            HasRemappedShapeDrawData = false,
            Batches = scratch.PushArrayZeroed<SamplerLimitedDrawPlan.SamplerLimitedDrawBatch>(PgMath.Max(1, mesh.DrawCommandBuffer.Count))
        };

        // Only batch 0 is live at first; Count grows as commands force new batches.
        result.Batches.Count = 1;

        var currentBatch = result.Batches.GetPtr(0);
        // Allocated at full sampler capacity, then Count is reset to 0, so the view works as a
        // fixed-capacity list that AddMissingBatchTextures appends to.
        currentBatch->Textures = scratch.PushArrayZeroed<PgTextureRef>(textureSamplerLimit);
        currentBatch->Textures.Count = 0;
        // Capacity is the full command count because one batch may end up holding every command.
        currentBatch->RemappedDrawCommands = scratch.PushArrayZeroed<SamplerLimitedDrawPlan.RemappedDrawCommand>(mesh.DrawCommandBuffer.Count);
        currentBatch->RemappedDrawCommands.Count = 0;
        
        // Zeroed, so a shape that no Shape command covers stays mapped to batch 0.
        var shapeToBatchIndex = scratch.PushArrayZeroed<int>(mesh.SdShapeBuffer.Count);

        // +1 because mesh.Textures doesn't contain the font atlas
        View<PgTextureRef> commandTextures = scratch.PushArrayZeroed<PgTextureRef>(1 + (long)mesh.EffectBuffer.Count);
        
        // For each command: gather its textures, count how many the current batch lacks, and open
        // a new batch if they would not fit. Then add the missing textures, record the command
        // with its batch-local texture index, and tag its shapes with the batch number.
        foreach (var commandPtr in mesh.DrawCommandBuffer)
        {
            DrawCommand* command = commandPtr;
            
            // get command textures
            CollectCommandTextures(mesh, frameResources, command, commandTextures, out var commandTextureCount);
            // A fresh batch can hold at most textureSamplerLimit textures, so a command needing
            // more could never be placed in any batch.
            PgDebug.RuntimeAssert(commandTextureCount <= textureSamplerLimit, "A single draw command uses more textures than available sampler slots.");

            var missingTextureCount = CountMissingBatchTextures(*currentBatch, commandTextures, commandTextureCount);
            // Example: with a limit of 4, the batch holds {A,B,C} and the command needs {C,D,E}.
            // Missing is 2, and 3+2=5>4, so a new batch starts and receives {C,D,E}. The Count>0
            // test means an empty batch is never abandoned, so the first command always lands in
            // batch 0.
            if (currentBatch->RemappedDrawCommands.Count > 0 &&
                currentBatch->Textures.Count + missingTextureCount > textureSamplerLimit)
            {
                result.Batches.Count += 1;
                currentBatch = result.Batches.GetPtr(result.Batches.Count - 1);
                // Plain PushArray is enough here, because FindTextureIndex and the append logic
                // only read entries below Count.
                currentBatch->Textures = scratch.PushArray<PgTextureRef>(textureSamplerLimit);
                currentBatch->Textures.Count = 0;
                currentBatch->RemappedDrawCommands = scratch.PushArray<SamplerLimitedDrawPlan.RemappedDrawCommand>(mesh.DrawCommandBuffer.Count);
                currentBatch->RemappedDrawCommands.Count = 0;
            }

            AddMissingBatchTextures(currentBatch, commandTextures, commandTextureCount, textureSamplerLimit);
            // The command's own texture comes from its frame resource snapshot and is an index
            // into the full frame table. FindTextureIndex turns it into a position in this batch's
            // list, or -1 if the list does not contain it.
            var rawTexture = frameResources->Snapshots[command->FrameResourceSnapshotIndex].TextureIndex;
            var remappedTextureIndex = FindTextureIndex(currentBatch->Textures, in textures[(int)rawTexture]);

            // create remapped command
            currentBatch->RemappedDrawCommands[currentBatch->RemappedDrawCommands.Count] = new SamplerLimitedDrawPlan.RemappedDrawCommand()
            {
                OriginalCommand = *command,
                RemappedTextureIndex = remappedTextureIndex,
            };
            // The write above used the old Count as its slot, so the increment must come after it.
            currentBatch->RemappedDrawCommands.Count++;

            // A Shape command covers SdShapeBuffer entries [Start, Start+Count). Each entry is
            // tagged with the current last batch. If two commands cover the same shape, the later
            // one wins.
            if (command->BufferType == BufferType.Shape)
            {
                for (var i = 0; i < command->Count; i++)
                {
                    shapeToBatchIndex[command->Start + i] = (int)result.Batches.Count - 1;
                }
            }
        }

        // Unlike the fast path, the shape map and the filled batches are passed on, so the shape
        // data is generated against the batch layout computed above.
        if (computeRemappedSdInstructionBuffer)
        {
            mesh.GenerateSdShapeMeshAndInstructions(
                scratch,
                shapeToBatchIndex, result.Batches, 
                out result.RemappedShapeDrawData.ShapeShapeVertBuffer,
                out result.RemappedShapeDrawData.ShapeShapeIndexBuffer,
                out result.RemappedShapeDrawData.ShapeInstructionBufferFloats);
            result.HasRemappedShapeDrawData = true;
        }

        return result;
    }

    /// <summary>
    /// Appends each command texture that is not already in the batch, keeping first-seen order.
    /// Writes go through Ptr with no bounds check. Capacity is kept by the caller: the split test
    /// makes Count plus missing fit the limit, and the assert covers a fresh batch.
    /// </summary>
    private static unsafe void AddMissingBatchTextures(SamplerLimitedDrawPlan.SamplerLimitedDrawBatch* batch, View<PgTextureRef> commandTextures, int commandTextureCount, int textureSamplerLimit)
    {
        for (var textureIndex = 0; textureIndex < commandTextureCount; textureIndex++)
        {
            var texture = commandTextures.Ptr[textureIndex];
            if (FindTextureIndex(batch->Textures, in texture) != -1)
                continue;

            batch->Textures.Ptr[batch->Textures.Count] = texture;
            batch->Textures.Count += 1;
        }
    }

    /// <summary>
    /// Appends texture to the first textureCount entries unless an equal one is already there, and
    /// advances textureCount. The caller must provide room for one more entry.
    /// </summary>
    private static unsafe void AddUniqueTexture(View<PgTextureRef> textures, ref int textureCount, in PgTextureRef texture)
    {
        for (var i = 0; i < textureCount; i++)
        {
            if (textures.Ptr[i] == texture)
                return;
        }

        textures.Ptr[textureCount] = texture;
        textureCount += 1;
    }

    /// <summary>
    /// Linear search over the first Count entries using PgTextureRef equality. Returns the first
    /// matching position, or -1 when there is none, including when the view is empty.
    /// </summary>
    private static int FindTextureIndex(View<PgTextureRef> textures, in PgTextureRef texture)
    {
        for (var i = 0; i < textures.Count; i++)
        {
            if (textures[i] == texture)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Convenience overload that passes default shape-to-batch map and batches.
    /// </summary>
    public static void GenerateSdShapeMeshAndInstructions(
        this UiMesh mesh,
        ScratchArena scratch,
        out View<PgVertex> dstSdShapeVertBuffer,
        out View<uint> dstSdShapeIndexBuffer,
        out View<float> dstSdInstructionBufferFloats)
    {
        mesh.GenerateSdShapeMeshAndInstructions(
            scratch,
            default,
            default,
            out dstSdShapeVertBuffer,
            out dstSdShapeIndexBuffer,
            out dstSdInstructionBufferFloats);
    }

    /// <summary>
    /// Serializes a shape tree starting from an identity transform and scale 1. numFloats is the
    /// number of 4-byte words appended. For example, a lone circle writes an opcode and a radius,
    /// which is 8 bytes, so numFloats is 2.
    /// </summary>
    public static unsafe void PushSdShapeInstructions(this SdShape shape, ref ScratchList<byte> dst, out uint numFloats)
    {
        var transform = Matrix4x4.Identity;
        var startPos = (uint)dst.Count;
        PushSdShapeInstructions(shape.DataPtr, ref dst, ref transform, 1);
        numFloats = ((uint)dst.Count - startPos) / sizeof(float);
    }

    /// <summary>
    /// Writes a plane transform. Affine matrices send 6 floats: the 2x2 linear part M11, M12, M21,
    /// M22 and the translation M41, M42. Anything else is sent as the 9-float perspective form,
    /// which adds the projective column M14, M24 and M44.
    /// </summary>
    private static unsafe void PushSdMatrixOp(ref ScratchList<byte> dst, in Matrix4x4 m)
    {
        if (PgMath.IsPlaneAffine(in m))
        {
            var sdOp = SdOperation.Op_AddTransform;
            dst.PushStruct(in sdOp);

            dst.PushStruct(in m.M11);
            dst.PushStruct(in m.M12);
            dst.PushStruct(in m.M21);
            dst.PushStruct(in m.M22);
            dst.PushStruct(in m.M41);
            dst.PushStruct(in m.M42);
        }
        else
        {
            var sdOp = SdOperation.Op_AddPerspectiveTransform;
            dst.PushStruct(in sdOp);

            dst.PushStruct(in m.M11);
            dst.PushStruct(in m.M12);
            dst.PushStruct(in m.M14);
            dst.PushStruct(in m.M21);
            dst.PushStruct(in m.M22);
            dst.PushStruct(in m.M24);
            dst.PushStruct(in m.M41);
            dst.PushStruct(in m.M42);
            dst.PushStruct(in m.M44);
        }
    }

    /// <summary>
    /// Recursive serializer. Move, Rotate and Transform nodes fold into currentTransform without
    /// emitting anything. Scale nodes multiply the scalar passed down instead. Any other node first
    /// emits instructions that undo the accumulated transform, then its own instructions, then
    /// instructions that restore the transform. Combinators are written in postfix order: operand
    /// A, operand B, then the opcode.
    /// </summary>
    public static unsafe void PushSdShapeInstructions(SdShapeData* data, ref ScratchList<byte> dst, ref Matrix4x4 currentTransform, float scale)
    {
        switch (data->ShapeType)
        {
            case SdfShapeType.Move:
            {
                // The offset is multiplied by scale because everything below is already in scaled
                // units; Offset (10,0) under scale 2 becomes a translation of 20. Pre-multiplying
                // applies the child transform before the outer ones, since System.Numerics uses
                // row vectors.
                currentTransform = Matrix4x4.CreateTranslation(new Vector3(data->MoveData.Offset * scale, 0)) * currentTransform;
                PushSdShapeInstructions(
                    data->MoveData.Shape, 
                    ref dst, 
                    ref currentTransform, 
                    scale);
            } 
            break;

            case SdfShapeType.Rotate:
            {
                // A rotation angle does not depend on scale, so it is composed unchanged.
                currentTransform = Matrix4x4.CreateRotationZ(data->RotationData.Angle) * currentTransform;
                PushSdShapeInstructions(
                    data->RotationData.Shape, 
                    ref dst, 
                    ref currentTransform, 
                    scale);
            } 
            break;

            case SdfShapeType.Transform:
            {
                // The translation is scaled, and the perspective terms M14 and M24 are divided by
                // scale, so w is unchanged once coordinates are scaled. For example, with M14=0.01
                // and scale 2 it becomes 0.005, and x=200 (formerly 100) still contributes 1.0 to
                // w.
                var matrix = data->TransformData.GetMatrix();
                matrix.M41 *= scale;
                matrix.M42 *= scale;
                matrix.M14 /= scale;
                matrix.M24 /= scale;
                currentTransform = matrix * currentTransform;
                PushSdShapeInstructions(
                    data->TransformData.Shape, 
                    ref dst, 
                    ref currentTransform, 
                    scale);
            } 
            break;

            case SdfShapeType.Scale:
            {
                // Scale only changes the scalar handed to the child, and nested scales multiply: a
                // scale of 2 inside a scale of 3 reaches the leaves as 6. currentTransform passes
                // through untouched.
                PushSdShapeInstructions(
                    data->ScaleData.Shape,
                    ref dst,
                    ref currentTransform,
                    scale * data->ScaleData.Scale);
            }
            break;
            
            // Flushes the accumulated transform around a concrete node. If it can be split into
            // translation, rotation and near-uniform scale, the node is wrapped in offset and
            // rotation instructions and the scale is folded into its lengths. Otherwise the node
            // is wrapped in the inverse matrix and then the original matrix.
            default: {
                Vector2 currentOffset;
                float currentAngle;
                Matrix4x4 infiniteInverse;
                bool needUndoOffset, needUndoRotation, needUndoTransform;
                // Exact identity needs no wrapping at all, which keeps untransformed shapes as
                // short as possible.
                if (currentTransform == Matrix4x4.Identity)
                {
                    currentOffset = Vector2.Zero;
                    currentAngle = 0.0f;
                    infiniteInverse = Matrix4x4.Identity;
                    needUndoOffset = false;
                    needUndoRotation = false;
                    needUndoTransform = false;
                }
                else
                {
                    // Non-uniform scale cannot be folded into a single scalar length factor. For
                    // example, scale (2, 2.005) takes the cheap path with 2, while (2, 2.1) falls
                    // back to the matrix instructions.
                    if (!GuiTransform.TryDecomposeTRS(currentTransform, out currentOffset, out currentAngle, out var currentScale) ||
                        PgMath.Abs(currentScale.X - currentScale.Y) > 0.01f)
                    {
                        needUndoOffset = false;
                        needUndoRotation = false;
                        needUndoTransform = true;
                        // Keeps the forward transform so it can be re-applied after the node; its
                        // inverse is emitted before the node.
                        infiniteInverse = currentTransform;
                        PgMath.InvertPlaneTransform(in infiniteInverse, out var inverse);
                        PushSdMatrixOp(ref dst, in inverse);
                    }
                    else
                    {
                        needUndoOffset = currentOffset != Vector2.Zero;
                        needUndoRotation = currentAngle != 0;
                        needUndoTransform = false;
                        infiniteInverse = Matrix4x4.Identity;
                        // scale is a by-value parameter, so folding the decomposed scale here
                        // affects only this node and its recursion, not its siblings.
                        scale *= currentScale.X;

                        // The undo runs offset first, then rotation, which inverts p' = R·p + t as
                        // p = R⁻¹(p' − t).
                        if (needUndoOffset)
                        {
                            var op = SdOperation.Op_AddOffset;
                            dst.PushStruct(in op);

                            var offset = -currentOffset;
                            dst.PushStruct(in offset);
                        }
                        
                        if (needUndoRotation)
                        {
                            var op = SdOperation.Op_AddRotation;
                            dst.PushStruct(in op);

                            var angle = -currentAngle;
                            dst.PushStruct(in angle);
                        }
                    }

                    // Reset so that operands of combinators below start from identity. The wrap
                    // written around this node already covers them.
                    currentTransform = Matrix4x4.Identity;
                }
            
                // Each primitive writes its opcode followed by its length operands multiplied by
                // the folded scale. For example, Union(Circle r=5, Rectangle 2x3) at scale 1
                // writes Circle,5,Rectangle,2,3,Union.
                switch (data->ShapeType)
                {
                    case SdfShapeType.Circle:
                    {
                        var op = SdOperation.Op_Circle;
                        dst.PushStruct(in op);

                        var radius = data->CircleData.Radius * scale;
                        dst.PushStruct(in radius);
                    } break;
                    
                    case SdfShapeType.Rectangle:
                    {
                        var op = SdOperation.Op_Rectangle;
                        dst.PushStruct(in op);

                        var w = data->RectangleData.Width * scale;
                        var h = data->RectangleData.Height * scale;
                        dst.PushStruct(in w);
                        dst.PushStruct(in h);
                    } break;
                    
                    case SdfShapeType.RectangleRounded:
                    {
                        var op = SdOperation.Op_RectangleRounded;
                        dst.PushStruct(in op);
                        
                        var w = data->RectangleRoundedData.Width * scale;
                        var h = data->RectangleRoundedData.Height * scale;
                        var tl = data->RectangleRoundedData.TLRadius * scale;
                        var tr = data->RectangleRoundedData.TRRadius * scale;
                        var br = data->RectangleRoundedData.BRRadius * scale;
                        var bl = data->RectangleRoundedData.BLRadius * scale;
                        
                        dst.PushStruct(in w);
                        dst.PushStruct(in h);
                        dst.PushStruct(in tl);
                        dst.PushStruct(in tr);
                        dst.PushStruct(in br);
                        dst.PushStruct(in bl);
                    } break;
                    
                    case SdfShapeType.Arc:
                    {
                        var op = SdOperation.Op_Arc;
                        dst.PushStruct(in op);
                        
                        // SinCosAngle is pushed as stored, not multiplied by scale, because only
                        // the radius and thickness are treated as lengths here.
                        dst.PushStruct(in data->ArcData.SinCosAngle);
                        var r = data->ArcData.Radius * scale;
                        var t = data->ArcData.Thickness * scale;
                        dst.PushStruct(in r);
                        dst.PushStruct(in t);
                    } break;
                    
                    case SdfShapeType.Pie:
                    {
                        var op = SdOperation.Op_Pie;
                        dst.PushStruct(in op);
                        
                        dst.PushStruct(in data->PieData.SinCosAngle);
                        var r = data->PieData.Radius * scale;
                        dst.PushStruct(in r);
                    } break;
                    
                    case SdfShapeType.Triangle:
                    {
                        var op = SdOperation.Op_Triangle;
                        dst.PushStruct(in op);

                        // Vertex positions are scaled like every other length, about the shape's
                        // local origin.
                        var p1 = data->TriangleData.P1 * scale;
                        var p2 = data->TriangleData.P2 * scale;
                        var p3 = data->TriangleData.P3 * scale;
                        dst.PushStruct(in p1);
                        dst.PushStruct(in p2);
                        dst.PushStruct(in p3);
                    } break;
                   
                    case SdfShapeType.Ellipse:
                    {
                        var op = SdOperation.Op_Ellipse;
                        dst.PushStruct(in op);
                        
                        var r = data->EllipseData.Radius * scale;
                        dst.PushStruct(in r);
                    } break;
                    
                    case SdfShapeType.Union:
                    {
                        PushSdShapeInstructions(
                            data->UnionData.A, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        PushSdShapeInstructions(
                            data->UnionData.B, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        var op = SdOperation.Op_Union;
                        dst.PushStruct(in op);
                    } break;
                    
                    case SdfShapeType.Intersect:
                    {
                        PushSdShapeInstructions(
                            data->IntersectData.A, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        PushSdShapeInstructions(
                            data->IntersectData.B, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        var op = SdOperation.Op_Intersect;
                        dst.PushStruct(in op);
                    } break;
                    
                    case SdfShapeType.Subtract:
                    {
                        PushSdShapeInstructions(
                            data->SubtractData.A, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        PushSdShapeInstructions(
                            data->SubtractData.B, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        var op = SdOperation.Op_Subtract;
                        dst.PushStruct(in op);
                    } break;
                    
                    case SdfShapeType.UnionSmooth:
                    {
                        // A smoothness of exactly 0 produces a plain Union with no operand, so no
                        // smoothness value is written.
                        if (data->UnionSmoothData.Smoothness == 0)
                        {
                            PushSdShapeInstructions(
                                data->UnionSmoothData.A, 
                                ref dst, 
                                ref currentTransform, 
                                scale);
                            PushSdShapeInstructions(
                                data->UnionSmoothData.B, 
                                ref dst, 
                                ref currentTransform, 
                                scale);
                            var op = SdOperation.Op_Union;
                            dst.PushStruct(in op);
                        }
                        else
                        {
                            PushSdShapeInstructions(
                                data->UnionSmoothData.A, 
                                ref dst, 
                                ref currentTransform, 
                                scale);
                            PushSdShapeInstructions(
                                data->UnionSmoothData.B, 
                                ref dst, 
                                ref currentTransform, 
                                scale);
                            var op = SdOperation.Op_UnionSmooth;
                            dst.PushStruct(in op);
                            
                            // Smoothness is treated as a distance, so it is multiplied by scale
                            // like the other lengths.
                            var u = data->UnionSmoothData.Smoothness * scale;
                            dst.PushStruct(in u);
                        }
                        
                    } break;
                    
                    case SdfShapeType.Expand:
                    {
                        PushSdShapeInstructions(
                            data->ExpandData.Shape, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        var op = SdOperation.Op_Expand;
                        dst.PushStruct(in op);
                        
                        // The expand amount is a distance and scales with the shape; Inverse below
                        // writes no operand.
                        var amount = data->ExpandData.Amount * scale;
                        dst.PushStruct(in amount);
                    } break;
                    
                    case SdfShapeType.Inverse:
                    {
                        PushSdShapeInstructions(
                            data->InverseData.Shape, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        var op = SdOperation.Op_Inverse;
                        dst.PushStruct(in op);
                    } break;
                    
                    case SdfShapeType.Onion:
                    {
                        PushSdShapeInstructions(
                            data->OnionData.Shape, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        var op = SdOperation.Op_Onion;
                        dst.PushStruct(in op);
                        
                        // Onion thickness is scaled like the other lengths.
                        var thickness = data->OnionData.Thickness * scale;
                        dst.PushStruct(in thickness);
                    } break;

                    case SdfShapeType.Mix:
                    {
                        PushSdShapeInstructions(
                            data->MixData.A, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        PushSdShapeInstructions(
                            data->MixData.B, 
                            ref dst, 
                            ref currentTransform, 
                            scale);
                        var op = SdOperation.Op_Mix;
                        dst.PushStruct(in op);
                        // The blend factor T is written as stored, since it is not a length.
                        dst.PushStruct(in data->MixData.T);
                    } break;
                    
                    default: {
                        // Transform node types never reach this inner switch because the outer
                        // switch handles them. Any other unhandled type lands here.
                        PgDebug.NotImplemented("PushSdShapeInstructions");
                    } break;
                }

                // Restores the transform after the node, in reverse order of the undo written
                // before it: rotation by +angle, then offset by +t, or the original matrix.
                if (needUndoTransform)
                {
                    PushSdMatrixOp(ref dst, in infiniteInverse);
                }
                else
                {
                    if (needUndoRotation)
                    {
                        var op = SdOperation.Op_AddRotation;
                        dst.PushStruct(in op);
                        dst.PushStruct(in currentAngle);
                    }
    
                    if (needUndoOffset)
                    {
                        var op = SdOperation.Op_AddOffset;
                        dst.PushStruct(in op);
                        dst.PushStruct(in currentOffset);
                    }
                }
                

            } break;
        }
    }

    /// <summary>
    /// Effect serialization with no texture remapping: texture indices refer to the full frame
    /// table.
    /// </summary>
    private static void PushSdEffectInstructions(View<Effect> effects, ref ScratchList<byte> dst, out uint numFloats)
    {
        PushSdEffectInstructions(effects, ref dst, out numFloats, default, default, false);
    }

    private static void PushSdEffectInstructions(
        View<Effect> effects,
        ref ScratchList<byte> dst,
        out uint numFloats,
        View<PgTextureRef> allTextures,
        View<PgTextureRef> remappedTextures,
        bool remapTextureIndices)
    {
        // The stream is measured before and after, so numFloats is the appended byte count divided
        // by 4.
        var startPos = (uint) dst.Count;
        PushSdEffectInstructions(effects, ref dst, allTextures, remappedTextures, remapTextureIndices);
        numFloats = ((uint)dst.Count - startPos) / sizeof(float);
    }

    private static unsafe void PushSdEffectInstructions(
        View<Effect> effects,
        ref ScratchList<byte> dst,
        View<PgTextureRef> allTextures,
        View<PgTextureRef> remappedTextures,
        bool remapTextureIndices)
    {
        // Iterating by ref avoids copying each Effect, and PushStruct then reads fields straight
        // from the source.
        foreach (ref var effect in effects)
        {
            switch (effect.EffectType)
            {
                case EffectType.SolidColor:
                    {
                        var op = SdOperation.Op_FxSolidColor;
                        dst.PushStruct(in op);
                        // Colors are packed into one uint with ToABGRUint, so each color operand
                        // takes exactly one 4-byte word.
                        var colorData = effect.SolidColor.Color.ToABGRUint();
                        dst.PushStruct(in colorData);
                    }
                    break;

                case EffectType.Stroke:
                    {
                        var op = SdOperation.Op_FxStroke;
                        dst.PushStruct(in op);
                        var colorData = effect.Stroke.Color.ToABGRUint();
                        dst.PushStruct(in colorData);
                        dst.PushStruct(in effect.Stroke.Size);
                        dst.PushStruct(in effect.Stroke.Offset);
                    }
                    break;

                case EffectType.OuterShadow:
                    {
                        var op = SdOperation.Op_FxOuterShadow;
                        dst.PushStruct(in op);
                        var colorData = effect.OuterShadow.Color.ToABGRUint();
                        dst.PushStruct(in colorData);
                        dst.PushStruct(in effect.OuterShadow.Blur);
                        dst.PushStruct(in effect.OuterShadow.Spread);
                        dst.PushStruct(in effect.OuterShadow.Offset);
                    }
                    break;

                case EffectType.InnerShadow:
                    {
                        var op = SdOperation.Op_FxInnerShadow;
                        dst.PushStruct(in op);
                        var colorData = effect.InnerShadow.Color.ToABGRUint();
                        dst.PushStruct(in colorData);
                        dst.PushStruct(in effect.InnerShadow.Blur);
                        dst.PushStruct(in effect.InnerShadow.Spread);
                        dst.PushStruct(in effect.InnerShadow.Offset);
                    }
                    break;

                case EffectType.LinearGradient:
                    {
                        var op = SdOperation.Op_FxLinearGradient;
                        dst.PushStruct(in op);
                        var colorAData = effect.LinearGradientColor.ColorA.ToABGRUint();
                        var colorBData = effect.LinearGradientColor.ColorB.ToABGRUint();
                        dst.PushStruct(in colorAData);
                        dst.PushStruct(in colorBData);
                        dst.PushStruct(in effect.LinearGradientColor.Offset);
                        dst.PushStruct(in effect.LinearGradientColor.Rotation);
                        dst.PushStruct(in effect.LinearGradientColor.Size);
                    }
                    break;

                case EffectType.RadialGradient:
                    {
                        var op = SdOperation.Op_FxRadialGradient;
                        dst.PushStruct(in op);
                        var centerColorData = effect.RadialGradient.CenterColor.ToABGRUint();
                        var edgeColorData = effect.RadialGradient.EdgeColor.ToABGRUint();
                        dst.PushStruct(in centerColorData);
                        dst.PushStruct(in edgeColorData);
                        dst.PushStruct(in effect.RadialGradient.Size);
                        dst.PushStruct(in effect.RadialGradient.Offset);
                        dst.PushStruct(in effect.RadialGradient.Rotation);
                        dst.PushStruct(in effect.RadialGradient.Spread01);
                    }
                    break;

                case EffectType.Grain:
                    {
                        var op = SdOperation.Op_FxGrain;
                        dst.PushStruct(in op);
                        var colorData = effect.Grain.GrainColor.ToABGRUint();
                        dst.PushStruct(in colorData);
                    }
                    break;

                case EffectType.Texture:
                    {
                        // With remapping, the index into the full frame table is converted to a
                        // position in the batch texture list. A texture missing from that list
                        // gives -1, which the uint cast below writes as 0xFFFFFFFF.
                        var textureIndex = (int)effect.Texture.TextureIndex;
                        if (remapTextureIndices)
                            textureIndex = FindTextureIndex(remappedTextures, in allTextures[textureIndex]);
                        
                        var op = SdOperation.Op_FxTexture;
                        dst.PushStruct(in op);
                        var uindex = (uint)textureIndex;
                        dst.PushStruct(in uindex);
                        var tintData = effect.Texture.Tint.ToUint();
                        dst.PushStruct(in tintData);
                        dst.PushStruct(in effect.Texture.Uv.V4);
                        dst.PushStruct(in effect.Texture.Size);
                        dst.PushStruct(in effect.Texture.Offset);
                        dst.PushStruct(in effect.Texture.Rotation);
                    }
                    break;

                default:
                    // Unhandled effect types throw rather than writing a stream the reader could
                    // misparse.
                    throw new NotImplementedException();
            }
        }
    }

    /// <summary>
    /// Builds one quad per glyph rect: 4 vertices and 6 indices at positions tied to the glyph
    /// index. Quads are first written from the atlas entry NoteAndGet returns, and glyphs flagged
    /// for rasterization are remembered. After RasterizePending, only those quads are rewritten
    /// from the refreshed per-font lookup.
    /// </summary>
    public static void GenerateTextMesh(
        this UiMesh mesh,
        SdfFontAtlas srcFontAtlas,
        ScratchArena scratch,
        out View<PgVertex> dstVertexBuffer,
        out View<uint> dstIndexBuffer)
    {
        var glyphs = mesh.GlyphRectBuffer.AsView();
        var runLayoutProperties = mesh.RunLayoutProperties.AsView();
        var runVisualProperties = mesh.RunVisualProperties.AsView();

        var glyphCount = (int)glyphs.Count;
        // For example, 3 glyphs need 18 indices and 12 vertices. Every slot is written by
        // WriteGlyphQuad, so no zeroing is needed.
        dstIndexBuffer = scratch.PushArray<uint>(glyphCount * 6);
        dstVertexBuffer = scratch.PushArray<PgVertex>(glyphCount * 4);

        // Viewing the vertices as quads makes quad i cover vertices 4i through 4i+3.
        var quads = dstVertexBuffer.Reinterpret<PgVertexQuad>();
        var pendingGlyphIndices = scratch.PushArray<int>(glyphCount);
        var pendingGlyphCount = 0;

        for (var i = 0; i < glyphCount; i++)
        {
            ref var glyphRect = ref glyphs[i];
            var font = runLayoutProperties[glyphRect.RunPropIndex].Font;
            var fontColor = runVisualProperties[glyphRect.RunPropIndex].Color;

            var sdfGlyph = srcFontAtlas.NoteAndGet(font, glyphRect.FontGlyphIndex, out var needsRasterization);
            WriteGlyphQuad(quads, dstIndexBuffer, i, in glyphRect, in fontColor, in sdfGlyph);

            if (needsRasterization)
            {
                pendingGlyphIndices[pendingGlyphCount++] = i;
            }
        }

        srcFontAtlas.RasterizePending();

        // Consecutive pending glyphs often share a font, so the per-font lookup is fetched again
        // only when the font changes.
        var cachedLookupFont = default(PgFont);
        var cachedLookup = default(View<SdfFontAtlas.SdfGlyph>);
        for (var pendingIndex = 0; pendingIndex < pendingGlyphCount; pendingIndex++)
        {
            var glyphIndex = pendingGlyphIndices[pendingIndex];
            ref var glyphRect = ref glyphs[glyphIndex];
            var font = runLayoutProperties[glyphRect.RunPropIndex].Font;
            if (font != cachedLookupFont)
            {
                cachedLookup = srcFontAtlas.GetLookup(font);
                cachedLookupFont = font;
            }

            // A negative FontGlyphIndex falls back to entry 0 of the lookup.
            var sdfGlyph = cachedLookup[glyphRect.FontGlyphIndex >= 0 ? glyphRect.FontGlyphIndex : 0];
            var fontColor = runVisualProperties[glyphRect.RunPropIndex].Color;
            WriteGlyphQuad(quads, dstIndexBuffer, glyphIndex, in glyphRect, in fontColor, in sdfGlyph);
        }
    }

    /// <summary>
    /// Writes quad i and its indices. Example: i=2 gives base vertex 8, and indices 12 through 17
    /// become 8,9,10 and 8,10,11.
    /// </summary>
    private static unsafe void WriteGlyphQuad(
        View<PgVertexQuad> quads,
        View<uint> dstIndexBuffer,
        int i,
        in GlyphRect glyphRect,
        in PgColor color,
        in SdfFontAtlas.SdfGlyph sdfGlyph)
    {
        var idx = (uint)(i * 4);

        // Two triangles, (0,1,2) and (0,2,3), share the 0–2 diagonal of the quad.
        var dstIndexPtr = dstIndexBuffer.GetPtr(i * 6);
        dstIndexPtr[0] = (uint)(idx + 0);
        dstIndexPtr[1] = (uint)(idx + 1);
        dstIndexPtr[2] = (uint)(idx + 2);
        dstIndexPtr[3] = (uint)(idx + 0);
        dstIndexPtr[4] = (uint)(idx + 2);
        dstIndexPtr[5] = (uint)(idx + 3);

        
        ref var dst = ref quads[i];
        var transform = (Matrix4x4)glyphRect.Transform;
        var uvRect = sdfGlyph.Uv;

        // The unit glyph square is grown by the padding ratio on every side, so the quad also
        // covers the SDF padding. With padding 0.1, the corners run from (-0.1,-0.1) to (1.1,1.1)
        // before the glyph transform is applied.
        var paddingRatio = sdfGlyph.PaddingRatio;
        var p00 = new Vector2(-paddingRatio.X, -paddingRatio.Y);
        var p10 = new Vector2(1 + paddingRatio.X, -paddingRatio.Y);
        var p11 = new Vector2(1 + paddingRatio.X, 1 + paddingRatio.Y);
        var p01 = new Vector2(-paddingRatio.X, 1 + paddingRatio.Y);

        var q00 = PgMath.TransformPoint(in p00, in transform);
        var q10 = PgMath.TransformPoint(in p10, in transform);
        var q11 = PgMath.TransformPoint(in p11, in transform);
        var q01 = PgMath.TransformPoint(in p01, in transform);

        // Corners are passed in q00, q10, q11, q01 order, going around the quad.
        dst.SetCorners(q00, q10, q11, q01);
        dst.SetUv(uvRect);
        dst.SetColor(color);
        
        // All four vertices carry the same SpriteAtlasIndex in Reserved0, so the value is
        // identical across the quad.
        dst.TL.Reserved0 = sdfGlyph.SpriteAtlasIndex;
        dst.TR.Reserved0 = sdfGlyph.SpriteAtlasIndex;
        dst.BL.Reserved0 = sdfGlyph.SpriteAtlasIndex;
        dst.BR.Reserved0 = sdfGlyph.SpriteAtlasIndex;
    }
}
