/*
 * Works out which screen tiles changed between two frames of UI mesh output and marks them in a
 * DirtyRenderTileMap. The entry points build a per-snapshot resource change table, pair each
 * latest mesh with a previous mesh of the same z-index, and diff each pair draw command by
 * command; a mesh with no partner is marked in full. A command pair whose resources, effects, type
 * or count differ is marked whole, old and new. Otherwise geometry is compared triangle by
 * triangle with help from a per-32-vertex change table, shapes are compared instruction by
 * instruction, and glyph rects glyph by glyph. Every changed area passes through
 * DirtyBoundsMarker, which transforms it to screen space, clips it, scales it by uiScale with
 * padding and maps it onto an 8 by 8 tile grid. The scratch allocations made here belong to the
 * ScratchArena passed in for one diff call.
 */
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional;

public static partial class DirtyRenderTileMapExtensions
{
    /// <summary>
    /// Vertices are grouped into chunks of 1 &lt;&lt; VertexChunkShift vertices, so this shift and
    /// VertexChunkSize must stay in step (5 and 32).
    /// </summary>
    private const int VertexChunkShift = 5;
    private const int VertexChunkSize = 32;

    /// <summary>
    /// Convenience overload that supplies its own scratch arena for the length of the call.
    /// </summary>
    public static bool AddFrameDataDiff(
        this ref DirtyRenderTileMap renderMap,
        FrameDataSwapBuffer swapBuffer,
        float uiScale)
    {
        // The arena is disposed when the method returns, so nothing pushed onto it during the diff
        // may be kept afterwards.
        using var frame = ScratchArena.Get();
        return renderMap.AddFrameDataDiff(swapBuffer, uiScale, frame);
    }

    /// <summary>
    /// Diffs the swap buffer's PreviousTarget against its LatestTarget, in that order.
    /// </summary>
    public static bool AddFrameDataDiff(
        this ref DirtyRenderTileMap renderMap,
        FrameDataSwapBuffer swapBuffer,
        float uiScale,
        ScratchArena scratch)
    {
        return renderMap.AddFrameDataDiff(
            swapBuffer.PreviousTarget,
            swapBuffer.LatestTarget,
            uiScale,
            scratch);
    }

    /// <summary>
    /// Same as the swap-buffer overload without an arena: obtains one for the call and disposes it
    /// on return.
    /// </summary>
    public static bool AddFrameDataDiff(
        this ref DirtyRenderTileMap renderMap,
        FrameDataBuffer previousFrame,
        FrameDataBuffer latestFrame,
        float uiScale)
    {
        using var frame = ScratchArena.Get();
        return renderMap.AddFrameDataDiff(previousFrame, latestFrame, uiScale, frame);
    }

    /// <summary>
    /// Marks the tiles that differ between two frames: meshes are paired by z-index and compared
    /// command by command; a mesh found in only one frame is marked whole.
    /// </summary>
    public static unsafe bool AddFrameDataDiff(
        this ref DirtyRenderTileMap renderMap,
        FrameDataBuffer previousFrame,
        FrameDataBuffer latestFrame,
        float uiScale,
        ScratchArena scratch)
    {
        // Raw pointers to each frame's resource tables; they are passed down to every marker,
        // which reads transforms and clip areas through them.
        var previousResources = previousFrame.ResourcesPtr;
        var latestResources = latestFrame.ResourcesPtr;
        // Built once and shared by every mesh pair, so each snapshot's resources are compared only
        // once per diff.
        var resourceSnapshotDirty = BuildFrameResourceSnapshotDirtyTable(previousResources, latestResources, scratch);
        // Working list of previous meshes; TryTakePreviousMeshByZIndex removes each one as it is
        // matched, so after the loop it holds only the previous meshes with no latest partner.
        var previousMeshes = scratch.PushArray<UiMesh>(previousFrame.OutputMeshes.AsView());

        // Each latest mesh is either diffed against its partner or, when none exists, treated as
        // new and marked in full.
        for (var i = 0; i < latestFrame.OutputMeshes.Count; i++)
        {
            var latestMesh = latestFrame.OutputMeshes[i];
            // If two latest meshes share a z-index, the first one takes the match; the second is
            // marked whole unless the previous frame also had a second mesh with that z-index.
            if (TryTakePreviousMeshByZIndex(ref previousMeshes, latestMesh.ZIndexId, out var previousMesh))
                renderMap.AddChangedSegments(previousMesh, latestMesh, previousResources, latestResources, resourceSnapshotDirty, uiScale, scratch);
            else
                renderMap.AddMesh(latestMesh, latestResources, uiScale);
        }

        // Meshes left here were gone from the latest frame, so the area they used to cover is
        // marked using the previous frame's resources.
        for (var i = 0; i < previousMeshes.Count; i++)
            renderMap.AddMesh(previousMeshes[i], previousResources, uiScale);

        return renderMap.IsDirty();
    }

