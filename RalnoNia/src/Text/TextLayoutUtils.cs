/*
 * Helpers for caret movement over laid-out text. A glyph's codepoint is decoded from its source
 * bytes and sorted into word or non-word chars, and a CR followed by LF is counted as one line
 * break. CountStepsToNextWordBoundary combines these to measure how many glyphs the caret jumps
 * when moving by word.
 */
using System.Runtime.CompilerServices;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Text
{
    public static class TextLayoutUtils
    {
        /// <summary>
        /// Letters, digits, '_', '?' and '!' count as word chars, so "ok?" is one word while spaces
        /// and other punctuation form separate runs.
        /// </summary>
        public static bool IsWordChar(int codepoint)
        {
            return (codepoint > 0xFFFF && codepoint <= 0x10FFFF
                       ? char.IsLetterOrDigit(char.ConvertFromUtf32(codepoint), 0)
                       : char.IsLetterOrDigit((char)codepoint)) || codepoint == '_'
                                                         || codepoint == '?'
                                                         || codepoint == '!';
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe int DecodeCharCodepoint(GlyphSource* c, byte* srcBytes, TextEncoding enc)
        {
            // A glyph with no source bytes decodes to 0, which is a non-word char.
            if (c->SrcByteSize != 0)
            {
                return PlatformEncoding.BytesToCodepoint(
                    new View<byte>(srcBytes + c->SrcByteOffset, c->SrcByteSize),
                    enc
                );
            }
            return 0;
        }

        /// <summary>
        /// Returns true for any line break. For a CR, it peeks at the codepoint that starts at the
        /// iterator's current byte index, and if that is an LF it advances the iterator past it so
        /// the pair is handled once. The iterator must already stand just past the CR.
        /// </summary>
        public static bool ConsumeCrLf(int codepoint, ref CodepointIterator iter,
            TextEncoding enc, View<byte> bytes)
        {
            if (!PlatformEncoding.IsLineBreak(codepoint))
                return false;

            if (PlatformEncoding.IsCarriageReturn(codepoint))
            {
                var rem = bytes.Count - iter.Current_ByteIndex;
                if (rem > 0)
                {
                    var next = PlatformEncoding.BytesToCodepoint(
                        bytes.Slice(iter.Current_ByteIndex, rem), enc);
                    if (PlatformEncoding.IsLineFeed(next))
                        iter.Next();
                }
            }
            return true;
        }

        /// <summary>
        /// Direction -1 moves backward and 1 moves forward; any other value returns 0. Glyph
        /// indexes are used both for GlyphSources and as bounds against AllLayoutedGlyphs' count.
        /// Both directions step over the whole run of glyphs that share the class of the glyph next
        /// to the caret.
        /// </summary>
        public static unsafe long CountStepsToNextWordBoundary(long currentIndex, LayoutedText* layout, int direction)
        {
            var chars = layout->AllLayoutedGlyphs.AsView();
            var bytes = layout->SourceText.Bytes.Ptr;

            // Number of visual characters (layout indices) to jump
            var numCharsToStep = 0L;

            var enc = layout->SourceText.Encoding;

            if (direction == -1)
            {
                // Move Backward
                if (currentIndex <= 0) return 0;

                // Backward looks at the glyph before the caret. For "ab  cd" with the caret at 6,
                // it starts on 'd', keeps 'c' at 4, and stops at the space at 3, so the caret
                // steps 2 to land at 4.
                var startIndex = currentIndex - 1;
                var startCodepoint = DecodeCharCodepoint(layout->GlyphSources.GetPtr(startIndex), bytes, enc);
                var startedOnAlphanumeric = IsWordChar(startCodepoint);

                var foundBoundary = startIndex;

                // Scan backwards until we hit a different type or the start
                for (long i = startIndex - 1; i >= 0; i--)
                {
                    var codepoint = DecodeCharCodepoint(layout->GlyphSources.GetPtr(i), bytes, enc);
                    if (IsWordChar(codepoint) != startedOnAlphanumeric)
                    {
                        break;
                    }
                    foundBoundary = i;
                }
                numCharsToStep = currentIndex - foundBoundary;
            }
            else if (direction == 1)
            {
                // Move Forward
                if (currentIndex >= chars.Count) return 0;

                var startCodepoint = DecodeCharCodepoint(layout->GlyphSources.GetPtr(currentIndex), bytes, enc);
                var startedOnAlphanumeric = IsWordChar(startCodepoint);
                var foundBoundary = currentIndex;

                // Scan forwards
                for (long i = currentIndex + 1; i < chars.Count; i++)
                {
                    var codepoint = DecodeCharCodepoint(layout->GlyphSources.GetPtr(i), bytes, enc);
                    if (IsWordChar(codepoint) != startedOnAlphanumeric)
                    {
                        break;
                    }
                    foundBoundary = i;
                }
                // Add 1 because we are selecting the character *after* the boundary
                numCharsToStep = foundBoundary - currentIndex + 1;
            }

            return numCharsToStep;
        }


    }

}
