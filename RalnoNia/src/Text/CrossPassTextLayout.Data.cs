/*
 * The data half of CrossPassTextLayout: the input runs and property deltas of the text being built,
 * the string it points at, the shaped buffers and run tables kept from pass to pass, and the
 * cached layouts per constraint (ConstraintOutputEntry).
 */
using System.Runtime.InteropServices;
using RalnoNia.Memory;

namespace RalnoNia.Text;

public partial struct CrossPassTextLayout
{
    /// <summary>The longest byte span shaped as one piece; longer runs are shaped in pieces.</summary>
    public const int MaxShapeRunBytes = 4096;

    public AllocationContext AllocationContext;
    public SlotHandle Handle;
    public bool IsAllocated;
    public bool IsDisposed;

    // Input, written between StartBuilding and FinishBuilding.
    public bool Building;
    public ArenaList<RunInput> Runs;
    public int CurrentRunIndex;
    public long LastRunCount;
    public ArenaList<TextLayoutPropertyDelta> LayoutPropertyDeltas;
    public ArenaList<TextVisualPropertyDelta> VisualPropertyDeltas;
    public ArenaList<int> RunVisualPropertyStateIndices;
    public long LastPropertyDeltasCount;
    public long LastVisualPropertyDeltasCount;

    // The string.
    public StringView NativeString;
    public GCHandle StringObjectHandle;
    public int NativeStringVersionId;
    public ulong NativeStringContentHash;
    public int ContentCodepointCount;

    // Versions: Version moves when the layout input changes, VisualVersion when only visuals do.
    public bool IsDirty;
    public bool IsVisualDirty;
    public int Version;
    public int VisualVersion;

    // Shaping kept across passes.
    public ShapedText Shaped;
    public ShapedText ShapedPrev;
    public ShapedText ShapeScratch;
    public ArenaList<RunShapeEntry> RunShapeTable;
    public ArenaList<RunShapeEntry> RunShapeTablePrev;
    public ArenaList<byte> BidiTypeScratch;
    public ArenaList<int> BidiIntScratch;
    public int ShapeVersion;
    public int LastShapedByteCount;
    public int EditHintByteStart;
    public int EditHintOldByteEnd;
    public int DecomposeClusterByteStart;
    public int DecomposeClusterByteEnd;
    public int RunReshapeCount;
    public int RunByteHashCount;

    // Layouts.
    public LayoutedText BrokenLayout;
    public int BrokenLayoutVersion;
    public ArenaList<ConstraintOutputEntry> Outputs;

    /// <summary>Appends a layout property delta; a change from the delta last kept in its slot makes the layout dirty.</summary>
    public unsafe void AddPropertyDelta(in TextLayoutPropertyDelta delta)
    {
        var slot = LayoutPropertyDeltas.AddRangePtr(1);
        if (delta != *slot)
            IsDirty = true;
        *slot = delta;
    }

    /// <summary>Appends a visual property delta; a change from the delta last kept in its slot makes the visuals dirty.</summary>
    public unsafe void AddVisualPropertyDelta(in TextVisualPropertyDelta delta)
    {
        var slot = VisualPropertyDeltas.AddRangePtr(1);
        if (delta != *slot)
            IsVisualDirty = true;
        *slot = delta;
    }

    /// <summary>
    /// Shapes one byte span of an input run anew (into ShapeScratch) and appends it to Shaped,
    /// noting the glyph that ends it and whether the next span starts a word.
    /// </summary>
    private unsafe void ShapeAndAppendRun(int runIndex, int byteStart, int byteCount, int inContextGlyph, bool inWordStart, RunShapeEntry* outEntry)
    {
        var input = new ShapeTextInput
        {
            Context = BuildLayoutContext(),
            WindowByteStart = byteStart,
            WindowByteCount = byteCount,
            PrevGlyphFontGid = (uint)inContextGlyph,
            PrevWordStart = inWordStart,
            OnlyRunIndex = runIndex,
        };

        fixed (ShapedText* scratch = &ShapeScratch)
        {
            PlatformLayer.Optional.Text.DefaultShape.Compute(&input, scratch);
            outEntry->OutContextGlyph = inContextGlyph;
            outEntry->OutWordStart = inWordStart;
            if (scratch->Runs.Count == 0)
            {
                outEntry->GlyphStart = (int)Shaped.AllShapedGlyphs.Count;
                outEntry->OppStart = (int)Shaped.BreakOpportunities.Count;
                return;
            }

            var glyphCount = (int)scratch->AllShapedGlyphs.Count;
            var oppCount = (int)scratch->BreakOpportunities.Count;
            AppendRunSlice(scratch, 0, 0, glyphCount, 0, oppCount, runIndex, 0, outEntry);
            if (glyphCount > 0)
            {
                outEntry->OutContextGlyph = scratch->AllShapedGlyphs.GetPtr(glyphCount - 1)->FontGlyphIndex;
                outEntry->OutWordStart = oppCount > 0
                    && scratch->BreakOpportunities.GetPtr(oppCount - 1)->GlyphIndex == glyphCount - 1
                    && (scratch->BreakOpportunities.GetPtr(oppCount - 1)->Flags & BreakFlags.Whitespace) != 0;
            }
        }
    }
}

/// <summary>A layout of the text computed for one constraint, kept while it is asked for.</summary>
public unsafe struct ConstraintOutputEntry
{
    public LayoutConstraint Constraint;
    public LayoutedText* Output;
    public int Version;
    public int VisualVersion;
    public uint ReuseRanking;
    public bool WasUsedLastFrame;
}

/// <summary>What the default shaper reads: the text's runs and deltas, and the byte window to shape.</summary>
public struct ShapeTextInput
{
    public TextPipelineContext Context;
    public int WindowByteStart;
    public int WindowByteCount;
    /// <summary>The font glyph before the window, for kerning across it.</summary>
    public uint PrevGlyphFontGid;
    public bool PrevWordStart;
    /// <summary>The one input run to shape, or -1 for all.</summary>
    public int OnlyRunIndex;
}

/// <summary>What the default layouter reads: shaped text, its runs and deltas, and the constraint.</summary>
public unsafe struct LayoutTextInput
{
    public ShapedText* Shaped;
    public TextPipelineContext Context;
    public LayoutConstraint Constraint;
}
