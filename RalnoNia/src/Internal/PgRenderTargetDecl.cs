/*
 * Describes a render target and compares two descriptions field by field.
 */
namespace RalnoNia.Internal;

public struct PgRenderTargetDecl
{
    public PgRect Rect;
    public int SnapshotIndex;
    public PgColor4B ClearColor;
    public int MsaaSamples;

    public static bool operator == (PgRenderTargetDecl a, PgRenderTargetDecl b)
        => a.Rect == b.Rect
        && a.SnapshotIndex == b.SnapshotIndex
        && a.ClearColor == b.ClearColor
        && a.MsaaSamples == b.MsaaSamples;
    
    public static bool operator != (PgRenderTargetDecl a, PgRenderTargetDecl b) => !(a == b);

    public override bool Equals(object? obj)
    {
        throw new Exception("Bad idea");
    }

    /// <summary>
    /// Combines exactly the four fields that the == operator compares, so descriptions equal under
    /// == also get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Rect, SnapshotIndex, ClearColor, MsaaSamples);
    }
}
