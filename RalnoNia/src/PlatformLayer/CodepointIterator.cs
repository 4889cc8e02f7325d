/*
 * Walks a byte view one codepoint at a time in either direction, for UTF-8, UTF-16, UTF-32 or
 * ASCII text, and exposes the bytes of the codepoint it just stepped over. Next and Previous share
 * three pieces of state: the current codepoint slice, its index and a byte cursor. After Next the
 * cursor sits at the end of the current codepoint, and after Previous it sits at its start, so
 * alternating calls revisit the same codepoint. Both return the number of bytes stepped. They
 * return 0 at either end of the text or for an unknown encoding, which callers use as the loop
 * stop.
 */
using System.Runtime.CompilerServices;

namespace RalnoNia.PlatformLayer
{
    public unsafe struct CodepointIterator
    {
        /// <summary>
        /// Slice of Bytes holding the codepoint last stepped over; it stays default until the first
        /// successful step.
        /// </summary>
        public View<byte> Current_Codepoint;
        /// <summary>
        /// Starts at -1, so the first successful Next makes it 0, and stepping Previous back over
        /// that codepoint returns it to -1.
        /// </summary>
        public int Current_CodepointIndex;
        /// <summary>
        /// Byte offset into Bytes, used as the cursor for both directions.
        /// </summary>
        public int Current_ByteIndex;
        public View<byte> Bytes;
        public TextEncoding Encoding;

