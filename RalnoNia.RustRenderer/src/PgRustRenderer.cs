/*
 * Records the draw commands of a vertex/fragment shader renderer into plain structs and hands them
 * to a native CPU rasterizer. Create wires static callbacks into the core renderer's command
 * table, with a zero-initialized unmanaged recorder passed to every callback as user data. Render
 * resets the recorder and lets the frame issue commands that fill its draw and texture lists. It
 * then passes a PgRustFrame pointing into those lists to the native render call. Storage buffers
 * live in native memory that the upload callback allocates and the free callback releases.
 */
using System;
using System.Runtime.InteropServices;
using System.Numerics;
using RalnoNia;
using RalnoNia.Debugging;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;

namespace RalnoNia.RustRenderer;

public sealed unsafe partial class PgRustRenderer : IDisposable
{
    /// <summary>
    /// Core renderer whose command callbacks all write into the state behind Recorder.
    /// </summary>
    public PgVertexFragmentShaderRenderer Core;
    public PgBackendRenderTarget Target;
    /// <summary>
    /// Native renderer handle, set to zero after Dispose so a second Dispose does nothing.
    /// </summary>
    public nint Native;
    /// <summary>
    /// Unmanaged state shared by all callbacks through GpuCommands.UserData, so its address stays
    /// fixed for the core renderer's lifetime.
    /// </summary>
    public PgRustRecorder* Recorder;
    /// <summary>
    /// Incremented before each frame is created; CleanupUnusedMeshes gets the same value after
    /// drawing.
    /// </summary>
    public uint FrameVersion;
    public PgRustFrame LastFrame;

    /// <summary>
    /// resolveTexture fills a PgRustTexture for a PgTexture; if it is null or returns false, the
    /// sampler slot gets -1.
    /// </summary>
    public static PgRustRenderer Create(
        int threads,
        delegate*<void*, PgTexture, PgRustTexture*, bool> resolveTexture,
        void* resolveTextureUserData = null)
    {
        var renderer = new PgRustRenderer { Native = PgRustNative.Create(threads) };
        // Zeroed allocation, so every field not set below starts as null or zero.
        var recorder = (PgRustRecorder*)NativeMemory.AllocZeroed((nuint)sizeof(PgRustRecorder));
        recorder->ResolveTexture = resolveTexture;
        recorder->ResolveTextureUserData = resolveTextureUserData;
        recorder->Draws = ArenaList<PgRustDraw>.Create(AllocationContext.GlobalContext, 64);
        recorder->Textures = ArenaList<PgRustTexture>.Create(AllocationContext.GlobalContext, 16);
        recorder->TextureHandles = ArenaList<ResourceHandle>.Create(AllocationContext.GlobalContext, 16);
        renderer.Recorder = recorder;
        // 14 sampler slots match the 14-entry PgRustSlots array and the bounds check in
        // BindTextureSamplerSlots.
        renderer.Core = PgVertexFragmentShaderRenderer.Create(new PgVertexFragmentShaderRenderer.CreateArgs
        {
            Allocator = AllocationContext.GlobalContext,
            MaxTextureSamplerSlots = 14,
            GpuCommands = new()
            {
                UserData = recorder,
                SetFragmentUniforms = &SetFragmentUniforms,
                SetScissorRect = &SetScissorRect,
                BindTextureSamplerSlots = &BindTextureSamplerSlots,
                BindVertexStorageBuffers = &BindVertexStorageBuffers,
                BindFragmentStorageBuffers = &BindFragmentStorageBuffers,
                DrawPrimitives = &DrawPrimitives,
                UploadStorageBuffers = &UploadStorageBuffers,
                FreeStorageBuffer = &FreeStorageBuffer
            }
        });
        renderer.Target = renderer.Core.CreateTarget(new PgBackendRenderTargetArgs { ImageCount = 1 });
        return renderer;
    }

