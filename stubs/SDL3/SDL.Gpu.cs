// Stand-in facade, not SDL itself: the SDL GPU functions RalnoNia.SDL3 calls, handed on to the
// ppy.SDL3-CS package. Handles are nint; create infos are passed by reference in SDL's own layout.
extern alias SDL3CS;
using SDL3CS::SDL;
using static SDL3CS::SDL.SDL3;

namespace SDL3;

public static unsafe partial class SDL
{
    public static int GetNumGPUDrivers() => SDL_GetNumGPUDrivers();
    public static string GetGPUDriver(int index) => SDL_GetGPUDriver(index);

    public static nint CreateGPUDevice(GPUShaderFormat formats, bool debugMode, string name)
        => (nint)SDL_CreateGPUDevice((SDL_GPUShaderFormat)formats, debugMode, name);
    public static string GetGPUDeviceDriver(nint device) => SDL_GetGPUDeviceDriver((SDL_GPUDevice*)device);
    public static uint GetGPUDeviceProperties(nint device) => (uint)SDL_GetGPUDeviceProperties((SDL_GPUDevice*)device);
    public static bool WaitForGPUIdle(nint device) => SDL_WaitForGPUIdle((SDL_GPUDevice*)device);

    public static bool ClaimWindowForGPUDevice(nint device, nint window)
        => SDL_ClaimWindowForGPUDevice((SDL_GPUDevice*)device, (SDL_Window*)window);
    public static void ReleaseWindowFromGPUDevice(nint device, nint window)
        => SDL_ReleaseWindowFromGPUDevice((SDL_GPUDevice*)device, (SDL_Window*)window);
    public static GPUTextureFormat GetGPUSwapchainTextureFormat(nint device, nint window)
        => (GPUTextureFormat)SDL_GetGPUSwapchainTextureFormat((SDL_GPUDevice*)device, (SDL_Window*)window);

    public static bool WaitAndAcquireGPUSwapchainTexture(nint commandBuffer, nint window, out nint texture, out uint width, out uint height)
    {
        SDL_GPUTexture* t;
        uint w, h;
        var ok = SDL_WaitAndAcquireGPUSwapchainTexture((SDL_GPUCommandBuffer*)commandBuffer, (SDL_Window*)window, &t, &w, &h);
        texture = (nint)t;
        width = w;
        height = h;
        return ok;
    }

    // Resources
    public static nint CreateGPUTexture(nint device, in GPUTextureCreateInfo info)
    {
        fixed (GPUTextureCreateInfo* p = &info)
            return (nint)SDL_CreateGPUTexture((SDL_GPUDevice*)device, (SDL_GPUTextureCreateInfo*)p);
    }

    public static nint CreateGPUSampler(nint device, in GPUSamplerCreateInfo info)
    {
        fixed (GPUSamplerCreateInfo* p = &info)
            return (nint)SDL_CreateGPUSampler((SDL_GPUDevice*)device, (SDL_GPUSamplerCreateInfo*)p);
    }

    public static nint CreateGPUBuffer(nint device, in GPUBufferCreateInfo info)
    {
        fixed (GPUBufferCreateInfo* p = &info)
            return (nint)SDL_CreateGPUBuffer((SDL_GPUDevice*)device, (SDL_GPUBufferCreateInfo*)p);
    }

    public static nint CreateGPUTransferBuffer(nint device, in GPUTransferBufferCreateInfo info)
    {
        fixed (GPUTransferBufferCreateInfo* p = &info)
            return (nint)SDL_CreateGPUTransferBuffer((SDL_GPUDevice*)device, (SDL_GPUTransferBufferCreateInfo*)p);
    }

    public static nint CreateGPUShader(nint device, in GPUShaderCreateInfo info)
    {
        fixed (GPUShaderCreateInfo* p = &info)
            return (nint)SDL_CreateGPUShader((SDL_GPUDevice*)device, (SDL_GPUShaderCreateInfo*)p);
    }

    public static nint CreateGPUGraphicsPipeline(nint device, in GPUGraphicsPipelineCreateInfo info)
    {
        fixed (GPUGraphicsPipelineCreateInfo* p = &info)
            return (nint)SDL_CreateGPUGraphicsPipeline((SDL_GPUDevice*)device, (SDL_GPUGraphicsPipelineCreateInfo*)p);
    }

