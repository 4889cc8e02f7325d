/*
 * Owns the SDL GPU device and the resources made through it: textures, shaders, one shared upload
 * transfer buffer and a cache of download transfer buffers. Textures created before a device
 * exists keep their pixels in CPU memory, and AttachDevice later moves each of them onto the GPU.
 * FrameVersion stamps deferred texture frees and cached download buffers. Signaled submit fences
 * advance LastCompletedSubmitFrameVersion, and ReleaseReadyDeferredTextureFrees frees textures
 * whose stamp that value has reached. CleanupUnusedResources drops download buffers idle for more
 * than 60 frames. Download-buffer access is guarded by a spin lock, and the upload buffer by an
 * atomic claim flag.
 */
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional.Debugger;
using RalnoNia.Memory;
using SDL3;

namespace RalnoNia.SDL3;

public class PgSdlDevice
{

    /// <summary>
    /// Size in bytes of the main upload buffer: 1024 * 1024 = 1,048,576.
    /// </summary>
    public const uint HardCodedTransferBufferSizeForNow = 1024 * 1024;

    /// <summary>
    /// Incremented atomically to number textures created without a debug name, so the first one is
    /// called "Texture 1".
    /// </summary>
    public static int UnnamedTextureIdCounter = 0;
    
    /// <summary>
    /// Texture upload and download helpers reach the device through this instance.
    /// </summary>
    public static PgSdlDevice Instance = new();

    public nint Handle;

    public nint MainUploadBuffer;
    /// <summary>
    /// 1 while a caller holds MainUploadBuffer and 0 otherwise; it is swapped atomically by
    /// ClaimMainUploadBuffer and ReleaseMainUploadBuffer.
    /// </summary>
    public uint MainUploadBufferClaimed;
    public bool IsInitialized;
    public AllocationContext Allocator;

    /// <summary>
    /// Advanced by IncrementFrameVersion and used as the timestamp for deferred frees and for
    /// download-buffer idle time.
    /// </summary>
    public uint FrameVersion;
    public ArenaList<PgSdlDeferredTextureFree> DeferredTextureFrees;
    public ArenaList<PgSdlSubmittedFence> SubmittedFences;
    /// <summary>
    /// Highest FrameVersion among the fences found signaled so far; deferred frees stamped at or
    /// below it can be released.
    /// </summary>
    public uint LastCompletedSubmitFrameVersion;

    /// <summary>
    /// Holds each texture created by CreateTexture; FreeTexture removes the entry.
    /// </summary>
    public ArenaList<Ptr<PgSdlTexture>> AllTextures;
    
    public ArenaList<CachedBuffer> DownloadBuffers;
    
    /// <summary>
    /// Guards DownloadBuffers across ClaimDownloadBuffer, FreeDownloadBuffer and
    /// CleanupUnusedResources.
    /// </summary>
    public SimpleSpinLock DownloadBuffersLock;
    
    /// <summary>
    /// Must run before the lists are used, because they are created from the given allocator; a
    /// second call panics.
    /// </summary>
    public void Initialize(AllocationContext allocationContext)
    {
        if (IsInitialized)
        {
            PgDebug.Panic("Already initialized");
            return;
        }
        IsInitialized = true;
        Allocator = allocationContext;
        DeferredTextureFrees = ArenaList<PgSdlDeferredTextureFree>.Create(Allocator);
        SubmittedFences = ArenaList<PgSdlSubmittedFence>.Create(Allocator);
        AllTextures = ArenaList<Ptr<PgSdlTexture>>.Create(Allocator);
        DownloadBuffers = ArenaList<CachedBuffer>.Create(Allocator);
    }

