/*
 * The data half of TextLayoutCursor and its line breaking. TryAdvanceBand places glyphs of the
 * shaped text on one line within the band's first range: a glyph that would cross the range's end
 * sends the line back to the last break opportunity passed on it (the state saved by SaveRollback),
 * or, in the grapheme modes, breaks before that glyph; a mandatory break (line feed) ends the line
 * after itself and, at the end of the text, leaves an empty trailing line. Glyph X is relative to
 * the line's start until FinalizeAlignment moves each band by the paragraph's advance alignment and
 * hands the extents to the output.
 */
using RalnoNia.PlatformLayer;

namespace RalnoNia.Text;

public unsafe ref partial struct TextLayoutCursor
{
	public ShapedText* Shaped;
	public TextPipelineContext Context;
	public LayoutedText* Output;
	public InternalData Internal;

	/// <summary>
	/// How far a glyph may pass the range's end and still stay on its line: a width that the layout
	/// solver measured from this text comes back through its sums and differences a float's last
	/// bits short.
	/// </summary>
	const float FitTolerance = 0.01f;

	/// <summary>Where the line stood just after its last break opportunity.</summary>
	public struct RollbackState
	{
		public int GlyphIndex;
		public int NextOppIdx;
		public int CurrentSegmentIdx;
		public ShapedRun* CurrentSegment;
		public VisualLine* CurrLine;
		public int CurrLayoutedCharCount;
		public float MaxLineWidth;
		public float XMin;
		public int WrapCount;
		public int PreviousGlyphIndex;
		public LayoutedGlyph* PreviousLayoutedGlyphOnLine;
		public bool CurrLineHasSeenWhiteSpace;
		public RunInput RunInput;
	}

	public partial struct InternalData
	{
		public bool IsDone;
		/// <summary>The text ended on a mandatory break: one empty line is still to come.</summary>
		public bool PendingTrailingLine;
		public int GlyphIndex;
		public int NextOppIdx;
		public int CurrentSegmentIdx;
		public ShapedRun* CurrentSegment;
		public RunInput RunInput;
		public VisualLine* CurrLine;
		public int CurrLayoutedCharCount;
		public float MaxLineWidth;
		public float XMin;
		public int WrapCount;
		public int PreviousGlyphIndex;
		public LayoutedGlyph* PreviousLayoutedGlyphOnLine;
		public bool CurrLineHasSeenWhiteSpace;
		public RollbackState LastWhiteSpaceState;
	}

	public bool TryAdvanceBand(View<BandRange> segments, float crossAxisPosition, out Band band)
	{
		band = default;
		if (Internal.IsDone || segments.Count == 0)
			return false;
		if (Internal.PendingTrailingLine)
		{
			band = EmitTrailingPlaceholderBand(crossAxisPosition);
			Internal.IsDone = true;
			return true;
		}

		var segment = segments[0];
		float maxAdvance = segment.AdvanceEnd - segment.AdvanceStart;
		int glyphCount = (int)Shaped->AllShapedGlyphs.Count;
		int oppCount = (int)Shaped->BreakOpportunities.Count;
		int firstGlyph = Internal.GlyphIndex;
		int firstRun = (int)Output->AllRuns.Count;

		var reader = Context.CreateLayoutPropertyReader();
		reader.UpdateProperties(Internal.CurrentSegment->PropertyStateIndex);
		int lineIndex = (int)Output->AllLines.Count;
		var line = Output->AllLines.AddZeroed();
		line->LineIndex = lineIndex;
		line->PreviousLineIndex = lineIndex - 1;
		line->NextLineIndex = lineIndex + 1;
		line->FirstPropertyStateIndex = Internal.CurrentSegment->PropertyStateIndex;
		line->LineCrossSize = reader.Properties.LineCrossSize;
		line->CrossAxisStart = crossAxisPosition;
		line->FirstGlyphIndex = firstGlyph;
		Internal.CurrLine = line;
		Internal.CurrLineHasSeenWhiteSpace = false;
		Internal.PreviousLayoutedGlyphOnLine = null;

		bool hasRollback = false;
		bool mandatoryBreak = false;
		float pen = 0;
		while (Internal.GlyphIndex < glyphCount)
		{
			int gi = Internal.GlyphIndex;
			while (gi >= Internal.CurrentSegment->FirstGlyphIndex + Internal.CurrentSegment->GlyphCount
			       && Internal.CurrentSegmentIdx + 1 < Shaped->Runs.Count)
			{
				Internal.CurrentSegment = Shaped->Runs.GetPtr(++Internal.CurrentSegmentIdx);
				Internal.RunInput = Context.Runs[Internal.CurrentSegment->InputRunIndex];
			}
			var run = Internal.CurrentSegment;
			var sg = Shaped->AllShapedGlyphs.GetPtr(gi);

			while (Internal.NextOppIdx < oppCount && Shaped->BreakOpportunities.GetPtr(Internal.NextOppIdx)->GlyphIndex < gi)
				Internal.NextOppIdx++;
			var flags = Internal.NextOppIdx < oppCount && Shaped->BreakOpportunities.GetPtr(Internal.NextOppIdx)->GlyphIndex == gi
				? Shaped->BreakOpportunities.GetPtr(Internal.NextOppIdx)->Flags
				: BreakFlags.None;

			float x = gi > firstGlyph ? pen + sg->KerningFromPrev : pen;
			if (gi > firstGlyph && (flags & BreakFlags.Whitespace) == 0 && x + sg->AdvanceX > maxAdvance + FitTolerance
			    && run->LineBreakMode != LineBreakMode.Never)
			{
				if (hasRollback)
				{
					Internal.RestoreFromRollback();
					break;
				}
				if (run->LineBreakMode is LineBreakMode.GraphemeOnly or LineBreakMode.BreakAll && (flags & BreakFlags.Grapheme) == 0)
					break;
			}

			var lg = Output->AllLayoutedGlyphs.GetPtr(gi);
			lg->FontGlyphIndex = sg->FontGlyphIndex;
			lg->Rect = new PgRect(x + sg->XOffset, 0, sg->Width, sg->Height);
			*Output->GlyphSources.GetPtr(gi) = *Shaped->GlyphSources.GetPtr(gi);
			pen = x + sg->AdvanceX;

			Internal.PreviousGlyphIndex = gi;
			Internal.PreviousLayoutedGlyphOnLine = lg;
			Internal.GlyphIndex++;
			Internal.CurrLayoutedCharCount = Internal.GlyphIndex;

			if ((flags & BreakFlags.LineBreakMandatory) != 0 && run->LineFeedMode == LineFeedMode.Break)
			{
				mandatoryBreak = true;
				break;
			}
			if ((flags & BreakFlags.LineBreakAllowed) != 0)
			{
				Internal.CurrLineHasSeenWhiteSpace = true;
				Internal.SaveRollback();
				hasRollback = true;
			}
		}

		// The line's metrics and extents from the glyphs it kept, then their cross-axis positions.
		line->GlyphCount = Internal.GlyphIndex - firstGlyph;
		int runIdx = 0;
		while (runIdx + 1 < Shaped->Runs.Count && Shaped->Runs.GetPtr(runIdx)->FirstGlyphIndex + Shaped->Runs.GetPtr(runIdx)->GlyphCount <= firstGlyph)
			runIdx++;
		int oppIdx = 0;
		for (int gi = firstGlyph; gi < Internal.GlyphIndex || (gi == firstGlyph && line->GlyphCount == 0); gi++)
		{
			while (runIdx + 1 < Shaped->Runs.Count && gi >= Shaped->Runs.GetPtr(runIdx)->FirstGlyphIndex + Shaped->Runs.GetPtr(runIdx)->GlyphCount)
				runIdx++;
			var run = Shaped->Runs.GetPtr(runIdx);
			line->MaxAscent = PgMath.Max(line->MaxAscent, run->AscentPx);
			line->MinDescent = PgMath.Min(line->MinDescent, run->DescentPx);
			line->MaxGap = PgMath.Max(line->MaxGap, run->LineGapPx);
			line->MaxXHeight = PgMath.Max(line->MaxXHeight, run->XHeightPx);
			line->MaxFontSize = PgMath.Max(line->MaxFontSize, run->FontSizePx);
			if (gi >= Internal.GlyphIndex)
				break;

			var sg = Shaped->AllShapedGlyphs.GetPtr(gi);
			float end = Output->AllLayoutedGlyphs.GetPtr(gi)->Rect.X - sg->XOffset + sg->AdvanceX;
			line->XAdvanceOffset = end;
			while (oppIdx < oppCount && Shaped->BreakOpportunities.GetPtr(oppIdx)->GlyphIndex < gi)
				oppIdx++;
			bool white = oppIdx < oppCount && Shaped->BreakOpportunities.GetPtr(oppIdx)->GlyphIndex == gi
				&& (Shaped->BreakOpportunities.GetPtr(oppIdx)->Flags & BreakFlags.Whitespace) != 0;
			if (!white)
				line->RightMostRenderedPos = end;
		}
		float baseline = crossAxisPosition + line->GetHalfLeading() + line->MaxAscent;
		for (int gi = firstGlyph; gi < Internal.GlyphIndex; gi++)
		{
			var sg = Shaped->AllShapedGlyphs.GetPtr(gi);
			var lg = Output->AllLayoutedGlyphs.GetPtr(gi);
			lg->Rect.Y = baseline + sg->YOffset - sg->Height;
			Internal.XMin = PgMath.Min(Internal.XMin, lg->Rect.X);
		}

		Internal.MaxLineWidth = PgMath.Max(Internal.MaxLineWidth, line->RightMostRenderedPos);
		if (Internal.GlyphIndex >= glyphCount)
		{
			Internal.PendingTrailingLine = mandatoryBreak;
			Internal.IsDone = !mandatoryBreak;
		}
		else if (!mandatoryBreak)
		{
			Internal.WrapCount++;
		}

		band = EmitBandFromCurrentLine(line, firstGlyph, firstRun, segment.AdvanceStart, Internal.CurrentSegment->Direction);
		return true;
	}

	/// <summary>
	/// Truncates the lines past the truncation count, moves each band by its paragraph's advance
	/// alignment within the constraint (or the widest line when unbounded), and writes the extents.
	/// </summary>
	public void FinalizeAlignment(LayoutConstraint constraint)
	{
		long lineCount = Output->AllLines.Count;
		long bandCount = Output->Bands.Count;
		ApplyLineTruncation(ref lineCount, ref bandCount, constraint.MaxAdvance);

		float width = constraint.MaxAdvance < float.MaxValue ? constraint.MaxAdvance : Internal.MaxLineWidth;
		var reader = Context.CreateLayoutPropertyReader();
		float xMin = float.MaxValue;
		for (int i = 0; i < bandCount; i++)
		{
			var b = Output->Bands.GetPtr(i);
			var line = Output->AllLines.GetPtr(i);
			reader.UpdateProperties(line->FirstPropertyStateIndex);
			float offset = PgMath.Max(0f, (width - b->AdvanceAxisRenderedExtent) * reader.Properties.ParagraphAdvanceAlign);
			b->AdvanceAxisAlignmentStart = offset;
			line->CursorStartX = offset;
			for (int g = b->FirstGlyphIndex; g < b->FirstGlyphIndex + b->GlyphCount; g++)
			{
				var lg = Output->AllLayoutedGlyphs.GetPtr(g);
				lg->Rect.X += offset;
				xMin = PgMath.Min(xMin, lg->Rect.X);
			}
			for (int r = b->FirstRunIndex; r < b->FirstRunIndex + b->RunCount; r++)
				Output->AllRuns.GetPtr(r)->Origin.X += offset;
		}

		Output->XMin = xMin == float.MaxValue ? 0 : xMin;
		Output->MaxLineWidth = Internal.MaxLineWidth;
		Output->WrapCount = Internal.WrapCount;
		Output->YMax = bandCount > 0
			? Output->Bands.GetPtr(bandCount - 1)->CrossAxisPosition + Output->Bands.GetPtr(bandCount - 1)->CrossAxisExtent
			: 0;
	}
}
