/*
 * Holds the result of shaping a text, each part in its own arena list: the glyphs with their
 * sources, break opportunities, runs with their layout and visual properties, and bidi levels.
 * Layout reads these lists by glyph and run index. Reset empties every list so it can be filled
 * again, and Dispose releases them.
 */
using RalnoNia.Memory;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;

namespace RalnoNia.Text;

public partial struct ShapedText
{
	public ArenaList<ShapedGlyph> AllShapedGlyphs;
	public ArenaList<GlyphSource> GlyphSources;
	public ArenaList<BreakOpportunity> BreakOpportunities;
	public ArenaList<ShapedRun> Runs;
	/// <summary>
	/// Indexed by shaped run, not by input run: layout copies entry i to the slot named by
	/// Runs[i].InputRunIndex.
	/// </summary>
	public ArenaList<GlyphLayoutProperties> RunLayoutProperties;
	public ArenaList<GlyphVisualProperties> RunVisualProperties;
	public ArenaList<byte> GlyphBidiLevels;
	/// <summary>Set by the shaper: the font glyph that ends the text and whether what follows starts a word.</summary>
	public int OutLastGlyphFontGid;
	public bool OutWordStart;

	public void Reset()
	{
		AllShapedGlyphs.Reset();
		GlyphSources.Reset();
		BreakOpportunities.Reset();
		Runs.Reset();
		RunLayoutProperties.Reset();
		RunVisualProperties.Reset();
		GlyphBidiLevels.Reset();
	}

	public void Dispose()
	{
		AllShapedGlyphs.Dispose();
		GlyphSources.Dispose();
		BreakOpportunities.Dispose();
		Runs.Dispose();
		RunLayoutProperties.Dispose();
		RunVisualProperties.Dispose();
		GlyphBidiLevels.Dispose();
	}
}
