/*
 * Wraps either a window's swapchain or a PgSdlTexture as a GPU render target, along with the extra
 * textures drawing needs. These are an MSAA colour target sized to the acquired swapchain texture,
 * plus single-sample and multisample effect intermediates that are recreated whenever the
 * requested size changes. SwapchainState records what the last present used. NeedsRepaint compares
 * that record with the current generation and MSAA texture, so a frame is redrawn when any of them
 * differs.
 */
using RalnoNia.Debugging;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;
using SDL3;

namespace RalnoNia.SDL3;

/// <summary>
/// Represents a render target - a target for SDL GPU rendering
/// This can be either a window swapchain or a texture
/// </summary>
public sealed unsafe class PgSdlRenderTarget : IDisposable {
    /// <summary>
    /// Set by the constructor: swapchain targets have WindowHandle and a null TargetTexture,
    /// texture targets have TargetTexture and no window.
    /// </summary>
    public bool IsSwapchain;
    public IntPtr WindowHandle;
    public PgSdlTexture* TargetTexture;
    /// <summary>
    /// Only when true does Dispose free TargetTexture.
    /// </summary>
    public bool OwnsTargetTexture;
    public SDL.GPUTextureFormat Format;
    /// <summary>
    /// Index1 means no multisampling; texture targets are always Index1.
    /// </summary>
    public SDL.GPUSampleCount MsaaSampleCount;
    public PgSdlTexture* MsaaTexture;
    public PgSdlTexture* EffectIntermediateTexture;
    public PgSdlTexture* EffectIntermediateMsaaTexture;
    public bool LastDrawUsedEffectIntermediate;
    public PgSdlSwapchainState SwapchainState; // populated/used only if IsSwapchain is true
    public PgBackendRenderTarget RalnoNiaTarget; // the ralnonia view of this target

    public void EnsureEffectIntermediateTexture(int width, int height) {
        EnsureEffectTexture(ref EffectIntermediateTexture, width, height, 1);
    }

    public void EnsureEffectIntermediateMsaaTexture(int width, int height) {
        // Any count not listed, Index1 included, maps to 1, so on a non-MSAA target this
        // intermediate is single-sample.
        var samples = MsaaSampleCount switch {
            SDL.GPUSampleCount.Index2 => 2,
            SDL.GPUSampleCount.Index4 => 4,
            SDL.GPUSampleCount.Index8 => 8,
            _ => 1
        };
        EnsureEffectTexture(ref EffectIntermediateMsaaTexture, width, height, samples);
    }

    private static void EnsureEffectTexture(ref PgSdlTexture* texture, int width, int height, int msaaSamples) {
        // An existing texture of the requested width and height is kept as it is.
        if (texture != null && (int)texture->Width == width && (int)texture->Height == height) return;

        if (texture != null) {
            // Waits for the GPU to go idle so no submitted command still uses the old texture when
            // it is freed.
            SDL.WaitForGPUIdle(PgSdlDevice.Instance.Handle);
            PgSdlDevice.Instance.FreeTexture(texture);
        }
        
        // Example debug name: "RalnoNia EffectIntermediate 800x600 4x"; the sample suffix appears
        // only when more than one sample is used.
        texture = PgSdlDevice.Instance.CreateTexture(new PgTextureArgs {
            DebugName = $"RalnoNia EffectIntermediate {width}x{height}{(msaaSamples > 1 ? $" {msaaSamples}x" : "")}",
            Width = width,
            Height = height,
            IsRenderTarget = true,
            TextureFormat = TextureFormat.ArgbBytes,
            TextureFiltering = TextureFiltering.Linear,
            MsaaSamples = msaaSamples
        });
    }

    /// <summary>
    /// For a swapchain target the constructor leaves TargetTexture null, so this handle's Data1 is
    /// 0.
    /// </summary>
    public PgTexture Texture => new PgTexture() { Handle = new ResourceHandle() { Data1 = (ulong)TargetTexture } };

    public PgSdlRenderTarget(IntPtr windowHandle, SDL.GPUSampleCount msaaSampleCount) {
        IsSwapchain = true;
        WindowHandle = windowHandle;
        Format = SDL.GetGPUSwapchainTextureFormat(PgSdlDevice.Instance.Handle, windowHandle);
        MsaaSampleCount = msaaSampleCount;
        SwapchainState = new PgSdlSwapchainState();

        // The MSAA texture is created up front from the window's pixel size. If that size can't be
        // read, the error is logged and the target has no MSAA texture, so UsesMsaaTexture stays
        // false until UpdateMsaaTextureForAcquiredSwapchain creates one.
        if (msaaSampleCount != SDL.GPUSampleCount.Index1) {
            if (SDL.GetWindowSizeInPixels(WindowHandle, out int width, out int height)) {
                // The casts sit inside checked, so a negative window size throws OverflowException
                // instead of wrapping.
                MsaaTexture = checked(CreateMsaaTexture((uint)width, (uint)height));
            }
            else {
                Issues.LogError("Failed to get window size for MSAA texture creation: " + SDL.GetError());
                return;
            }
        }
    }

    // Create a render target for a texture
    public PgSdlRenderTarget(PgSdlTexture* texture, bool ownsTargetTexture) {
        IsSwapchain = false;
        TargetTexture = texture;
        OwnsTargetTexture = ownsTargetTexture;
        Format = texture->Format;
        MsaaSampleCount = SDL.GPUSampleCount.Index1;
        SwapchainState = new PgSdlSwapchainState();
    }