    /// <summary>
    /// Returns true only when dirty tiles were drawn and passed to the native renderer.
    /// </summary>
    public bool Render(FrameDataSwapBuffer frameBuffer, int width, int height,
        float uiScale, byte* output, int stride, bool bgra = true, bool log = false, Vector2 renderTargetOrigin = default)
    {
        using var scratch = ScratchArena.Get();
        FrameVersion++;
        Target.Update(width, height, uiScale, renderTargetOrigin);
        var frame = Core.CreateFrame(new PgFrameArgs { Scratch = scratch, FrameVersion = FrameVersion });
        // Uploading can call UploadStorageBuffers and FreeStorageBuffer with Recorder as user
        // data.
        frame.PrepareAndUpload(new ReadOnlySpan<FrameDataSwapBuffer>(in frameBuffer), [Target], Recorder, default);
        // With nothing to render it returns false before the recorder is reset or the native call
        // is made.
        if (!frame.NeedsRender(Target)) return false;
        var tileMap = frame.ComputeDrawDirtyTileMap(Target, 0);
        var recorder = Recorder;
        // Counts are reset, so pointers taken from the previous frame's lists no longer describe
        // valid draws.
        recorder->Draws.SetCount(0);
        recorder->Textures.SetCount(0);
        recorder->TextureHandles.SetCount(0);
        recorder->Current = default;
        // -1 marks an unbound slot; the zeroed default would instead point every slot at texture
        // 0.
        for (var i = 0; i < 14; i++) recorder->Current.Slots[i] = -1;
        // The scissor defaults to the full target, so draws issued before any SetScissorRect cover
        // the whole frame.
        recorder->Current.ScissorX1 = width;
        recorder->Current.ScissorY1 = height;
        recorder->Uniforms = default;
        // Draw drives the callbacks, and each DrawPrimitives call appends one entry to Draws.
        frame.Draw(Target, 0, recorder);
        if (tileMap.IsDirty())
        {
            // Pins LastFrame so the native call gets a stable pointer; its Draws and Textures
            // pointers point into the recorder lists, which stay valid until the next Render
            // resets them.
            fixed (PgRustFrame* f = &LastFrame)
            {
                LastFrame = new PgRustFrame
                {
                    Draws = recorder->Draws.Ptr, DrawCount = (uint)recorder->Draws.Count,
                    Textures = recorder->Textures.Ptr, TextureCount = (uint)recorder->Textures.Count,
                    Width = width, Height = height, Clear = tileMap.DirtyBits == ulong.MaxValue ? 1u : 0u,
                    ClearColor = 0
                };
                // A nonzero status is reported only when log is true.
                var status = PgRustNative.Render(Native, f, output, stride, bgra ? 1 : 0);
                if (log && status != 0)
                    Issues.LogError($"CPU renderer failed on a {width}x{height} frame (status {status}).");
            }
        }
        frame.MarkCompleted();
        Core.CleanupUnusedMeshes(FrameVersion);
        return tileMap.IsDirty();
    }

    public void Dispose()
    {
        if (Native == 0) return;
        Target.Dispose();
        Core.Dispose();
        PgRustNative.Destroy(Native);
        Native = 0;
        // The lists and the recorder are freed after Core, whose callbacks receive the recorder
        // pointer.
        Recorder->Draws.Dispose();
        Recorder->Textures.Dispose();
        Recorder->TextureHandles.Dispose();
        NativeMemory.Free(Recorder);
        Recorder = null;
    }

    /// <summary>
    /// Keeps only the latest uniforms; DrawPrimitives reads the slot offset and tile bits from
    /// them.
    /// </summary>
    private static void SetFragmentUniforms(void* userData, PgVertexFragmentShaderRenderer.FragmentUniformData* uniforms)
    {
        ((PgRustRecorder*)userData)->Uniforms = *uniforms;
    }

