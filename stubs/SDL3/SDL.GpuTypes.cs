// Stand-in facade, not SDL itself: the SDL GPU structs RalnoNia.SDL3 fills, in SDL's own layout
// (SDL's bool is the one-byte SDLBool of ppy.SDL3-CS). Fields no caller sets keep SDL's primitive type.
extern alias SDL3CS;
using SDL3CS::SDL;

namespace SDL3;

public static unsafe partial class SDL
{
    public struct GPUShaderCreateInfo
    {
        public nuint CodeSize;
        public byte* Code;
        public byte* Entrypoint;
        public GPUShaderFormat Format;
        public GPUShaderStage Stage;
        public uint NumSamplers, NumStorageTextures, NumStorageBuffers, NumUniformBuffers;
        public uint Props;
    }

    public struct GPUTextureCreateInfo
    {
        public GPUTextureType Type;
        public GPUTextureFormat Format;
        public GPUTextureUsageFlags Usage;
        public uint Width, Height, LayerCountOrDepth, NumLevels;
        public GPUSampleCount SampleCount;
        public uint Props;
    }

    public struct GPUSamplerCreateInfo
    {
        public GPUFilter MinFilter, MagFilter;
        public GPUSamplerMipmapMode MipmapMode;
        public GPUSamplerAddressMode AddressModeU, AddressModeV, AddressModeW;
        public float MipLodBias, MaxAnisotropy;
        public int CompareOp;
        public float MinLod, MaxLod;
        public SDLBool EnableAnisotropy, EnableCompare;
        public byte Padding1, Padding2;
        public uint Props;
    }

    public struct GPUTextureSamplerBinding { public nint Texture, Sampler; }

    public struct GPUTextureRegion { public nint Texture; public uint MipLevel, Layer, X, Y, Z, W, H, D; }

    public struct GPUTextureTransferInfo { public nint TransferBuffer; public uint Offset, PixelsPerRow, RowsPerLayer; }

    public struct GPUTransferBufferCreateInfo { public GPUTransferBufferUsage Usage; public uint Size, Props; }

    public struct GPUTransferBufferLocation { public nint TransferBuffer; public uint Offset; }

    public struct GPUBufferRegion { public nint Buffer; public uint Offset, Size; }

    public struct GPUBufferCreateInfo { public GPUBufferUsageFlags Usage; public uint Size, Props; }

    public struct GPUVertexInputState { public nint VertexBufferDescriptions; public uint NumVertexBuffers; public nint VertexAttributes; public uint NumVertexAttributes; }

    public struct GPURasterizerState
    {
        public GPUFillMode FillMode;
        public GPUCullMode CullMode;
        public GPUFrontFace FrontFace;
        public float DepthBiasConstantFactor, DepthBiasClamp, DepthBiasSlopeFactor;
        public SDLBool EnableDepthBias, EnableDepthClip;
        public byte Padding1, Padding2;
    }

    public struct GPUMultisampleState
    {
        public GPUSampleCount SampleCount;
        public uint SampleMask;
        public SDLBool EnableMask, EnableAlphaToCoverage;
        public byte Padding2, Padding3;
    }

    public struct GPUStencilOpState { public int FailOp, PassOp, DepthFailOp, CompareOp; }

    public struct GPUDepthStencilState
    {
        public int CompareOp;
        public GPUStencilOpState BackStencilState, FrontStencilState;
        public byte CompareMask, WriteMask;
        public SDLBool EnableDepthTest, EnableDepthWrite, EnableStencilTest;
        public byte Padding1, Padding2, Padding3;
    }

    public struct GPUColorTargetBlendState
    {
        public GPUBlendFactor SrcColorBlendFactor, DstColorBlendFactor;
        public GPUBlendOp ColorBlendOp;
        public GPUBlendFactor SrcAlphaBlendFactor, DstAlphaBlendFactor;
        public GPUBlendOp AlphaBlendOp;
        public GPUColorComponentFlags ColorWriteMask;
        public SDLBool EnableBlend, EnableColorWriteMask;
        public byte Padding1, Padding2;
    }

    public struct GPUColorTargetDescription { public GPUTextureFormat Format; public GPUColorTargetBlendState BlendState; }

    public struct GPUGraphicsPipelineTargetInfo
    {
        public nint ColorTargetDescriptions;
        public uint NumColorTargets;
        public GPUTextureFormat DepthStencilFormat;
        public SDLBool HasDepthStencilTarget;
        public byte Padding1, Padding2, Padding3;
    }

    public struct GPUGraphicsPipelineCreateInfo
    {
        public nint VertexShader, FragmentShader;
        public GPUVertexInputState VertexInputState;
        public GPUPrimitiveType PrimitiveType;
        public GPURasterizerState RasterizerState;
        public GPUMultisampleState MultisampleState;
        public GPUDepthStencilState DepthStencilState;
        public GPUGraphicsPipelineTargetInfo TargetInfo;
        public uint Props;
    }

    public struct FColor { public float R, G, B, A; }

    public struct GPUColorTargetInfo
    {
        public nint Texture;
        public uint MipLevel, LayerOrDepthPlane;
        public FColor ClearColor;
        public GPULoadOp LoadOp;
        public GPUStoreOp StoreOp;
        public nint ResolveTexture;
        public uint ResolveMipLevel, ResolveLayer;
        public SDLBool Cycle, CycleResolveTexture;
        public byte Padding1, Padding2;
    }
}
