namespace RalnoNia.SDL3;

public struct PgSdlDeferredTextureFree
{
    public unsafe PgSdlTexture* Texture;
    public uint SubmitFrameVersion;
}
