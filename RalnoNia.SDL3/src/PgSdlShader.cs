using SDL3;

namespace RalnoNia.SDL3;

public struct PgSdlShader
{
    public nint Handle;
    public SDL.GPUShaderStage Stage;
    public SDL.GPUShaderFormat Format;
    public uint NumStorageBuffers;
    public uint NumSamplers;
    public uint NumUniformBuffers;
}
