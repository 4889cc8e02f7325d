/*
 * Plain data for laying out text. RunInput points at a byte range of the source text and carries a
 * property state index. Band and VisualLine gather the font extremes of one line and derive the
 * cursor height, line height and half leading from them. A VisualLine addresses its glyphs as a
 * range in a shared glyph array and links to its neighbours by index.
 */
using RalnoNia.Memory;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RalnoNia.Text
{
    public struct RunInput
    {
        public int ByteOffset;
        public int ByteCount;
        public int PropertyStateIndex;

        public View<byte> GetTextData(View<byte> dataSource)
        {
            // Returns only this run's bytes out of the whole source buffer. ByteOffset and
            // ByteCount must stay within dataSource.
            return dataSource.Slice(ByteOffset, ByteCount);
        }
    }

    public struct Band
    {
        public int FirstRunIndex;
        public int RunCount;
        public int FirstGlyphIndex;
        public int GlyphCount;
        public float CrossAxisPosition;
        public float CrossAxisExtent;
        public float MaxAscent;
        public float MinDescent;
        public float MaxXHeight;
        public float MaxGap;

        public float MaxFontSize;
        public float AdvanceAxisAlignmentStart;
        public float AdvanceAxisRenderedExtent;
        public float AdvanceAxisTotalAdvance;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetCursorHeight()
        {
            // Ascent minus the lowest descent, so 14 and -4 give 18.
            return (MaxAscent - MinDescent);
        }

        public float GetLineHeight()
        {
            // Above 10 the extra 20% is rounded to whole pixels: size 16 gives 16 + round(3.2) =
            // 19. At 10 or below it is left unrounded: size 10 gives 12.
            if (MaxFontSize > 10)
            {
                return MaxFontSize + PgMath.Round(MaxFontSize * 0.2f);
            }
            else
            {
                return MaxFontSize * 1.2f;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetHalfLeading()
        {
            // Half of the space the line height leaves beyond the cursor height, clamped at 0. A
            // line height of 19 with a cursor height of 18 gives 0.5, while a tighter line gives
            // 0.
            return PgMath.Max(0.0f, (GetLineHeight() - GetCursorHeight()) * 0.5f);
        }
    }

    public struct VisualLine
    {
        public int LineIndex; // The true numeric paragraph index
        public int PreviousLineIndex;
        public int NextLineIndex;

        public float MaxFontSize;
        public float MaxAscent;
        public float MinDescent;
        public float MaxGap;
        public float MaxXHeight;

        public float CrossAxisStart;
        public float XAdvanceOffset;
        public float RightMostRenderedPos;
        public float CursorStartX;      //   << For the cursor to get the x location of the position
        public int FirstPropertyStateIndex;

        public LineCrossSize LineCrossSize;

        public int FirstGlyphIndex;     // See GetGlyphAtIndex
        public int GlyphCount;

        public float GetCursorHeight()
        {
            return (MaxAscent - MinDescent);
        }

        public float GetLineHeight()
        {
            // Pixels uses Value as the height. Both multiple modes scale MaxFontSize, so 16 with
            // 1.5 gives 24. FontDerived and any other mode use the font-derived rule.
            switch (LineCrossSize.Mode)
            {
                case LineSizeMode.Pixels:
                    return LineCrossSize.Value;
                case LineSizeMode.FontMultiplier:
                case LineSizeMode.Em:
                    return MaxFontSize * LineCrossSize.Value;
                case LineSizeMode.FontDerived:
                    return GetFontDerivedLineHeight();
                default:
                    break;
            }
            return GetFontDerivedLineHeight();
        }

        public float GetFontDerivedLineHeight()
        {
            if (MaxFontSize > 10)
            {
                return MaxFontSize + PgMath.Round(MaxFontSize * 0.2f);
            }
            else
            {
                return MaxFontSize * 1.2f;
            }
        }

        public float GetHalfLeading()
        {
            return PgMath.Max(0.0f, (GetLineHeight() - GetCursorHeight()) * 0.5f);
        }

        /// <summary>
        /// Plain pointer arithmetic with no bounds check, so FirstGlyphIndex must fall inside the
        /// glyph array.
        /// </summary>
        public unsafe LayoutedGlyph* FirstChar(LayoutedGlyph* allGlyphsBase)
        {
            return allGlyphsBase + FirstGlyphIndex;
        }

        // Should always return either the last real character or newline
        public unsafe LayoutedGlyph* LastChar(LayoutedGlyph* allGlyphsBase)
        {
            // An empty line returns the same pointer as FirstChar, so the result is only a real
            // glyph when GlyphCount is above 0.
            if (GlyphCount > 0)
            {
                return allGlyphsBase + FirstGlyphIndex + GlyphCount - 1;
            }
            else
            {
                return allGlyphsBase + FirstGlyphIndex;
            }
        }

        /// <summary>
        /// The last glyph before a closing line break (and the CR of a CRLF), or the last glyph when
        /// the line does not end in one; lineSources are the sources of this line's glyphs.
        /// </summary>
        public unsafe LayoutedGlyph* LastNonLineBreakChar(LayoutedGlyph* allGlyphsBase, byte* srcBytes, TextEncoding enc, GlyphSource* lineSources)
        {
            if (GlyphCount <= 1)
                return allGlyphsBase + FirstGlyphIndex;
            int last = GlyphCount - 1;
            if (IsBreak(lineSources + last, srcBytes, enc, false))
            {
                last--;
                if (last > 0 && IsBreak(lineSources + last, srcBytes, enc, true))
                    last--;
            }
            return allGlyphsBase + FirstGlyphIndex + last;

            static bool IsBreak(GlyphSource* source, byte* bytes, TextEncoding encoding, bool carriageReturn)
            {
                if (source->SrcByteSize == 0)
                    return false;
                int codepoint = RalnoNia.PlatformLayer.PlatformEncoding.BytesToCodepoint(new View<byte>(bytes + source->SrcByteOffset, source->SrcByteSize), encoding);
                return carriageReturn ? RalnoNia.PlatformLayer.PlatformEncoding.IsCarriageReturn(codepoint) : RalnoNia.PlatformLayer.PlatformEncoding.IsLineBreak(codepoint);
            }
        }

        public override string ToString()
        {
            return $"Line {LineIndex}, Chars: {GlyphCount}, Y: {CrossAxisStart}";
        }
    }
}
