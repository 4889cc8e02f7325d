/*
 * Font values compare and hash by their resource handle alone, so copies holding the same handle
 * are equal and printing shows the name.
 */
using RalnoNia.PlatformLayer;
using System.Numerics;

namespace RalnoNia;

public partial struct PgFont : IDisposable, IEquatable<PgFont>
{
    public PlatformLayer.ResourceHandle Handle;

    public bool Equals(PgFont other) => Handle == other.Handle;
    public static bool operator ==(PgFont left, PgFont right) => left.Equals(right);
    public static bool operator !=(PgFont left, PgFont right) => !left.Equals(right);
    /// <summary>
    /// Hashing the same handle that equality compares keeps equal fonts in the same dictionary
    /// bucket.
    /// </summary>
    public override int GetHashCode() => Handle.GetHashCode();
    public override string ToString() => Name;
}
