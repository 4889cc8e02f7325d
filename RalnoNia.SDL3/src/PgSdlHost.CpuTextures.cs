using SDL3;
using RalnoNia.PlatformLayer;
using RalnoNia.RustRenderer;

namespace RalnoNia.SDL3;

public partial class PgSdlHost
{
    /// <summary>
    /// Hands the CPU renderer the pixels of a texture that lives on the CPU (no GPU device);
    /// false when the texture has no CPU pixels or a format the CPU renderer doesn't read.
    /// </summary>
    public static unsafe bool ResolveCpuTexture(void* userData, PgTexture texture, PgRustTexture* result)
    {
        var tex = (PgSdlTexture*)texture.Handle.Data1;
        if (tex == null || tex->CpuPixels == null)
            return false;

        PgRustTextureFormat format;
        switch (tex->Format)
        {
            case SDL.GPUTextureFormat.R8G8B8A8Unorm: format = PgRustTextureFormat.Rgba8; break;
            case SDL.GPUTextureFormat.R8Unorm: format = PgRustTextureFormat.R8; break;
            case SDL.GPUTextureFormat.R32G32B32A32Float: format = PgRustTextureFormat.Rgba32F; break;
            case SDL.GPUTextureFormat.R32Float: format = PgRustTextureFormat.R32F; break;
            default: return false;
        }

        *result = new PgRustTexture
        {
            Pixels = tex->CpuPixels,
            Width = (int)tex->Width,
            Height = (int)tex->Height,
            RowBytes = (int)(tex->Width * tex->GetColorByteSize()),
            Format = format,
            Filter = tex->TextureFiltering == TextureFiltering.Linear ? 1u : 0u,
        };
        return true;
    }
}
