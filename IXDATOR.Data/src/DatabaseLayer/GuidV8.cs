/*
 * Builds 16-byte UUIDv8 values from the current Unix time in milliseconds plus the random bytes of
 * a fresh Guid, then formats them as lower-case hex.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace IXDATOR.Data.DatabaseLayer;

[InlineArray(16)]
internal struct GuidV8
{
    /// <summary>
    /// With InlineArray(16), First is the element field, so the struct is sixteen bytes reached
    /// through the indexer or as a Span&lt;byte&gt;.
    /// </summary>
    public byte First;

    /// <summary>
    /// Generates a UUIDv8 according to RFC 9562. The first 48 bits are derived from an incremental timestamp 
    /// and thus sortable. The remaining 80 bits are sufficiently random to limit risk of generating the same UUID globally. 
    /// </summary>
    /// <returns>Sortable UUIDv8</returns>
    public static GuidV8 Create()
    {
        // Timestamp in ms since Unix epoch.
        var utcUtime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Six bytes hold 2^48 ms, about 8,900 years past 1970, so dropping the timestamp's higher
        // bytes loses nothing for current times.
        var newGuid = new GuidV8();

        // first, copy lowest 48 bits of timestamp into first 48 bits
        utcUtime.AsSpan().Slice(0, 6).CopyToReverse(newGuid.AsSpan());

        // Remaining 80 bits are random
        var randomBytes = Guid.NewGuid();

        // copy into uuid; the Version (48-51) and Variant (64-65) bits
        // are then overwritten
        randomBytes.AsSpan().Slice(6).CopyTo(newGuid.AsSpan().Slice(6));

        // Set the 48..51 (Version) bits to "1000"
        // Also bits 64, 65 are "10" (0-indexed)
        newGuid[6] = (byte)((( /* Clear upper nibble */newGuid[6] & 0x0F) | 0x80) /* and set it to 1000 */);
        // Masking with 0b1011_1111 clears bit 6 and OR with 0x80 sets bit 7, so the top two bits
        // are always 10; for example, 0xFF becomes 0xBF.
        newGuid[8] = (byte)(((newGuid[8] & 0b1011_1111) | 0b1000_0000));

        return newGuid;
    }

    /// <summary>
    /// Formats the UUID as lower-case hex in the 8-4-4-4-12 layout.
    /// </summary>
    /// <returns>uuid</returns>
    public override string ToString()
    {
        static char Hex(int v) => v < 10 ? (char)('0' + v) : (char)('a' + (v - 10));

        Span<byte> b = this;
        Span<char> chars = stackalloc char[36];
        int j = 0;

        for (int i = 0; i < 16; i++)
        {
            // Hyphens before bytes 4, 6, 8 and 10 split the bytes 4-2-2-2-6, giving 36 chars.
            if (i is 4 or 6 or 8 or 10)
                chars[j++] = '-';

            var b_i = b[i];
            chars[j++] = Hex(b_i >> 4);
            chars[j++] = Hex(b_i & 0x0F);
        }

        return new string(chars);
    }
}
