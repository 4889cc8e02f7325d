/*
 * Moves a text caret over laid-out glyphs, where a caret is a glyph index plus a Leading or
 * Trailing side. ResolveIndex turns that pair into one gap index. Forward and backward steps work
 * by codepoint, grapheme, word, line start or end, or whole text, then clamp into the glyph range
 * and move the caret off the gap between a CR and the LF after it. StepVisual reverses the
 * direction on odd bidi levels before delegating. Line up and down moves take the caret's x in its
 * current band and look up the closest glyph in the next band. Every method dereferences the
 * LayoutData pointer without a null check.
 */
using System;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Text;

public unsafe partial struct Caret
{
    public override string ToString()
    {
        // The text part stays empty when the index is outside the glyphs.
        string repr = "";
        if (CharIndex >= 0 && CharIndex < LayoutData->AllLayoutedGlyphs.Count)
        {
            repr = char.ConvertFromUtf32(LayoutData->GetCodepoint((int)CharIndex));
            // A newline is escaped so the debug string stays on one line.
            if (repr == "\n")
                repr = "\\n";
        }

        return $"Char: {repr}, CharIndex: {CharIndex}, CaretPosition: {CaretPosition}, ResolveIndex: {ResolveIndex()}";
    }

    /// <summary>
    /// Two pairs can name the same gap. For example, glyph 4 Trailing resolves to 5, and glyph 5
    /// Leading also resolves to 5.
    /// </summary>
    public long ResolveIndex() => CharIndex + (CaretPosition == CaretPosition.Leading ? 0 : 1);

    /// <summary>
    /// True if the resolved caret index lies strictly inside the glyph range and the glyph at that
    /// index continues a cluster, i.e. the caret would sit inside a cluster.
    /// </summary>
    public bool CaretRestsInsideCluster()
    {
        long count = LayoutData->AllLayoutedGlyphs.Count;
        long idx = ResolveIndex();
        // Gap 0 and gap Count are the text's outer edges, so they are ruled out before the cluster
        // query, which is only made for an interior glyph index.
        return idx > 0 && idx < count && LayoutData->GlyphContinuesCluster(idx);
    }

    /// <summary>
    /// Clamps the caret to a valid glyph index (0..Count-1) and position.
    /// </summary>
    public void ClampCaretIndex()
    {
        // With zero glyphs, both branches run in turn and leave CharIndex -1 Trailing, which still
        // resolves to gap 0.
        if (CharIndex < 0)
        {
            CharIndex = 0;
            CaretPosition = CaretPosition.Leading;
        }
        if (CharIndex >= LayoutData->AllLayoutedGlyphs.Count)
        {
            CharIndex = (int)LayoutData->AllLayoutedGlyphs.Count - 1;
            CaretPosition = CaretPosition.Trailing;
        }
    }

    public void StepBackward(StepSize stepSize)
    {
        // An out-of-range caret is only snapped back into range, and the step itself is not taken.
        if (CharIndex < 0)
        {
            CharIndex = 0;
            CaretPosition = CaretPosition.Leading;
            return;
        }

        if (CharIndex >= LayoutData->AllLayoutedGlyphs.Count)
        {
            CharIndex = (int)LayoutData->AllLayoutedGlyphs.Count - 1;
            CaretPosition = CaretPosition.Trailing;
            return;
        }

        if (LayoutData->AllLayoutedGlyphs.Count == 0)
        {
            CharIndex = 0;
            CaretPosition = CaretPosition.Leading;
            return;
        }

        if (stepSize == StepSize.PageBoundary)
        {
            // A page step backward goes to gap 0, the start of the text.
            CharIndex = 0;
            CaretPosition = CaretPosition.Leading;
        }
        else if (stepSize == StepSize.LineBoundary)
        {
            // Moves to the Leading side of the first glyph of the band that holds the caret's
            // glyph.
            var bandStep = LayoutData->GetBandIndexForGlyph(CharIndex);
            CharIndex = LayoutData->Bands.GetPtr(bandStep)->FirstGlyphIndex;
            CaretPosition = CaretPosition.Leading;
        }
        else if (stepSize == StepSize.Codepoint || stepSize == StepSize.Grapheme)
        {
            // A codepoint step first turns Trailing into Leading on the same glyph, then moves to
            // the previous glyph; either way the gap drops by one. A grapheme step repeats while
            // the gap falls inside a cluster. For example, if glyphs 4 and 5 continue the cluster
            // begun at 3, a step from gap 6 passes 5 and 4 and stops at 3.
            do
            {
                if (CaretPosition == CaretPosition.Trailing)
                {
                    CaretPosition = CaretPosition.Leading;
                }
                else
                {
                    CharIndex -= 1;
                    // At glyph 0 Leading, the index goes to -1, and the clamp puts it back at 0
                    // Leading. The loop then ends because gap 0 is never inside a cluster.
                    ClampCaretIndex();
                }
                if (stepSize != StepSize.Grapheme)
                    break;
            } while (CaretRestsInsideCluster());
        }
        else if (stepSize == StepSize.Word)
        {
            // diff is the number of gaps back to the previous word boundary. Going from Trailing
            // to Leading already covers one gap. For example, glyph 7 Trailing (gap 8) with a
            // boundary at 5 gives diff 3; the side change makes it 2, and the result is glyph 5
            // Leading.
            var diff = ResolveIndex() - LayoutData->QueryTextBoundary(ResolveIndex(), -1, TextBoundaryKind.Word);
            if (diff > 0)
            {
                if (CaretPosition == CaretPosition.Trailing)
                {
                    CaretPosition = CaretPosition.Leading;
                    diff -= 1;
                }
                CharIndex -= diff;
                ClampCaretIndex();
            }
        }
        else
        {
            throw new NotImplementedException();
        }

        // Runs after every kind of step, including clamped ones.
        if (CaretPosition == CaretPosition.Leading && CharIndex > 0 && LayoutData->IsCrBeforeLf(CharIndex - 1))
            CharIndex -= 1; // before the LF of CR+LF is before the CR
    }

