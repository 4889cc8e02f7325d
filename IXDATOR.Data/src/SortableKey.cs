/*
 * Turns numbers into fixed-length big-endian byte keys whose plain byte-by-byte order equals
 * numeric order, for use as index keys.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace IXDATOR.Data;

/// <summary>
/// Encodes datatypes into a sortable byte array, Since BitConverter is NOT cross-platform
/// </summary>
public static class SortableKey
{
    /// <summary>
    /// Length of an encoded Int64 key
    /// </summary>
    public const int Int64Length = sizeof(long);

    /// <summary>
    /// Length of an encoded Decimal key
    /// </summary>
    public const int DecimalLength = 24;

    /// <summary>
    /// Encodes a long into make it binary sortable as an unsigned big-endian number
    /// </summary>
    /// <param name="value"></param>
    /// <param name="destination"></param>
    public static void Write(long value, Span<byte> destination)
    {
        // XOR with long.MinValue flips the sign bit: long.MinValue maps to all zero bytes, -1 to
        // 0x7FFF...FF and 0 to 0x8000...00, so negatives sort before positives.
        BinaryPrimitives.WriteUInt64BigEndian(destination, (ulong)(value ^ long.MinValue));
    }

    /// <summary>
    /// Encodes a decimal value into a binary sortable format
    /// </summary>
    /// <param name="value">The value to write</param>
    /// <param name="destination"></param>
    public static void Write(decimal value, Span<byte> destination)
    {
        // decimal.GetBits fills low, middle and high mantissa words plus a flags word holding the
        // scale in bits 16 to 23 and the sign in the top bit.
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(value, bits);

        var mantissa = new BigInteger((uint)bits[0])
                       | new BigInteger((uint)bits[1]) << 32
                       | new BigInteger((uint)bits[2]) << 64;

        var scale = bits[3] >> 16 & 0xFF;
        // Rescales every value to 28 decimal places so they compare as plain integers: 1.5 is
        // mantissa 15 at scale 1 and becomes 15 × 10^27, and 1.50 gives the same key.
        var sortable = mantissa * BigInteger.Pow(10, 28 - scale);
        if (bits[3] < 0)
            sortable = -sortable;

        // A mantissa below 2^96 times 10^28 stays below 2^190, so adding 2^191 makes every value
        // non-negative while order is kept and the result still fits in 192 bits, which is 24
        // bytes.
        var ordered = sortable + (BigInteger.One << 191);
        // Leading bytes are zeroed and the number is written right-aligned, so every key is
        // exactly 24 bytes and shorter numbers sort correctly.
        destination[..DecimalLength].Clear();
        var byteCount = ordered.GetByteCount(isUnsigned: true);
        ordered.TryWriteBytes(destination.Slice(DecimalLength - byteCount, byteCount), out _,
            isUnsigned: true, isBigEndian: true);
    }
}
