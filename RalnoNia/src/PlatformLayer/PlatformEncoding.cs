/*
 * Stateless helpers that turn single Unicode code points into and out of bytes in UTF-8,
 * little-endian UTF-16, little-endian UTF-32 and ASCII, plus fixed tables that classify a code
 * point. Decoding reads one code point from the start of a byte view with BytesToCodepoint, and
 * the GetConsumedBytes helpers tell a caller how far to step before the next call. EncodeCodepoint
 * writes one code point into a caller's buffer and returns its byte count, with 0 meaning nothing
 * was written; the line-ending and tab helpers are thin calls into it. ToManagedString decodes a
 * whole view at once, and the Is* predicates answer table lookups with no shared state.
 */
using RalnoNia.Memory;
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RalnoNia.PlatformLayer;


public static class PlatformEncoding
{
    public const Int32 HorizontalEllipsisCodepoint = 0x2026;

    /// <summary>
    /// Gives a byte budget for a char count by multiplying by a per-encoding factor; for 10 chars
    /// that is 20 for UTF-16, 30 for UTF-8, 10 for ASCII, and 40 for UTF-32 or any other value.
    /// </summary>
    public static Int32 EstimateByteCapacity(Int32 charCount, TextEncoding encoding)
    {
        return encoding switch
        {
            TextEncoding.Utf16   => charCount * 2,
            TextEncoding.Utf8    => charCount * 3,
            TextEncoding.Ascii   => charCount * 1,
            TextEncoding.Utf32   => charCount * 4,
            _ => charCount * 4
        };
    }

    /// <summary>
    /// Returns the bytes every code point takes when that is constant and 0 when it varies, so 0
    /// tells a caller it cannot step with a fixed stride; UTF-16 is 0 because a surrogate pair
    /// takes 4 bytes, and unknown encodings also give 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Int32 GetFixedWidthBytes(TextEncoding enc) => enc switch
    {
        TextEncoding.Utf8   => 0,
        TextEncoding.Utf16  => 0,
        TextEncoding.Utf32  => 4,
        TextEncoding.Ascii  => 1,
        _                   => 0
    };

    /// <summary>
    /// Code point 10 is LF, 13 below is CR and 9 is tab; each returns EncodeCodepoint's byte count
    /// unchanged, 0 when the buffer is too short.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Int32 EncodeLineFeed(View<byte> buffer, TextEncoding enc) =>
    EncodeCodepoint(10, buffer, enc);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Int32 EncodeCarriageReturn(View<byte> buffer, TextEncoding enc) =>
        EncodeCodepoint(13, buffer, enc);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Int32 EncodeTabulation(View<byte> buffer, TextEncoding enc) =>
        EncodeCodepoint(9, buffer, enc);

    /// <summary>
    /// CRLF writes CR and then LF into the space after the bytes already written, so in UTF-16 the
    /// result is 0D 00 0A 00 and the return is 4.
    /// </summary>
    public static unsafe int EncodeLineEnding(LineEndingStyle style, View<byte> buffer, TextEncoding enc)
    {
        Int32 written = 0;
        if (style == LineEndingStyle.CR || style == LineEndingStyle.CRLF)
        {
            written += EncodeCarriageReturn(new View<byte>(buffer.Ptr + written, buffer.Count - written), enc);
        }

        if (style == LineEndingStyle.LF || style == LineEndingStyle.CRLF)
        {
            written += EncodeLineFeed(new View<byte>(buffer.Ptr + written, buffer.Count - written), enc);
        }

        // Any style other than CR, LF or CRLF writes nothing and returns 0.
        return written;
    }