    public void StepVisual(int visualDir, StepSize stepSize)
    {
        // Odd bidi levels are right-to-left, so a visual direction there maps to the opposite
        // logical direction.
        var visual = (LevelAtCaret() & 1) == 1 ? -visualDir : visualDir;
        if (visual < 0)
            StepBackward(stepSize);
        else
            StepForward(stepSize);
    }

    private int LevelAtCaret()
    {
        long count = LayoutData->AllLayoutedGlyphs.Count;
        if (count == 0) return 0;
        long idx = ResolveIndex();
        // At the end of the text, the gap index equals Count, so the last glyph's level is used
        // instead.
        long i = idx < count ? idx : count - 1;
        if (i < 0) i = 0;
        return LayoutData->GetGlyphBidiLevel(i);
    }

    public void StepForward(StepSize stepSize)
    {
        if (CharIndex < 0)
        {
            CharIndex = 0;
            CaretPosition = CaretPosition.Leading;
            return;
        }

        if (CharIndex >= LayoutData->AllLayoutedGlyphs.Count)
        {
            CharIndex = (int)LayoutData->AllLayoutedGlyphs.Count - 1;
            CaretPosition = CaretPosition.Trailing;
            return;
        }

        if (LayoutData->AllLayoutedGlyphs.Count == 0)
        {
            CharIndex = 0;
            CaretPosition = CaretPosition.Leading;
            return;
        }

        if (stepSize == StepSize.PageBoundary)
        {
            if (LayoutData->AllLayoutedGlyphs.Count == 0)
            {
                CharIndex = 0;
                CaretPosition = CaretPosition.Leading;
            }
            else
            {
                // Glyph Count-1 Trailing resolves to gap Count, the end of the text.
                CharIndex = LayoutData->AllLayoutedGlyphs.Count - 1;
                CaretPosition = CaretPosition.Trailing;
            }
        }
        else if (stepSize == StepSize.LineBoundary)
        {
            var bandStep = LayoutData->GetBandIndexForGlyph(CharIndex);
            // The caret goes to the Trailing side of the glyph this lookup returns for the band.
            // The source bytes and encoding are passed to the lookup.
            CharIndex = LayoutData->GetLastNonLineBreakGlyphOnBand(bandStep, LayoutData->SourceText.Bytes.Ptr, LayoutData->SourceText.Encoding);
            CaretPosition = CaretPosition.Trailing;
        }
        else if (stepSize == StepSize.Codepoint || stepSize == StepSize.Grapheme)
        {
            // This mirrors the backward step: Leading becomes Trailing, otherwise the caret moves
            // to the next glyph's Trailing side. Past the last glyph, the clamp holds Count-1
            // Trailing, and gap Count ends the grapheme loop.
            do
            {
                if (CaretPosition == CaretPosition.Leading)
                {
                    CaretPosition = CaretPosition.Trailing;
                }
                else
                {
                    CharIndex += 1;
                    ClampCaretIndex();
                }
                if (stepSize != StepSize.Grapheme)
                    break;
            } while (CaretRestsInsideCluster());
        }
        else if (stepSize == StepSize.Word)
        {
            // For example, glyph 2 Leading (gap 2) with the next boundary at 6 gives diff 4. The
            // side change to Trailing uses one, leaving glyph 5 Trailing, which is gap 6.
            var diff = LayoutData->QueryTextBoundary(ResolveIndex(), 1, TextBoundaryKind.Word) - ResolveIndex();
            if (diff > 0)
            {
                if (CaretPosition == CaretPosition.Leading)
                {
                    CaretPosition = CaretPosition.Trailing;
                    diff -= 1;
                }
                CharIndex += diff;
                ClampCaretIndex();
            }
        }
        else
        {
            throw new NotImplementedException();
        }

        // After the CR of CR+LF is after the LF
        if (CaretPosition == CaretPosition.Trailing && LayoutData->IsCrBeforeLf(CharIndex))
            CharIndex += 1;
    }