    /// <summary>Index of the texture in this frame's texture table, resolved once per frame; -1 if it can't be resolved.</summary>
    private static int ResolveTextureIndex(PgRustRecorder* r, PgTexture texture)
    {
        // Linear search over handles; TextureHandles and Textures are appended together, so an
        // index into one is the same index into the other. Failed resolves are not stored and are
        // retried on every bind.
        for (var i = 0; i < r->TextureHandles.Count; i++)
            if (r->TextureHandles[i] == texture.Handle)
                return i;
        PgRustTexture resolved;
        if (r->ResolveTexture == null || !r->ResolveTexture(r->ResolveTextureUserData, texture, &resolved))
            return -1;
        r->Textures.Add(resolved);
        r->TextureHandles.Add(texture.Handle);
        return (int)r->TextureHandles.Count - 1;
    }

    /// <summary>
    /// Converts width and height to exclusive end coordinates, e.g. x=10, width=20 gives X0=10,
    /// X1=30.
    /// </summary>
    private static void SetScissorRect(void* userData, int x, int y, int width, int height)
    {
        var r = (PgRustRecorder*)userData;
        r->Current.ScissorX0 = x; r->Current.ScissorY0 = y;
        r->Current.ScissorX1 = x + width; r->Current.ScissorY1 = y + height;
    }

    /// <summary>
    /// Slots outside 0..13 are skipped; e.g. firstSamplerSlotIndex=12 with three textures binds
    /// slots 12 and 13 and drops the third.
    /// </summary>
    private static void BindTextureSamplerSlots(void* userData, int firstSamplerSlotIndex, View<PgTexture> textures)
    {
        var r = (PgRustRecorder*)userData;
        for (var i = 0; i < textures.Count; i++)
        {
            var slot = firstSamplerSlotIndex + i;
            if (slot is >= 0 and < 14)
                r->Current.Slots[slot] = ResolveTextureIndex(r, textures[i]);
        }
    }

    /// <summary>
    /// At most 8 buffers are bound; slots beyond buffers.Count keep their previous binding.
    /// </summary>
    private static void BindVertexStorageBuffers(void* userData, View<Ptr<PgStorageBuffer>> buffers)
    {
        var r = (PgRustRecorder*)userData;
        for (var i = 0; i < buffers.Count && i < 8; i++)
            r->Current.Buffers[i] = new PgRustBuffer { Ptr = (void*)buffers[i].Pointer->Handle, Bytes = buffers[i].Pointer->ByteSize };
    }

    /// <summary>
    /// Reads the first buffer as the SDF buffer and the second as the clip buffer, so at least two
    /// are expected.
    /// </summary>
    private static void BindFragmentStorageBuffers(void* userData, View<Ptr<PgStorageBuffer>> buffers)
    {
        var r = (PgRustRecorder*)userData;
        r->Current.Sdf = new PgRustBuffer { Ptr = (void*)buffers[0].Pointer->Handle, Bytes = buffers[0].Pointer->ByteSize };
        r->Current.Clip = new PgRustBuffer { Ptr = (void*)buffers[1].Pointer->Handle, Bytes = buffers[1].Pointer->ByteSize };
    }

    /// <summary>
    /// Current is copied by value, so later binds don't change draws already recorded.
    /// </summary>
    private static void DrawPrimitives(void* userData, uint firstVertex, uint vertexCount)
    {
        var r = (PgRustRecorder*)userData;
        var draw = r->Current;
        draw.FirstVertex = firstVertex;
        draw.VertexCount = vertexCount;
        draw.TextureSlotOffset = r->Uniforms.TextureSamplerSlotOffset;
        // Joins the two 32-bit halves, e.g. low 0x1 and high 0x2 give 0x0000000200000001.
        draw.DirtyBits = r->Uniforms.DirtyRenderTileMapBitsLow | ((ulong)r->Uniforms.DirtyRenderTileMapBitsHigh << 32);
        r->Draws.Add(draw);
    }

