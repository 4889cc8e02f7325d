/*
 * Builds one SDL GPU graphics pipeline from a vertex and fragment shader pair, one color target
 * description and a sample count. The create-info parts and the resulting handle are kept as
 * public fields. The pipeline takes no vertex buffers and draws filled triangle lists with no
 * culling. It alpha-blends into a single color target, and depth and stencil stay at their zeroed
 * defaults. The device comes from PgSdlDevice.Instance, so that must exist before construction.
 */
using RalnoNia.Debugging;
using RalnoNia.PlatformLayer.Optional;
using SDL3;

namespace RalnoNia.SDL3;

public unsafe class PgSdlGraphicsPipeline {
    public IntPtr Handle;
    public PgSdlShader* VertexShader;
    public PgSdlShader* FragmentShader;
    public SDL.GPUVertexInputState VertexInputState;
    public SDL.GPUPrimitiveType PrimitiveType;
    public SDL.GPURasterizerState RasterizerState;
    public SDL.GPUMultisampleState MultisampleState;
    public SDL.GPUDepthStencilState DepthStencilState;
    public SDL.GPUColorTargetBlendState ColorTargetBlendState;
    public SDL.GPUGraphicsPipelineTargetInfo TargetInfo;

    public PgSdlGraphicsPipeline(
        PgSdlShader* vertexShader, 
        PgSdlShader* fragmentShader, 
        SDL.GPUColorTargetDescription colorDesc,
        SDL.GPUSampleCount sampleCount
        ) {
        VertexShader = vertexShader;
        FragmentShader = fragmentShader;

        // No vertex buffers or attributes are described, so nothing reaches the vertex shader
        // through fixed-function vertex input.
        VertexInputState = new SDL.GPUVertexInputState() {
            VertexBufferDescriptions = IntPtr.Zero,
            NumVertexBuffers = 0,
            VertexAttributes = IntPtr.Zero,
            NumVertexAttributes = 0,
        };
        
        PrimitiveType = SDL.GPUPrimitiveType.TriangleList;

        // With culling off, the clockwise front face does not change which triangles are drawn.
        RasterizerState = new SDL.GPURasterizerState() {
            FillMode = SDL.GPUFillMode.Fill,
            FrontFace = SDL.GPUFrontFace.Clockwise,
            CullMode = SDL.GPUCullMode.None,
        };
        MultisampleState = new SDL.GPUMultisampleState() {
            SampleCount = sampleCount,
        };
        DepthStencilState = new SDL.GPUDepthStencilState { };

        // Straight alpha blending: color = src*srcA + dst*(1-srcA), alpha = srcA + dstA*(1-srcA).
        // For example, src red 1 at alpha 0.25 over dst red 0 at alpha 1 gives red 0.25 and alpha
        // 1.
        ColorTargetBlendState = new SDL.GPUColorTargetBlendState() {
            ColorWriteMask = SDL.GPUColorComponentFlags.R |
                             SDL.GPUColorComponentFlags.G |
                             SDL.GPUColorComponentFlags.B |
                             SDL.GPUColorComponentFlags.A,
            SrcColorBlendFactor = SDL.GPUBlendFactor.SrcAlpha,
            DstColorBlendFactor = SDL.GPUBlendFactor.OneMinusSrcAlpha,
            ColorBlendOp = SDL.GPUBlendOp.Add,
            SrcAlphaBlendFactor = SDL.GPUBlendFactor.One,
            DstAlphaBlendFactor = SDL.GPUBlendFactor.OneMinusSrcAlpha,
            AlphaBlendOp = SDL.GPUBlendOp.Add,
            EnableBlend = true,
            EnableColorWriteMask = true,
        };

        // colorDesc is a by-value parameter, so this sets the blend state only on the
        // constructor's local copy.
        colorDesc.BlendState = ColorTargetBlendState;

        // The pointer targets that local copy, which is still alive when CreateGPUGraphicsPipeline
        // below reads it.
        TargetInfo = new SDL.GPUGraphicsPipelineTargetInfo {
            ColorTargetDescriptions = (IntPtr)(&colorDesc),
            NumColorTargets = 1,
        };

        Handle = SDL.CreateGPUGraphicsPipeline(
            PgSdlDevice.Instance.Handle,
            new SDL.GPUGraphicsPipelineCreateInfo {
                VertexShader = VertexShader->Handle,
                FragmentShader = FragmentShader->Handle,
                VertexInputState = VertexInputState,
                PrimitiveType = PrimitiveType,
                RasterizerState = RasterizerState,
                MultisampleState = MultisampleState,
                DepthStencilState = DepthStencilState,
                TargetInfo = TargetInfo,
                Props = 0
            });
        // A failed creation returns a zero handle, and the assert then reports SDL's error text.
        PgDebug.RuntimeAssert(Handle != IntPtr.Zero, SDL.GetError());
    }
}
