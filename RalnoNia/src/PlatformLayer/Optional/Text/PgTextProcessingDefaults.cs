/*
 * Default text shaping and layout. DefaultShape turns each text run inside a byte window into one
 * shaped glyph per codepoint. For each glyph it records source bytes, kerning and break flags, and
 * for each run the font metrics. It returns the last glyph id and word-start state so a following
 * call can continue kerning and capitalization. DefaultLayout lays the shaped glyphs out in a
 * rectangle limited to the given maximum advance.
 */
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.PlatformLayer.Optional.Text;

public static class DefaultLayout
{
	public static unsafe void Compute(LayoutTextInput* input, LayoutedText* output)
	{
		// With no glyphs, the output is left untouched.
		if (input->Shaped->AllShapedGlyphs.Count == 0)
			return;

		var cursor = TextLayoutCursor.Begin(input->Shaped, input->Context, output);
		TextLayout.LayoutRectangular(ref cursor, input->Constraint.MaxAdvance);
	}
}

public static class DefaultShape
{
	public static unsafe void Compute(ShapeTextInput* input, ShapedText* output)
	{
		ref var context = ref input->Context;

		// All six output lists are cleared first, so an input with no runs yields empty output.
		output->AllShapedGlyphs.Reset();
		output->GlyphSources.Reset();
		output->BreakOpportunities.Reset();
		output->Runs.Reset();
		output->RunLayoutProperties.Reset();
		output->RunVisualProperties.Reset();

		if (context.Runs.Count == 0)
			return;

		var encoding = context.NativeString.Encoding;
		int windowStart = input->WindowByteStart;
		int windowEnd = input->WindowByteStart + input->WindowByteCount;

		var propertyReader = context.CreateLayoutPropertyReader();
		var visualReader = context.CreateVisualPropertyReader();
		int prevGlyphFontGid = (int)input->PrevGlyphFontGid;
		bool isWordStart = input->PrevWordStart;
		var breaker = new GraphemeBreaker();
		breaker.Reset();

		int numRuns = (int)context.Runs.Count;
		for (int runIndex = 0; runIndex < numRuns; ++runIndex)
		{
			// A non-negative OnlyRunIndex restricts shaping to that single run.
			if (input->OnlyRunIndex >= 0 && runIndex != input->OnlyRunIndex)
				continue;

			ref var run = ref context.Runs[runIndex];
			int runStart = run.ByteOffset;
			int runEnd = run.ByteOffset + run.ByteCount;
			// Runs lying fully outside the window are dropped, but zero-length runs are kept so
			// they still produce an empty shaped run.
			if (run.ByteCount > 0 && (runEnd <= windowStart || runStart >= windowEnd))
				continue;

			// The run is clamped to the window: a run at bytes 5..20 with window 10..30 shapes
			// bytes 10..20.
			int localStart = runStart > windowStart ? runStart : windowStart;
			int localEnd = runEnd < windowEnd ? runEnd : windowEnd;
			if (localEnd < localStart)
				localEnd = localStart;

			// The glyph carried over from the previous run is of that run's font, which may differ.
			if (runIndex > 0 && prevGlyphFontGid != -1)
			{
				// Kerning against the carried glyph survives only when both runs use an equal
				// font.
				propertyReader.UpdateProperties(context.Runs[runIndex - 1].PropertyStateIndex);
				var prevRunFont = propertyReader.Properties.Font;
				propertyReader.UpdateProperties(run.PropertyStateIndex);
				if (!prevRunFont.Equals(propertyReader.Properties.Font))
					prevGlyphFontGid = -1;
			}
			propertyReader.UpdateProperties(run.PropertyStateIndex);
			visualReader.UpdateProperties(context.RunVisualPropertyStateIndices[runIndex]);
			ref var layoutProps = ref propertyReader.Properties;
			var verticalMetrics = layoutProps.GetVerticalMetrics();
			float scale = verticalMetrics.Scale;

			*output->RunLayoutProperties.Add() = new GlyphLayoutProperties
			{
				Font = layoutProps.Font
			};
			*output->RunVisualProperties.Add() = new GlyphVisualProperties
			{
				Color = visualReader.Properties.TextColor
			};

			// Each shaped run adds one entry to Runs, RunLayoutProperties and RunVisualProperties,
			// keeping the three lists index-aligned. Its GlyphCount is filled in after the
			// codepoint loop.
			ref var shapedRun = ref *output->Runs.Add();
			shapedRun.FirstGlyphIndex = (int)output->AllShapedGlyphs.Count;
			shapedRun.Font = layoutProps.Font;
			shapedRun.Scale = scale;
			shapedRun.AscentPx = verticalMetrics.AscentPx;
			shapedRun.DescentPx = verticalMetrics.DescentPx;
			shapedRun.XHeightPx = verticalMetrics.XHeightPx;
			shapedRun.LineGapPx = verticalMetrics.LineGapPx;
			shapedRun.FontSizePx = layoutProps.FontSize;
			shapedRun.LineBreakMode = layoutProps.LineBreakMode;
			shapedRun.LineFeedMode = layoutProps.LineFeedMode;
			shapedRun.Direction = layoutProps.TextFrame.Inline;
			shapedRun.InputRunIndex = runIndex;
			shapedRun.PropertyStateIndex = run.PropertyStateIndex;

			var caseMode = layoutProps.TextCaseMode;
			var textOrientation = layoutProps.TextFrame.GlyphTurn();
			var iter = new CodepointIterator(context.NativeString.Bytes.Slice(localStart, localEnd - localStart), encoding);
			while (iter.Next() > 0)
			{
				int codepoint = PlatformEncoding.BytesToCodepoint(iter.Current_Codepoint, encoding);
				ushort sourceByteSize = (ushort)iter.Current_Codepoint.Count;
				// Converts the iterator's slice-relative index back to a string offset: index 5,
				// size 2 and localStart 10 give 13.
				int sourceByteOffset = iter.Current_ByteIndex - sourceByteSize + localStart;

				// Break analysis (on the original codepoint; case transforms don't change breaks).
				BreakFlags flags = BreakFlags.None;
				if (PlatformEncoding.IsUnicodeWhitespace(codepoint))
					flags |= BreakFlags.Whitespace;
				if (codepoint == 0x20)
					flags |= BreakFlags.LineBreakAllowed | BreakFlags.Space;
				if (PlatformEncoding.IsTabulation(codepoint))
					flags |= BreakFlags.Tab;
				if (PlatformEncoding.IsCarriageReturn(codepoint))
					flags |= BreakFlags.CarriageReturn;
				if (PlatformEncoding.IsLineBreak(codepoint))
					flags |= BreakFlags.LineBreakMandatory;
				if (PlatformEncoding.IsSoftHyphen(codepoint))
					flags |= BreakFlags.LineBreakAllowed | BreakFlags.SoftHyphen;
				// Grapheme marks a codepoint that continues the current cluster. The breaker is
				// created once per call, so clusters can continue across run boundaries.
				if (!breaker.StartsNewCluster(codepoint))
					flags |= BreakFlags.Grapheme;

				// Case transform
				if (caseMode == TextCaseMode.Uppercase
					|| (caseMode == TextCaseMode.Capitalize && isWordStart))
				{
					// Unsigned wraparound turns this into a single range test for 'a'..'z'. Other
					// BMP codepoints above ASCII use invariant-culture casing, and codepoints
					// beyond 0xFFFF stay unchanged.
					if ((uint)(codepoint - 'a') <= 25)
						codepoint -= 0x20;
					else if (codepoint > 127 && codepoint <= 0xFFFF)
						codepoint = char.ToUpperInvariant((char)codepoint);
				}
				else if (caseMode == TextCaseMode.Lowercase)
				{
					if ((uint)(codepoint - 'A') <= 25)
						codepoint += 0x20;
					else if (codepoint > 127 && codepoint <= 0xFFFF)
						codepoint = char.ToLowerInvariant((char)codepoint);
				}
				// This is decided on the transformed codepoint. After an ASCII space, tab, CR or
				// LF, or after BMP whitespace, the next codepoint is a word start.
				if (caseMode == TextCaseMode.Capitalize)
					isWordStart = codepoint <= 127
						? codepoint == ' ' || codepoint == '\t' || codepoint == '\r' || codepoint == '\n'
						: codepoint <= 0xFFFF && char.IsWhiteSpace((char)codepoint);

				// Glyph advance width: natural, or the font size for quarter-turn rotated glyphs
				ref var glyph = ref layoutProps.Font.GetGlyph((Codepoint)codepoint);
				float advanceX;
				switch (textOrientation)
				{
					case GlyphRotation.Deg90:
					case GlyphRotation.Deg270:
						// Rotated glyphs advance by the font size, not by their scaled glyph
						// advance.
						advanceX = layoutProps.FontSize;
						break;
					default:
						advanceX = glyph.AdvanceX * scale;
						break;
				}
				float kernAdj = 0;
				// The first glyph of a call gets kerning only if a previous glyph id was passed
				// in.
				if (prevGlyphFontGid != -1)
					kernAdj = layoutProps.Font.GetKerningAdjustment(prevGlyphFontGid, glyph.FontGlyphIndex) * scale;

				// Emit shaped glyph, its source and its break opportunity.
				ref var dst = ref *output->AllShapedGlyphs.Add();
				dst.AdvanceX = advanceX;
				dst.XOffset = glyph.XOffset * scale;
				dst.YOffset = -glyph.YOffset * scale;
				dst.Width = glyph.Width * scale;
				dst.Height = glyph.Height * scale;
				dst.KerningFromPrev = kernAdj;
				dst.FontGlyphIndex = (ushort)glyph.FontGlyphIndex;

				ref var src = ref *output->GlyphSources.Add();
				src.SrcByteOffset = sourceByteOffset;
				src.SrcByteSize = sourceByteSize;

				// Break opportunities are recorded only for glyphs that have flags, and each
				// points at the glyph just added.
				if ((ushort)flags != 0)
				{
					ref var breakOp = ref *output->BreakOpportunities.Add();
					breakOp.GlyphIndex = (int)output->AllShapedGlyphs.Count - 1;
					breakOp.Flags = flags;
					breakOp._pad0 = 0;
				}

				prevGlyphFontGid = glyph.FontGlyphIndex;
			}

			shapedRun.GlyphCount = (int)output->AllShapedGlyphs.Count - shapedRun.FirstGlyphIndex;
		}

		output->OutLastGlyphFontGid = prevGlyphFontGid;
		output->OutWordStart = isWordStart;
	}
}
