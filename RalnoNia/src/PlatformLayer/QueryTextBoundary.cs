/*
 * Input and output for finding a grapheme, word or sentence boundary from a logical text position;
 * glyph sources and break opportunities come as raw pointers, each with its own count.
 */
using RalnoNia.Text;

namespace RalnoNia.PlatformLayer;

public enum TextBoundaryKind
{
    Grapheme,
    Word,
    Sentence,
}

public struct QueryTextBoundaryInput
{
    public StringView SourceText;
    public unsafe GlyphSource* GlyphSources;
    public int GlyphCount;
    public unsafe BreakOpportunity* BreakOpportunities;
    public int BreakOpportunityCount;
    public long FromLogicalPosition;
    public int Direction;
    public TextBoundaryKind Kind;
}

public struct QueryTextBoundaryOutput
{
    public long BoundaryLogicalPosition;
}
