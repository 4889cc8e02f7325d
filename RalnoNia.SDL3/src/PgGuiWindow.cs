/*
 * Holds window settings and a hidden SDL window claimed by the shared GPU device. DoEmptyPresent
 * pushes one blank render pass to that window and blocks until the GPU has finished it.
 */
using System;
using SDL3;
using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional;

namespace RalnoNia.SDL3;

public struct GuiWindowConfig
{
    public int NumFramesToIdleFps = 2;
    public int IdleFps = 5;
    public float UiScaleMultiplier = 1.0f;
    public float? DisplayScaleOverride = null;

    /// <summary>
    /// The explicit constructor makes the field initializers run, so new GuiWindowConfig() and
    /// Default carry these values, while default(GuiWindowConfig) leaves every field zero or null.
    /// </summary>
    public GuiWindowConfig()
    {
    }

    public static GuiWindowConfig Default => new GuiWindowConfig();
}

public class HiddenWindow : IDisposable
{
    public IntPtr Handle;

    public HiddenWindow()
    {
        SDL.WindowFlags flags = SDL.WindowFlags.Resizable | SDL3Platform.GpuDriverWindowFlag;
        flags |= SDL.WindowFlags.Hidden;
        Handle = SDL.CreateWindow("RalnoNia Application", 100, 100, flags);
        PgSdlDevice.Instance.ClaimWindow(Handle);
    }

    public void Dispose()
    {
        // The window is released from the GPU device before it is destroyed, undoing ClaimWindow
        // in reverse order.
        SDL.ReleaseWindowFromGPUDevice(PgSdlDevice.Instance.Handle, Handle);
        SDL.DestroyWindow(Handle);
    }

    public unsafe void DoEmptyPresent()
    {
        var cmdBuf = SDL.AcquireGPUCommandBuffer(PgSdlDevice.Instance.Handle);
        using var scratch = ScratchArena.Get();
        var rctx = new PgSdlRenderer.RenderContextManager(cmdBuf, 1f, scratch);
        var rt = new PgSdlRenderTarget(Handle, SDL.GPUSampleCount.Index1);

        if (!rctx.AcquireRenderTarget(rt))
        {
            SDL.CancelGPUCommandBuffer(cmdBuf);
            return;
        }
        rctx.BeginRenderPassForAcquiredTarget(rt, default(DirtyRenderTileMap));
        rctx.EndRenderPass();
        var fence = SDL.SubmitGPUCommandBufferAndAcquireFence(cmdBuf);
        // Waits on the single fence, so the call returns only after the GPU has completed the
        // pass.
        SDL.WaitForGPUFences(PgSdlDevice.Instance.Handle, true, (IntPtr)(&fence), 1);
        SDL.ReleaseGPUFence(PgSdlDevice.Instance.Handle, fence);
    }
}
