/*
 * Views an unmanaged value as its raw bytes, for keys and stored field values.
 */
using System.Runtime.InteropServices;

namespace IXDATOR.Data;

public static class SpanExtensions
{
    /// <summary>
    /// The bytes of the variable itself, not of a copy: the span is only valid while the variable is.
    /// </summary>
    public static Span<byte> AsSpan<T>(ref this T value) where T : unmanaged
        => MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));

    /// <summary>
    /// True when both values hold the same bytes.
    /// </summary>
    public static bool MemoryEquals<T>(this ref T a, T b) where T : unmanaged
        => a.AsSpan().SequenceEqual(b.AsSpan());

    /// <summary>
    /// Copies the values into the start of destination, last first.
    /// </summary>
    public static void CopyToReverse<T>(this Span<T> source, Span<T> destination)
    {
        source.CopyTo(destination);
        destination[..source.Length].Reverse();
    }
}
