/*
 * Flags for which frame resource tables changed; All sets the six table bits, 2 through 64 for a
 * total of 126, but leaves out Computed.
 */
namespace RalnoNia.PlatformLayer;

[Flags]
public enum FrameResourceTableDirtyFlags
{
    NotComputed = 0,
    Computed = 1 << 0,
    Textures = 1 << 1,
    Transforms = 1 << 2,
    ClipAreas = 1 << 3,
    BlendColors = 1 << 4,
    Snapshots = 1 << 5,
    RenderTargets = 1 << 6,
    All = Textures | Transforms | ClipAreas | BlendColors | Snapshots | RenderTargets,
}