        public CodepointIterator(View<byte> bytes, TextEncoding encoding)
        {
            Current_CodepointIndex = -1;
            Current_ByteIndex = 0;
            Bytes = bytes;
            Encoding = encoding;

            Current_Codepoint = default;
        }
        public CodepointIterator(StringView strRef) : this(strRef.Bytes, strRef.Encoding)
        {
        }
 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Next()
        {
            switch (Encoding)
            {
                case TextEncoding.Utf8:
                    if (Current_ByteIndex >= Bytes.Count)
                        return 0;

                    // Decodes from the cursor to the end of Bytes so the decoder can see every
                    // byte a multi-byte sequence may need.
                    View<byte> remaining_utf8 = Bytes.Slice((long)Current_ByteIndex, (long)(Bytes.Count - Current_ByteIndex));
                    int consumedUtf8 = PlatformEncoding.GetConsumedBytesUtf8(remaining_utf8);

                    // The cursor and index move only when the reported length fits inside the
                    // remaining bytes; otherwise 0 is returned.
                    if (consumedUtf8 > 0 && consumedUtf8 <= remaining_utf8.Count)
                    {
                        Current_Codepoint = remaining_utf8.Slice(0, consumedUtf8);
                        Current_ByteIndex += consumedUtf8;
                        Current_CodepointIndex++;
                    }
                    return consumedUtf8 > 0 && consumedUtf8 <= remaining_utf8.Count ? consumedUtf8 : 0;

                case TextEncoding.Utf16:
                    if (Current_ByteIndex >= Bytes.Count)
                        return 0;

                    View<byte> remaining_utf16 = Bytes.Slice((long)Current_ByteIndex, (long)(Bytes.Count - Current_ByteIndex));
                    int consumedUtf16 = PlatformEncoding.GetConsumedBytesUtf16(remaining_utf16);

                    if (consumedUtf16 > 0 && consumedUtf16 <= remaining_utf16.Count)
                    {
                        Current_Codepoint = remaining_utf16.Slice(0, consumedUtf16);
                        Current_ByteIndex += consumedUtf16;
                        Current_CodepointIndex++;
                    }
                    return consumedUtf16 > 0 && consumedUtf16 <= remaining_utf16.Count ? consumedUtf16 : 0;

                case TextEncoding.Utf32:
                    // Needs a whole 4-byte unit; with 10 bytes, two calls return 4 and the third
                    // returns 0, leaving the trailing 2 bytes unread.
                    if (Current_ByteIndex + 4 > Bytes.Count)
                        return 0;

                    Current_Codepoint = Bytes.Slice((long)Current_ByteIndex, 4);
                    Current_ByteIndex += 4;
                    Current_CodepointIndex++;
                    return 4;

                case TextEncoding.Ascii:
                    if (Current_ByteIndex >= Bytes.Count)
                        return 0;

                    Current_Codepoint = Bytes.Slice((long)Current_ByteIndex, 1);
                    Current_ByteIndex += 1;
                    Current_CodepointIndex++;
                    return 1;

                default:
                    return 0;
            }
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Previous()
        {
            switch (Encoding)
            {
                case TextEncoding.Utf8:
                    if (Current_ByteIndex <= 0)
                        return 0;

                    // Scan backward up to 4 bytes to find a valid preceding codepoint boundary
                    for (int backtrack = 1; backtrack <= 4 && backtrack <= Current_ByteIndex; backtrack++)
                    {
                        // Tries start points 1 to 4 bytes back, shortest first, and accepts the
                        // first one whose decoded length ends exactly at the cursor. If no start
                        // within 4 bytes, or within the start of Bytes, matches, nothing moves and
                        // 0 is returned.
                        int prevIndex = Current_ByteIndex - backtrack;
                        View<byte> prevChunk = Bytes.Slice((long)prevIndex, (long)(Bytes.Count - prevIndex));
                        int decodedLen = PlatformEncoding.GetConsumedBytesUtf8(prevChunk);

                        if (decodedLen == backtrack && prevIndex + decodedLen == Current_ByteIndex)
                        {
                            Current_Codepoint = Bytes.Slice((long)prevIndex, decodedLen);
                            Current_ByteIndex -= backtrack;
                            Current_CodepointIndex--;
                            return backtrack;
                        }
                    }
                    return 0;

                case TextEncoding.Utf16:
                    if (Current_ByteIndex <= 0)
                        return 0;

                    // Checks the last 4 bytes for a surrogate pair first, read as little-endian
                    // 16-bit units, so a pair is stepped over as one codepoint; for example, bytes
                    // 3D D8 00 DE give high 0xD83D and low 0xDE00, both in range, and 4 is
                    // returned.
                    if (Current_ByteIndex >= 4)
                    {
                        int surrogatePairIndex = Current_ByteIndex - 4;
                        View<byte> pairSlice = Bytes.Slice((long)surrogatePairIndex, 4);
                        ushort high = (ushort)(pairSlice[0] | (pairSlice[1] << 8));
                        ushort low = (ushort)(pairSlice[2] | (pairSlice[3] << 8));
                        if (high >= 0xD800 && high <= 0xDBFF && low >= 0xDC00 && low <= 0xDFFF)
                        {
                            Current_Codepoint = pairSlice;
                            Current_ByteIndex -= 4;
                            Current_CodepointIndex--;
                            return 4;
                        }
                    }

                    // Otherwise one 2-byte unit is taken as it is, whether or not it is a lone
                    // surrogate.
                    if (Current_ByteIndex >= 2)
                    {
                        int prevIndex = Current_ByteIndex - 2;
                        View<byte> prevSlice = Bytes.Slice((long)prevIndex, 2);
                        Current_Codepoint = prevSlice;
                        Current_ByteIndex -= 2;
                        Current_CodepointIndex--;
                        return 2;
                    }

                    return 0;

                case TextEncoding.Utf32:
                    // Fewer than 4 bytes behind the cursor means there is no codepoint to step
                    // back over.
                    if (Current_ByteIndex < 4)
                        return 0;

                    Current_ByteIndex -= 4;
                    Current_Codepoint = Bytes.Slice((long)Current_ByteIndex, 4);
                    Current_CodepointIndex--;
                    return 4;

                case TextEncoding.Ascii:
                    if (Current_ByteIndex <= 0)
                        return 0;

                    Current_ByteIndex -= 1;
                    Current_Codepoint = Bytes.Slice((long)Current_ByteIndex, 1);
                    Current_CodepointIndex--;
                    return 1;

                default:
                    return 0;
            }
        }
    }
}