    /// <summary>
    /// Picks the shader format and the driver name from the same configured driver, falling back to
    /// SPIR-V and Vulkan for any other value, so compiled shaders match the requested backend. The
    /// debug layer is on when the platform flags ask for it, and the method panics if SDL returns
    /// no device.
    /// </summary>
    public static nint CreateDeviceHandle()
    {
        var shaderFormat = SDL3Platform.GpuDriver switch
        {
            Sdl3GpuDriver.Vulkan => SDL.GPUShaderFormat.Spirv,
            Sdl3GpuDriver.Direct3D12 => SDL.GPUShaderFormat.Dxil,
            Sdl3GpuDriver.Metal => SDL.GPUShaderFormat.Msl,
            _ => SDL.GPUShaderFormat.Spirv
        };
        string driverPref = SDL3Platform.GpuDriver switch
        {
            Sdl3GpuDriver.Vulkan => "vulkan",
            Sdl3GpuDriver.Direct3D12 => "direct3d12",
            Sdl3GpuDriver.Metal => "metal",
            _ => "vulkan"
        };
        LogAvailableGPUDrivers();
        nint ptr = SDL.CreateGPUDevice(shaderFormat, SDL3Platform.Options.Flags.HasFlag(Sdl3PlatformFlags.GraphicsDebugLayer), driverPref);
        PgDebug.PanicIfNot(ptr != IntPtr.Zero, "Failed to create GPU device: " + SDL.GetError());
        return ptr;
    }

    public bool HasDevice => Handle != 0;

    /// <summary>
    /// Stores the handle, then moves every texture created without a device onto the GPU; resources
    /// of other types, and textures whose CpuPixels is already null, are skipped.
    /// </summary>
    public unsafe void AttachDevice(nint handle)
    {
        this.Handle = handle;
        for (int i = 0; i < PlatformResources.AllResources.Count; i++)
        {
            PgSdlTexture* texture = (PgSdlTexture*)PlatformResources.AllResources[i].Handle.Data1;
            if (PlatformResources.AllResources[i].Type != ResourceType.Texture)
            {
                continue;
            }
            byte* cpuPtr = texture->CpuPixels;
            if (cpuPtr == null)
            {
                continue;
            }
            // Cleared before the upload so the upload scope sees a GPU texture and takes the
            // transfer-buffer path; the saved pointer still supplies the data and is freed
            // afterwards.
            texture->CpuPixels = null;
            // Only Sampler usage is given to textures moved here.
            CreateGpuTexture(texture, SDL.GPUTextureUsageFlags.Sampler);
            texture->UpdateTextureData(cpuPtr, texture->GetTotalBytes());
            Allocator.Free(cpuPtr);
        }
    }

    public void IncrementFrameVersion() => FrameVersion++;