    public Band* GetVisualBand()
    {
        // A caret before the text belongs to the first band.
        if (CharIndex < 0)
        {
            return LayoutData->Bands.Ptr;
        }

        if (CharIndex >= LayoutData->AllLayoutedGlyphs.Count)
        {
            // A caret past the text belongs to the last band, or to no band when there are none.
            if (LayoutData->Bands.Count > 0)
                return LayoutData->Bands.GetPtr(LayoutData->Bands.Count - 1);
            else
                return null;
        }

        var bandIndex = LayoutData->GetBandIndexForGlyph(CharIndex);
        // A caret on the Trailing side of a line feed sits at the start of the following band.
        // When there is no following band, null is returned.
        if (CaretPosition == CaretPosition.Trailing && LayoutData->IsLineFeed((int)CharIndex))
        {
            int nextBand = bandIndex + 1;
            if (nextBand >= LayoutData->Bands.Count) return null;
            return LayoutData->Bands.GetPtr(nextBand);
        }
        return LayoutData->Bands.GetPtr(bandIndex);
    }

    public void StepToPreviousLine()
    {
        var visualBand = GetVisualBand();
        if (visualBand == null) return;
        // The band index is computed from the pointer's offset from the start of the band array.
        int bandIndex = (int)(visualBand - LayoutData->Bands.Ptr);
        if (bandIndex <= 0) return;
        // The glyph is clamped so the position lookup always gets an index inside the glyph list.
        long caretGlyph = Math.Min(Math.Max(CharIndex, 0), LayoutData->AllLayoutedGlyphs.Count - 1);
        ComputeLocalCaretPosition(LayoutData, caretGlyph, CaretPosition, out var caretX, out _, out _);
        // Only x is kept, so the caret stays at about the same horizontal spot. The search result
        // is written straight into this caret's index and side.
        LayoutData->FindClosestGlyphInBand(bandIndex - 1, caretX, out CharIndex, out CaretPosition);
        ClampCaretIndex();
    }

    public void StepToNextLine()
    {
        var visualBand = GetVisualBand();
        if (visualBand == null) return;
        int bandIndex = (int)(visualBand - LayoutData->Bands.Ptr);
        // The last band has no next line, so the caret does not move.
        if (bandIndex + 1 >= LayoutData->Bands.Count) return;
        long caretGlyph = Math.Min(Math.Max(CharIndex, 0), LayoutData->AllLayoutedGlyphs.Count - 1);
        ComputeLocalCaretPosition(LayoutData, caretGlyph, CaretPosition, out var caretX, out _, out _);
        LayoutData->FindClosestGlyphInBand(bandIndex + 1, caretX, out CharIndex, out CaretPosition);
        ClampCaretIndex();
    }

    public void ComputeLocalCaretPosition(out float x, out float y, out float height)
    {
        // Out-of-range carets report zeros for x, y and height.
        if (CharIndex < 0 || CharIndex >= LayoutData->AllLayoutedGlyphs.Count)
        {
            x = y = height = 0;
            return;
        }
        ComputeLocalCaretPosition(LayoutData, CharIndex, CaretPosition, out x, out y, out height);
    }

    /// <summary>
    /// Layout-local caret position: x along the band (between neighbouring glyphs, or at the band's
    /// edge), y at the band's cross-axis position, and the band's cursor height.
    /// </summary>
    public static void ComputeLocalCaretPosition(LayoutedText* layoutData, long glyphIdx, CaretPosition position,
                                                 out float x, out float y, out float height)
    {
        // y and height come from the band. x comes from the glyph edges, picked by side and by
        // whether the glyph ends or starts its band.
        int bandIdx = layoutData->GetBandIndexForGlyph(glyphIdx);
        Band* band = layoutData->Bands.GetPtr(bandIdx);
        LayoutedGlyph* glyph = layoutData->AllLayoutedGlyphs.GetPtr(glyphIdx);
        y = band->CrossAxisPosition;
        height = band->GetCursorHeight();
        int bandStart = band->FirstGlyphIndex;
        int bandEnd = band->FirstGlyphIndex + band->GlyphCount - 1;
        if (position == CaretPosition.Trailing)
        {
            // Only at the band's last glyph does the caret take the glyph's right edge. Otherwise
            // glyph[1] is the next glyph in the same band, and x splits the spacing between the
            // two glyphs. For example, a right edge at 10 and a next left edge at 14 give 12.
            if (glyphIdx == bandEnd)
                x = glyph->Rect.Right;
            else
            {
                float right = glyph->Rect.Right;
                float nextLeft = glyph[1].Rect.Left;
                x = (right + nextLeft) / 2f;
            }
        }
        else
        {
            // At the band's first glyph, the caret takes the glyph's left edge. Otherwise it takes
            // the midpoint between the previous glyph's right edge and this glyph's left edge.
            if (glyphIdx == bandStart)
                x = glyph->Rect.X;
            else
            {
                float prevRight = (glyph - 1)->Rect.Right;
                float left = glyph->Rect.Left;
                x = (prevRight + left) / 2f;
            }
        }
    }
}