    /// <summary>
    /// Texture targets never need a repaint. A swapchain needs one if the last present failed, if
    /// the generation moved, or if matching the MSAA texture to the acquired size differs from the
    /// last present. Example: after a resize to 1024x768 while the MSAA texture is still 800x600, a
    /// present that used MSAA now mismatches.
    /// </summary>
    public bool NeedsRepaint() {
        if (!IsSwapchain) return false;

        return !SwapchainState.PresentSucceeded ||
               SwapchainState.GenerationAtLastPresent != SwapchainState.Generation ||
               SwapchainState.LastPresentUsedMsaaTexture !=
               UsesMsaaTexture(SwapchainState.AcquiredTextureWidth, SwapchainState.AcquiredTextureHeight);
    }

    /// <summary>
    /// True whenever MSAA is requested; UsesMsaaTexture additionally needs the texture to exist.
    /// </summary>
    public bool ShouldUseMsaa() {
        return MsaaSampleCount != SDL.GPUSampleCount.Index1;
    }

    public bool UsesMsaaTexture() {
        return ShouldUseMsaa() && MsaaTexture != null;
    }

    public bool UsesMsaaTexture(uint width, uint height) {
        return ShouldUseMsaa() &&
               MsaaTexture != null &&
               MsaaTexture->Width == width &&
               MsaaTexture->Height == height;
    }

    /// <summary>
    /// The old MSAA texture is freed only after submitted work completes, so frames in flight keep
    /// a valid target.
    /// </summary>
    public void UpdateMsaaTextureForAcquiredSwapchain() {
        if (!NeedsMsaaTextureUpdateForAcquiredSwapchain()) return;

        var width = SwapchainState.AcquiredTextureWidth;
        var height = SwapchainState.AcquiredTextureHeight;
        if (MsaaTexture != null) {
            PgSdlDevice.Instance.FreeTextureAfterSubmittedWorkCompletes(MsaaTexture);
        }
        MsaaTexture = CreateMsaaTexture(width, height);
    }

    public bool NeedsMsaaTextureUpdateForAcquiredSwapchain() {
        if (!IsSwapchain || !ShouldUseMsaa()) return false;

        var width = SwapchainState.AcquiredTextureWidth;
        var height = SwapchainState.AcquiredTextureHeight;
        // A zero acquired width or height never triggers a rebuild.
        return width != 0 && height != 0 && !UsesMsaaTexture(width, height);
    }

    /// <summary>
    /// Builds the texture directly through SDL rather than the device's CreateTexture. ColorTarget
    /// is its only usage flag. The debug name embeds the enum name, for example "MSAA RenderTarget
    /// 800x600 Index4x", and a normal GCHandle keeps the name string alive.
    /// </summary>
    internal PgSdlTexture* CreateMsaaTexture(uint width, uint height) {
        var texture = PgSdlDevice.Instance.Allocator.AllocZeroed<PgSdlTexture>();
        texture->ThisPtr = texture;
        texture->Width = width;
        texture->Height = height;
        texture->Format = Format;
        texture->Type = SDL.GPUTextureType.Texture2D;
        texture->TextureFiltering = TextureFiltering.Linear;
        texture->SampleCount = MsaaSampleCount;
        var name = $"MSAA RenderTarget {width}x{height} {MsaaSampleCount}x";
        texture->DebugNameHandle = System.Runtime.InteropServices.GCHandle.Alloc(name,
            System.Runtime.InteropServices.GCHandleType.Normal);
        var createInfo = new SDL.GPUTextureCreateInfo {
            Type = texture->Type,
            Format = Format,
            Usage = SDL.GPUTextureUsageFlags.ColorTarget,
            Width = width,
            Height = height,
            LayerCountOrDepth = 1,
            NumLevels = 1,
            SampleCount = MsaaSampleCount
        };
        var handle = SDL.CreateGPUTexture(
            PgSdlDevice.Instance.Handle,
            in createInfo);
        if (handle == IntPtr.Zero) {
            // A failed creation goes to PgDebug.Panic with SDL's error text.
            PgDebug.Panic("Failed to create MSAA texture with error: " + SDL.GetError());
        }

        texture->Binding = new SDL.GPUTextureSamplerBinding { Texture = handle, Sampler = 0 };
        return texture;
    }

    /// <summary>
    /// A swapchain target reports the format read at construction, while a texture target reads its
    /// texture's current format.
    /// </summary>
    public SDL.GPUColorTargetDescription GetColorTargetDescription() {
        if (IsSwapchain) {
            return new SDL.GPUColorTargetDescription() { Format = Format };
        }
        else {
            return new SDL.GPUColorTargetDescription() { Format = TargetTexture->Format };
        }
    }

    /// <summary>
    /// Each pointer is nulled after it is freed, so a second Dispose frees nothing twice; unlike
    /// the resize path, freeing here is immediate.
    /// </summary>
    public void Dispose() {
        if (RalnoNiaTarget.IsAllocated) {
            RalnoNiaTarget.Dispose();
            RalnoNiaTarget = default;
        }

        if (MsaaTexture != null) {
            PgSdlDevice.Instance.FreeTexture(MsaaTexture);
            MsaaTexture = null;
        }

        if (EffectIntermediateTexture != null) {
            PgSdlDevice.Instance.FreeTexture(EffectIntermediateTexture);
            EffectIntermediateTexture = null;
        }

        if (EffectIntermediateMsaaTexture != null) {
            PgSdlDevice.Instance.FreeTexture(EffectIntermediateMsaaTexture);
            EffectIntermediateMsaaTexture = null;
        }

        if (OwnsTargetTexture && TargetTexture != null) {
            PgSdlDevice.Instance.FreeTexture(TargetTexture);
            TargetTexture = null;
        }
    }
}
