/*
 * Records drawing for one z-index layer into a UiMeshData reached through a pointer, so every copy
 * of this struct reads and changes the same data. Each Add method reserves space at the end of a
 * shape, vertex, index or glyph buffer and hands that space back to the caller to fill. It then
 * records a draw command over the new range through AddDrawCommand. State setters forward to the
 * shared frame resource table, and each new draw command stores the table's current snapshot
 * index, so state must be set before the draws it applies to. The last captured snapshot index
 * lets a layer restore or copy state when drawing switches between layers.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia.Internal;
[StructLayout(LayoutKind.Sequential)]
public unsafe partial struct UiMesh
{
    public UiMesh(UiMeshData* meshData)
    {
        this.UiMeshDataPtr = meshData;
    }
    /// <summary>
    /// Equality compares the underlying data pointers, not the contents, while the hash reads
    /// ZIndexId through the pointer, so hashing needs a non-null pointer.
    /// </summary>
    public bool Equals(UiMesh other)
    {
        return this.UiMeshDataPtr == other.UiMeshDataPtr;
    }
    public override int GetHashCode()
    {
        return (*UiMeshDataPtr).ZIndexId.GetHashCode();
    }
    public static bool operator ==(UiMesh a, UiMesh b)
    {
        return a.UiMeshDataPtr == b.UiMeshDataPtr;
    }
    public static bool operator !=(UiMesh a, UiMesh b)
    {
        return a.UiMeshDataPtr != b.UiMeshDataPtr;
    }

    public void AddDrawShapeInstruction(out SdShapeInstruction* shapePtr)
    {
        // The start is the buffer count before the append, so the command covers exactly the one
        // new element; checked throws OverflowException if the count exceeds int range.
        int start = checked((int)UiMeshDataPtr->SdShapeBuffer.Count);
        shapePtr = UiMeshDataPtr->SdShapeBuffer.Add();
        AddDrawCommand(BufferType.Shape, start, 1);
    }
    public void AddDrawShapeInstructionNoMerge(out SdShapeInstruction* shapePtr)
    {
        int start = checked((int)UiMeshDataPtr->SdShapeBuffer.Count);
        shapePtr = UiMeshDataPtr->SdShapeBuffer.Add();
        // Passing allowMerge false gives this shape its own draw command even when it is
        // contiguous with the previous one.
        AddDrawCommand(BufferType.Shape, start, 1, 0, default, false);
    }
    public void AddDrawGeometryCommand(int vertCount, int indexCount, out View<PgVertex> vertices, out View<uint> indices)
    {
        AddDrawGeometryCommand(vertCount, indexCount, 0, default, out vertices, out indices);
    }
    public void AddDrawGeometryCommand(int vertCount, int indexCount, ulong contentId, PgRect contentBounds, out View<PgVertex> vertices, out View<uint> indices)
    {
        // Both starts are read before either AddRange so they point at the newly reserved ranges;
        // the command spans the new indices, and vertStart is carried as VertexOffset.
        int vertStart = checked((int)UiMeshDataPtr->VertBuffer.Count);
        int indexStart = checked((int)UiMeshDataPtr->IndexBuffer.Count);
        vertices = UiMeshDataPtr->VertBuffer.AddRange(vertCount);
        indices = UiMeshDataPtr->IndexBuffer.AddRange(indexCount);
        AddDrawCommand(BufferType.Geometry, indexStart, indexCount, contentId, contentBounds, true, vertexOffset: vertStart);
    }
    public void AddDrawGeometryCommandNoMerge(out View<PgVertex> vertices, out View<uint> indices)
    {
        AddDrawGeometryCommandNoMerge(4, 6, out vertices, out indices);
    }
    public void AddDrawGeometryCommandNoMerge(int vertCount, int indexCount, out View<PgVertex> vertices, out View<uint> indices)
    {
        int vertStart = checked((int)UiMeshDataPtr->VertBuffer.Count);
        int indexStart = checked((int)UiMeshDataPtr->IndexBuffer.Count);
        vertices = UiMeshDataPtr->VertBuffer.AddRange(vertCount);
        indices = UiMeshDataPtr->IndexBuffer.AddRange(indexCount);
        AddDrawCommand(BufferType.Geometry, indexStart, indexCount, 0, default, false, vertexOffset: vertStart);
    }
    public void AddDrawTextCommand(int count, out View<GlyphRect> glyphRects)
    {
        // The glyph range is recorded the same way, starting at the glyph buffer count before the
        // append.
        int start = checked((int)GlyphRectBuffer.Count);
        glyphRects = GlyphRectBuffer.AddRange(count);
        AddDrawCommand(BufferType.GlyphRect, start, count);
    }
    public void AddDrawCommand(BufferType bufferType, int start, int count)
    {
        AddDrawCommand(bufferType, start, count, 0, default, true);
    }
    public void AddDrawCommand(BufferType bufferType, int start, int count, ulong contentId, PgRect contentBounds, bool allowMerge = true, int vertexOffset = 0)
    {
        // An empty or negative range records nothing and leaves LastFrameResourceSnapshotIndex
        // untouched, although callers may already have reserved buffer space.
        if (count <= 0)
            return;
        // The snapshot index ties the command to the blend color, texture, clip area, transform
        // and render target in effect now; it is also kept as the mesh's last state for
        // CopyStateFrom and RestoreLastFrameResources.
        int frameResourceSnapshotIndex = checked((int)UiMeshDataPtr->FrameResourceTablePtr->GetSnapshotIndex());
        UiMeshDataPtr->LastFrameResourceSnapshotIndex = frameResourceSnapshotIndex;

        if (allowMerge && DrawCommandBuffer.Count > 0)
        {
            ref DrawCommand prev = ref DrawCommandBuffer[DrawCommandBuffer.Count - 1];
            // A merge extends the previous command instead of adding one, and it needs all of
            // these: the same snapshot and buffer, a new range that starts where the previous one
            // ends, matching vertex offsets, and no content id or render effects on either; NoOp
            // never merges. Example: previous Start 10, Count 3 plus a range at 13 of length 2
            // gives one command with Count 5, while a range at 14 gets a new command.
            bool canMerge = prev.FrameResourceSnapshotIndex == frameResourceSnapshotIndex
                && prev.BufferType == bufferType
                && bufferType != BufferType.NoOp
                && prev.Start + prev.Count == start
                && prev.VertexOffset == vertexOffset
                && prev.ContentId == 0
                && prev.RenderEffectCount == 0
                && contentId == 0;

            if (canMerge)
            {
                prev.Count += count;
                return;
            }
        }

        // New commands start with no render effects; contentBounds is stored even when contentId
        // is 0.
        DrawCommandBuffer.Add(new DrawCommand
        {
            FrameResourceSnapshotIndex = frameResourceSnapshotIndex,
            BufferType = bufferType,
            Start = start,
            Count = count,
            VertexOffset = vertexOffset,
            ContentId = contentId,
            ContentBounds = contentBounds,
            RenderEffectStartIndex = 0,
            RenderEffectCount = 0,
        });
    }

    public void SetBlendColor(PgColor color)
    {
        SetBlendColor((PgColor4B)color);
    }
    public void SetBlendColor(PgColor4B color)
    {
        UiMeshDataPtr->FrameResourceTablePtr->SetBlendColor(color);
    }
    public void SetTexture(in PgTextureRef texture)
    {
        UiMeshDataPtr->FrameResourceTablePtr->SetTexture(texture);
    }
    public void SetClipArea(ClipArea clipArea)
    {
        UiMeshDataPtr->FrameResourceTablePtr->SetClipArea(clipArea);
    }
    public void SetClipArea(GuiClipArea clipArea)
    {
        // The GUI clip rect becomes the screen clip rect, and its shape is wrapped as an SdShape
        // placed at the origin.
        ClipArea area;
        area.ScreenClipRect = clipArea.ClipRect;
        area.ScreenClipShape = new SdShape(clipArea.ClipShape);
        area.ScreenClipShapePosition = Vector2.Zero;
        SetClipArea(area);
    }
    public void SetTransform(Matrix4x4 transform)
    {
        UiMeshDataPtr->FrameResourceTablePtr->SetTransform(transform);
    }
    public void AppendRenderEffect<T>(TagId effectId, float reach, in T args) where T : unmanaged
    {
        // The effect stores where its arguments begin in RenderEffectArgsBuffer and sizeof(T) as
        // their count, then the value is copied into that many newly reserved elements; e.g. a
        // 16-byte T appended when the buffer holds 32 gets ArgsStart 32 and ArgsCount 16. A
        // negative reach is clamped to 0.
        RenderEffect effect = default;
        effect.Id = effectId;
        effect.Reach = PgMath.Max(0f, reach);
        effect.ArgsStart = checked((int)RenderEffectArgsBuffer.Count);
        effect.ArgsCount = sizeof(T);
        RenderEffects.Add(effect);
        T* args2 = (T*)RenderEffectArgsBuffer.AddRange(sizeof(T)).Ptr;
        *args2 = args;
    }

    public void CopyStateFrom(UiMesh meshData)
    {
        // This uses the other mesh's last captured snapshot, not the table's live state: the state
        // of that mesh's latest draw command or capture.
        CopyStateFromSnapshot(meshData.UiMeshDataPtr->LastFrameResourceSnapshotIndex);
    }
    public void CopyStateFromSnapshot(int snapshotIndex)
    {
        // Each resource is looked up by the snapshot's indices and set again as current state on
        // the shared table, so the draw commands that follow see the restored state.
        ref var s = ref UiMeshDataPtr->FrameResourceTablePtr->GetSnapshot(snapshotIndex);
        SetBlendColor(UiMeshDataPtr->FrameResourceTablePtr->BlendColors[s.BlendColorIndex]);
        SetTexture(UiMeshDataPtr->FrameResourceTablePtr->Textures[s.TextureIndex]);
        SetClipArea(UiMeshDataPtr->FrameResourceTablePtr->ClipAreas[s.ClipAreaIndex]);
        SetTransform(UiMeshDataPtr->FrameResourceTablePtr->Transforms[s.TransformIndex]);
        UiMeshDataPtr->FrameResourceTablePtr->SetRenderTargetId((int)s.RenderTargetId);
    }
    public void RestoreLastFrameResources()
    {
        // Reset leaves index 0, which counts as nothing captured, so nothing is restored then.
        if (UiMeshDataPtr->LastFrameResourceSnapshotIndex > 0)
        {
            CopyStateFromSnapshot(UiMeshDataPtr->LastFrameResourceSnapshotIndex);
        }
    }
    public void CaptureCurrentFrameResourceSnapshotIndex()
    {
        // Called when drawing leaves this layer, so that the state in effect at that moment can be
        // restored on return.
        UiMeshDataPtr->LastFrameResourceSnapshotIndex = checked((int)UiMeshDataPtr->FrameResourceTablePtr->GetSnapshotIndex());
    }

    public void LogFrameDataToConsole()
    {
        // Writes the z-index id and every buffer, element by element, to standard output.
        ln("Mesh: ");
        ln("   ZIndex: " + UiMeshDataPtr->ZIndexId);
        Nln("NewDrawCommandBuffer", UiMeshDataPtr->DrawCommandBuffer.AsSpan());
        Nln("VertBuffer", UiMeshDataPtr->VertBuffer.AsSpan());
        ln("   IndexBuffer:\n      " + string.Join(", ", UiMeshDataPtr->IndexBuffer.AsSpan().ToArray()));
        Nln("GlyphRectBuffer", UiMeshDataPtr->GlyphRectBuffer.AsSpan());
        Nln("SdShapeBuffer", UiMeshDataPtr->SdShapeBuffer.AsSpan());
        Nln("SdEffectBuffer", UiMeshDataPtr->EffectBuffer.AsSpan());
        static void ln(string str)
        {
            Console.WriteLine(str);
        }
        static void Nln<T>(string name, Span<T> arr)
        {
            Console.WriteLine("   " + name);
            for (int i = 0; i < arr.Length; i++)
                Console.WriteLine("      " + i + ": " + arr[i]);
        }
    }
}