    /// <summary>
    /// Produces one flag per snapshot index up to the larger of the two snapshot counts. An index
    /// is dirty when it exists in only one frame, when any of its texture, transform, clip area or
    /// blend colour indices is out of range in either frame, or when the resolved values or the
    /// render target id differ. For example, with 3 previous and 5 latest snapshots, entries 3 and
    /// 4 are always true.
    /// </summary>
    private static unsafe View<bool> BuildFrameResourceSnapshotDirtyTable(
        FrameResourceTable* previousResources,
        FrameResourceTable* latestResources,
        ScratchArena scratch)
    {
        var snapshotCount = (int)PgMath.Max(previousResources->Snapshots.Count, latestResources->Snapshots.Count);
        var dirty = scratch.PushArrayZeroed<bool>(snapshotCount);
        for (var i = 0; i < snapshotCount; i++)
        {
            // A snapshot present in only one frame cannot be compared, so it counts as changed.
            if (i >= previousResources->Snapshots.Count ||
                i >= latestResources->Snapshots.Count)
            {
                dirty[i] = true;
                continue;
            }

            ref var previous = ref previousResources->Snapshots[i];
            ref var latest = ref latestResources->Snapshots[i];
            // Out-of-range indices are treated as changed instead of being dereferenced.
            if (previous.TextureIndex < 0 ||
                latest.TextureIndex < 0 ||
                previous.TextureIndex >= previousResources->Textures.Count ||
                latest.TextureIndex >= latestResources->Textures.Count ||
                previous.TransformIndex < 0 ||
                latest.TransformIndex < 0 ||
                previous.TransformIndex >= previousResources->Transforms.Count ||
                latest.TransformIndex >= latestResources->Transforms.Count ||
                previous.ClipAreaIndex < 0 ||
                latest.ClipAreaIndex < 0 ||
                previous.ClipAreaIndex >= previousResources->ClipAreas.Count ||
                latest.ClipAreaIndex >= latestResources->ClipAreas.Count ||
                previous.BlendColorIndex < 0 ||
                latest.BlendColorIndex < 0 ||
                previous.BlendColorIndex >= previousResources->BlendColors.Count ||
                latest.BlendColorIndex >= latestResources->BlendColors.Count)
            {
                dirty[i] = true;
                continue;
            }

            ref var previousTexture = ref previousResources->Textures[(int)previous.TextureIndex];
            ref var latestTexture = ref latestResources->Textures[(int)latest.TextureIndex];
            ref var previousTransform = ref previousResources->Transforms[(int)previous.TransformIndex];
            ref var latestTransform = ref latestResources->Transforms[(int)latest.TransformIndex];
            ref var previousClip = ref previousResources->ClipAreas[(int)previous.ClipAreaIndex];
            ref var latestClip = ref latestResources->ClipAreas[(int)latest.ClipAreaIndex];
            ref var previousBlend = ref previousResources->BlendColors[(int)previous.BlendColorIndex];
            ref var latestBlend = ref latestResources->BlendColors[(int)latest.BlendColorIndex];

            // The resolved resources are compared, not their indices, so a snapshot whose indices
            // moved but still point at equal values stays clean; clip areas use StructuralEquals
            // instead of the equality operator.
            dirty[i] = previousTexture != latestTexture ||
                       previousTransform != latestTransform ||
                       !previousClip.StructuralEquals(latestClip) ||
                       previousBlend != latestBlend ||
                       previous.RenderTargetId != latest.RenderTargetId;
        }

        return dirty;
    }

    /// <summary>
    /// The index comes from a latest-frame draw command, and the table covers the larger of the two
    /// frames' snapshot counts.
    /// </summary>
    private static bool IsResourceSnapshotDirty(View<bool> resourceSnapshotDirty, int snapshotIndex)
    {
        return resourceSnapshotDirty[snapshotIndex];
    }

    /// <summary>
    /// Linear search for the first mesh with the given z-index; a hit is removed by moving the last
    /// entry into its slot and shrinking Count, so order is not kept. For example, taking A from
    /// [A, B, C] leaves [C, B]. Each lookup costs a scan of the remaining meshes.
    /// </summary>
    private static bool TryTakePreviousMeshByZIndex(
        ref View<UiMesh> previousMeshes,
        ZIndexId zIndexId,
        out UiMesh previousMesh)
    {
        for (var i = 0; i < previousMeshes.Count; i++)
        {
            if (previousMeshes[i].ZIndexId != zIndexId)
            {
                continue;
            }

            previousMesh = previousMeshes[i];
            previousMeshes[i] = previousMeshes[previousMeshes.Count - 1];
            previousMeshes.Count--;
            return true;
        }

        previousMesh = default;
        return false;
    }

