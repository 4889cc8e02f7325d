using RalnoNia.Memory;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.Platform;
using RalnoNia.Platform.NativeFonts;

namespace RalnoNia.Text;

public partial struct ShapedText
{
	public ArenaList<ShapedGlyph> AllShapedGlyphs;
	public ArenaList<GlyphSource> GlyphSources;
	public ArenaList<BreakOpportunity> BreakOpportunities;
	public ArenaList<ShapedRun> Runs;
	public ArenaList<GlyphLayoutProperties> RunLayoutProperties;
	public ArenaList<GlyphVisualProperties> RunVisualProperties;
	public ArenaList<byte> GlyphBidiLevels;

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
