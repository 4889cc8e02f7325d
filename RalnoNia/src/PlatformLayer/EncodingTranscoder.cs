using RalnoNia.Memory;
using System;

namespace RalnoNia.PlatformLayer;

public static class EncodingTranscoder
{
    public static unsafe View<byte> Transcode(View<byte> source, TextEncoding from, TextEncoding to, ScratchArena scratch)
    {
        if (source.Ptr is null || source.Count == 0)
            return default;

        if (from == to)
        {
            // Identity pass: memcopy into the scratch arena so storage lifetimes remain unified
            View<byte> dest = scratch.PushArray<byte>(source.Count);
            source.CopyTo(dest);
            return dest;
        }

        return TranscodeGeneric(source, from, to, scratch);
    }

    private static unsafe View<byte> TranscodeUsingNetEncoding(
        View<byte> source,
        System.Text.Encoding from,
        System.Text.Encoding to,
        ScratchArena scratch)
    {
        // Calculate the exact length required to hold the intermediate managed UTF-16 characters
        Int32 charCount = from.GetCharCount(source.Ptr, (Int32)source.Count);

        // Allocate raw unmanaged working memory in scratch arena for the intermediate UTF-16 string
        Char* utf16Buffer = (Char*)scratch.PushArray<byte>(charCount * sizeof(Char)).Ptr;

        // Safely transcode first to UTF-16 (string intermediate)
        from.GetChars(source.Ptr, (Int32)source.Count, utf16Buffer, charCount);

        // Calculate exact length required to encode to the target encoding
        Int32 targetByteCount = to.GetByteCount(utf16Buffer, charCount);

        // Allocate exact destination memory in scratch arena
        Byte* targetBuffer = scratch.PushArray<byte>(targetByteCount).Ptr;

        // Transcode intermediate UTF-16 characters to target destination
        to.GetBytes(utf16Buffer, charCount, targetBuffer, targetByteCount);

        return new View<byte>(targetBuffer, targetByteCount);
    }

    private static unsafe View<byte> TranscodeGeneric(View<byte> source, TextEncoding from, TextEncoding to, ScratchArena scratch)
    {
        // Estimate output buffer requirement. UTF-32 is the worst-case expansion (4 bytes maximum per codepoint).
        Int64 estimatedSize = EstimateTranscodedSize(source.Count, from, to);
        Byte* destStart = scratch.PushArray<byte>(estimatedSize).Ptr;
        Int64 written = 0;

        CodepointIterator iterator = new(source, from);
        Byte* localStack = stackalloc byte[4];
        while (iterator.Next() != 0)
        {
            Int32 cp = PlatformEncoding.BytesToCodepoint(iterator.Current_Codepoint, from);
            if (cp >= 0)
            {
                Int64 remainingSpace = estimatedSize - written;
                if (remainingSpace >= 4)
                {
                    Int32 encoded = PlatformEncoding.EncodeCodepoint(cp, new View<byte>(destStart + written, remainingSpace), to);
                    written += encoded;
                }
                else
                {
                    // Too little space left: encode into a temporary buffer first and grow the output if needed
                    Int32 encoded = PlatformEncoding.EncodeCodepoint(cp, new View<byte>(localStack, 4), to);
                    if (encoded > 0)
                    {
                        if (written + encoded > estimatedSize)
                        {
                            Int64 newSize = (written + encoded) * 2;
                            Byte* newSpace = scratch.PushArray<byte>(newSize).Ptr;
                            System.Buffer.MemoryCopy(destStart, newSpace, newSize, written);
                            destStart = newSpace;
                            estimatedSize = newSize;
                        }
                        for (Int32 i = 0; i < encoded; i++)
                        {
                            *(destStart + written++) = localStack[i];
                        }
                    }
                }
            }
        }

        return new View<byte>(destStart, written);
    }

    public static Int64 EstimateTranscodedSize(Int64 sourceByteCount, TextEncoding from, TextEncoding to)
    {
        if (from == to) return sourceByteCount;
        // Max mapping expansion conversion defaults securely to worst-case scenarios
        return to switch
        {
            TextEncoding.Utf32 => sourceByteCount * 4,
            TextEncoding.Utf16 => sourceByteCount * 2,
            TextEncoding.Utf8 => sourceByteCount * 4,   
            TextEncoding.Ascii => sourceByteCount,
            _ => sourceByteCount * 4
        };
    }
}