    private static void UploadStorageBuffers(void* userData, View<PgStorageBufferUpload> uploads)
    {
        for (var i = 0; i < uploads.Count; i++)
        {
            var upload = uploads[i];
            var buffer = upload.Buffer;
            // Checked cast throws OverflowException for data longer than uint can hold.
            var bytes = checked((uint)upload.Data.Count);
            // Reallocates only when the buffer is uncreated or smaller than the new data; smaller
            // uploads reuse the block.
            if (!buffer->IsCreated || buffer->ByteSize < bytes)
            {
                NativeMemory.Free((void*)buffer->Handle);
                // At least 16 bytes, so even an empty upload gets a non-null block.
                buffer->Handle = (nint)NativeMemory.Alloc(Math.Max(bytes, 16u));
                buffer->IsCreated = true;
            }
            // ByteSize holds the last upload's length, not the block's capacity, so growing back
            // after a smaller upload reallocates.
            buffer->ByteSize = bytes;
            Buffer.MemoryCopy((void*)upload.Data.Ptr, (void*)buffer->Handle, bytes, bytes);
        }
    }

    /// <summary>
    /// Returns the buffer to the uncreated state, so the next upload allocates afresh.
    /// </summary>
    private static void FreeStorageBuffer(void* userData, PgStorageBuffer* buffer)
    {
        if (buffer->Handle != 0) NativeMemory.Free((void*)buffer->Handle);
        buffer->Handle = 0;
        buffer->ByteSize = 0;
        buffer->IsCreated = false;
    }
}

/// <summary>
/// These structs are passed to the native library by pointer, so field order and sizes form the
/// interface.
/// </summary>
public unsafe struct PgRustBuffer { public void* Ptr; public ulong Bytes; }
/// <summary>
/// Eight entries, matching the cap in BindVertexStorageBuffers.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(8)]
public struct PgRustBuffers { private PgRustBuffer element; }
public struct PgRustDraw { public PgRustBuffers Buffers; public PgRustBuffer Sdf; public PgRustBuffer Clip; public uint FirstVertex, VertexCount; public PgRustSlots Slots; public uint TextureSlotOffset; public int ScissorX0, ScissorY0, ScissorX1, ScissorY1; public ulong DirtyBits; }
/// <summary>
/// Fourteen entries, matching MaxTextureSamplerSlots.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(14)]
public struct PgRustSlots { private int element; }
public enum PgRustTextureFormat : uint { Rgba8, R8, Rgba32F, R32F }
public unsafe struct PgRustTexture { public byte* Pixels; public int Width, Height, RowBytes; public PgRustTextureFormat Format; public uint Filter; }
/// <summary>
/// Clear is 1 only when all 64 tile bits are dirty, otherwise 0.
/// </summary>
public unsafe struct PgRustFrame { public PgRustDraw* Draws; public uint DrawCount; public PgRustTexture* Textures; public uint TextureCount; public int Width, Height; public uint Clear, ClearColor; }
public static unsafe partial class PgRustNative
{
    [LibraryImport("ralnonia_cpu_rs", EntryPoint = "pgr_create")] public static partial nint Create(int threads);
    [LibraryImport("ralnonia_cpu_rs", EntryPoint = "pgr_destroy")] public static partial void Destroy(nint renderer);
    [LibraryImport("ralnonia_cpu_rs", EntryPoint = "pgr_render")] public static partial int Render(nint renderer, PgRustFrame* frame, byte* output, int stride, int bgra);
}
public unsafe struct PgRustRecorder
{
    public delegate*<void*, PgTexture, PgRustTexture*, bool> ResolveTexture;
    public void* ResolveTextureUserData;
    public ArenaList<PgRustDraw> Draws;
    public ArenaList<PgRustTexture> Textures;
    public ArenaList<ResourceHandle> TextureHandles;
    /// <summary>
    /// Pending binding state, copied into each recorded draw.
    /// </summary>
    public PgRustDraw Current;
    public PgVertexFragmentShaderRenderer.FragmentUniformData Uniforms;
}
