/*
 * Flags for which UI mesh buffers changed; All sets the six buffer bits, 2 through 64 for a total
 * of 126, but leaves out Computed.
 */
namespace RalnoNia.PlatformLayer;

[Flags]
public enum UiMeshBufferDirtyFlags
{
    NotComputed = 0,
    Computed = 1 << 0,
    VertBuffer = 1 << 1,
    IndexBuffer = 1 << 2,
    SdBuffers = 1 << 3,
    GlyphRectBuffer = 1 << 4,
    DrawCommandBuffer = 1 << 5,
    RenderEffects = 1 << 6,
    All = VertBuffer | IndexBuffer | SdBuffers | GlyphRectBuffer | DrawCommandBuffer | RenderEffects
}
