/*
 * Options for a backend render target; only ImageCount is required.
 */
namespace RalnoNia.PlatformLayer.Optional;

public struct PgBackendRenderTargetArgs
{
    public required int ImageCount;
    public bool EnableDirtyTileMaps;
    public bool DisableRenderEffects;
}
