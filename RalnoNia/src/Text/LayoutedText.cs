/*
 * Answers positional queries over a laid-out text and post-processes its geometry. It maps glyph
 * indices to bidi levels, break flags, grapheme clusters, runs, bands and lines. It decodes each
 * glyph's source bytes to spot line breaks and CR LF pairs, mirrors glyph x positions by bidi
 * level, and hit-tests an x coordinate to the nearest glyph and caret side. Glyph index i
 * addresses both AllLayoutedGlyphs and GlyphSources, so the two arrays are used in parallel. Most
 * lookups are binary searches that rely on runs, bands and break opportunities being stored in
 * ascending glyph order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Text;

public partial struct LayoutedText
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe byte GetGlyphBidiLevel(Int64 glyphIndex)
    {
        // Casting to UInt64 turns a negative index into a huge value, so one comparison rejects
        // both negative and too-large indices. A missing level array or an out-of-range glyph
        // reads as level 0.
        if (_bidiLevelsPtr == null || (UInt64)glyphIndex >= (UInt64)_bidiLevelsCount) return 0;
        return _bidiLevelsPtr[glyphIndex];
    }

    /// <summary>
    /// Binary search over break opportunities, which must be sorted by GlyphIndex. Only glyphs that
    /// have an entry carry flags; any other glyph, and an empty list, yields None.
    /// </summary>
    public unsafe BreakFlags GetGlyphBreakFlags(Int64 glyphIndex) {
        Int32 lo = 0, hi = _breakOppsCount - 1;
        while (lo <= hi) {
            Int32 mid = (lo + hi) >> 1;
            Int64 midGi = _breakOppsPtr[mid].GlyphIndex;
            if (midGi < glyphIndex) lo = mid + 1;
            else if (midGi > glyphIndex) hi = mid - 1;
            else return _breakOppsPtr[mid].Flags;
        }
        return BreakFlags.None;
    }

    /// <summary>
    /// A set Grapheme flag is treated by the cluster walkers below as "this glyph joins the
    /// preceding glyph's cluster".
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean GlyphContinuesCluster(Int64 glyphIndex) =>
        (GetGlyphBreakFlags(glyphIndex) & BreakFlags.Grapheme) != 0;

    /// <summary>
    /// Returns the first glyph after pos that does not continue a cluster, so the result can equal
    /// the glyph count. Example: pos 3, glyphs 4 and 5 flagged, glyph 6 not: returns 6.
    /// </summary>
    public Int64 NextClusterBoundary(Int64 pos) {
        Int64 count = AllLayoutedGlyphs.Count;
        Int64 it = pos + 1;
        for (; it < count && GlyphContinuesCluster(it); it++) { }
        return it;
    }

    /// <summary>
    /// Walks back from pos - 1 over flagged glyphs and stops on the glyph that starts the cluster.
    /// Example: pos 6, glyphs 5 and 4 flagged, glyph 3 not: returns 3. A pos of 0 or 1 gives 0.
    /// </summary>
    public Int64 PrevClusterBoundary(Int64 pos) {
        Int64 it = pos - 1;
        if (it <= 0) return 0;
        while (it > 0 && GlyphContinuesCluster(it)) it--;
        return it;
    }

    /// <summary>
    /// Given a layouted glyph index, expands backward and forward while each
    /// adjacent glyph continues the same cluster, then returns the byte range
    /// in <see cref="SourceText"/> that the cluster covers.
    /// Returns false when <paramref name="glyphIndex"/> is not a multi-glyph cluster.
    /// </summary>
    public unsafe Boolean TryGetClusterByteRange(Int64 glyphIndex, out Int64 byteStart, out Int64 byteEnd) {
        // Outputs are zeroed first so every false return leaves the range as 0..0.
        byteStart = byteEnd = 0;
        Int64 glyphCount = AllLayoutedGlyphs.Count;
        if (glyphIndex < 0 || glyphIndex >= glyphCount) return false;

        // first ends on the cluster's starting glyph (no continue flag) or on glyph 0.
        Int64 first = glyphIndex;
        while (first > 0 && GlyphContinuesCluster(first)) first--;

        // last is exclusive: the first glyph after glyphIndex that starts a new cluster, or the
        // glyph count.
        Int64 last = glyphIndex + 1;
        while (last < glyphCount && GlyphContinuesCluster(last)) last++;

        // A one-glyph cluster (for example first 4, last 5) is not reported.
        if (last - first <= 1) return false;

        // The range runs from the first glyph's source offset to the end of the last glyph's
        // source span. Example: offset 10 for the first, offset 14 with size 3 for the last gives
        // 10..17.
        byteStart = GlyphSources.GetPtr(first)->SrcByteOffset;
        GlyphSource* gs = GlyphSources.GetPtr(last - 1);
        byteEnd = gs->SrcByteOffset + gs->SrcByteSize;
        return true;
    }

    /// <summary>
    /// Forward: skip to a sentence terminator, past a run of terminators, then past whitespace.
    /// This lands on the next sentence's start: "Hi. Yo" from 0 returns 4. Backward: skip
    /// whitespace before the position, then step back until the preceding codepoint is a
    /// terminator. From 4 this reaches 0. Indices are narrowed to Int32 for GetCodepoint.
    /// </summary>
    private Int64 QuerySentenceBoundaryBuiltin(Int64 fromLogicalPos, Int32 direction) {
        Int64 glyphCount = this.AllLayoutedGlyphs.Count;
        if (direction > 0) {
            Int64 i = fromLogicalPos;
            while (i < glyphCount && !PlatformEncoding.IsSentenceTerminator(this.GetCodepoint((Int32)i))) i++;
            while (i < glyphCount && PlatformEncoding.IsSentenceTerminator(this.GetCodepoint((Int32)i))) i++;
            while (i < glyphCount && PlatformEncoding.IsUnicodeWhitespace(this.GetCodepoint((Int32)i))) i++;
            return i;
        } else {
            Int64 i = fromLogicalPos - 1;
            while (i > 0 && PlatformEncoding.IsUnicodeWhitespace(this.GetCodepoint((Int32)i))) i--;
            while (i > 0 && !PlatformEncoding.IsSentenceTerminator(this.GetCodepoint((Int32)(i - 1)))) i--;
            // fromLogicalPos 0 makes i -1, so it is clamped to 0.
            return i >= 0 ? i : 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Int64 ByteOffsetForCharIndex(Int64 charIndex) {
        // Indices at or below 0 map to byte 0. Indices at or past the glyph-source count map to
        // the total byte length, so charIndex == Count means end of text.
        if (charIndex <= 0) {
            return 0;
        }
        if (GlyphSources.Count == 0) {
            return 0;
        }
        if (charIndex >= GlyphSources.Count) {
            return SourceText.Bytes.Count;
        }
        return GlyphSources[(Int32)charIndex].SrcByteOffset;
    }

    public unsafe Int32 GetCodepoint(GlyphSource* c) {
        // A glyph with no source bytes, or a text with no byte buffer, decodes as codepoint 0.
        if (c->SrcByteSize == 0) return 0;
        ref var str = ref SourceText;
        if (str.Bytes.Ptr == null) return 0;
        // Decodes the glyph's byte span within SourceText using the text's own encoding.
        return PlatformEncoding.BytesToCodepoint(new View<Byte>(str.Bytes.Ptr + c->SrcByteOffset, c->SrcByteSize), str.Encoding);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Int32 GetCodepoint(Int32 charIndex) => GetCodepoint(GlyphSources.GetPtr(charIndex));

    public ref GlyphLayoutProperties GetGlyphLayoutProperties(Int32 charIndex) {
        // The output run is mapped through InputRunIndex, because layout properties are stored per
        // input run, not per output run.
        Int32 ri = ResolveRunIndexForGlyph(charIndex);
        return ref RunLayoutProperties[AllRuns[ri].InputRunIndex];
    }

    public ref GlyphVisualProperties GetGlyphVisualProperties(Int32 charIndex) {
        Int32 ri = ResolveRunIndexForGlyph(charIndex);
        return ref RunVisualProperties[AllRuns[ri].InputRunIndex];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Int32 ResolveRunIndexForGlyph(Int32 glyphIndex) {
        // Binary search over half-open glyph ranges [FirstGlyphIndex, FirstGlyphIndex +
        // GlyphCount). A glyph in no run falls through to run 0, so it gets run 0's properties.
        Int64 lo = 0, hi = AllRuns.Count - 1;
        while (lo <= hi) {
            Int64 mid = (lo + hi) >> 1;
            ref var r = ref AllRuns[(Int32)mid];
            if (glyphIndex < r.FirstGlyphIndex) hi = mid - 1;
            else if (glyphIndex >= r.FirstGlyphIndex + r.GlyphCount) lo = mid + 1;
            else return (Int32)mid;
        }
        return 0;
    }

    /// <summary>
    /// Returns true for any line-break codepoint except a CR directly followed by LF, so a CR LF
    /// pair counts once, on the LF. The bound check treats c - GlyphSources.Ptr as the glyph index,
    /// so c must point into GlyphSources.
    /// </summary>
    public unsafe Boolean IsLineFeed(GlyphSource* c) {
        if (c->SrcByteSize == 0) return false;
        ref var str = ref SourceText;
        if (str.Bytes.Ptr == null) return false;
        TextEncoding enc = str.Encoding;
        Int32 cp = PlatformEncoding.BytesToCodepoint(new View<Byte>(str.Bytes.Ptr + c->SrcByteOffset, c->SrcByteSize), enc);
        if (!PlatformEncoding.IsLineBreak(cp)) return false;
        if (PlatformEncoding.IsCarriageReturn(cp) && c - GlyphSources.Ptr < AllLayoutedGlyphs.Count - 1) {
            GlyphSource* next = c + 1;
            if (next->SrcByteSize > 0 && PlatformEncoding.IsLineFeed(PlatformEncoding.BytesToCodepoint(new View<Byte>(str.Bytes.Ptr + next->SrcByteOffset, next->SrcByteSize), enc))) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Boolean IsLineFeed(Int32 charIndex) => IsLineFeed(GlyphSources.GetPtr(charIndex));

    public unsafe Boolean IsCrBeforeLf(Int64 charIndex) {
        // The last glyph has no successor, so it can never start a CR LF pair.
        if (charIndex < 0 || charIndex >= GlyphSources.Count - 1) return false;
        ref var str = ref SourceText;
        if (str.Bytes.Ptr == null) return false;
        GlyphSource* curGs = GlyphSources.GetPtr(charIndex);
        if (curGs->SrcByteSize == 0) return false;
        TextEncoding enc = str.Encoding;
        if (!PlatformEncoding.IsCarriageReturn(PlatformEncoding.BytesToCodepoint(new View<Byte>(str.Bytes.Ptr + curGs->SrcByteOffset, curGs->SrcByteSize), enc))) return false;
        GlyphSource* nextGs = GlyphSources.GetPtr(charIndex + 1);
        if (nextGs->SrcByteSize == 0) return false;
        return PlatformEncoding.IsLineFeed(PlatformEncoding.BytesToCodepoint(new View<Byte>(str.Bytes.Ptr + nextGs->SrcByteOffset, nextGs->SrcByteSize), enc));
    }

    /// <summary>
    /// True only for the final glyph of its band when that glyph is a line break that is not the CR
    /// half of a CR LF pair.
    /// </summary>
    public unsafe Boolean IsLastBreakGlyphOnBand(Int64 glyphIndex) {
        if (glyphIndex < 0 || glyphIndex >= GlyphSources.Count) return false;
        Int32 bandIdx = GetBandIndexForGlyph(glyphIndex);
        Band* b = Bands.GetPtr(bandIdx);
        if (glyphIndex != b->FirstGlyphIndex + b->GlyphCount - 1) return false;
        GlyphSource* gs = GlyphSources.GetPtr(glyphIndex);
        if (gs->SrcByteSize == 0) return false;
        ref var str = ref SourceText;
        if (str.Bytes.Ptr == null) return false;
        Int32 cp = PlatformEncoding.BytesToCodepoint(new View<Byte>(str.Bytes.Ptr + gs->SrcByteOffset, gs->SrcByteSize), str.Encoding);
        if (!PlatformEncoding.IsLineBreak(cp)) return false;
        if (PlatformEncoding.IsCarriageReturn(cp) && glyphIndex < GlyphSources.Count - 1) {
            GlyphSource* next = GlyphSources.GetPtr(glyphIndex + 1);
            if (next->SrcByteSize > 0 && PlatformEncoding.IsLineFeed(PlatformEncoding.BytesToCodepoint(new View<Byte>(str.Bytes.Ptr + next->SrcByteOffset, next->SrcByteSize), str.Encoding))) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe VisualLine* GetLinePtr(Int32 lineIndex) => AllLines.GetPtr(lineIndex);

    /// <summary>
    /// The unsigned cast rejects negative indices and indices at or past Count with one compare.
    /// Any link index outside the line array therefore yields null in the two neighbour helpers
    /// below.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe VisualLine* GetLineOrNull(Int32 lineIndex) => (UInt32)lineIndex < (UInt32)AllLines.Count
        ? AllLines.GetPtr(lineIndex)
        : null;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe VisualLine* GetNextLineOrNull(VisualLine* line) => GetLineOrNull(line->NextLineIndex);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe VisualLine* GetPreviousLineOrNull(VisualLine* line) => GetLineOrNull(line->PreviousLineIndex);

    /// <summary>
    /// Finds the last band whose FirstGlyphIndex &lt;= glyphIndex. mid rounds up so that lo = mid
    /// always makes progress. Example: band starts 0, 5, 9 and glyph 7: mid 1 moves lo to 1, mid 2
    /// moves hi to 1, result 1. A glyph before every start returns 0; no bands returns -1.
    /// </summary>
    public unsafe Int32 GetBandIndexForGlyph(Int64 glyphIndex) {
        var bandCount = Bands.Count;
        if (bandCount == 0) return -1;
        Int64 lo = 0, hi = bandCount - 1;
        while (lo < hi) {
            var mid = (lo + hi + 1) / 2;
            if (Bands.GetPtr(mid)->FirstGlyphIndex <= glyphIndex)
                lo = mid;
            else
                hi = mid - 1;
        }
        return (Int32)lo;
    }

    /// <summary>
    /// Lower-bound search for the first band whose far cross-axis edge lies past crossMin; it
    /// returns Count if none does. Bands must be ordered by cross position. Example: bands 0..20
    /// and 20..40 with crossMin 25 returns 1.
    /// </summary>
    public unsafe Int32 GetFirstVisibleBandIndex(Single crossMin) {
        var bandCount = Bands.Count;
        Int64 lo = 0, hi = bandCount;
        while (lo < hi) {
            var mid = (lo + hi) >> 1;
            var b = Bands.GetPtr(mid);
            if (b->CrossAxisPosition + b->CrossAxisExtent > crossMin)
                hi = mid;
            else
                lo = mid + 1;
        }
        return (Int32)lo;
    }

    /// <summary>
    /// Same upper-bound search as for bands, but over runs. Unlike ResolveRunIndexForGlyph, it does
    /// not check that the glyph lies inside the run's count.
    /// </summary>
    public unsafe Int32 GetRunIndexForGlyph(Int64 glyphIndex) {
        var runCount = AllRuns.Count;
        if (runCount == 0) return -1;
        Int64 lo = 0, hi = runCount - 1;
        while (lo < hi) {
            var mid = (lo + hi + 1) / 2;
            if (AllRuns.GetPtr(mid)->FirstGlyphIndex <= glyphIndex)
                lo = mid;
            else
                hi = mid - 1;
        }
        return (Int32)lo;
    }

    public unsafe PgFont GetGlyphFont(Int64 glyphIndex) {
        var runIdx = GetRunIndexForGlyph(glyphIndex);
        // With no runs the caller gets a default font.
        if (runIdx < 0) return default;
        return RunLayoutProperties.GetPtr(AllRuns.GetPtr(runIdx)->InputRunIndex)->Font;
    }

    public unsafe Int32 GetLastNonLineBreakGlyphOnBand(Int32 bandIndex, Byte* srcBytes, TextEncoding enc)
    {
        Band* b = Bands.GetPtr(bandIndex);
        Int32 count = b->GlyphCount;
        Int32 first = b->FirstGlyphIndex;
        // A band of zero or one glyph returns its first index, even when that glyph is a line
        // break.
        if (count <= 1) return first;

        Int64 lastIdx = first + count - 1;
        GlyphSource* srcBase = GlyphSources.Ptr;

        if (srcBase[lastIdx].SrcByteSize > 0 &&
            PlatformEncoding.IsLineBreak(
                PlatformEncoding.BytesToCodepoint(
                    new View<Byte>(srcBytes + srcBase[lastIdx].SrcByteOffset, (Int32)srcBase[lastIdx].SrcByteSize), enc))) {
            // When the last glyph is a line break, step back past it and past a CR before it.
            // Example: glyphs 10..14 with CR at 13 and LF at 14 return 12.
            Int32 penultIdx = (Int32)lastIdx - 1;
            // The CR is stripped only if it is not the band's first glyph. In a two-glyph band CR
            // LF, glyph first is returned.
            if (penultIdx > first) {
                Int32 cIdx = penultIdx;
                if (srcBase[cIdx].SrcByteSize > 0 &&
                    PlatformEncoding.IsCarriageReturn(
                        PlatformEncoding.BytesToCodepoint(
                            new View<Byte>(srcBytes + srcBase[cIdx].SrcByteOffset, (Int32)srcBase[cIdx].SrcByteSize), enc)))
                    penultIdx--;
            }
            // Max keeps the result from falling before the band's first glyph.
            return (Int32)PgMath.Max(first, penultIdx);
        }

        return (Int32)lastIdx;
    }

    public unsafe void Compute(ref CrossPassTextLayout input, LayoutConstraint constraint) {
        // The stored pointer refers to input's NativeString, so it is only meaningful while input
        // stays at that address.
        _sourceTextPtr = (StringView*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref input.NativeString);
        if (input.StringObjectHandle.IsAllocated && input.StringObjectHandle.Target is String str) {
            // fixed pins the managed string, so the refreshed native view points at valid chars
            // for the whole nested Compute call.
            fixed (Char* p = str) {
                input.RefreshStringPointer(p, str.Length);
                Compute(ref input, constraint, input.NativeString.Bytes);
            }
        } else {
            Compute(ref input, constraint, input.NativeString.Bytes);
        }
    }

    /// <summary>
    /// Implements the bidi reorder of glyph positions geometrically. For each level from the
    /// highest down to the lowest odd level, every maximal span of glyphs at that level or above is
    /// mirrored within its horizontal extent. Only bands whose first run goes PlusX are processed.
    /// </summary>
    private unsafe void ApplyBidiReorder() {
        if (_bidiLevelsPtr == null || _bidiLevelsCount == 0) return;

        Int32 bandCount = (Int32)Bands.Count;
        for (Int32 bandIdx = 0; bandIdx < bandCount; bandIdx++) {
            Band* band = Bands.GetPtr(bandIdx);
            if (band->RunCount == 0 || band->GlyphCount == 0) continue;
            Int32 firstRunIdx = band->FirstRunIndex;
            ref var firstRun = ref AllRuns.GetPtr(firstRunIdx)[0];
            if (firstRun.Direction != InlineAxis.PlusX) continue;

            Int32 bandFirstGi = band->FirstGlyphIndex;
            Int32 bandEndGi = bandFirstGi + band->GlyphCount;

            Int32 maxLevel = 0, minOddLevel = Int32.MaxValue;
            for (Int32 gi = bandFirstGi; gi < bandEndGi; gi++) {
                Int32 level = GetGlyphBidiLevel(gi);
                if (level > maxLevel) maxLevel = level;
                // If no glyph has an odd level, minOddLevel stays Int32.MaxValue and the level
                // loop below never runs.
                if ((level & 1) == 1 && level < minOddLevel) minOddLevel = level;
            }
            if (maxLevel == 0) continue;

            Single lineEnd = band->AdvanceAxisAlignmentStart + band->AdvanceAxisTotalAdvance;

            // Snapshot of pre-reorder x positions. Group bounds and glyph advances are taken from
            // it, because later passes move the live Rect.X values.
            Single[] origX = new Single[band->GlyphCount];
            for (Int32 gi = bandFirstGi; gi < bandEndGi; gi++)
                origX[gi - bandFirstGi] = AllLayoutedGlyphs.GetPtr(gi)->Rect.X;

            for (Int32 level = maxLevel; level >= minOddLevel; level--) {
                Int32 i = bandFirstGi;
                while (i < bandEndGi) {
                    if (GetGlyphBidiLevel(i) < level) { i++; continue; }
                    Int32 runStart = i;
                    while (i < bandEndGi && GetGlyphBidiLevel(i) >= level) i++;
                    Int32 runEnd = i - 1;

                    Single groupLeft  = origX[runStart - bandFirstGi];
                    // The span's right edge is the next glyph's original x, or the band's end for
                    // the band's last glyph.
                    Single groupRight = runEnd + 1 < bandEndGi
                        ? origX[runEnd + 1 - bandFirstGi]
                        : lineEnd;

                    for (Int32 gi = runStart; gi <= runEnd; gi++) {
                        // Each glyph's right edge is its current x plus its original advance, the
                        // gap to the next original x. The new x is its mirror in the group.
                        // Example: origX 0 and 10, lineEnd 30, both level 1: glyph 0 moves to 20
                        // and glyph 1 moves to 0.
                        Single gRight = AllLayoutedGlyphs.GetPtr(gi)->Rect.X
                            + ((gi + 1 < bandEndGi ? origX[gi + 1 - bandFirstGi] : lineEnd) - origX[gi - bandFirstGi]);
                        AllLayoutedGlyphs.GetPtr(gi)->Rect.X = groupLeft + groupRight - gRight;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies only the five geometry arenas (glyphs, sources, runs, bands, lines). Properties and
    /// bidi or break data are not copied.
    /// </summary>
    private static unsafe void CopyLayoutGeometry(LayoutedText* dst, LayoutedText* src) {
        CopyArena(ref dst->AllLayoutedGlyphs, ref src->AllLayoutedGlyphs);
        CopyArena(ref dst->GlyphSources, ref src->GlyphSources);
        CopyArena(ref dst->AllRuns, ref src->AllRuns);
        CopyArena(ref dst->Bands, ref src->Bands);
        CopyArena(ref dst->AllLines, ref src->AllLines);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void CopyArena<T>(ref ArenaList<T> dst, ref ArenaList<T> src) where T : unmanaged {
        // Reset before appending, so dst ends up with exactly src's elements.
        dst.Reset();
        var cnt = src.Count;
        if (cnt > 0)
            dst.AddRange(src.Ptr, cnt);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Int32 ResolveInputRunIndex(RunInput* runs, Int32 runCount, Int64 byteOffset) {
        if (runCount <= 0) return 0;
        for (Int32 i = runCount - 1; i >= 0; --i)
            if (byteOffset >= runs[i].ByteOffset)
                return i;
        return 0;
    }

    /// <summary>
    /// Rebuilds one visual entry per shaped run, in shaped-run order. The reader is moved to the
    /// state of each run's input run, and only the text color is kept.
    /// </summary>
    public unsafe void BroadcastVisualAttributes(ref CrossPassTextLayout input) {
        RunVisualProperties.Reset();
        Int32 shapedRunCount = (Int32)input.Shaped.Runs.Count;
        if (shapedRunCount == 0) return;

        var reader = input.GetVisualPropertyReader();
        var dst = RunVisualProperties.AddRangePtr(shapedRunCount);
        for (Int32 i = 0; i < shapedRunCount; i++) {
            ShapedRun* sr = input.Shaped.Runs.GetPtr(i);
            reader.UpdateProperties(input.RunVisualPropertyStateIndices[sr->InputRunIndex]);
            dst[i] = new GlyphVisualProperties { Color = reader.Properties.TextColor };
        }
    }

    /// <summary>
    /// Picks the glyph whose horizontal midpoint is nearest targetX. The scan runs from the band's
    /// first glyph to its last non-line-break glyph, and strict &lt; keeps the earliest glyph on
    /// ties. An empty band returns its first index with a Trailing caret.
    /// </summary>
    public unsafe void FindClosestGlyphInBand(Int32 bandIndex, Single targetX, out Int64 glyphIndex, out CaretPosition caretPosition) {
        caretPosition = CaretPosition.Leading;
        Band* b = Bands.GetPtr(bandIndex);

        Int32 bestGlyph = b->FirstGlyphIndex;
        if (b->GlyphCount == 0) {
            glyphIndex = bestGlyph;
            caretPosition = CaretPosition.Trailing;
            return;
        }
        Byte* srcBytes = this.SourceText.Bytes.Ptr;
        TextEncoding enc = this.SourceText.Encoding;
        Int32 lastNonLineBreak = GetLastNonLineBreakGlyphOnBand(bandIndex, srcBytes, enc);

        Single bestDist = Single.MaxValue;
        bestGlyph = (Int32)b->FirstGlyphIndex;
        GlyphSource* srcBase = GlyphSources.Ptr;

        for (Int32 i = (Int32)b->FirstGlyphIndex; i <= lastNonLineBreak; i++) {
            ref LayoutedGlyph gRef = ref AllLayoutedGlyphs[i];
            Single mid = gRef.Rect.X + gRef.Rect.Width / 2f;
            Single dist = PgMath.Abs(targetX - mid);
            if (dist < bestDist) {
                bestDist = dist;
                bestGlyph = i;
                // If this glyph is a line-break, keep it as a fallback but give priority to preceding glyph
                if (srcBase[i].SrcByteSize > 0 &&
                    PlatformEncoding.IsLineBreak(
                        PlatformEncoding.BytesToCodepoint(
                            new View<Byte>(srcBytes + srcBase[i].SrcByteOffset, srcBase[i].SrcByteSize), enc)))
                    caretPosition = CaretPosition.Leading;
                else
                    caretPosition = targetX < mid ? CaretPosition.Leading : CaretPosition.Trailing;
            }
        }

        glyphIndex = bestGlyph;
    }

    /// <summary>
    /// Same nearest-midpoint hit test as the band version, but bounded by the line's FirstChar and
    /// LastNonLineBreakChar pointers. The index comes from the pointer difference against
    /// AllLayoutedGlyphs.
    /// </summary>
    public unsafe void FindClosestCharInLine(VisualLine* targetLine, Single targetX, out Int64 charIndex, out CaretPosition caretPosition) {
        caretPosition = CaretPosition.Leading;

        if (targetLine->GlyphCount == 0) {
            charIndex = targetLine->FirstGlyphIndex;
            caretPosition = CaretPosition.Trailing;
            return;
        }

        var agBase = AllLayoutedGlyphs.Ptr;
        LayoutedGlyph* best = agBase + targetLine->FirstGlyphIndex;
        Single bestDist = Single.MaxValue;
        Byte* srcBytes = this.SourceText.Bytes.Ptr;
        TextEncoding enc = this.SourceText.Encoding;
        // srcBase is offset to the line's first glyph before being passed to LastNonLineBreakChar.
        GlyphSource* srcBase = GlyphSources.Ptr + targetLine->FirstGlyphIndex;

        for (LayoutedGlyph* it = targetLine->FirstChar(agBase), end = targetLine->LastNonLineBreakChar(agBase, srcBytes, enc, srcBase);
            it <= end; ++it) {
            Single mid = it->Rect.X + it->Rect.Width / 2f;
            Single dist = PgMath.Abs(targetX - mid);
            if (dist < bestDist) {
                bestDist = dist;
                best = it;
                // If this glyph is a line-break, keep it as a fallback but give priority to preceding glyph
                Int32 glyphIdx = (Int32)(best - AllLayoutedGlyphs.Ptr);
                if (GlyphSources[glyphIdx].SrcByteSize > 0 &&
                    PlatformEncoding.IsLineBreak(
                        PlatformEncoding.BytesToCodepoint(
                            new View<Byte>(srcBytes + GlyphSources[glyphIdx].SrcByteOffset, GlyphSources[glyphIdx].SrcByteSize), enc)))
                    caretPosition = CaretPosition.Leading;
                else
                    caretPosition = targetX < mid ? CaretPosition.Leading : CaretPosition.Trailing;
            }
        }

        charIndex = (Int32)(best - AllLayoutedGlyphs.Ptr);
    }
}
