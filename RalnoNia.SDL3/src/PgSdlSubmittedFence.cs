namespace RalnoNia.SDL3;

public struct PgSdlSubmittedFence
{
    public nint Fence;
    public uint FrameVersion;
}
