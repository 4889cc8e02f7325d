/*
 * The data half of LayoutedText: the laid-out glyphs with their sources, the runs, bands and lines
 * that slice them, the run properties the mesh takes, the extents the layout reached, and pointers
 * into the shaped text (bidi levels, break opportunities) and the source string. Compute shapes the
 * text anew when its version moved (with bidi levels), lays it out with DefaultLayout (empty text
 * as one empty line's height), then hands the run properties on and reorders right-to-left glyphs.
 */
using System.Runtime.CompilerServices;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional.Text;

namespace RalnoNia.Text;

public unsafe partial struct LayoutedText
{
    public ArenaList<LayoutedGlyph> AllLayoutedGlyphs;
    public ArenaList<GlyphSource> GlyphSources;
    public ArenaList<LayoutedRun> AllRuns;
    public ArenaList<Band> Bands;
    public ArenaList<VisualLine> AllLines;
    /// <summary>Indexed by input run (LayoutedRun.InputRunIndex).</summary>
    public ArenaList<GlyphLayoutProperties> RunLayoutProperties;
    public ArenaList<GlyphVisualProperties> RunVisualProperties;

    public float XMin;
    public float YMax;
    public float MaxLineWidth;
    public int WrapCount;
    /// <summary>False while the layout stopped at a cross-axis limit before the last glyph.</summary>
    public bool IsComplete;
    public float LastPumpedCrossAxis;

    private StringView* _sourceTextPtr;
    private byte* _bidiLevelsPtr;
    private long _bidiLevelsCount;
    private BreakOpportunity* _breakOppsPtr;
    private int _breakOppsCount;

    public ref StringView SourceText => ref *_sourceTextPtr;

    /// <summary>
    /// The next boundary of the kind from a logical position in the direction (+1 or -1): past the
    /// cluster, past the word and the whitespace after it (or back over whitespace, then the word),
    /// or past the sentence.
    /// </summary>
    public long QueryTextBoundary(long fromLogicalPos, int direction, RalnoNia.PlatformLayer.TextBoundaryKind kind)
    {
        long count = AllLayoutedGlyphs.Count;
        switch (kind)
        {
            case RalnoNia.PlatformLayer.TextBoundaryKind.Grapheme:
                return direction > 0 ? NextClusterBoundary(fromLogicalPos) : PrevClusterBoundary(fromLogicalPos);
            case RalnoNia.PlatformLayer.TextBoundaryKind.Sentence:
                return QuerySentenceBoundaryBuiltin(fromLogicalPos, direction);
        }
        long i = fromLogicalPos;
        if (direction > 0)
        {
            while (i < count && (GetGlyphBreakFlags(i) & BreakFlags.Whitespace) == 0) i++;
            while (i < count && (GetGlyphBreakFlags(i) & BreakFlags.Whitespace) != 0) i++;
        }
        else
        {
            while (i > 0 && (GetGlyphBreakFlags(i - 1) & BreakFlags.Whitespace) != 0) i--;
            while (i > 0 && (GetGlyphBreakFlags(i - 1) & BreakFlags.Whitespace) == 0) i--;
        }
        return i;
    }

    private void Compute(ref CrossPassTextLayout input, LayoutConstraint constraint, View<byte> bytes)
    {
        if (input.ShapeVersion != input.Version)
        {
            input.RebuildShapePerRun();
            BidiResolver.Resolve((ShapedText*)Unsafe.AsPointer(ref input.Shaped), bytes.Ptr, input.NativeString.Encoding,
                (ArenaList<byte>*)Unsafe.AsPointer(ref input.BidiTypeScratch), (ArenaList<int>*)Unsafe.AsPointer(ref input.BidiIntScratch));
            input.ShapeVersion = input.Version;
        }

        AllLayoutedGlyphs.Reset();
        GlyphSources.Reset();
        AllRuns.Reset();
        Bands.Reset();
        AllLines.Reset();
        XMin = YMax = MaxLineWidth = 0;
        WrapCount = 0;
        IsComplete = true;
        LastPumpedCrossAxis = float.MaxValue;

        ref var shaped = ref input.Shaped;
        _bidiLevelsPtr = shaped.GlyphBidiLevels.Ptr;
        _bidiLevelsCount = shaped.GlyphBidiLevels.Count;
        _breakOppsPtr = shaped.BreakOpportunities.Ptr;
        _breakOppsCount = (int)shaped.BreakOpportunities.Count;

        var layoutInput = new LayoutTextInput
        {
            Shaped = (ShapedText*)Unsafe.AsPointer(ref shaped),
            Context = input.BuildLayoutContext(),
            Constraint = constraint,
        };
        DefaultLayout.Compute(&layoutInput, (LayoutedText*)Unsafe.AsPointer(ref this));

        // Empty text is one empty line high, as the caret drawn in it is.
        if (Bands.Count == 0 && input.Runs.Count > 0)
        {
            var reader = layoutInput.Context.CreateLayoutPropertyReader();
            reader.UpdateProperties(input.Runs[0].PropertyStateIndex);
            YMax = new VisualLine { MaxFontSize = reader.Properties.FontSize, LineCrossSize = reader.Properties.LineCrossSize }.GetLineHeight();
        }

        RunLayoutProperties.Reset();
        new Span<GlyphLayoutProperties>(RunLayoutProperties.AddRangePtr(input.Runs.Count), (int)input.Runs.Count).Clear();
        for (int i = 0; i < shaped.Runs.Count; i++)
            RunLayoutProperties[shaped.Runs.GetPtr(i)->InputRunIndex] = shaped.RunLayoutProperties[i];
        BroadcastVisualAttributes(ref input);
        ApplyBidiReorder();
    }
}