    private static void LogAvailableGPUDrivers()
    {
        int driverCount = SDL.GetNumGPUDrivers();
        if (driverCount <= 0)
        {
            Console.WriteLine("SDL GPU drivers: none");
            return;
        }
        Console.Write("SDL GPU drivers:");
        for (int i = 0; i < driverCount; i++)
        {
            Console.Write(" " + SDL.GetGPUDriver(i));
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Releases download buffers that are unclaimed and have gone unused for more than 60 frames.
    /// </summary>
    public void CleanupUnusedResources()
    {
        DownloadBuffersLock.Claim();
        try
        {
            for (int i = 0; i < DownloadBuffers.Count; i++)
            {
                ref CachedBuffer buffer = ref DownloadBuffers[i];
                //Release after 60 frames of not being used
                if (!buffer.Claimed && (FrameVersion - buffer.LastUsedFrameVersion) > 60)
                {
                    // The difference is unsigned: with FrameVersion 100 and LastUsedFrameVersion
                    // 39 the gap is 61, so this buffer is released.
                    SDL.ReleaseGPUTransferBuffer(Handle, buffer.Handle);
                    DownloadBuffers.SwapWithLastAndPop(i);
                    // Swap-and-pop moves the last entry into slot i, so i is visited again to
                    // check that entry.
                    i--;
                }
            }
        }
        finally
        {
            DownloadBuffersLock.Release();
        }
    }

    /// <summary>
    /// One cached download transfer buffer. Size is the power-of-two capacity it was created with,
    /// and Claimed marks it as in use.
    /// </summary>
    public struct CachedBuffer
    {
        public nint Handle;
        public uint LastUsedFrameVersion;
        public uint Size;
        public bool Claimed;
    }

    /// <summary>
    /// Refreshes fence state first so that frees stamped with just-completed frames go out now.
    /// Walks backward so swap-and-pop only moves entries that were already visited.
    /// </summary>
    public unsafe void ReleaseReadyDeferredTextureFrees()
    {
        UpdateCompletedSubmitFences();
        for (long i = DeferredTextureFrees.Count - 1; i >= 0; i--)
        {
            PgSdlDeferredTextureFree deferredFree = DeferredTextureFrees[i];
            // A free stamped at frame 7 is released once a fence for frame 7 or later has
            // signaled.
            if (deferredFree.SubmitFrameVersion <= LastCompletedSubmitFrameVersion)
            {
                FreeTexture(deferredFree.Texture);
                DeferredTextureFrees.SwapWithLastAndPop(i);
            }
        }
    }

    /// <summary>
    /// Checks each outstanding fence without waiting. Signaled ones are released and dropped, and
    /// the completed version only grows, because fences may finish out of order.
    /// </summary>
    public void UpdateCompletedSubmitFences()
    {
        for (long i = SubmittedFences.Count - 1; i >= 0; i--)
        {
            PgSdlSubmittedFence submittedFence = SubmittedFences[i];
            if (!SDL.QueryGPUFence(Handle, submittedFence.Fence))
            {
                continue;
            }
            SDL.ReleaseGPUFence(Handle, submittedFence.Fence);
            if (submittedFence.FrameVersion > LastCompletedSubmitFrameVersion)
            {
                LastCompletedSubmitFrameVersion = submittedFence.FrameVersion;
            }
            SubmittedFences.SwapWithLastAndPop(i);
        }
    }

    /// <summary>
    /// Hands the single shared upload buffer to one holder at a time; a second claim before
    /// ReleaseMainUploadBuffer panics. The buffer is created on the first claim and kept
    /// afterwards, and the reported size is always the fixed constant.
    /// </summary>
    public IntPtr ClaimMainUploadBuffer(out uint uploadBufferSize)
    {
        if (Interlocked.Exchange(ref MainUploadBufferClaimed, 1) != 0)
        {
            PgDebug.Panic("Main upload buffer has already been claimed.");
        }
        if (MainUploadBuffer == IntPtr.Zero)
        {
            //Create it now then
            MainUploadBuffer = SDL.CreateGPUTransferBuffer(this.Handle, new SDL.GPUTransferBufferCreateInfo()
            {
                Size = HardCodedTransferBufferSizeForNow,
                Usage = SDL.GPUTransferBufferUsage.Upload
            });
        }
        uploadBufferSize = HardCodedTransferBufferSizeForNow;
        return MainUploadBuffer;
    }

    public void ReleaseMainUploadBuffer()
    {
        // Panics if the flag was not set, for example on a second release.
        if (Interlocked.Exchange(ref MainUploadBufferClaimed, 0) != 1)
        {
            PgDebug.Panic("Main upload buffer was not claimed.");
        }
    }

    /// <summary>
    /// Reuses the first unclaimed cached buffer of at least minSize bytes, which may be larger than
    /// asked. Otherwise it creates a new buffer rounded up to a power of two. Either way the buffer
    /// comes back claimed and stamped with the current frame, and the caller returns it through
    /// FreeDownloadBuffer.
    /// </summary>
    public unsafe nint ClaimDownloadBuffer(uint minSize)
    {
        DownloadBuffersLock.Claim();
        try
        {
            for (int i = 0; i < DownloadBuffers.Count; i++)
            {
                ref CachedBuffer buffer = ref DownloadBuffers[i];
                if (!buffer.Claimed && buffer.Size >= minSize)
                {
                    buffer.Claimed = true;
                    buffer.LastUsedFrameVersion = FrameVersion;
                    return buffer.Handle;
                }
            }

            // Rounds up to the next power of two by smearing the top set bit to the right: 1000
            // becomes 999, then 1023, then 1024. Because of the initial decrement, 1024 stays
            // 1024.
            int size = (int)minSize;
            size--;
            size |= size >> 1;
            size |= size >> 2;
            size |= size >> 4;
            size |= size >> 8;
            size |= size >> 16;
            size++;

            // The new entry is marked claimed while the lock is still held, so no other caller can
            // take it.
            CachedBuffer* newBufferPtr = DownloadBuffers.AddZeroed();
            newBufferPtr->LastUsedFrameVersion = FrameVersion;
            newBufferPtr->Size = (uint)size;
            newBufferPtr->Claimed = true;
            newBufferPtr->Handle = SDL.CreateGPUTransferBuffer(Handle, new SDL.GPUTransferBufferCreateInfo() {
                Size = (uint)size,
                Usage = SDL.GPUTransferBufferUsage.Download
            });
            return newBufferPtr->Handle;
        }
        finally
        {
            DownloadBuffersLock.Release();
        }
    }

    /// <summary>
    /// Marks the buffer unclaimed but keeps it cached for reuse. Returns true only if it was
    /// claimed, and false for an unknown or already free handle.
    /// </summary>
    public bool FreeDownloadBuffer(nint bufferHandle)
    {
        DownloadBuffersLock.Claim();
        try
        {
            for (int i = 0; i < DownloadBuffers.Count; i++)
            {
                ref CachedBuffer buffer = ref DownloadBuffers[i];
                if (buffer.Handle == bufferHandle)
                {
                    bool wasClaimed = buffer.Claimed;
                    buffer.Claimed = false;
                    return wasClaimed;
                }
            }

            return false;
        }
        finally
        {
            DownloadBuffersLock.Release();
        }
    }

    /// <summary>
    /// Panics with SDL's error text if the window cannot be bound to this device.
    /// </summary>
    public void ClaimWindow(IntPtr windowHandle)
    {
        if (
        !SDL.ClaimWindowForGPUDevice(Handle, windowHandle)
        )
        {
            PgDebug.Panic("Failed to claim window for GPU device: " + SDL.GetError());
        }
    }

    /// <summary>
    /// Blocks until the GPU has finished all submitted work.
    /// </summary>
    public void WaitForIdle()
    {
        SDL.WaitForGPUIdle(Handle);
    }

    /// <summary>
    /// Creates a texture and registers it as a resource. Without a device its pixels live in
    /// CpuPixels (the CPU renderer reads them there); AttachDevice moves them to the GPU later.
    /// </summary>
    public unsafe PgSdlTexture* CreateTexture(PgTextureArgs args)
    {
        // The zeroed allocation starts Binding handles at 0 and CpuPixels at null; FreeTexture
        // checks these values before releasing anything.
        PgSdlTexture* texture = Allocator.AllocZeroed<PgSdlTexture>();
        // Keeps the texture's own address so its struct methods can pass it to the upload scope.
        texture->ThisPtr = texture;
        texture->Width = (uint)args.Width;
        texture->Height = (uint)args.Height;
        texture->Format = args.TextureFormat switch
        {
            TextureFormat.RgbaBytes => SDL.GPUTextureFormat.R8G8B8A8Unorm,
            TextureFormat.ArgbBytes => SDL.GPUTextureFormat.B8G8R8A8Unorm,
            TextureFormat.RgbaFloats => SDL.GPUTextureFormat.R32G32B32A32Float,
            TextureFormat.Byte => SDL.GPUTextureFormat.R8Unorm,
            TextureFormat.Float => SDL.GPUTextureFormat.R32Float,
            _ => throw new NotImplementedException(args.TextureFormat.ToString())
        };
        texture->Type = SDL.GPUTextureType.Texture2D;
        texture->TextureFiltering = args.TextureFiltering;
        // Rounds the requested MSAA count down to a supported count: 6 gives Index4, and 1 or less
        // gives Index1.
        texture->SampleCount = args.MsaaSamples switch
        {
            >= 8 => SDL.GPUSampleCount.Index8,
            >= 4 => SDL.GPUSampleCount.Index4,
            >= 2 => SDL.GPUSampleCount.Index2,
            _ => SDL.GPUSampleCount.Index1
        };
        // The GCHandle keeps the managed name string alive while it is referenced from unmanaged
        // memory; FreeTexture frees it.
        texture->DebugNameHandle = GCHandle.Alloc(args.DebugName ?? $"Texture {Interlocked.Increment(ref UnnamedTextureIdCounter)}");
        // Render targets also get ColorTarget usage. Without a device, a zero-filled CPU pixel
        // block of the full texture size is allocated instead.
        if (HasDevice)
            CreateGpuTexture(texture, args.IsRenderTarget
                ? SDL.GPUTextureUsageFlags.ColorTarget | SDL.GPUTextureUsageFlags.Sampler
                : SDL.GPUTextureUsageFlags.Sampler);
        else
            texture->CpuPixels = Allocator.AllocZeroed(texture->GetTotalBytes());
        AllTextures.Add(texture);
        // The texture pointer is stored in Data1; AttachDevice and FreeTexture find the texture
        // through that value.
        PlatformResources.Add(new Resource(ResourceType.Texture, new ResourceHandle { Data1 = (ulong)texture }));
        return texture;
    }

    /// <summary>Creates a shader of the active driver's format from its compiled bytes.</summary>
    public unsafe PgSdlShader* CreateShaderFromBytes(byte[] code, SDL.GPUShaderStage stage, string entryPoint,
        uint numStorageBuffers, uint numSamplers, uint numUniformBuffers)
    {
        // Uses the same mapping as CreateDeviceHandle so the shader format matches the device.
        SDL.GPUShaderFormat format = SDL3Platform.GpuDriver switch
        {
            Sdl3GpuDriver.Direct3D12 => SDL.GPUShaderFormat.Dxil,
            Sdl3GpuDriver.Metal => SDL.GPUShaderFormat.Msl,
            _ => SDL.GPUShaderFormat.Spirv
        };
        // SDL expects a null-terminated UTF-8 entry point, which is why the terminator is
        // appended.
        byte[] entryPointBytes = System.Text.Encoding.UTF8.GetBytes(entryPoint + "\0");
        nint handle;
        // Both arrays stay pinned only for the duration of the create call.
        fixed (byte* codePtr = code)
        fixed (byte* entryPointPtr = entryPointBytes)
        {
            handle = SDL.CreateGPUShader(Handle, new SDL.GPUShaderCreateInfo
            {
                CodeSize = (nuint)code.Length,
                Code = codePtr,
                Entrypoint = entryPointPtr,
                Format = format,
                Stage = stage,
                NumSamplers = numSamplers,
                NumStorageBuffers = numStorageBuffers,
                NumUniformBuffers = numUniformBuffers,
            });
        }
        PgDebug.PanicIfNot(handle != 0, "Failed to create shader: " + SDL.GetError());
        PgSdlShader* shader = Allocator.AllocZeroed<PgSdlShader>();
        *shader = new PgSdlShader
        {
            Handle = handle,
            Stage = stage,
            Format = format,
            NumStorageBuffers = numStorageBuffers,
            NumSamplers = numSamplers,
            NumUniformBuffers = numUniformBuffers,
        };
        return shader;
    }

    /// <summary>
    /// Creates the GPU texture with one layer and one mip level. A sampler is made only for
    /// single-sample textures with Sampler usage. Multisampled textures keep Sampler 0, which
    /// FreeTexture skips.
    /// </summary>
    private unsafe void CreateGpuTexture(PgSdlTexture* texture, SDL.GPUTextureUsageFlags usage)
    {
        StartupProfiler createProfiler = StartupProfiler.Begin("SDL.CreateGPUTexture");
        nint sdlTexture = SDL.CreateGPUTexture(Handle, new()
        {
            Type = texture->Type,
            Format = texture->Format,
            Usage = usage,
            Width = texture->Width,
            Height = texture->Height,
            LayerCountOrDepth = 1,
            NumLevels = 1,
            SampleCount = texture->SampleCount,
        });
        createProfiler.End();
        if (sdlTexture == 0)
        {
            PgDebug.Panic("Failed to create texture with error: " + SDL.GetError());
        }
        nint samplerHandle = 0;
        if (texture->SampleCount == SDL.GPUSampleCount.Index1 && usage.HasFlag(SDL.GPUTextureUsageFlags.Sampler))
        {
            SDL.GPUFilter magMinFilter = texture->TextureFiltering switch
            {
                TextureFiltering.Point => SDL.GPUFilter.Nearest,
                TextureFiltering.Linear => SDL.GPUFilter.Linear,
                _ => throw new NotImplementedException(texture->TextureFiltering.ToString())
            };
            SDL.GPUSamplerMipmapMode mipmapFilter = texture->TextureFiltering switch
            {
                TextureFiltering.Point => SDL.GPUSamplerMipmapMode.Nearest,
                TextureFiltering.Linear => SDL.GPUSamplerMipmapMode.Linear,
                _ => throw new NotImplementedException(texture->TextureFiltering.ToString())
            };
            using (StartupProfiler.Begin("SDL.CreateGPUSampler"))
            {
                samplerHandle = SDL.CreateGPUSampler(Instance.Handle, new()
                {
                    MinFilter = magMinFilter,
                    MagFilter = magMinFilter,
                    MipmapMode = mipmapFilter,
                    AddressModeU = SDL.GPUSamplerAddressMode.Repeat,
                    AddressModeV = SDL.GPUSamplerAddressMode.Repeat,
                    AddressModeW = SDL.GPUSamplerAddressMode.Repeat
                });
            }
        }
        // Binding holds both handles, and FreeTexture releases whichever of them are nonzero.
        texture->Binding = new SDL.GPUTextureSamplerBinding
        {
            Texture = sdlTexture,
            Sampler = samplerHandle,
        };
    }

    /// <summary>
    /// Frees at once, so the GPU must no longer be using the texture;
    /// FreeTextureAfterSubmittedWorkCompletes defers this call. The texture is unregistered first,
    /// then the name handle, GPU objects and CPU pixels are released. The struct is freed last
    /// because the earlier steps read its fields.
    /// </summary>
    public unsafe void FreeTexture(PgSdlTexture* texture)
    {
        PlatformResources.Remove(ResourceType.Texture, new() { Data1 = (ulong)texture });
        for (int i = 0; i < AllTextures.Count; i++)
        {
            if (AllTextures[i].Pointer == texture)
            {
                AllTextures.SwapWithLastAndPop(i);
                break;
            }
        }
        if (texture->DebugNameHandle.IsAllocated)
        {
            texture->DebugNameHandle.Free();
        }
        if (texture->Binding.Sampler != 0)
        {
            SDL.ReleaseGPUSampler(Handle, texture->Binding.Sampler);
        }
        if (texture->Binding.Texture != 0)
        {
            SDL.ReleaseGPUTexture(Handle, texture->Binding.Texture);
        }
        if (texture->CpuPixels != null)
        {
            Allocator.Free(texture->CpuPixels);
        }
        Allocator.Free(texture);
    }

    /// <summary>
    /// Stamps the texture with the current FrameVersion. ReleaseReadyDeferredTextureFrees calls
    /// FreeTexture once a fence of that frame or later has signaled.
    /// </summary>
    public unsafe void FreeTextureAfterSubmittedWorkCompletes(PgSdlTexture* texture)
    {
        DeferredTextureFrees.Add(new PgSdlDeferredTextureFree
        {
            Texture = texture,
            SubmitFrameVersion = FrameVersion
        });
    }
}
