/*
 * Finds which line-break style a text uses and rewrites every break to a chosen style, in any
 * encoding the codepoint iterator supports. Both tasks walk the text with CodepointIterator and
 * peek at the codepoint after a carriage return to tell CR from CRLF. Normalizing first makes a
 * counting pass, and it allocates from the caller's scratch arena only when some break differs
 * from the target, so unchanged text comes back as the same view.
 */
using System;

namespace RalnoNia.PlatformLayer
{
    public static class LineEndingNormalizer
    {
        public static unsafe LineEndingStyle DetectLineEnding(View<byte> src, TextEncoding encoding)
        {
            // Null or empty input, like text with no breaks, reports LF as the default.
            if (src.Ptr == (byte*)0 || src.Count == 0)
                return LineEndingStyle.LF;

            CodepointIterator o = new(src, encoding);
            while (o.Next() != 0)
            {
                int current = PlatformEncoding.BytesToCodepoint(o.Current_Codepoint, encoding);
                if (current == '\r')
                {
                    // Peeks at the following codepoint without advancing the iterator by decoding
                    // the rest of the bytes from the cursor.
                    long remaining = o.Bytes.Count - o.Current_ByteIndex;
                    if (remaining > 0)
                    {
                        View<byte> nextSlice = o.Bytes.Slice((long)o.Current_ByteIndex, remaining);
                        int next = PlatformEncoding.BytesToCodepoint(nextSlice, encoding);
                        if (PlatformEncoding.IsLineFeed(next))
                            return LineEndingStyle.CRLF;
                    }
                    // Only the first break decides the style; text a CR b CR LF reports CR.
                    return LineEndingStyle.CR;
                }
                if (PlatformEncoding.IsLineFeed(current))
                    return LineEndingStyle.LF;
            }

            return LineEndingStyle.LF;
        }

        public static unsafe View<byte> NormalizeLineEndings(View<byte> src, TextEncoding encoding, LineEndingStyle target, ref Memory.ScratchArena scratch)
        {
            if (src.Ptr == (byte*)0 || src.Count == 0 || target == LineEndingStyle.Undefined)
                return src;

            // Eight bytes holds the longest encoded break, CRLF as two 4-byte UTF-32 units.
            byte* encodedLbBuffer = stackalloc byte[8];
            int encodedLbLen = PlatformEncoding.EncodeLineEnding(target, new View<byte>(encodedLbBuffer, 8), encoding);
            View<byte> encodedLb = new View<byte>(encodedLbBuffer, encodedLbLen);

            bool needsConversion = false;
            // Sums the exact output length, since the writing pass below makes the same decisions,
            // so the scratch array matches what is written.
            long maxSize = 0;

            CodepointIterator o = new CodepointIterator(src, encoding);
            while (o.Next() != 0)
            {
                int current = PlatformEncoding.BytesToCodepoint(o.Current_Codepoint, encoding);
                if (current == '\r')
                {
                    bool isCrlf = false;
                    long remaining = o.Bytes.Count - o.Current_ByteIndex;
                    if (remaining > 0)
                    {
                        View<byte> nextSlice = o.Bytes.Slice((long)o.Current_ByteIndex, remaining);
                        int next = PlatformEncoding.BytesToCodepoint(nextSlice, encoding);
                        if (PlatformEncoding.IsLineFeed(next))
                        {
                            isCrlf = true;
                            // Consumes the LF so that a CRLF pair counts as one break.
                            o.Next();
                        }
                    }

                    maxSize += encodedLb.Count;
                    if (!needsConversion)
                    {
                        // A CRLF is left alone only for a CRLF target and a lone CR only for a CR
                        // target; once any break differs, the flag stays set.
                        if (isCrlf && target != LineEndingStyle.CRLF)
                            needsConversion = true;
                        else if (!isCrlf && target != LineEndingStyle.CR)
                            needsConversion = true;
                    }
                }
                else if (PlatformEncoding.IsLineFeed(current))
                {
                    maxSize += encodedLb.Count;
                    if (!needsConversion && target != LineEndingStyle.LF)
                        needsConversion = true;
                }
                else
                {
                    // Other codepoints keep their byte length; UTF-8 a CR LF b with target LF
                    // gives 1 + 1 + 1 = 3 bytes.
                    maxSize += o.Current_Codepoint.Count;
                }
            }

            if (!needsConversion)
                return src;

            // The result points into memory pushed onto scratch, so it is usable only while that
            // allocation lives.
            byte* buffer = scratch.PushArray<byte>(maxSize).Ptr;
            long writeOffset = 0;

            CodepointIterator o2 = new CodepointIterator(src, encoding);
            while (o2.Next() != 0)
            {
                int current = PlatformEncoding.BytesToCodepoint(o2.Current_Codepoint, encoding);
                if (current == '\r')
                {
                    long remaining = o2.Bytes.Count - o2.Current_ByteIndex;
                    if (remaining > 0)
                    {
                        View<byte> nextSlice = o2.Bytes.Slice((long)o2.Current_ByteIndex, remaining);
                        int next = PlatformEncoding.BytesToCodepoint(nextSlice, encoding);
                        if (PlatformEncoding.IsLineFeed(next))
                            o2.Next();
                    }
                    Buffer.MemoryCopy(encodedLb.Ptr, buffer + writeOffset, maxSize - writeOffset, encodedLb.Count);
                    writeOffset += encodedLb.Count;
                }
                else if (PlatformEncoding.IsLineFeed(current))
                {
                    Buffer.MemoryCopy(encodedLb.Ptr, buffer + writeOffset, maxSize - writeOffset, encodedLb.Count);
                    writeOffset += encodedLb.Count;
                }
                else
                {
                    long cpSize = o2.Current_Codepoint.Count;
                    Buffer.MemoryCopy(o2.Current_Codepoint.Ptr, buffer + writeOffset, maxSize - writeOffset, cpSize);
                    writeOffset += cpSize;
                }
            }

            return new View<byte>(buffer, writeOffset);
        }

        public static unsafe StringView NormalizeLineEndings(StringView src, LineEndingStyle target, ref Memory.ScratchArena scratch)
        {
            View<byte> normalized = NormalizeLineEndings(src.Bytes, src.Encoding, target, ref scratch);
            // The same pointer and length mean no conversion happened, so the original view is
            // returned rather than rewrapped.
            if (normalized.Ptr == src.Bytes.Ptr && normalized.Count == src.Bytes.Count)
                return src;

            return StringView.FromUnmanaged(normalized, src.Encoding);
        }
    }
}