    /// <summary>
    /// Reads only the first code point at the start of the view and ignores any bytes after it; -1
    /// means a null or too-short view, an unknown encoding, or a UTF-8 byte that starts no
    /// sequence.
    /// </summary>
    public static unsafe int BytesToCodepoint(View<byte> bytes, TextEncoding enc)
    {
        switch (enc)
        {
            case TextEncoding.Utf8:
                if (bytes.Ptr is null || bytes.Count == 0)
                    return -1;

                // The lead byte's high bits pick the sequence length, using the same tests as
                // GetConsumedBytesUtf8.
                Byte first = bytes[0];

                // Fast path for standard ASCII characters (U+0000 to U+007F)
                if (first < 0x80)
                    return first;

                // 2-Byte Sequence: 110xxxxx 10xxxxxx (U+0080 to U+07FF)
                if ((first & 0xE0) == 0xC0)
                {
                    if (bytes.Count < 2) return -1;
                    // For C3 A9: (0x03 << 6) | 0x29 = 0xE9.
                    return ((first & 0x1F) << 6) | (bytes[1] & 0x3F);
                }
                // 3-Byte Sequence: 1110xxxx 10xxxxxx 10xxxxxx (U+0800 to U+FFFF)
                else if ((first & 0xF0) == 0xE0)
                {
                    if (bytes.Count < 3) return -1;
                    // For E2 80 A6: (0x2 << 12) | (0x00 << 6) | 0x26 = 0x2026, the
                    // HorizontalEllipsisCodepoint value.
                    return ((first & 0x0F) << 12) | ((bytes[1] & 0x3F) << 6) | (bytes[2] & 0x3F);
                }
                // 4-Byte Sequence: 11110xxx 10xxxxxx 10xxxxxx 10xxxxxx (U+10000 to U+10FFFF)
                else if ((first & 0xF8) == 0xF0)
                {
                    if (bytes.Count < 4) return -1;
                    // For F0 9F 98 80: (0 << 18) | (0x1F << 12) | (0x18 << 6) | 0 = 0x1F600.
                    return ((first & 0x07) << 18) | ((bytes[1] & 0x3F) << 12) | ((bytes[2] & 0x3F) << 6) | (bytes[3] & 0x3F);
                }
                return -1;
            case TextEncoding.Utf16:
                // UTF-16 units are read little-endian, first byte as the low half.
                if (bytes.Ptr is null || bytes.Count < 2)
                    return -1;

                // Read the core 16-bit word (Little-Endian layout mapping)
                Int32 low = bytes[0] | (bytes[1] << 8);

                // A pair is combined only when four bytes are present and the second unit is a low
                // surrogate; otherwise the first unit is returned as read, surrogate values
                // included.
                if (bytes.Count >= 4)
                {
                    // Check whether the first unit is a high surrogate
                    UInt16 high = (UInt16)low;
                    if (high >= 0xD800 && high <= 0xDBFF)
                    {
                        UInt16 fallthroughLow = (UInt16)(bytes[2] | (bytes[3] << 8));
                        // For D83D DE00: (0x3D << 10) + 0x200 + 0x10000 = 0xF400 + 0x200 + 0x10000
                        // = 0x1F600.
                        if (fallthroughLow >= 0xDC00 && fallthroughLow <= 0xDFFF)
                        {
                            // Combine a surrogate pair into a valid Unicode code point (0x10000–0x10FFFF)
                            return ((high - 0xD800) << 10) + (fallthroughLow - 0xDC00) + 0x10000;
                        }
                    }
                }

                return low;
            case TextEncoding.Utf32:
                if (bytes.Ptr is null || bytes.Count < 4)
                    return -1;

                // Little-endian; a top byte of 0x80 or more sets the sign bit, so the result comes
                // back negative.
                return bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);

            case TextEncoding.Ascii:
                if (bytes.Ptr is null || bytes.Count == 0)
                    return -1;

                // The byte is returned as is, so 0x80 to 0xFF come back as 128 to 255 rather than
                // -1.
                return bytes[0];

            default:
                return -1;
        }
    }

    /// <summary>
    /// Unlike BytesToCodepoint this decodes the whole view; null or empty input and unknown
    /// encodings give String.Empty.
    /// </summary>
    public static unsafe System.String ToManagedString(View<byte> bytes, TextEncoding enc)
    {
        if (bytes.Ptr is null || bytes.Count == 0)
            return System.String.Empty;

        switch (enc)
        {
            case TextEncoding.Utf8:
                // Decode the UTF-8 bytes straight to a managed String
                return Marshal.PtrToStringUTF8((IntPtr)bytes.Ptr, (Int32)bytes.Count);
            // Count / 2 uses integer division, so an odd last byte is dropped.
            case TextEncoding.Utf16:
                // Direct memory copy casting straight into a string using the high-performance char pointer constructor
                return new System.String((Char*)bytes.Ptr, 0, (Int32)(bytes.Count / 2));

            case TextEncoding.Utf32:
                // Allocate a stack buffer worst-case for UTF-32 to UTF-16 transcoding (2 chars per 1 codepoint 4 bytes)
                Int32 count = (Int32)(bytes.Count / 4);
                // One code point yields at most two chars, so 3 code points reserve 6 chars.
                Int32 capacity = count * 2;
                // Up to 256 chars go on the stack and larger inputs on the heap; the string
                // constructor copies the span, so the stack memory does not escape.
                Span<char> charSpan = capacity <= 256 ? stackalloc char[capacity] : new char[capacity];

                Int32 j = 0;
                for (Int32 i = 0; i < count; i++)
                {
                    Int32 codepoint = bytes[i * 4] | (bytes[i * 4 + 1] << 8) | (bytes[i * 4 + 2] << 16) | (bytes[i * 4 + 3] << 24);
                    // Values up to 0xFFFF are one char; for 0x1F600, 0x1F600 - 0x10000 = 0xF600,
                    // high = 0xD800 + 0x3D = 0xD83D, low = 0xDC00 + 0x200 = 0xDE00.
                    if (codepoint <= 0xFFFF)
                    {
                        charSpan[j++] = (Char)codepoint;
                    }
                    else
                    {
                        codepoint -= 0x10000;
                        charSpan[j++] = (Char)(0xD800 + (codepoint >> 10));
                        charSpan[j++] = (Char)(0xDC00 + (codepoint & 0x3FF));
                    }
                }
                // Only the j chars actually written go into the string.
                return new System.String(charSpan.Slice(0, j));
            case TextEncoding.Ascii:
                // Each byte widens to the char with the same value, so bytes 0x80 to 0xFF become
                // U+0080 to U+00FF.
                Int32 length = (Int32)bytes.Count;
                byte* ptr = bytes.Ptr;

                // Safely allocate an empty managed String buffer
                System.String result = new System.String('\0', length);

                // Write raw bytes directly into the allocated string memory space
                fixed (Char* chPtr = result)
                {
                    for (Int32 i = 0; i < length; i++)
                    {
                        chPtr[i] = (Char)ptr[i];
                    }
                }
                return result;
            default:
                return System.String.Empty;
        }
    }

    /// <summary>
    /// Writes one code point at the start of the buffer and returns how many bytes it used; 0 means
    /// nothing was written because the buffer was too short for that form, the value is above
    /// 0x10FFFF in UTF-8 or UTF-16, or the encoding is unknown.
    /// </summary>
    public static unsafe Int32 EncodeCodepoint(Int32 codepoint, View<byte> buffer, TextEncoding enc)
    {
        switch (enc)
        {
            case TextEncoding.Utf8:
                if (codepoint < 0x80)
                {
                    if (buffer.Count < 1) return 0;
                    *buffer.Ptr = (byte)codepoint;
                    return 1;
                }
                else if (codepoint < 0x800)
                {
                    // 0xE9 is written as C3 A9.
                    if (buffer.Count < 2) return 0;
                    *(buffer.Ptr + 0) = (byte)(0xC0 | (codepoint >> 6));
                    *(buffer.Ptr + 1) = (byte)(0x80 | (codepoint & 0x3F));
                    return 2;
                }
                else if (codepoint < 0x10000)
                {
                    // 0x2026 is written as E2 80 A6.
                    if (buffer.Count < 3) return 0;
                    *(buffer.Ptr + 0) = (byte)(0xE0 | (codepoint >> 12));
                    *(buffer.Ptr + 1) = (byte)(0x80 | ((codepoint >> 6) & 0x3F));
                    *(buffer.Ptr + 2) = (byte)(0x80 | (codepoint & 0x3F));
                    return 3;
                }
                else if (codepoint <= 0x10FFFF)
                {
                    // 0x1F600 is written as F0 9F 98 80.
                    if (buffer.Count < 4) return 0;
                    *(buffer.Ptr + 0) = (byte)(0xF0 | (codepoint >> 18));
                    *(buffer.Ptr + 1) = (byte)(0x80 | ((codepoint >> 12) & 0x3F));
                    *(buffer.Ptr + 2) = (byte)(0x80 | ((codepoint >> 6) & 0x3F));
                    *(buffer.Ptr + 3) = (byte)(0x80 | (codepoint & 0x3F));
                    return 4;
                }
                return 0;
            case TextEncoding.Utf16:
                // Low byte first; any value below 0x10000, a surrogate value included, is written
                // as one unit.
                if (codepoint < 0x10000)
                {
                    if (buffer.Count < 2) return 0;
                    *(buffer.Ptr + 0) = (byte)(codepoint & 0xFF);
                    *(buffer.Ptr + 1) = (byte)((codepoint >> 8) & 0xFF);
                    return 2;
                }
                else if (codepoint <= 0x10FFFF)
                {
                    if (buffer.Count < 4) return 0;
                    // 0x1F600 gives cp 0xF600, high 0xD83D and low 0xDE00, stored as 3D D8 00 DE.
                    Int32 cp = codepoint - 0x10000;
                    UInt16 high = (UInt16)((cp >> 10) + 0xD800);
                    UInt16 low = (UInt16)((cp & 0x3FF) + 0xDC00);

                    *(buffer.Ptr + 0) = (byte)(high & 0xFF);
                    *(buffer.Ptr + 1) = (byte)((high >> 8) & 0xFF);
                    *(buffer.Ptr + 2) = (byte)(low & 0xFF);
                    *(buffer.Ptr + 3) = (byte)((low >> 8) & 0xFF);
                    return 4;
                }
                return 0;
            case TextEncoding.Utf32:
                // All four bytes are written little-endian with no range test, so only a short
                // buffer returns 0.
                if (buffer.Count < 4) return 0;
                *(buffer.Ptr + 0) = (byte)(codepoint & 0xFF);
                *(buffer.Ptr + 1) = (byte)((codepoint >> 8) & 0xFF);
                *(buffer.Ptr + 2) = (byte)((codepoint >> 16) & 0xFF);
                *(buffer.Ptr + 3) = (byte)((codepoint >> 24) & 0xFF);
                return 4;
            case TextEncoding.Ascii:
                // Always writes one byte when there is room; any value above 0x7F, negatives
                // aside, becomes a question mark.
                if (buffer.Count < 1) return 0;
                // If it exceeds the basic ASCII range, emit a question mark (0x3F)
                *buffer.Ptr = codepoint <= 0x7F ? (byte)codepoint : (byte)0x3F;
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Judges the length from the lead byte alone and does not check that the view holds that many
    /// bytes; 0 comes back for null, empty, or a byte matching none of the four lead patterns, such
    /// as a 10xxxxxx continuation byte, so a caller stepping by the result must handle 0 or it
    /// stays in place.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe int GetConsumedBytesUtf8(View<byte> slice)
    {
        if (slice.Ptr is null || slice.Count == 0) return 0;

        Byte first = slice[0];
        if (first < 0x80) return 1;
        if ((first & 0xE0) == 0xC0) return 2;
        if ((first & 0xF0) == 0xE0) return 3;
        if ((first & 0xF8) == 0xF0) return 4;

        return 0;
    }

    /// <summary>
    /// Matches only the listed values; zero-width characters such as 0x200B are absent here and are
    /// found by IsUnicodeZeroWidth instead.
    /// </summary>
    public static Boolean IsUnicodeWhitespace(Int32 codepoint)
    {
        return codepoint switch
        {
            // Standard ASCII whitespace (Tab, LF, VT, FF, CR, Space)
            0x0009 or 0x000A or 0x000B or 0x000C or 0x000D or 0x0020 => true,

            // Extended Latin-1 & General Whitespace
            0x0085 or 0x00A0 => true,

            // Ogham
            0x1680 => true,

            // Typographic Em-spaces and thin-spaces
            0x2000 or 0x2001 or 0x2002 or 0x2003 or 0x2004 or 0x2005 or
            0x2006 or 0x2007 or 0x2008 or 0x2009 or 0x200A => true,

            // Line and Paragraph separators
            0x2028 or 0x2029 => true,

            // CJK and Narrow No-Break spaces
            0x202F or 0x205F or 0x3000 => true,
            _ => false,
        };
    }

    /// <summary>
    /// CR and LF are each true on their own, so a CRLF pair yields two hits unless the caller joins
    /// them.
    /// </summary>
    public static Boolean IsLineBreak(Int32 codepoint)
    {
        return codepoint switch
        {
            // LF, CR, NEL, LS, PS
            0x000A or 0x000D or 0x0085 or 0x2028 or 0x2029 => true,
            _ => false,
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Boolean IsCarriageReturn(Int32 codepoint) => codepoint == 0x000D;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Boolean IsLineFeed(Int32 codepoint) => codepoint == 0x000A;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Boolean IsTabulation(Int32 codepoint) => codepoint == 0x0009;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Boolean IsSpace(Int32 codepoint) => codepoint == 0x0020;

    /// <summary>
    /// U+00AD is also true in IsUnicodeInvisible and IsControlOrFormat.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Boolean IsSoftHyphen(Int32 codepoint) => codepoint == 0x00AD;

    /// <summary>
    /// Returns true if the whitespace check, the zero-width check or the list below matches, in
    /// that order; -1, the decode-failure value, is false before any lookup, and through the
    /// whitespace check tab, LF, CR and the plain space all count as invisible.
    /// </summary>
    public static Boolean IsUnicodeInvisible(Int32 codepoint)
    {
        if (codepoint == -1) return false;

        if (IsUnicodeWhitespace(codepoint)) return true;
        if (IsUnicodeZeroWidth(codepoint)) return true;

        return codepoint switch
        {
            // Control characters (except Tab and LF)
            >= 0x0000 and <= 0x0008 or
            >= 0x000B and <= 0x001F or
            0x007F or
            0x00AD or 0x034F or 0x061C or
            0x115F or 0x1160 or 0x17B4 or 0x17B5 or 0x180E or
            0x3164 or 0xFEFF => true,
            _ => false
        };
    }

    /// <summary>
    /// The variation selectors U+FE00 to U+FE0F and U+E0100 to U+E01EF are also true in
    /// IsCombiningMark.
    /// </summary>
    public static Boolean IsUnicodeZeroWidth(Int32 codepoint)
    {
        return codepoint switch
        {
            // Formatters and Bidirectional Overrides
            0x180E or 0x200B or 0x200C or 0x200D or 0x200E or 0x200F or
            0x202A or 0x202B or 0x202C or 0x202D or 0x202E or
            0x2060 or 0x2061 or 0x2062 or 0x2063 or 0x2064 or
            0x2066 or 0x2067 or 0x2068 or 0x2069 or
            0xFE00 or 0xFE01 or 0xFE02 or 0xFE03 or 0xFE04 or 0xFE05 or
            0xFE06 or 0xFE07 or 0xFE08 or 0xFE09 or 0xFE0A or 0xFE0B or
            0xFE0C or 0xFE0D or 0xFE0E or 0xFE0F or
            0xFEFF => true,

            // Variation Selectors Supplement range
            >= 0xE0100 and <= 0xE01EF => true,
            _ => false
        };
    }

    /// <summary>
    /// Fixed ranges of nonspacing marks; no value here is also listed in IsSpacingMark, so a code
    /// point matches at most one of the two.
    /// </summary>
    public static Boolean IsCombiningMark(Int32 cp)
    => cp switch
    {
        >= 0x0300  and <= 0x036F  or
        >= 0x0483  and <= 0x0489  or
        >= 0x0591  and <= 0x05BD  or
        0x05BF or
        >= 0x05C1  and <= 0x05C2  or
        >= 0x05C4  and <= 0x05C5  or
        0x05C7 or
        >= 0x0610  and <= 0x061A  or
        >= 0x064B  and <= 0x065F  or
        0x0670 or
        >= 0x06D6  and <= 0x06DC  or
        >= 0x06DF  and <= 0x06E4  or
        >= 0x06E7  and <= 0x06E8  or
        >= 0x06EA  and <= 0x06ED  or
        0x0711 or
        >= 0x0730  and <= 0x074A  or
        >= 0x07A6  and <= 0x07B0  or
        >= 0x07EB  and <= 0x07F3  or
        0x07FD or
        >= 0x0816  and <= 0x0823  or
        >= 0x0825  and <= 0x082D  or
        >= 0x0859  and <= 0x085B  or
        >= 0x08D3  and <= 0x08E1  or
        >= 0x08E3  and <= 0x0902  or
        0x093A or
        0x093C or
        >= 0x0941  and <= 0x0948  or
        0x094D or
        >= 0x0951  and <= 0x0957  or
        >= 0x0962  and <= 0x0963  or
        0x0981 or
        0x09BC or
        >= 0x09C1  and <= 0x09C4  or
        0x09CD or
        >= 0x09E2  and <= 0x09E3  or
        >= 0x0A01  and <= 0x0A02  or
        0x0A3C or
        >= 0x0A41  and <= 0x0A42  or
        >= 0x0A47  and <= 0x0A48  or
        >= 0x0A4B  and <= 0x0A4D  or
        >= 0x0A81  and <= 0x0A82  or
        0x0ABC or
        >= 0x0AC1  and <= 0x0AC5  or
        >= 0x0AC7  and <= 0x0AC8  or
        0x0ACD or
        0x0B01 or
        0x0B3C or
        0x0B3F or
        >= 0x0B41  and <= 0x0B44  or
        0x0B4D or
        0x0B56 or
        0x0BC0 or
        0x0BCD or
        0x0E31 or
        >= 0x0E34  and <= 0x0E3A  or
        >= 0x0E47  and <= 0x0E4E  or
        0x0EB1 or
        >= 0x0EB4  and <= 0x0EBC  or
        >= 0x0EC8  and <= 0x0ECD  or
        >= 0x1AB0  and <= 0x1AFF  or
        >= 0x1DC0  and <= 0x1DFF  or
        >= 0x20D0  and <= 0x20F0  or
        >= 0xFE00  and <= 0xFE0F  or
        >= 0xFE20  and <= 0xFE2F  or
        >= 0xE0100 and <= 0xE01EF => true,
        _ => false
    };

    /// <summary>
    /// True only for the listed values between 0x0903 and 0x0EB3; everything else, negatives
    /// included, is false.
    /// </summary>
    public static Boolean IsSpacingMark(Int32 cp)
    => cp switch
    {
        0x0903  or
        0x093B  or
        >= 0x093E  and <= 0x0940 or
        >= 0x0949  and <= 0x094C or
        >= 0x094E  and <= 0x094F or
        >= 0x0982  and <= 0x0983 or
        >= 0x09BE  and <= 0x09C0 or
        >= 0x09C7  and <= 0x09C8 or
        >= 0x09CB  and <= 0x09CC or
        0x0A03  or
        >= 0x0A3E  and <= 0x0A40 or
        0x0A83  or
        >= 0x0ABE  and <= 0x0AC0 or
        0x0AC9  or
        >= 0x0ACB  and <= 0x0ACC or
        >= 0x0B02  and <= 0x0B03 or
        0x0B3E  or
        0x0B40  or
        >= 0x0B47  and <= 0x0B4C or
        >= 0x0BBE  and <= 0x0BBF or
        >= 0x0BC1  and <= 0x0BCC or
        0x0E33  or
        0x0EB3 => true,
        _ => false
    };

    /// <summary>
    /// Whole listed ranges count, so every value in 0x4E00 to 0x9FFF is a letter, while anything
    /// outside them, including ASCII digits 0x30 to 0x39, is false.
    /// </summary>
    public static Boolean IsLetter(Int32 cp)
    => cp switch
    {
        >= 0x41    and <= 0x5A  or
        >= 0x61    and <= 0x7A  or
        0xAA or
        0xB5 or
        0xBA or
        >= 0xC0    and <= 0xD6  or
        >= 0xD8    and <= 0xF6  or
        >= 0xF8    and <= 0x2C1 or
        >= 0x370   and <= 0x3FF or
        >= 0x400   and <= 0x52F or
        >= 0x531   and <= 0x58F or
        >= 0x10A0  and <= 0x10FF or
        >= 0x1100  and <= 0x11FF or
        >= 0x1E00  and <= 0x1FFF or
        >= 0x2C60  and <= 0x2C7F or
        >= 0x3040  and <= 0x30FF or
        >= 0x3400  and <= 0x4DBF or
        >= 0x4E00  and <= 0x9FFF or
        >= 0xA000  and <= 0xA48F or
        >= 0xAC00  and <= 0xD7A3 or
        >= 0xF900  and <= 0xFAFF or
        >= 0x20000 and <= 0x2A6DF or
        >= 0x2A700 and <= 0x2EBEF or
        >= 0x30000 and <= 0x3134F => true,
        _ => false
    };

    /// <summary>
    /// A test on one code point only; whether a '.' really ends a sentence, as opposed to an
    /// abbreviation or decimal point, is left to the caller.
    /// </summary>
    public static Boolean IsSentenceTerminator(Int32 cp)
    => cp switch
    {
        0x21 or 0x2E or 0x3F or
        0x055C or 0x055E or 0x0589 or
        0x061E or
        0x061F or
        0x06D4 or
        0x0700 or
        0x0701 or
        0x0702 or
        0x0964 or
        0x0965 or
        0x104A or
        0x104B or
        0x1362 or
        0x1367 or
        0x1368 or
        0x166E or
        0x1803 or
        0x1809 or
        0x1944 or
        0x1945 or
        0x203C or 0x203D or
        0x2047 or 0x2048 or 0x2049 or
        0x3002 or
        0xFE52 or 0xFE56 or 0xFE57 or
        0xFF01 or 0xFF0E or 0xFF1F or 0xFF61 => true,
        _ => false
    };

    /// <summary>
    /// Covers 0x00 to 0x1F and 0x7F to 0x9F plus listed format characters, so tab, LF and CR are
    /// true here, while the plain space is false, unlike IsUnicodeInvisible.
    /// </summary>
    public static Boolean IsControlOrFormat(Int32 cp)
    => cp switch
    {
        >= 0x0     and <= 0x1F or    >= 0x7F and <= 0x9F or
        0xAD or
        >= 0x600   and <= 0x605 or
        0x6DD or
        0x70F or
        0x890 or
        0x891 or
        0x8E2 or
        0x61C or
        0x180E or
        >= 0x200B  and <= 0x200F or
        >= 0x2028  and <= 0x202E or
        >= 0x2060  and <= 0x2064 or
        >= 0x2066  and <= 0x206F or
        0xFEFF or
        >= 0xFFF9  and <= 0xFFFB or
        >= 0x13430 and <= 0x1343F or
        >= 0x1BCA0 and <= 0x1BCA3 or
        >= 0x1D173 and <= 0x1D17A or
        0xE0001 or
        >= 0xE0020 and <= 0xE007F => true,
        _ => false
    };

    /// <summary>
    /// Returns 4 only for a high surrogate followed by a low surrogate within the view; a high
    /// surrogate with under 4 bytes or no low surrogate after it, a lone low surrogate and any
    /// other unit step 2, which matches how BytesToCodepoint falls back to the first unit, and 0
    /// comes only from null or fewer than 2 bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe int GetConsumedBytesUtf16(View<byte> slice)
    {
        if (
            slice.Ptr is null
            || slice.Count < 2
        )
            return 0;
            
        // Read the initial 16-bit unit (Little-Endian)
        UInt16 first = (UInt16)(slice[0] | (slice[1] << 8));
        
        // Check if first unit is a High Surrogate (0xD800 to 0xDBFF)
        if (first >= 0xD800 && first <= 0xDBFF)
        {
            if (slice.Count >= 4)
            {
                UInt16 second = (UInt16)(slice[2] | (slice[3] << 8));
                // Check if second unit is a Low Surrogate (0xDC00 to 0xDFFF)
                if (second >= 0xDC00 && second <= 0xDFFF)
                {
                    return 4; // Valid surrogate pair consumed
                }
            }
            return 2; // Dangling high surrogate (invalid, consume 1 unit only)
        }
        
        // Regular Basic Multilingual Plane character (0x0000 to 0xFFFF)
        return 2;
    }
}
