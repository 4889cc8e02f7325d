/*
 * Part of an incremental layout cursor that turns the glyphs of a ShapedText into positioned
 * glyphs, lines, bands and runs in a LayoutedText, keeping its walk state in Internal. Begin sizes
 * the output glyph and source arrays to the shaped glyph count and points the cursor at the first
 * shaped run. Each finished line becomes a band through EmitBandFromCurrentLine, which splits the
 * line into runs by input run, and EmitTrailingPlaceholderBand can add an empty band with its own
 * zero-glyph line. ApplyLineTruncation cuts lines, bands and runs past the configured line limit
 * and may replace the tail of the last kept line with terminator glyphs. SaveRollback and
 * RestoreFromRollback copy the walk state to and from LastWhiteSpaceState so a pass can return to
 * an earlier point.
 */
using RalnoNia.Memory;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using RalnoNia.Debugging;
using RalnoNia.PlatformLayer;
using RalnoNia.Text;

namespace RalnoNia.Text;

public ref partial struct TextLayoutCursor
{
	/// <summary>
	/// Returns whether the iteration cycle is done.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly bool IsDone()
	{
		return Internal.IsDone;
	}

	/// <summary>
	/// Returns the ascent minus descent of the shaped run that holds the current glyph, or 0 when
	/// done, without shaped text or with no glyphs. Runs are tested in order by their end index, so
	/// with runs ending at 5 and 12, glyph 7 gets the second run's height; an index past the end is
	/// first clamped to the last glyph.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly unsafe float PeekBandHeight()
	{
		if (Internal.IsDone || Shaped == null || Shaped->AllShapedGlyphs.Count == 0)
			return 0;

		var glyphIndex = Internal.GlyphIndex;
		if (glyphIndex >= Shaped->AllShapedGlyphs.Count)
			glyphIndex = (int) Shaped->AllShapedGlyphs.Count - 1;

		var runCount = (int) Shaped->Runs.Count;
		for (var i = 0; i < runCount; i++)
		{
			var r = Shaped->Runs.GetPtr(i);
			if (glyphIndex < r->FirstGlyphIndex + r->GlyphCount)
				return r->AscentPx - r->DescentPx;
		}

		// Reached only when no run ends past the glyph index.
		return 0;
	}

	/// <summary>
	/// Begins a new incremental layout pass.<br />
	/// The returned cursor stays valid only while every referenced text
	/// and font object remains alive.
	/// </summary>
	public static unsafe TextLayoutCursor Begin(
		ShapedText* shaped,
		TextPipelineContext context,
		LayoutedText* output
	)
	{
		var cursor = new TextLayoutCursor
		{
			Shaped = shaped,
			Context = context,
			Output = output,
		};

		// -1 means no glyph has been processed yet, and XMin starts at float.MaxValue, which is
		// above any finite X.
		cursor.Internal.PreviousGlyphIndex = -1;
		cursor.Internal.XMin = float.MaxValue;
		// Empty shaped text starts done, so no shaped run is read and no output glyphs are
		// allocated.
		cursor.Internal.IsDone = shaped->AllShapedGlyphs.Count == 0;

		if (!cursor.Internal.IsDone)
		{
			cursor.Internal.CurrentSegmentIdx = 0;
			cursor.Internal.CurrentSegment = shaped->Runs.GetPtr(0);
			// The shaped run's InputRunIndex selects the matching input run from the context.
			cursor.Internal.RunInput = context.Runs[cursor.Internal.CurrentSegment->InputRunIndex];

			// Both output lists get one zeroed entry per shaped glyph, so later steps write glyph
			// i and its source by index instead of appending.
			output->AllLayoutedGlyphs.AddRangeZeroed(shaped->AllShapedGlyphs.Count);
			output->GlyphSources.AddRangeZeroed(shaped->AllShapedGlyphs.Count);
		}

		return cursor;
	}

	/// <summary>
	/// Reads the truncation settings from the first line's property state and, when there are more
	/// lines than CountMax, keeps only the first CountMax. For example, with 5 lines and CountMax
	/// 3, line index 2 may get a terminator, lines and bands are cut to 3, and runs past the third
	/// band are dropped; a CountMax of 0 or less means no limit.
	/// </summary>
	private unsafe void ApplyLineTruncation(
		ref long lineCount,
		ref long bandCount,
		float     effectiveMaxAdvance
	)
	{
		if (lineCount <= 0)
			return;

		var reader = Context.CreateLayoutPropertyReader();
		reader.UpdateProperties(Output->AllLines.GetPtr(0)->FirstPropertyStateIndex);
		var trunc = reader.Properties.LineTruncation;

		var maxLines = trunc.CountMax;
		if (maxLines <= 0 || lineCount <= maxLines)
			return;

		var keepLines = maxLines;
		var lastLinePtr = Output->AllLines.GetPtr(keepLines - 1);

		// Mode None cuts the extra lines without adding a terminator.
		if (trunc.Mode != LineTruncationMode.None)
			AppendTruncationTerminator(lastLinePtr, effectiveMaxAdvance, in trunc);

		// Read after the terminator step, which can change the last line's GlyphCount.
		var truncatedEndGlyphIndex = lastLinePtr->FirstGlyphIndex + lastLinePtr->GlyphCount;

		// Bands and runs are trimmed only when bands exist past the kept lines.
		if (Output->Bands.Count > keepLines)
		{
			var lastBandPtr       = Output->Bands.GetPtr(keepLines - 1);
			var truncatedEndRunIndex = lastBandPtr->FirstRunIndex + lastBandPtr->RunCount;

			if (Output->AllRuns.Count > truncatedEndRunIndex)
				Output->AllRuns.Count = (uint) truncatedEndRunIndex;

			Output->Bands.Count = (uint) keepLines;
		}

		Output->AllLines.Count = (uint) keepLines;
		// The layouted count ends at the last glyph of the last kept line.
		Internal.CurrLayoutedCharCount = truncatedEndGlyphIndex;

		lineCount = keepLines;
		if (bandCount > keepLines)
			bandCount = keepLines;
	}

	/// <summary>
	/// Drops glyphs from the end of the line until the terminator's width fits after the last kept
	/// glyph, then writes the terminator glyphs into the freed slots. With a max advance of 100 and
	/// a terminator width of 12, a glyph ending at 90 is removed and one ending at 85 stays.
	/// </summary>
	private unsafe void AppendTruncationTerminator(
		VisualLine* line,
		float     effectiveMaxAdvance,
		in LineTruncation trunc
	)
	{
		var oldGlyphCount = line->GlyphCount;
		if (oldGlyphCount == 0)
			return;

		var reader = Context.CreateLayoutPropertyReader();
		reader.UpdateProperties(line->FirstPropertyStateIndex);
		var font = reader.Properties.Font;
		if (!font.IsAlive)
			return;

		var scale      = reader.Properties.GetVerticalMetrics().Scale;
		var firstGlyph = line->FirstGlyphIndex;

		var terminatorLength = trunc.GetEffectiveTerminatorLength();
		float termW          = 0;
		// Sums the scaled advances of the terminator codepoints, used to test the fit.
		for (var t = 0; t < terminatorLength; t++)
			termW += font.GetGlyph((Codepoint)trunc.GetTerminatorCodepoint(t)).AdvanceX * scale;

		var sourceBytes       = (byte*) Context.NativeString.Bytes.Ptr;
		var sourceByteCount   = Context.NativeString.Bytes.Count;
		var sourceEncoding    = Context.NativeString.Encoding;
		var sources           = Output->GlyphSources.Ptr + firstGlyph;

		var removeCount   = oldGlyphCount;

		// For a max advance that is zero, negative or not finite, every glyph stays and the
		// terminator goes into the slots just after the line.
		if (effectiveMaxAdvance > 0 && float.IsFinite(effectiveMaxAdvance))
		{
			while (removeCount > 0)
			{
				var g = Output->AllLayoutedGlyphs.GetPtr(firstGlyph + removeCount - 1);
				if (g->Rect.X + g->Rect.Width + termW <= effectiveMaxAdvance)
					break;

				removeCount--;
			}

			// Word mode keeps removing back to and including the last space or tab, so the line
			// ends at a word boundary; it applies only when some but not all glyphs were cut. A
			// glyph with no source bytes, or an offset past the text, reads as codepoint 0.
			if (trunc.Mode == LineTruncationMode.Word && removeCount > 0 && removeCount < oldGlyphCount)
			{
				while (removeCount > 0)
				{
					var src = sources + removeCount - 1;
					var codepoint = src->SrcByteSize > 0 && src->SrcByteOffset < sourceByteCount
						? PlatformEncoding.BytesToCodepoint(
							new View<byte>(sourceBytes + src->SrcByteOffset, src->SrcByteSize),
							sourceEncoding
						)
						: 0;

					removeCount--;
					if (PlatformEncoding.IsSpace(codepoint) || PlatformEncoding.IsTabulation(codepoint))
						break;
				}
			}
		}

		// The pen starts at the right edge of the last kept glyph, or at 0 when none is kept.
		float pen = 0;
		if (removeCount > 0)
		{
			var g = Output->AllLayoutedGlyphs.GetPtr(firstGlyph + removeCount - 1);
			pen   = g->Rect.X + g->Rect.Width;
		}

		// The baseline is the line's cross start plus half leading plus its max ascent, the same
		// origin EmitBandFromCurrentLine uses for runs.
		var baselineCross = line->CrossAxisStart + line->GetHalfLeading() + line->MaxAscent;
		var termStart     = firstGlyph + removeCount;
		var remainingGlyphsAfterShrink = (int)Output->AllLayoutedGlyphs.Count - termStart;
		// The terminator is limited to the glyph slots the output list holds, and never below
		// zero.
		if (remainingGlyphsAfterShrink < terminatorLength)
			terminatorLength = remainingGlyphsAfterShrink < 0 ? 0 : remainingGlyphsAfterShrink;

		for (var t = 0; t < terminatorLength; t++)
		{
			var fg = font.GetGlyph((Codepoint)trunc.GetTerminatorCodepoint(t));
			var gw = fg.Width * scale;
			var gh = fg.Height * scale;

			var g          = Output->AllLayoutedGlyphs.GetPtr(termStart + t);
			g->FontGlyphIndex = fg.FontGlyphIndex;
			g->Rect.X         = pen + fg.XOffset * scale;
			g->Rect.Width     = gw;
			g->Rect.Height    = gh;
			// With a baseline of 20, a scaled height of 10 and a scaled YOffset of 2, Y is 20 - 2
			// - 10 = 8.
			g->Rect.Y         = -fg.YOffset * scale - gh + baselineCross;

			var src = Output->GlyphSources.GetPtr(termStart + t);
			// A zero-size source reads as codepoint 0 in the Word scan.
			src->SrcByteOffset = 0;
			src->SrcByteSize   = 0;

			pen += fg.AdvanceX * scale;
		}

		var newGlyphCount = removeCount + terminatorLength;
		line->GlyphCount = newGlyphCount;
		line->RightMostRenderedPos = pen;

		// Trim any band / run that referenced the now-removed glyphs.
		var newLineGlyphEnd = firstGlyph + newGlyphCount;
		// The line's index is taken from its pointer offset in AllLines, and the band with the
		// same index is trimmed when it exists.
		var lineIndex = (long) (line - Output->AllLines.Ptr);
		if (lineIndex >= 0 && lineIndex < Output->Bands.Count)
		{
			var band     = Output->Bands.GetPtr(lineIndex);
			var bandRunEnd = band->FirstRunIndex + band->RunCount;
			var kept     = 0;
			for (var r = band->FirstRunIndex; r < bandRunEnd; r++)
			{
				var run = Output->AllRuns.GetPtr(r);
				// Runs starting at or past the new end are dropped, and the run reaching it is
				// clipped, so a run covering glyphs 10 to 20 with a new end of 15 keeps 5 glyphs.
				if (run->FirstGlyphIndex >= newLineGlyphEnd)
					break;

				var runEnd = run->FirstGlyphIndex + run->GlyphCount;
				var truncated = runEnd >= newLineGlyphEnd;
				if (runEnd > newLineGlyphEnd)
					runEnd = newLineGlyphEnd;

				run->GlyphCount = runEnd - run->FirstGlyphIndex;
				kept++;

				if (truncated)
					break;
			}

			band->RunCount = kept;
		}
	}

	/// <summary>
	/// Appends one run per stretch of glyphs from the same input run, then one band over the line.
	/// Each glyph's input run is found by moving forward from the current one while its byte offset
	/// reaches the next input run's ByteOffset.
	/// </summary>
	private unsafe Band EmitBandFromCurrentLine(
		VisualLine* line,
		int         firstGlyphOfBand,
		int         firstRunOfBand,
		float       advanceStart,
		InlineAxis  bandAxis
	)
	{
		long firstGlyphIdx = firstGlyphOfBand;
		var glyphCount = line->GlyphCount;
		var glyphs     = Output->AllLayoutedGlyphs.Ptr;
		var sources    = Output->GlyphSources.Ptr;

		// 1. Append runs - one per contiguous same-RunInput range within the band.
		if (glyphCount > 0)
		{
			var inputs        = Context.Runs.Ptr;
			var inputCount    = (int) Context.Runs.Count;
			var rangeStart = firstGlyphOfBand;
			var rangeInputIdx = ResolveInputRunIndexFromBytes(inputs, inputCount, sources[firstGlyphOfBand].SrcByteOffset);

			// The loop goes one past the last glyph so the final stretch is written when atEnd is
			// reached.
			for (var srcGlyphIndex = firstGlyphOfBand + 1; srcGlyphIndex <= firstGlyphOfBand + glyphCount; srcGlyphIndex++)
			{
				const int sentinel = -1;
				var atEnd = srcGlyphIndex == firstGlyphOfBand + glyphCount;
				int glyphInputRunIndex;
				if (!atEnd)
				{
					glyphInputRunIndex = rangeInputIdx;
					var glyphByteOffset = sources[srcGlyphIndex].SrcByteOffset;
					while (glyphInputRunIndex + 1 < inputCount && glyphByteOffset >= inputs[glyphInputRunIndex + 1].ByteOffset)
						glyphInputRunIndex++;
				}
				else
					glyphInputRunIndex = sentinel;

				if (atEnd || glyphInputRunIndex != rangeInputIdx)
				{
					// Run extents are shifted by advanceStart into the band's advance coordinates.
					var rangeStartX = glyphs[rangeStart].Rect.X + advanceStart;
					var rangeEndX   = glyphs[srcGlyphIndex - 1].Rect.X + glyphs[srcGlyphIndex - 1].Rect.Width + advanceStart;

					var run   = Output->AllRuns.Add();
					run->FirstGlyphIndex = rangeStart;
					run->GlyphCount      = srcGlyphIndex - rangeStart;
					run->Origin          = new Vector2(rangeStartX, line->CrossAxisStart + line->GetHalfLeading() + line->MaxAscent);
					run->AdvanceExtent   = rangeEndX - rangeStartX;
					run->Ascent          = line->MaxAscent;
					run->Descent         = line->MinDescent;
					run->Direction       = bandAxis;
					run->InputRunIndex   = rangeInputIdx;

					if (!atEnd)
					{
						rangeStart = srcGlyphIndex;
						rangeInputIdx = glyphInputRunIndex;
					}
				}
			}
		}

		// 2. Append the band covering these glyphs and the runs we just emitted.
		var newRunCount = (int) Output->AllRuns.Count - firstRunOfBand;

		// The band covers every run from firstRunOfBand to the end of AllRuns at this point.
		var band = Output->Bands.Add();
		band->FirstRunIndex             = firstRunOfBand;
		band->RunCount                  = newRunCount;
		band->FirstGlyphIndex           = (int) firstGlyphIdx;
		band->GlyphCount                = glyphCount;
		band->CrossAxisPosition         = line->CrossAxisStart;
		band->CrossAxisExtent           = line->GetLineHeight();
		band->MaxAscent                 = line->MaxAscent;
		band->MinDescent                = line->MinDescent;
		band->MaxXHeight                = line->MaxXHeight;
		band->MaxGap                    = line->MaxGap;
		band->MaxFontSize               = line->MaxFontSize;
		band->AdvanceAxisRenderedExtent = line->RightMostRenderedPos;
		band->AdvanceAxisTotalAdvance   = line->XAdvanceOffset;
		// Returns a copy; the stored band stays in Output->Bands.
		return *band;
	}

	/// <summary>
	/// Scans from the last input run backwards and returns the last one whose ByteOffset is at or
	/// below the given offset. With ByteOffsets 0, 10 and 25, offset 12 gives 1; no runs, or an
	/// offset before every run, gives 0.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static unsafe int ResolveInputRunIndexFromBytes(
		RunInput* runs,
		int       runCount,
		long      byteOffset
	)
	{
		if (runCount <= 0) return 0;

		for (var i = runCount - 1; i >= 0; i--)
			if (byteOffset >= runs[i].ByteOffset)
				return i;

		return 0;
	}

	/// <summary>
	/// Adds an empty line at the given cross position, with metrics from the current line's first
	/// property state, and an empty band for it.
	/// </summary>
	private unsafe Band EmitTrailingPlaceholderBand(float crossAxisPosition)
	{
		var finalCharOffset = Internal.CurrLayoutedCharCount - 1;

		// Default-fallback line metrics.
		var propertyIndex = Internal.CurrLine->FirstPropertyStateIndex;
		var reader = Context.CreateLayoutPropertyReader();
		reader.UpdateProperties(propertyIndex);
		var fallbackMetrics = reader.Properties.GetVerticalMetrics();

		// Read before the add, which may move the lines and leave CurrLine pointing at freed memory.
		if (Internal.CurrLine != null)
			Internal.MaxLineWidth = PgMath.Max<float>(Internal.CurrLine->RightMostRenderedPos, Internal.MaxLineWidth);
		var line = Output->AllLines.AddZeroed();
		line->FirstPropertyStateIndex = propertyIndex;
		line->FirstGlyphIndex         = finalCharOffset;
		line->GlyphCount              = 0;
		line->RightMostRenderedPos    = 0;
		line->XAdvanceOffset          = 0;
		line->MaxAscent               = fallbackMetrics.AscentPx;
		line->MinDescent              = fallbackMetrics.DescentPx;
		line->MaxFontSize             = reader.Properties.FontSize;
		line->MaxGap                  = fallbackMetrics.LineGapPx;
		line->MaxXHeight              = fallbackMetrics.XHeightPx;
		line->LineCrossSize           = reader.Properties.LineCrossSize;
		line->CrossAxisStart          = crossAxisPosition;

		// CurrLine now points at the placeholder line.
		Internal.CurrLine = line;

		var band                          = Output->Bands.Add();
		// The band points at the ends of the run and glyph lists, so it covers none of either.
		band->FirstRunIndex               = (int) Output->AllRuns.Count;
		band->RunCount                    = 0;
		band->FirstGlyphIndex             = (int) Output->AllLayoutedGlyphs.Count;
		band->GlyphCount                  = 0;
		band->CrossAxisPosition           = crossAxisPosition;
		band->CrossAxisExtent             = line->GetLineHeight();
		band->MaxAscent                   = line->MaxAscent;
		band->MinDescent                  = line->MinDescent;
		band->MaxXHeight                  = line->MaxXHeight;
		band->MaxGap                      = line->MaxGap;
		band->MaxFontSize                 = line->MaxFontSize;
		band->AdvanceAxisAlignmentStart   = 0;
		band->AdvanceAxisRenderedExtent   = 0;
		band->AdvanceAxisTotalAdvance     = 0;

		return *band;
	}

	public partial struct InternalData
	{
		/// <summary>
		/// Copies thirteen walk fields into LastWhiteSpaceState; output lists are not copied, so
		/// entries added after the save remain after a restore. A field added to the walk state has
		/// to be added here and in RestoreFromRollback.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void SaveRollback()
		{
			LastWhiteSpaceState.GlyphIndex                  = GlyphIndex;
			LastWhiteSpaceState.NextOppIdx                  = NextOppIdx;
			LastWhiteSpaceState.CurrentSegmentIdx           = CurrentSegmentIdx;
			LastWhiteSpaceState.CurrentSegment              = CurrentSegment;
			LastWhiteSpaceState.CurrLine                    = CurrLine;
			LastWhiteSpaceState.CurrLayoutedCharCount       = CurrLayoutedCharCount;
			LastWhiteSpaceState.MaxLineWidth                = MaxLineWidth;
			LastWhiteSpaceState.XMin                        = XMin;
			LastWhiteSpaceState.WrapCount                   = WrapCount;
			LastWhiteSpaceState.PreviousGlyphIndex          = PreviousGlyphIndex;
			LastWhiteSpaceState.PreviousLayoutedGlyphOnLine = PreviousLayoutedGlyphOnLine;
			LastWhiteSpaceState.CurrLineHasSeenWhiteSpace   = CurrLineHasSeenWhiteSpace;
			LastWhiteSpaceState.RunInput                    = RunInput;
		}

		/// <summary>
		/// Copies back the same thirteen fields SaveRollback stored.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe void RestoreFromRollback()
		{
			GlyphIndex                  = LastWhiteSpaceState.GlyphIndex;
			NextOppIdx                  = LastWhiteSpaceState.NextOppIdx;
			CurrentSegmentIdx           = LastWhiteSpaceState.CurrentSegmentIdx;
			CurrentSegment              = LastWhiteSpaceState.CurrentSegment;
			CurrLine                    = LastWhiteSpaceState.CurrLine;
			CurrLayoutedCharCount       = LastWhiteSpaceState.CurrLayoutedCharCount;
			MaxLineWidth                = LastWhiteSpaceState.MaxLineWidth;
			XMin                        = LastWhiteSpaceState.XMin;
			WrapCount                   = LastWhiteSpaceState.WrapCount;
			PreviousGlyphIndex          = LastWhiteSpaceState.PreviousGlyphIndex;
			PreviousLayoutedGlyphOnLine = LastWhiteSpaceState.PreviousLayoutedGlyphOnLine;
			CurrLineHasSeenWhiteSpace   = LastWhiteSpaceState.CurrLineHasSeenWhiteSpace;
			RunInput                    = LastWhiteSpaceState.RunInput;
		}
	}
}