    public static void ReleaseGPUTexture(nint device, nint texture) => SDL_ReleaseGPUTexture((SDL_GPUDevice*)device, (SDL_GPUTexture*)texture);
    public static void ReleaseGPUSampler(nint device, nint sampler) => SDL_ReleaseGPUSampler((SDL_GPUDevice*)device, (SDL_GPUSampler*)sampler);
    public static void ReleaseGPUBuffer(nint device, nint buffer) => SDL_ReleaseGPUBuffer((SDL_GPUDevice*)device, (SDL_GPUBuffer*)buffer);
    public static void ReleaseGPUTransferBuffer(nint device, nint buffer)
        => SDL_ReleaseGPUTransferBuffer((SDL_GPUDevice*)device, (SDL_GPUTransferBuffer*)buffer);

    public static nint MapGPUTransferBuffer(nint device, nint buffer, bool cycle)
        => SDL_MapGPUTransferBuffer((SDL_GPUDevice*)device, (SDL_GPUTransferBuffer*)buffer, cycle);
    public static void UnmapGPUTransferBuffer(nint device, nint buffer)
        => SDL_UnmapGPUTransferBuffer((SDL_GPUDevice*)device, (SDL_GPUTransferBuffer*)buffer);

    // Command buffers, passes, fences
    public static nint AcquireGPUCommandBuffer(nint device) => (nint)SDL_AcquireGPUCommandBuffer((SDL_GPUDevice*)device);
    public static bool SubmitGPUCommandBuffer(nint commandBuffer) => SDL_SubmitGPUCommandBuffer((SDL_GPUCommandBuffer*)commandBuffer);
    public static nint SubmitGPUCommandBufferAndAcquireFence(nint commandBuffer)
        => (nint)SDL_SubmitGPUCommandBufferAndAcquireFence((SDL_GPUCommandBuffer*)commandBuffer);
    public static bool CancelGPUCommandBuffer(nint commandBuffer) => SDL_CancelGPUCommandBuffer((SDL_GPUCommandBuffer*)commandBuffer);

    public static bool QueryGPUFence(nint device, nint fence) => SDL_QueryGPUFence((SDL_GPUDevice*)device, (SDL_GPUFence*)fence);
    public static void ReleaseGPUFence(nint device, nint fence) => SDL_ReleaseGPUFence((SDL_GPUDevice*)device, (SDL_GPUFence*)fence);
    public static bool WaitForGPUFences(nint device, bool waitAll, nint fences, uint count)
        => SDL_WaitForGPUFences((SDL_GPUDevice*)device, waitAll, (SDL_GPUFence**)fences, count);

    public static nint BeginGPUCopyPass(nint commandBuffer) => (nint)SDL_BeginGPUCopyPass((SDL_GPUCommandBuffer*)commandBuffer);
    public static void EndGPUCopyPass(nint copyPass) => SDL_EndGPUCopyPass((SDL_GPUCopyPass*)copyPass);

    public static void UploadToGPUBuffer(nint copyPass, in GPUTransferBufferLocation source, in GPUBufferRegion destination, bool cycle)
    {
        fixed (GPUTransferBufferLocation* s = &source)
        fixed (GPUBufferRegion* d = &destination)
            SDL_UploadToGPUBuffer((SDL_GPUCopyPass*)copyPass, (SDL_GPUTransferBufferLocation*)s, (SDL_GPUBufferRegion*)d, cycle);
    }

    public static void UploadToGPUTexture(nint copyPass, in GPUTextureTransferInfo source, in GPUTextureRegion destination, bool cycle)
    {
        fixed (GPUTextureTransferInfo* s = &source)
        fixed (GPUTextureRegion* d = &destination)
            SDL_UploadToGPUTexture((SDL_GPUCopyPass*)copyPass, (SDL_GPUTextureTransferInfo*)s, (SDL_GPUTextureRegion*)d, cycle);
    }

    public static void DownloadFromGPUTexture(nint copyPass, in GPUTextureRegion source, in GPUTextureTransferInfo destination)
    {
        fixed (GPUTextureRegion* s = &source)
        fixed (GPUTextureTransferInfo* d = &destination)
            SDL_DownloadFromGPUTexture((SDL_GPUCopyPass*)copyPass, (SDL_GPUTextureRegion*)s, (SDL_GPUTextureTransferInfo*)d);
    }

    /// <summary>
    /// This stub takes a single color target. It always passes SDL_BeginGPURenderPass a count of 1
    /// and a null depth-stencil target. SDL itself accepts an array of color targets with their
    /// count and an optional depth-stencil target.
    /// </summary>
    public static nint BeginGPURenderPass(nint commandBuffer, in GPUColorTargetInfo colorTarget)
    {
        fixed (GPUColorTargetInfo* c = &colorTarget)
            return (nint)SDL_BeginGPURenderPass((SDL_GPUCommandBuffer*)commandBuffer, (SDL_GPUColorTargetInfo*)c, 1, null);
    }

    public static void EndGPURenderPass(nint renderPass) => SDL_EndGPURenderPass((SDL_GPURenderPass*)renderPass);
}
