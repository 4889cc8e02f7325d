// Stand-in for the GPU renderer of RalnoNia.SDL3, which the project does not ship (nor its shaders).
// It is not a renderer: it takes each frame (marks it rendered, so the Gui keeps swapping buffers)
// and leaves a cleared picture in the window's swapchain. Only the members RalnoNia.SDL3 calls.
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;
using RalnoNia.PlatformLayer.Optional.Text;
using SDL3;

namespace RalnoNia.SDL3;

public sealed class PgSdlRenderer : IDisposable
{
    public PgSdlDirtyTileOverlay Overlay;
    public SdfFontAtlas? FontAtlas;

    public static PgSdlRenderer Create(SdfFontAtlas? fontAtlas = null) => new() { FontAtlas = fontAtlas };

    public PgSdlRenderTarget CreateSwapchainTarget(nint windowHandle, PgSdlWindowOptions options)
    {
        PgSdlDevice.Instance.ClaimWindow(windowHandle);
        return new PgSdlRenderTarget(windowHandle, SDL.GPUSampleCount.Index1);
    }

    public bool Render(PgSdlRenderTarget target, ReadOnlySpan<FrameDataSwapBuffer> frameBuffers, float scale, float overflowScissorEdgePadding)
    {
        foreach (var frameBuffer in frameBuffers)
            frameBuffer.MarkRendered();
        var commandBuffer = SDL.AcquireGPUCommandBuffer(PgSdlDevice.Instance.Handle);
        if (commandBuffer == 0)
            return false;
        using var scratch = ScratchArena.Get();
        var context = new RenderContextManager(commandBuffer, scale, scratch);
        var acquired = context.AcquireRenderTarget(target);
        if (acquired)
        {
            context.BeginRenderPassForAcquiredTarget(target, default);
            context.EndRenderPass();
        }
        SDL.SubmitGPUCommandBuffer(commandBuffer);
        return acquired;
    }

    public void Dispose() => Overlay.Dispose();

    public unsafe struct RenderContextManager(nint commandBuffer, float scale, ScratchArena scratch)
    {
        public nint CommandBuffer = commandBuffer;
        public float Scale = scale;
        public ScratchArena Scratch = scratch;
        public nint TargetTexture;
        public nint RenderPass;

        public bool AcquireRenderTarget(PgSdlRenderTarget target)
        {
            if (!target.IsSwapchain)
            {
                TargetTexture = target.TargetTexture->Binding.Texture;
                return TargetTexture != 0;
            }
            if (!SDL.WaitAndAcquireGPUSwapchainTexture(CommandBuffer, target.WindowHandle, out TargetTexture, out var width, out var height)
                || TargetTexture == 0)
                return false;
            target.SwapchainState.SetAcquiredTexture(TargetTexture, width, height, false);
            return true;
        }

        public void BeginRenderPassForAcquiredTarget(PgSdlRenderTarget target, DirtyRenderTileMap dirtyTiles)
        {
            RenderPass = SDL.BeginGPURenderPass(CommandBuffer, new SDL.GPUColorTargetInfo
            {
                Texture = TargetTexture,
                ClearColor = new SDL.FColor { A = 1 },
                LoadOp = SDL.GPULoadOp.Clear,
                StoreOp = SDL.GPUStoreOp.Store,
            });
        }

        public void EndRenderPass()
        {
            if (RenderPass != 0)
                SDL.EndGPURenderPass(RenderPass);
            RenderPass = 0;
        }
    }
}
