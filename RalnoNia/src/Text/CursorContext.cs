/*
 * Keeps a list of text cursors, each a pair of carets, in the struct that Context points to, and
 * edits, hit-tests and draws them against the glyphs and bands in LayoutData. Every method reads
 * or writes the same cursor list through Context, either directly or through the Cursors view.
 * Range logic compares carets by ResolveIndex and takes the min and max of Start and End, so a
 * cursor is handled the same way whichever caret comes first. Drawing adds the Offset value to
 * layout coordinates and goes through Gui.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RalnoNia.Text
{
    public unsafe partial struct CursorContext
    {
        public View<Cursor> Cursors => Context->Cursors.AsView();

        /// <summary>
        /// Any StepGranularity other than Codepoint becomes Grapheme, and holding alt swaps between
        /// the two. For example, Codepoint with alt gives Grapheme, and any other value with alt
        /// gives Codepoint.
        /// </summary>
        public StepSize ResolveInlineGranularity(bool altHeld)
        {
            StepSize sz = StepGranularity == StepSize.Codepoint ? StepSize.Codepoint : StepSize.Grapheme;
            if (altHeld)
                sz = sz == StepSize.Grapheme ? StepSize.Codepoint : StepSize.Grapheme;
            return sz;
        }

        public void ResetCursors()
        {
            // Resetting the blink time to zero restarts the caret in its visible half-second,
            // because DrawBlinkingEndCursors shows the caret while the time modulo 1 is below 0.5.
            Context->Cursors.Count = 0;
            Context->BlinkingCursorTime = 0;
        }

        public bool SelectAllText()
        {
            // The list shrinks to one cursor first, so the whole selection belongs to cursor 0 and
            // every other cursor is dropped; the method always returns true.
            Context->Cursors.SetCount(1);
            Context->Cursors[0].SelectAll();
            return true;
        }

        /// <summary>
        /// Returns a pointer to the cursor element in place, or null when there are no cursors.
        /// Because the comparison is strict, a tie keeps the earlier cursor in the list. The
        /// pointer can be overwritten or moved by later list edits, such as the removal in
        /// CombineOverlappingCursors.
        /// </summary>
        public Cursor* FindLeftMostCursor()
        {
            Cursor* leftMost = null;
            long minIndex = long.MaxValue;

            foreach (ref Cursor cursor in Cursors)
            {
                long startIndex = PgMath.Min(cursor.Start.ResolveIndex(), cursor.End.ResolveIndex());
                if (startIndex < minIndex)
                {
                    leftMost = (Cursor*)Unsafe.AsPointer(ref cursor);
                    minIndex = startIndex;
                }
            }
            return leftMost;
        }

        /// <summary>
        /// Mirrors FindLeftMostCursor, using the larger resolved index of each cursor; ties keep
        /// the earlier cursor, and an empty list gives null.
        /// </summary>
        public Cursor* FindRightMostCursor()
        {
            Cursor* rightMost = null;
            long maxIndex = long.MinValue;

            foreach (ref Cursor cursor in Cursors)
            {
                long endIndex = PgMath.Max(cursor.Start.ResolveIndex(), cursor.End.ResolveIndex());
                if (endIndex > maxIndex)
                {
                    rightMost = (Cursor*)Unsafe.AsPointer(ref cursor);
                    maxIndex = endIndex;
                }
            }
            return rightMost;
        }

        /// <summary>
        /// Merges every pair of cursors whose ranges overlap into the lower-indexed one. The test
        /// is inclusive, so touching ranges also merge: A [2,5] and B [5,8] become A [2,8]. Removal
        /// copies the last cursor into slot j, so the list order is not kept.
        /// </summary>
        public void CombineOverlappingCursors()
        {
            if (Context->Cursors.Count <= 1) return;
            for (int i = 0; i < Context->Cursors.Count; i++)
            {
                Cursor* cursorA = Context->Cursors.GetPtr(i);
                long aStart = PgMath.Min(cursorA->Start.ResolveIndex(), cursorA->End.ResolveIndex());
                long aEnd = PgMath.Max(cursorA->Start.ResolveIndex(), cursorA->End.ResolveIndex());

                for (int j = i + 1; j < Context->Cursors.Count; j++)
                {
                    Cursor* cursorB = Context->Cursors.GetPtr(j);
                    long bStart = PgMath.Min(cursorB->Start.ResolveIndex(), cursorB->End.ResolveIndex());
                    long bEnd = PgMath.Max(cursorB->Start.ResolveIndex(), cursorB->End.ResolveIndex());

                    if (aStart <= bEnd && aEnd >= bStart)
                    {
                        // The direction is read before Start and End are overwritten in normalized
                        // order. It is then restored below, so the merged cursor keeps A's
                        // direction and B's direction is lost.
                        bool aSwapped = cursorA->CaretsAreSwapped();

                        Caret minStart = EarlierCaret(EarlierCaret(cursorA->Start, cursorA->End), EarlierCaret(cursorB->Start, cursorB->End));
                        Caret maxEnd = LaterCaret(LaterCaret(cursorA->Start, cursorA->End), LaterCaret(cursorB->Start, cursorB->End));

                        cursorA->Start = minStart;
                        cursorA->End = maxEnd;
                        // The cached bounds must follow the enlarged range, or later pairs would
                        // be tested against A's old extent.
                        aStart = minStart.ResolveIndex();
                        aEnd = maxEnd.ResolveIndex();

                        if (aSwapped)
                            cursorA->SwapCarets();

                        *Context->Cursors.GetPtr(j) = *Context->Cursors.GetPtr(Context->Cursors.Count - 1);
                        Context->Cursors.Count--;
                        // Setting j back to i makes the loop continue at i+1. This rescans all
                        // later cursors, since the larger A may now overlap cursors it skipped,
                        // and slot j now holds the moved last cursor.
                        j = i;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the glyph whose center is nearest to the point. The vertical gap is scaled by 100
        /// before squaring, so bands dominate: 1 px vertically weighs 10000, the same as 100 px
        /// horizontally. An empty layout returns a leading caret at 0. If no band holds a glyph,
        /// CharIndex stays -1.
        /// </summary>
        public Caret FindClosestPosition(Vector2 localPosition)
        {
            if (LayoutData->AllLayoutedGlyphs.Count == 0)
                return new Caret { CharIndex = 0, CaretPosition = CaretPosition.Leading, LayoutData = LayoutData };

            bool isTrailing = false;
            float closestDistSqr = float.MaxValue;
            int closestIndex = -1;

            for (int i = 0; i < LayoutData->Bands.Count; i++)
            {
                Band* band = LayoutData->Bands.GetPtr(i);
                // All glyphs in a band share one center height taken from the band, so glyph rect
                // heights don't affect the choice.
                float glyphCenterY = band->CrossAxisPosition + band->MaxAscent / 2;
                int endGlyph = band->FirstGlyphIndex + band->GlyphCount;

                for (int j = band->FirstGlyphIndex; j < endGlyph; j++)
                {
                    LayoutedGlyph* lGlyph = LayoutData->AllLayoutedGlyphs.GetPtr(j);
                    PgRect glyphRect = lGlyph->Rect;
                    Vector2 glyphCenter = new(glyphRect.X + glyphRect.Width / 2, glyphCenterY);

                    Vector2 delta = glyphCenter - localPosition;
                    delta.Y *= 100;
                    float distSqr = delta.LengthSquared();

                    if (distSqr < closestDistSqr)
                    {
                        closestDistSqr = distSqr;
                        closestIndex = j;
                        // A point at or right of the glyph center gives a trailing caret, and a
                        // point left of it gives a leading one.
                        isTrailing = localPosition.X >= glyphCenter.X;
                    }
                }
            }

            Caret result;
            result.CharIndex = closestIndex;
            result.CaretPosition = isTrailing ? CaretPosition.Trailing : CaretPosition.Leading;
            result.LayoutData = LayoutData;

            // A trailing caret on a band's last break glyph is turned leading.
            // DrawBlinkingEndCursors draws such a trailing caret at the start of the next band, so
            // clicking past a line's end keeps the caret on that line.
            if (closestIndex >= 0 && result.CaretPosition == CaretPosition.Trailing && LayoutData->AllLayoutedGlyphs.Count > 0 && LayoutData->IsLastBreakGlyphOnBand(closestIndex))
                result.CaretPosition = CaretPosition.Leading;

            return result;
        }

        /// <summary>
        /// Draws one highlight per band for every cursor with a selection, grayed when the
        /// interactable lacks focus. An empty layout draws nothing.
        /// </summary>
        public void DrawCursorSelection(PgColor color)
        {
            if (LayoutData->AllLayoutedGlyphs.Count == 0) return;

            Drawing.SetWhiteTexture(Gui.CurrentUiMesh);
            color = Interactable.HasFocus() ? color : color.ToGrayScale();

            foreach (ref Cursor cursor in Cursors)
            {
                if (!cursor.HasSelection()) continue;

                cursor.GetCursorSelectionRange(out long minCharIndex, out long selRange);

                int minBandIndex = LayoutData->GetBandIndexForGlyph(minCharIndex);
                // The last selected glyph is min + range - 1, so min 4 with range 3 covers glyphs
                // 4, 5 and 6.
                int maxBandIndex = LayoutData->GetBandIndexForGlyph(minCharIndex + selRange - 1);

                if (maxBandIndex - minBandIndex + 1 == 1)
                {
                    Band* band = LayoutData->Bands.GetPtr(minBandIndex);
                    Caret.ComputeLocalCaretPosition(LayoutData, minCharIndex, CaretPosition.Leading, out float cpStartX, out _, out _);
                    Caret.ComputeLocalCaretPosition(LayoutData, minCharIndex + selRange - 1, CaretPosition.Trailing, out float cpEndX, out _, out _);

                    DrawSelection(Gui, band, cpStartX, cpEndX, &color);
                    continue;
                }

                // For a selection over several bands, the first band runs from the selection start
                // to the band's end, and middle bands are filled from alignment start to total
                // advance. The last band runs from its start to the trailing edge of the final
                // glyph.
                Band* firstBand = LayoutData->Bands.GetPtr(minBandIndex);
                Band* lastBand = LayoutData->Bands.GetPtr(maxBandIndex);

                Caret.ComputeLocalCaretPosition(LayoutData, minCharIndex, CaretPosition.Leading, out float aStartX, out _, out _);
                float aEndX = firstBand->AdvanceAxisAlignmentStart + firstBand->AdvanceAxisTotalAdvance;
                DrawSelection(Gui, firstBand, aStartX, aEndX, &color);

                for (int i = minBandIndex + 1; i < maxBandIndex; i++)
                {
                    Band* midBand = LayoutData->Bands.GetPtr(i);
                    float midEndX = midBand->AdvanceAxisAlignmentStart + midBand->AdvanceAxisTotalAdvance;
                    DrawSelection(Gui, midBand, midBand->AdvanceAxisAlignmentStart, midEndX, &color);
                }

                float bStartX = lastBand->AdvanceAxisAlignmentStart;
                Caret.ComputeLocalCaretPosition(LayoutData, minCharIndex + selRange - 1, CaretPosition.Trailing, out float bEndX, out _, out _);

                DrawSelection(Gui, lastBand, bStartX, bEndX, &color);
            }
        }

        public void DrawBlinkingEndCursors(PgColor color, float width)
        {
            Drawing.SetWhiteTexture(Gui.CurrentUiMesh);
            // The caret is opaque during the first half of each second and transparent in the
            // second half. A hidden caret is still drawn, with zero alpha.
            float alpha = (Context->BlinkingCursorTime % 1f < 0.5f) ? 1f : 0f;

            // Asks for a redraw at the next half-second edge: at time 1.3 the caret is visible
            // (0.3 < 0.5) and the next frame comes in 0.2 s.
            Drawing.RequestFrameIn(Gui, 0.5f - Context->BlinkingCursorTime % 0.5f);

            if (LayoutData->AllLayoutedGlyphs.Count > 0)
            {
                Vector2 offset = Offset;

                for (int i = 0; i < Cursors.Count; i++)
                {
                    View<Cursor> cursors = Cursors;
                    Cursor* cursor = cursors.GetPtr(i);
                    // Only each cursor's End caret is drawn, and any End index outside the glyph
                    // list is skipped.
                    if (cursor->End.CharIndex >= 0 && cursor->End.CharIndex < LayoutData->AllLayoutedGlyphs.Count)
                    {
                        LayoutedGlyph* lineEndOwner = LayoutData->AllLayoutedGlyphs.GetPtr(cursor->End.CharIndex);
                        float x, y, height;

                        // On a band's last break glyph, a trailing caret moves to the start of the
                        // next band when one exists. Otherwise the caret sits at the break glyph's
                        // right edge on its own band.
                        if (LayoutData->IsLastBreakGlyphOnBand(cursor->End.CharIndex))
                        {
                            int bandIndex = LayoutData->GetBandIndexForGlyph(cursor->End.CharIndex);
                            Band* band = LayoutData->Bands.GetPtr(bandIndex);
                            int nextBandIndex = bandIndex + 1;

                            if (nextBandIndex < LayoutData->Bands.Count && cursor->End.CaretPosition == CaretPosition.Trailing)
                            {
                                Band* nextBand = LayoutData->Bands.GetPtr(nextBandIndex);
                                y = nextBand->CrossAxisPosition;
                                x = nextBand->AdvanceAxisAlignmentStart;
                                height = nextBand->GetCursorHeight();
                            }
                            else
                            {
                                y = band->CrossAxisPosition;
                                x = lineEndOwner->Rect.Right;
                                height = band->GetCursorHeight();
                            }
                        }
                        else
                        {
                            cursor->End.ComputeLocalCaretPosition(out x, out y, out height);
                        }

                        PgRect cursorRect = default;
                        cursorRect.X = x + offset.X;
                        cursorRect.Y = y + offset.Y;
                        cursorRect.Width = width;
                        cursorRect.Height = height;

                        Drawing.DrawRect(Gui, cursorRect, new PgColor(color, color.A * alpha));
                    }
                }
            }
            else
            {
                // With no glyphs, a single caret of height YMax is drawn at Offset shifted by
                // XMin, whatever cursors exist.
                PgRect cursorRect = new PgRect(Offset, new Vector2(width, LayoutData->YMax));
                cursorRect.X += LayoutData->XMin;
                Drawing.DrawRect(Gui, cursorRect, new PgColor(color, color.A * alpha));
            }
        }

        public void ClampCursors()
        {
            // Iterating by ref makes each ClampCaretIndex call change the stored cursor, not a
            // copy.
            foreach (ref Cursor c in Cursors)
            {
                c.Start.ClampCaretIndex();
                c.End.ClampCaretIndex();
            }
        }

        /// <summary>
        /// On equal resolved indices, both helpers return b, the second argument.
        /// </summary>
        internal static Caret EarlierCaret(Caret a, Caret b) => a.ResolveIndex() < b.ResolveIndex() ? a : b;
        internal static Caret LaterCaret(Caret a, Caret b) => a.ResolveIndex() > b.ResolveIndex() ? a : b;
    }
}