    /// <summary>
    /// Shape buffers match only when they have the same length and every instruction at the same
    /// position passes CompareSdShapeInstruction.
    /// </summary>
    private static bool CompareShapes(
        ArenaList<SdShapeInstruction> previousShapeBuffer,
        ArenaList<SdShapeInstruction> latestShapeBuffer)
    {
        if (previousShapeBuffer.Count != latestShapeBuffer.Count)
        {
            return false;
        }

        for (var i = 0; i < previousShapeBuffer.Count; i++)
        {
            if (!CompareSdShapeInstruction(previousShapeBuffer[i], latestShapeBuffer[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares position, the effect range's start and count, and the shape structurally; the
    /// effects the range points at are not read here, which is why AddChangedShapes also calls
    /// EffectsEqual.
    /// </summary>
    private static bool CompareSdShapeInstruction(SdShapeInstruction previous, SdShapeInstruction latest)
    {
        return previous.Position == latest.Position &&
               previous.EffectRange.Count == latest.EffectRange.Count &&
               previous.EffectRange.Start == latest.EffectRange.Start &&
               previous.SdShape.StructuralEquals(latest.SdShape);
    }

    /// <summary>
    /// Marks every draw command of the mesh as if all its primitives changed, resolving bounds
    /// against the given frame's resources.
    /// </summary>
    private static unsafe void AddMesh(
        this ref DirtyRenderTileMap renderMap,
        UiMesh mesh,
        FrameResourceTable* resources,
        float uiScale)
    {
        for (var i = 0; i < mesh.DrawCommandBuffer.Count; i++)
        {
            ref var command = ref mesh.DrawCommandBuffer[i];
            renderMap.AddCommandPrimitives(mesh, command, resources, uiScale);
        }
    }

    /// <summary>
    /// Pairs draw commands by their position in each mesh up to the shorter list. Commands past
    /// that point exist in only one mesh and are marked whole: with 5 previous and 3 latest
    /// commands, commands 0 to 2 are compared and previous commands 3 and 4 are marked from the
    /// previous frame.
    /// </summary>
    private static unsafe void AddChangedSegments(
        this ref DirtyRenderTileMap renderMap,
        UiMesh previousMesh,
        UiMesh latestMesh,
        FrameResourceTable* previousResources,
        FrameResourceTable* latestResources,
        View<bool> resourceSnapshotDirty,
        float uiScale,
        ScratchArena scratch)
    {
        var commonCount = (int)PgMath.Min(previousMesh.DrawCommandBuffer.Count, latestMesh.DrawCommandBuffer.Count);
        var bufferDirtyFlags = latestMesh.BufferDirtyFlags;
        // The vertex chunk table is built only when the latest mesh flags its vertex or index
        // buffer. Otherwise the default empty view is passed, and AddChangedPrimitives leaves
        // geometry commands unchecked in that case before the table is ever read.
        var hasVertexBufferDirty = (bufferDirtyFlags & (UiMeshBufferDirtyFlags.VertBuffer | UiMeshBufferDirtyFlags.IndexBuffer)) != 0;
        var changedVertexChunks = hasVertexBufferDirty
            ? BuildChangedVertexChunks(previousMesh, latestMesh, scratch)
            : default;

        // The return value of AddChangedPrimitives is not needed here; marking happens inside it.
        for (var i = 0; i < commonCount; i++)
        {
            ref var previousCommand = ref previousMesh.DrawCommandBuffer[i];
            ref var latestCommand = ref latestMesh.DrawCommandBuffer[i];
            renderMap.AddChangedPrimitives(
                previousMesh,
                latestMesh,
                previousCommand,
                latestCommand,
                previousResources,
                latestResources,
                resourceSnapshotDirty,
                changedVertexChunks,
                uiScale);
        }

        for (var i = commonCount; i < previousMesh.DrawCommandBuffer.Count; i++)
        {
            ref var command = ref previousMesh.DrawCommandBuffer[i];
            renderMap.AddCommandPrimitives(previousMesh, command, previousResources, uiScale);
        }

        for (var i = commonCount; i < latestMesh.DrawCommandBuffer.Count; i++)
        {
            ref var command = ref latestMesh.DrawCommandBuffer[i];
            renderMap.AddCommandPrimitives(latestMesh, command, latestResources, uiScale);
        }
    }

    /// <summary>
    /// Decides how finely one command pair must be compared and returns true when it found a
    /// change. Any difference that alters how the whole command draws leads to both the old and the
    /// new footprint being marked. Otherwise the per-buffer comparison runs, gated by the latest
    /// mesh's BufferDirtyFlags.
    /// </summary>
    private static unsafe bool AddChangedPrimitives(
        this ref DirtyRenderTileMap renderMap,
        UiMesh previousMesh,
        UiMesh latestMesh,
        DrawCommand previousCommand,
        DrawCommand latestCommand,
        FrameResourceTable* previousResources,
        FrameResourceTable* latestResources,
        View<bool> resourceSnapshotDirty,
        View<bool> changedVertexChunks,
        float uiScale)
    {
        // Only when both snapshot indices are equal is the dirty table consulted, because of the
        // short-circuit, so the latest index stands for both. A changed snapshot, buffer type or
        // primitive count means the whole command may look different.
        if (previousCommand.FrameResourceSnapshotIndex != latestCommand.FrameResourceSnapshotIndex ||
            IsResourceSnapshotDirty(resourceSnapshotDirty, latestCommand.FrameResourceSnapshotIndex) ||
            previousCommand.BufferType != latestCommand.BufferType ||
            previousCommand.Count != latestCommand.Count)
        {
            renderMap.AddCommandPrimitives(previousMesh, previousCommand, previousResources, uiScale);
            renderMap.AddCommandPrimitives(latestMesh, latestCommand, latestResources, uiScale);
            return true;
        }

        // Effects can spread drawing beyond the primitives, so any difference in them marks both
        // whole commands.
        if (!RenderEffectsEqual(previousMesh, previousCommand, latestMesh, latestCommand))
        {
            renderMap.AddCommandPrimitives(previousMesh, previousCommand, previousResources, uiScale);
            renderMap.AddCommandPrimitives(latestMesh, latestCommand, latestResources, uiScale);
            return true;
        }

        switch (latestCommand.BufferType)
        {
            case BufferType.Geometry:
                // With neither vertex nor index buffer flagged on the latest mesh, the geometry is
                // taken as unchanged without reading it.
                if ((latestMesh.BufferDirtyFlags & (UiMeshBufferDirtyFlags.VertBuffer | UiMeshBufferDirtyFlags.IndexBuffer)) == 0)
                {
                    return false;
                }

                // Equal non-zero ContentIds are taken to mean identical content, so nothing is
                // marked.
                if (previousCommand.ContentId != 0 && previousCommand.ContentId == latestCommand.ContentId)
                {
                    return false;
                }

                // A ContentId on only one side, or two different ones, is handled by marking both
                // commands whole; AddGeometryCommandPrimitives uses ContentBounds for such
                // commands. Only when both ContentIds are zero does the per-triangle comparison
                // run.
                if (previousCommand.ContentId != 0 || latestCommand.ContentId != 0)
                {
                    renderMap.AddCommandPrimitives(previousMesh, previousCommand, previousResources, uiScale);
                    renderMap.AddCommandPrimitives(latestMesh, latestCommand, latestResources, uiScale);
                    return true;
                }

                return AddChangedGeometryTriangles(ref renderMap, previousMesh, latestMesh, previousCommand, latestCommand, previousResources, latestResources, changedVertexChunks, uiScale);

            case BufferType.Shape:
                // Shape commands are compared only if the latest mesh flags its SD buffers;
                // otherwise the result is false with nothing marked.
                return (latestMesh.BufferDirtyFlags & UiMeshBufferDirtyFlags.SdBuffers) != 0 &&
                       AddChangedShapes(ref renderMap, previousMesh, latestMesh, previousCommand, latestCommand, previousResources, latestResources, uiScale);

            case BufferType.GlyphRect:
                // Glyph commands are likewise gated on the glyph rect buffer flag.
                return (latestMesh.BufferDirtyFlags & UiMeshBufferDirtyFlags.GlyphRectBuffer) != 0 &&
                       AddChangedGlyphs(ref renderMap, previousMesh, latestMesh, previousCommand, latestCommand, previousResources, latestResources, uiScale);

            // A buffer type with no specific comparison is treated as changed on both sides.
            default:
                renderMap.AddCommandPrimitives(previousMesh, previousCommand, previousResources, uiScale);
                renderMap.AddCommandPrimitives(latestMesh, latestCommand, latestResources, uiScale);
                return true;
        }
    }

    /// <summary>
    /// Marks the full footprint of one command. When the command has render effects and non-empty
    /// content bounds, one rectangle is marked: the content bounds expanded by the sum of every
    /// effect's Reach (two effects reaching 4 and 6 expand by 10). Otherwise the primitives are
    /// marked one by one according to the buffer type.
    /// </summary>
    private static unsafe void AddCommandPrimitives(
        this ref DirtyRenderTileMap renderMap,
        UiMesh mesh,
        DrawCommand command,
        FrameResourceTable* resources,
        float uiScale)
    {
        // An effect-bearing command whose content bounds are empty falls through to per-primitive
        // marking, without the effect reach.
        if (command.RenderEffectCount > 0 &&
            command.ContentBounds.Width > 0 &&
            command.ContentBounds.Height > 0)
        {
            var bounds = command.ContentBounds;
            var expand = 0f;
            for (var j = 0; j < command.RenderEffectCount; j++)
            {
                ref var effect = ref mesh.RenderEffects[command.RenderEffectStartIndex + j];
                expand += effect.Reach;
            }

            bounds = bounds.Expand(expand);
            renderMap.MarkBoundsDirty(command, resources, true,
                bounds.Left, bounds.Top, bounds.Right, bounds.Bottom,
                uiScale);
            return;
        }

        // Buffer types other than these three mark nothing on this path.
        switch (command.BufferType)
        {
            case BufferType.Geometry:
                renderMap.AddGeometryCommandPrimitives(mesh, command, resources, uiScale);
                break;

            case BufferType.Shape:
                renderMap.AddShapeCommandPrimitives(mesh, command, resources, uiScale);
                break;

            case BufferType.GlyphRect:
                renderMap.AddGlyphCommandPrimitives(mesh, command, resources, uiScale);
                break;
        }
    }

    /// <summary>
    /// Effects are matched pairwise in order by Id, Reach, ArgsCount and the bytes of their
    /// arguments. Where the effects sit in each mesh's buffers does not matter, only their contents
    /// do.
    /// </summary>
    private static unsafe bool RenderEffectsEqual(
        UiMesh previousMesh,
        DrawCommand previousCommand,
        UiMesh latestMesh,
        DrawCommand latestCommand)
    {
        if (previousCommand.RenderEffectCount != latestCommand.RenderEffectCount)
        {
            return false;
        }

        for (var i = 0; i < previousCommand.RenderEffectCount; i++)
        {
            ref var previousEffect = ref previousMesh.RenderEffects[previousCommand.RenderEffectStartIndex + i];
            ref var latestEffect = ref latestMesh.RenderEffects[latestCommand.RenderEffectStartIndex + i];
            if (previousEffect.Id != latestEffect.Id ||
                previousEffect.Reach != latestEffect.Reach ||
                previousEffect.ArgsCount != latestEffect.ArgsCount)
            {
                return false;
            }

            // Each effect's arguments are a byte slice of the mesh's RenderEffectArgsBuffer
            // starting at ArgsStart.
            var previousArgs = new View<byte>(previousMesh.RenderEffectArgsBuffer.Ptr + previousEffect.ArgsStart, previousEffect.ArgsCount);
            var latestArgs = new View<byte>(latestMesh.RenderEffectArgsBuffer.Ptr + latestEffect.ArgsStart, latestEffect.ArgsCount);
            if (!previousArgs.SequenceEqual(latestArgs))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Marks each triangle of a geometry command, or only the content bounds when the command
    /// carries a ContentId.
    /// </summary>
    private static unsafe void AddGeometryCommandPrimitives(
        this ref DirtyRenderTileMap renderMap,
        UiMesh mesh,
        DrawCommand command,
        FrameResourceTable* resources,
        float uiScale)
    {
        // The range test is written as Start > Count - command.Count so the sum Start + Count is
        // never formed; commands with no primitives or an out-of-range slice mark nothing.
        if (command.Count <= 0 || command.Start < 0 || command.Start > mesh.IndexBuffer.Count - command.Count)
        {
            return;
        }

        // Content-id geometry is marked by its ContentBounds alone; empty bounds mark nothing
        // because hasBounds stays false.
        if (command.ContentId != 0)
        {
            var hasBounds = command.ContentBounds.Width > 0 && command.ContentBounds.Height > 0;
            renderMap.MarkBoundsDirty(command, resources, hasBounds,
                command.ContentBounds.Left, command.ContentBounds.Top,
                command.ContentBounds.Right, command.ContentBounds.Bottom,
                uiScale);
            return;
        }

        var indices = mesh.IndexBuffer.Ptr + command.Start;
        var vertexBuffer = mesh.VertBuffer.Ptr;
        var vertexCount = mesh.VertBuffer.Count;
        // One marker serves the whole command, so the transform and clip lookup happen once and
        // consecutive triangles with identical bounds are marked only once.
        var dirty = new DirtyBoundsMarker(renderMap, command, resources, uiScale);

        for (var i = 0; i < command.Count; i += 3)
        {
            // A count that is not a multiple of three leaves a short final group: a count of 7
            // gives groups of 3, 3 and 1 indices.
            var vertexCountInTriangle = command.Count - i >= 3 ? 3 : command.Count - i;
            var hasBounds = false;
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            for (var j = 0; j < vertexCountInTriangle; j++)
            {
                // Vertex indices are relative to the command's VertexOffset; those landing outside
                // the vertex buffer are skipped rather than read.
                var index = indices[i + j] + (uint)command.VertexOffset;
                if (index >= (ulong)vertexCount)
                {
                    continue;
                }

                var vertex = vertexBuffer[(int)index];
                IncludePoint(vertex.Pos, ref minX, ref minY, ref maxX, ref maxY, ref hasBounds);
            }

            // A triangle with no finite, in-range vertex contributes nothing.
            if (!hasBounds)
            {
                continue;
            }

            dirty.MarkBounds(ref renderMap, minX, minY, maxX, maxY);
        }
    }

    /// <summary>
    /// Marks the approximate area of every shape instruction in the command's slice of the SD shape
    /// buffer.
    /// </summary>
    private static unsafe void AddShapeCommandPrimitives(
        this ref DirtyRenderTileMap renderMap,
        UiMesh mesh,
        DrawCommand command,
        FrameResourceTable* resources,
        float uiScale)
    {
        if (command.Count <= 0 || command.Start < 0 || command.Start > mesh.SdShapeBuffer.Count - command.Count)
        {
            return;
        }

        for (var i = 0; i < command.Count; i++)
        {
            renderMap.MarkShapeDirty(mesh, command, resources, ref mesh.SdShapeBuffer[command.Start + i], uiScale);
        }
    }

    /// <summary>
    /// Compares the two commands' shape slices one instruction at a time. The caller has already
    /// made both counts equal, so latestCommand.Count bounds both slices. A slice out of range in
    /// either mesh causes both whole commands to be marked; otherwise each differing pair marks the
    /// old and the new shape area.
    /// </summary>
    private static unsafe bool AddChangedShapes(
        this ref DirtyRenderTileMap renderMap,
        UiMesh previousMesh,
        UiMesh latestMesh,
        DrawCommand previousCommand,
        DrawCommand latestCommand,
        FrameResourceTable* previousResources,
        FrameResourceTable* latestResources,
        float uiScale)
    {
        if (latestCommand.Count <= 0)
        {
            return false;
        }

        if (previousCommand.Start < 0 ||
            latestCommand.Start < 0 ||
            previousCommand.Start > previousMesh.SdShapeBuffer.Count - latestCommand.Count ||
            latestCommand.Start > latestMesh.SdShapeBuffer.Count - latestCommand.Count)
        {
            renderMap.AddCommandPrimitives(previousMesh, previousCommand, previousResources, uiScale);
            renderMap.AddCommandPrimitives(latestMesh, latestCommand, latestResources, uiScale);
            return true;
        }

        var changed = false;
        for (var i = 0; i < latestCommand.Count; i++)
        {
            ref var previous = ref previousMesh.SdShapeBuffer[previousCommand.Start + i];
            ref var latest = ref latestMesh.SdShapeBuffer[latestCommand.Start + i];
            // An instruction counts as unchanged only when its fields match and the effects its
            // range points at have equal contents in both meshes.
            if (CompareSdShapeInstruction(previous, latest) &&
                EffectsEqual(previousMesh, previous.EffectRange, latestMesh, latest.EffectRange))
            {
                continue;
            }

            changed = true;
            renderMap.MarkShapeDirty(previousMesh, previousCommand, previousResources, ref previous, uiScale);
            renderMap.MarkShapeDirty(latestMesh, latestCommand, latestResources, ref latest, uiScale);
        }

        return changed;
    }

    /// <summary>
    /// Marks the world bounds of every glyph rect in the command's slice.
    /// </summary>
    private static unsafe void AddGlyphCommandPrimitives(
        this ref DirtyRenderTileMap renderMap,
        UiMesh mesh,
        DrawCommand command,
        FrameResourceTable* resources,
        float uiScale)
    {
        if (command.Count <= 0 || command.Start < 0 || command.Start > mesh.GlyphRectBuffer.Count - command.Count)
        {
            return;
        }

        var glyphs = mesh.GlyphRectBuffer.Ptr + command.Start;
        for (var i = 0; i < command.Count; i++)
        {
            renderMap.MarkGlyphRectDirty(command, resources, glyphs[i].GetWorldBounds(), uiScale);
        }
    }

    /// <summary>
    /// Splits the vertices that both meshes have into chunks of 32 and flags each chunk whose
    /// vertices differ. With 70 common vertices there are (70 + 31) &gt;&gt; 5 = 3 chunks covering
    /// 0 to 31, 32 to 63 and 64 to 69, the last only 6 long. Vertices beyond the shorter buffer are
    /// not covered by the table.
    /// </summary>
    private static unsafe View<bool> BuildChangedVertexChunks(
        UiMesh previousMesh,
        UiMesh latestMesh,
        ScratchArena scratch)
    {
        var commonVertexCount = PgMath.Min(previousMesh.VertBuffer.Count, latestMesh.VertBuffer.Count);
        var chunkCount = (commonVertexCount + VertexChunkSize - 1) >> VertexChunkShift;
        // Every entry is assigned in the loop below.
        var changedChunks = scratch.PushArray<bool>(chunkCount);
        var previousVertices = previousMesh.VertBuffer.Ptr;
        var latestVertices = latestMesh.VertBuffer.Ptr;

        for (long chunk = 0; chunk < chunkCount; chunk++)
        {
            var start = chunk << VertexChunkShift;
            var length = PgMath.Min(VertexChunkSize, commonVertexCount - start);
            var previousChunk = new View<PgVertex>(previousVertices + start, length);
            var latestChunk = new View<PgVertex>(latestVertices + start, length);
            changedChunks[chunk] = !previousChunk.SequenceEqual(latestChunk);
        }

        return changedChunks;
    }

    /// <summary>
    /// Compares two geometry commands triangle by triangle. The same index slot in both commands is
    /// paired, and a triangle counts as changed when any of its vertices differs. For a changed
    /// triangle, the old triangle's bounds are marked through the previous frame's transform and
    /// the new one's through the latest. The result is true if any triangle changed.
    /// </summary>
    private static unsafe bool AddChangedGeometryTriangles(
        this ref DirtyRenderTileMap renderMap,
        UiMesh previousMesh,
        UiMesh latestMesh,
        DrawCommand previousCommand,
        DrawCommand latestCommand,
        FrameResourceTable* previousResources,
        FrameResourceTable* latestResources,
        View<bool> changedVertexChunks,
        float uiScale)
    {
        if (latestCommand.Count <= 0)
        {
            return false;
        }

        // Both slices are checked against latestCommand.Count, which the caller made equal to the
        // previous count; a slice out of range on either side marks both whole commands.
        if (previousCommand.Start < 0 ||
            latestCommand.Start < 0 ||
            previousCommand.Start > previousMesh.IndexBuffer.Count - latestCommand.Count ||
            latestCommand.Start > latestMesh.IndexBuffer.Count - latestCommand.Count)
        {
            renderMap.AddCommandPrimitives(previousMesh, previousCommand, previousResources, uiScale);
            renderMap.AddCommandPrimitives(latestMesh, latestCommand, latestResources, uiScale);
            return true;
        }

        var previousIndices = previousMesh.IndexBuffer.Ptr + previousCommand.Start;
        var latestIndices = latestMesh.IndexBuffer.Ptr + latestCommand.Start;
        var previousVertices = previousMesh.VertBuffer.Ptr;
        var latestVertices = latestMesh.VertBuffer.Ptr;
        var previousVertexCount = (long)previousMesh.VertBuffer.Count;
        var latestVertexCount = (long)latestMesh.VertBuffer.Count;
        // Limits chunk lookups to vertices that the chunk table covers and that both meshes have.
        // With the default empty table this is 0, so every vertex goes through the direct
        // comparison below.
        var commonVertexCount = PgMath.Min(changedVertexChunks.Count << VertexChunkShift,
            PgMath.Min(previousVertexCount, latestVertexCount));
        var changedChunks = changedVertexChunks.Ptr;
        var previousDirty = new DirtyBoundsMarker(renderMap, previousCommand, previousResources, uiScale);
        var latestDirty = new DirtyBoundsMarker(renderMap, latestCommand, latestResources, uiScale);
        var changed = false;

        for (var i = 0; i < latestCommand.Count; i += 3)
        {
            var vertexCountInTriangle = latestCommand.Count - i >= 3 ? 3 : latestCommand.Count - i;
            var triangleChanged = false;
            // The inner loop stops at the first changed vertex, since one is enough to mark the
            // triangle.
            for (var j = 0; j < vertexCountInTriangle && !triangleChanged; j++)
            {
                var previousIndex = previousIndices[i + j] + (uint)previousCommand.VertexOffset;
                var latestIndex = latestIndices[i + j] + (uint)latestCommand.VertexOffset;
                // Fast path: the same vertex index in both frames, inside an unchanged chunk,
                // means the vertex is unchanged without reading it.
                if (previousIndex == latestIndex &&
                    previousIndex < (ulong)commonVertexCount &&
                    !changedChunks[previousIndex >> VertexChunkShift])
                {
                    continue;
                }

                // A vertex index missing from either buffer cannot be compared, so the triangle is
                // treated as changed.
                if (previousIndex >= (ulong)previousVertexCount ||
                    latestIndex >= (ulong)latestVertexCount)
                {
                    triangleChanged = true;
                    break;
                }

                // Compares the first 32 bytes of each vertex as four 64-bit words. This catches a
                // vertex whose index moved but whose data is the same, and rechecks vertices in
                // changed chunks.
                var previousVertex = (ulong*)(previousVertices + (long)previousIndex);
                var latestVertex = (ulong*)(latestVertices + (long)latestIndex);
                triangleChanged = previousVertex[0] != latestVertex[0] ||
                                  previousVertex[1] != latestVertex[1] ||
                                  previousVertex[2] != latestVertex[2] ||
                                  previousVertex[3] != latestVertex[3];
            }

            if (!triangleChanged)
            {
                continue;
            }

            // Old and new bounds are gathered separately because they are mapped through different
            // frames' transforms and clip areas and may lie in different places.
            var previousHasBounds = false;
            var latestHasBounds = false;
            var previousMinX = float.MaxValue;
            var previousMinY = float.MaxValue;
            var previousMaxX = float.MinValue;
            var previousMaxY = float.MinValue;
            var latestMinX = float.MaxValue;
            var latestMinY = float.MaxValue;
            var latestMaxX = float.MinValue;
            var latestMaxY = float.MinValue;
            for (var j = 0; j < vertexCountInTriangle; j++)
            {
                var previousIndex = previousIndices[i + j] + (uint)previousCommand.VertexOffset;
                var latestIndex = latestIndices[i + j] + (uint)latestCommand.VertexOffset;
                if (previousIndex < (ulong)previousVertexCount)
                {
                    IncludePoint(
                        previousVertices[(int)previousIndex].Pos,
                        ref previousMinX,
                        ref previousMinY,
                        ref previousMaxX,
                        ref previousMaxY,
                        ref previousHasBounds);
                }

                if (latestIndex < (ulong)latestVertexCount)
                {
                    IncludePoint(
                        latestVertices[(int)latestIndex].Pos,
                        ref latestMinX,
                        ref latestMinY,
                        ref latestMaxX,
                        ref latestMaxY,
                        ref latestHasBounds);
                }
            }

            // The triangle counts as changed even if neither side had a finite in-range vertex to
            // mark.
            changed = true;
            if (previousHasBounds)
            {
                previousDirty.MarkBounds(ref renderMap, previousMinX, previousMinY, previousMaxX, previousMaxY);
            }

            if (latestHasBounds)
            {
                latestDirty.MarkBounds(ref renderMap, latestMinX, latestMinY, latestMaxX, latestMaxY);
            }
        }

        return changed;
    }

    /// <summary>
    /// Compares two glyph command slices glyph by glyph; for each changed glyph, both its old and
    /// new world rects are marked.
    /// </summary>
    private static unsafe bool AddChangedGlyphs(
        this ref DirtyRenderTileMap renderMap,
        UiMesh previousMesh,
        UiMesh latestMesh,
        DrawCommand previousCommand,
        DrawCommand latestCommand,
        FrameResourceTable* previousResources,
        FrameResourceTable* latestResources,
        float uiScale)
    {
        // Computed once per command pair. When both meshes' run property tables are equal in full,
        // glyphs with matching fields need no further run lookup.
        var runPropertiesEqual = previousMesh.RunLayoutProperties.AsView().SequenceEqual(latestMesh.RunLayoutProperties.AsView()) &&
                                 previousMesh.RunVisualProperties.AsView().SequenceEqual(latestMesh.RunVisualProperties.AsView());
        if (latestCommand.Count <= 0)
        {
            return false;
        }

        // Both slices are checked against latestCommand.Count, which equals the previous count at
        // this point; an out-of-range slice marks both whole commands.
        if (previousCommand.Start < 0 ||
            latestCommand.Start < 0 ||
            previousCommand.Start > previousMesh.GlyphRectBuffer.Count - latestCommand.Count ||
            latestCommand.Start > latestMesh.GlyphRectBuffer.Count - latestCommand.Count)
        {
            renderMap.AddCommandPrimitives(previousMesh, previousCommand, previousResources, uiScale);
            renderMap.AddCommandPrimitives(latestMesh, latestCommand, latestResources, uiScale);
            return true;
        }

        var previousGlyphs = previousMesh.GlyphRectBuffer.Ptr + previousCommand.Start;
        var latestGlyphs = latestMesh.GlyphRectBuffer.Ptr + latestCommand.Start;
        var changed = false;
        for (var i = 0; i < latestCommand.Count; i++)
        {
            var left = previousGlyphs[i];
            var right = latestGlyphs[i];
            // A glyph changes when its transform, font glyph index or run property index differs.
            var glyphChanged = left.Transform != right.Transform ||
                               left.FontGlyphIndex != right.FontGlyphIndex ||
                               left.RunPropIndex != right.RunPropIndex;
            // Glyphs whose fields match can still look different if the run entry they reference
            // changed; this lookup is needed only when the run tables differ somewhere.
            if (!glyphChanged && !runPropertiesEqual)
            {
                glyphChanged = !RunPropertiesEqual(previousMesh, left.RunPropIndex, latestMesh, right.RunPropIndex);
            }

            if (!glyphChanged)
            {
                continue;
            }

            changed = true;
            renderMap.MarkGlyphRectDirty(previousCommand, previousResources, left.GetWorldBounds(), uiScale);
            renderMap.MarkGlyphRectDirty(latestCommand, latestResources, right.GetWorldBounds(), uiScale);
        }

        return changed;
    }

    /// <summary>
    /// Compares the run entries at the given indices in both the visual and the layout tables. An
    /// index out of range in any of the four tables counts as not equal, so the glyph gets marked.
    /// </summary>
    private static bool RunPropertiesEqual(
        UiMesh previousMesh,
        int previousIndex,
        UiMesh latestMesh,
        int latestIndex)
    {
        if (previousIndex < 0 || latestIndex < 0 ||
            previousIndex >= previousMesh.RunVisualProperties.Count ||
            latestIndex >= latestMesh.RunVisualProperties.Count ||
            previousIndex >= previousMesh.RunLayoutProperties.Count ||
            latestIndex >= latestMesh.RunLayoutProperties.Count)
        {
            return false;
        }

        return previousMesh.RunVisualProperties[previousIndex] == latestMesh.RunVisualProperties[latestIndex] &&
               previousMesh.RunLayoutProperties[previousIndex] == latestMesh.RunLayoutProperties[latestIndex];
    }

    /// <summary>
    /// Compares the effects two ranges select, element by element. Different counts, negative
    /// starts or counts, or a range that runs past its mesh's effect buffer all count as not equal.
    /// Checking only the previous count for being negative is enough because both counts are
    /// already equal.
    /// </summary>
    private static unsafe bool EffectsEqual(
        UiMesh previousMesh,
        EffectRange previousRange,
        UiMesh latestMesh,
        EffectRange latestRange)
    {
        if (previousRange.Count != latestRange.Count)
        {
            return false;
        }

        if (previousRange.Start < 0 || latestRange.Start < 0 || previousRange.Count < 0)
        {
            return false;
        }

        if (previousRange.Start > previousMesh.EffectBuffer.Count - previousRange.Count)
        {
            return false;
        }

        if (latestRange.Start > latestMesh.EffectBuffer.Count - latestRange.Count)
        {
            return false;
        }

        var previousEffects = new View<Effect>(previousMesh.EffectBuffer.Ptr + previousRange.Start, previousRange.Count);
        var latestEffects = new View<Effect>(latestMesh.EffectBuffer.Ptr + latestRange.Start, latestRange.Count);
        return previousEffects.SequenceEqual(latestEffects);
    }

    /// <summary>
    /// Marks a rectangle centred on the shape's position whose size is the shape's full-size
    /// approximation given its effects. Position (10, 20) with size (6, 4) marks from (7, 18) to
    /// (13, 22). An effect range that is negative or runs past the effect buffer marks nothing.
    /// </summary>
    private static unsafe void MarkShapeDirty(
        this ref DirtyRenderTileMap renderMap,
        UiMesh mesh,
        DrawCommand command,
        FrameResourceTable* resources,
        ref SdShapeInstruction shape,
        float uiScale)
    {
        var effectRange = shape.EffectRange;
        if (effectRange.Start < 0 || effectRange.Count < 0 ||
            effectRange.Start > mesh.EffectBuffer.Count - effectRange.Count)
        {
            return;
        }

        var hasBounds = false;
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        var effects = new View<Effect>(mesh.EffectBuffer.Ptr + effectRange.Start, effectRange.Count);
        var approxSize = shape.SdShape.ComputeFullSizeApproximation(effects);
        var halfSize = approxSize * 0.5f;
        IncludePoint(shape.Position - halfSize, ref minX, ref minY, ref maxX, ref maxY, ref hasBounds);
        IncludePoint(shape.Position + halfSize, ref minX, ref minY, ref maxX, ref maxY, ref hasBounds);
        renderMap.MarkBoundsDirty(command, resources, hasBounds, minX, minY, maxX, maxY, uiScale);
    }

    /// <summary>
    /// The rect's top-left and bottom-right corners give its bounds; non-finite corners are dropped
    /// by IncludePoint.
    /// </summary>
    private static unsafe void MarkGlyphRectDirty(
        this ref DirtyRenderTileMap renderMap,
        DrawCommand command,
        FrameResourceTable* resources,
        PgRect glyphRect,
        float uiScale)
    {
        var hasBounds = false;
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        IncludePoint(glyphRect.TopLeft, ref minX, ref minY, ref maxX, ref maxY, ref hasBounds);
        IncludePoint(glyphRect.BottomRight, ref minX, ref minY, ref maxX, ref maxY, ref hasBounds);
        renderMap.MarkBoundsDirty(command, resources, hasBounds, minX, minY, maxX, maxY, uiScale);
    }

    /// <summary>
    /// A new marker is built on every call, so the duplicate-rectangle skip in MarkBounds does not
    /// apply across separate calls.
    /// </summary>
    private static unsafe void MarkBoundsDirty(
        this ref DirtyRenderTileMap renderMap,
        DrawCommand command,
        FrameResourceTable* resources,
        bool hasBounds,
        float minX,
        float minY,
        float maxX,
        float maxY,
        float uiScale)
    {
        if (!hasBounds)
        {
            return;
        }

        var dirty = new DirtyBoundsMarker(renderMap, command, resources, uiScale);
        dirty.MarkBounds(ref renderMap, minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Grows a running min/max box by one point. Non-finite coordinates are ignored, and hasBounds
    /// becomes true once any finite point is added, so callers can tell an empty box from the
    /// starting MaxValue/MinValue values.
    /// </summary>
    private static void IncludePoint(
        Vector2 point,
        ref float minX,
        ref float minY,
        ref float maxX,
        ref float maxY,
        ref bool hasBounds)
    {
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
        {
            return;
        }

        minX = PgMath.Min(minX, point.X);
        minY = PgMath.Min(minY, point.Y);
        maxX = PgMath.Max(maxX, point.X);
        maxY = PgMath.Max(maxY, point.Y);
        hasBounds = true;
    }

    /// <summary>
    /// Maps local-space rectangles of one draw command onto the map's tile grid. It resolves the
    /// command's snapshot once to get the transform and the clip rect, then remembers the last
    /// rectangle it marked so a run of identical rectangles is marked once. It is a mutable struct
    /// held in locals, so a copy would not share that memory.
    /// </summary>
    private struct DirtyBoundsMarker
    {
        /// <summary>
        /// Points into the frame's transform table, so the marker is valid only while that
        /// FrameResourceTable is.
        /// </summary>
        private readonly unsafe Matrix4x4* transform;
        private readonly PgRect screenClipRect;
        /// <summary>
        /// True when the transform is only a scale and a translation in x and y, which lets
        /// MarkBounds map two corners with plain arithmetic.
        /// </summary>
        private readonly bool axisAligned;
        /// <summary>
        /// False when the render target has no size or uiScale is not positive; MarkBounds then
        /// does nothing.
        /// </summary>
        private readonly bool enabled;
        private readonly float scaleX;
        private readonly float scaleY;
        private readonly float offsetX;
        private readonly float offsetY;
        private readonly float uiScale;
        private readonly float renderTargetWidth;
        private readonly float renderTargetHeight;
        /// <summary>
        /// Fraction of a tile per pixel, with 8 tiles per axis: a width of 1600 gives 0.005, so
        /// pixel 400 falls in tile 2.
        /// </summary>
        private readonly float tilesPerPixelX;
        private readonly float tilesPerPixelY;
        /// <summary>
        /// Local-space bounds of the last rectangle that was processed, valid only when hasLast is
        /// set.
        /// </summary>
        private float lastMinX;
        private float lastMinY;
        private float lastMaxX;
        private float lastMaxY;
        private bool hasLast;

        /// <summary>
        /// Reads the snapshot of the command from the given frame's resources; the transform and
        /// clip area come from that snapshot's indices.
        /// </summary>
        public unsafe DirtyBoundsMarker(in DirtyRenderTileMap renderMap, DrawCommand command, FrameResourceTable* resources, float uiScale)
        {
            ref var snapshot = ref resources->GetSnapshot(command.FrameResourceSnapshotIndex);
            transform = resources->Transforms.Ptr + snapshot.TransformIndex;
            screenClipRect = resources->ClipAreas[(int)snapshot.ClipAreaIndex].ScreenClipRect;
            // For a 2D point with z of 0 and w of 1, zero M12 and M21 remove the x-y cross terms,
            // and zero M14, M24 with M44 of 1 keep w at 1. The point then maps to x * M11 + M41
            // and y * M22 + M42.
            axisAligned = transform->M12 == 0 && transform->M21 == 0 && transform->M14 == 0 && transform->M24 == 0 && transform->M44 == 1;
            scaleX = transform->M11;
            scaleY = transform->M22;
            offsetX = transform->M41;
            offsetY = transform->M42;
            this.uiScale = uiScale;
            renderTargetWidth = renderMap.RenderTargetWidth;
            renderTargetHeight = renderMap.RenderTargetHeight;
            // Disabled markers leave tilesPerPixel at 0, but MarkBounds returns before using it.
            enabled = renderMap.RenderTargetWidth > 0 && renderMap.RenderTargetHeight > 0 && uiScale > 0;
            tilesPerPixelX = enabled ? 8f / renderTargetWidth : 0;
            tilesPerPixelY = enabled ? 8f / renderTargetHeight : 0;
            lastMinX = 0;
            lastMinY = 0;
            lastMaxX = 0;
            lastMaxY = 0;
            hasLast = false;
        }

        public unsafe void MarkBounds(
            ref DirtyRenderTileMap renderMap,
            float minX,
            float minY,
            float maxX,
            float maxY)
        {
            // When every one of the 64 dirty bits is already set, no mark can add anything.
            if (!enabled || renderMap.DirtyBits == ulong.MaxValue)
            {
                return;
            }

            // Rectangles are compared in local space before transforming, so the check is cheap;
            // only exact repeats of the previous rectangle are skipped.
            if (hasLast &&
                minX == lastMinX &&
                minY == lastMinY &&
                maxX == lastMaxX &&
                maxY == lastMaxY)
            {
                return;
            }

            hasLast = true;
            lastMinX = minX;
            lastMinY = minY;
            lastMaxX = maxX;
            lastMaxY = maxY;

            float left;
            float top;
            float right;
            float bottom;
            // Both corners are mapped and then reordered, since a negative scale swaps which one
            // is left or top.
            if (axisAligned)
            {
                var x0 = minX * scaleX + offsetX;
                var x1 = maxX * scaleX + offsetX;
                var y0 = minY * scaleY + offsetY;
                var y1 = maxY * scaleY + offsetY;
                left = PgMath.Min(x0, x1);
                right = PgMath.Max(x0, x1);
                top = PgMath.Min(y0, y1);
                bottom = PgMath.Max(y0, y1);
            }
            else
            {
                // Uses PgRect's multiplication by the matrix for transforms that rotate, shear or
                // project.
                var screenRect = new PgRect(minX, minY, maxX - minX, maxY - minY) * *transform;
                left = screenRect.Left;
                right = screenRect.Right;
                top = screenRect.Top;
                bottom = screenRect.Bottom;
            }

            // Clipping happens in unscaled screen units, before uiScale is applied; a rectangle
            // wholly outside the clip rect marks nothing.
            left = PgMath.Max(left, screenClipRect.Left);
            top = PgMath.Max(top, screenClipRect.Top);
            right = PgMath.Min(right, screenClipRect.Right);
            bottom = PgMath.Min(bottom, screenClipRect.Bottom);
            if (right <= left || bottom <= top)
            {
                return;
            }

            // Converts to render-target pixels, pads each side by 2 pixels, and clamps to the
            // target so tile indices start within range.
            left = PgMath.Max(left * uiScale - 2f, 0);
            top = PgMath.Max(top * uiScale - 2f, 0);
            right = PgMath.Min(right * uiScale + 2f, renderTargetWidth);
            bottom = PgMath.Min(bottom * uiScale + 2f, renderTargetHeight);
            if (right <= left || bottom <= top)
            {
                return;
            }

            // Left and top use floor, right and bottom use ceiling minus one, so an edge lying
            // exactly on a tile boundary does not mark the next tile. With width 800 (0.01 tiles
            // per pixel), left 95 and right 205 give tiles 0 to 2, while right 200 stops at tile
            // 1.
            var minTileX = DirtyRenderTileMap.ClampTileIndex((int)PgMath.Floor(left * tilesPerPixelX), 0, 7);
            var minTileY = DirtyRenderTileMap.ClampTileIndex((int)PgMath.Floor(top * tilesPerPixelY), 0, 7);
            var maxTileX = DirtyRenderTileMap.ClampTileIndex((int)PgMath.Ceiling(right * tilesPerPixelX) - 1, 0, 7);
            var maxTileY = DirtyRenderTileMap.ClampTileIndex((int)PgMath.Ceiling(bottom * tilesPerPixelY) - 1, 0, 7);

            // Every tile in the inclusive range, from 0 to 7 on each axis, is marked dirty.
            renderMap.MarkTileRangeDirty(minTileX, minTileY, maxTileX, maxTileY);
        }
    }
}
