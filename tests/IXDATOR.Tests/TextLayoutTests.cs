using RalnoNia;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional.Text;
using RalnoNia.Text;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The default layouter on shaped text of fixed-advance glyphs (10 wide, font size 10).</summary>
public unsafe class TextLayoutTests
{
    static LayoutedText Layout(string text, float width)
    {
        var ctx = AllocationContext.GlobalContext;
        var shaped = new ShapedText
        {
            AllShapedGlyphs = ArenaList<ShapedGlyph>.Create(ctx),
            GlyphSources = ArenaList<GlyphSource>.Create(ctx),
            BreakOpportunities = ArenaList<BreakOpportunity>.Create(ctx),
            Runs = ArenaList<ShapedRun>.Create(ctx),
        };
        for (int i = 0; i < text.Length; i++)
        {
            *shaped.AllShapedGlyphs.Add() = new ShapedGlyph { AdvanceX = 10, Width = 8, Height = 7, YOffset = 0, FontGlyphIndex = text[i] };
            *shaped.GlyphSources.Add() = new GlyphSource { SrcByteOffset = i * 2, SrcByteSize = 2 };
            var flags = text[i] switch
            {
                ' ' => BreakFlags.Whitespace | BreakFlags.Space | BreakFlags.LineBreakAllowed,
                '\n' => BreakFlags.Whitespace | BreakFlags.LineBreakMandatory,
                _ => BreakFlags.None,
            };
            if (flags != BreakFlags.None)
                *shaped.BreakOpportunities.Add() = new BreakOpportunity { GlyphIndex = i, Flags = flags };
        }
        *shaped.Runs.Add() = new ShapedRun { GlyphCount = text.Length, AscentPx = 8, DescentPx = -2, FontSizePx = 10 };

        var runs = ArenaList<RunInput>.Create(ctx);
        *runs.Add() = new RunInput { ByteCount = text.Length * 2 };
        var deltas = ArenaList<TextLayoutPropertyDelta>.Create(ctx);
        *deltas.Add() = new TextLayoutPropertyDelta { Type = TextLayoutPropertyDelta.TextLayoutPropertyType.FontSize, FontSize = 10 };

        var output = new LayoutedText
        {
            AllLayoutedGlyphs = ArenaList<LayoutedGlyph>.Create(ctx),
            GlyphSources = ArenaList<GlyphSource>.Create(ctx),
            AllRuns = ArenaList<LayoutedRun>.Create(ctx),
            Bands = ArenaList<Band>.Create(ctx),
            AllLines = ArenaList<VisualLine>.Create(ctx),
        };
        var input = new LayoutTextInput
        {
            Shaped = &shaped,
            Context = new TextPipelineContext { Runs = runs.AsView(), LayoutPropertyDeltas = deltas.AsView() },
            Constraint = new LayoutConstraint { MaxAdvance = width },
        };
        DefaultLayout.Compute(&input, &output);
        return output;
    }

    [Fact]
    public void WrappingTextBreaksAtSpacesWithinTheWidth()
    {
        // "aaa bbb " fits 75 (the trailing space may hang over), "ccc" goes to the next line.
        var text = Layout("aaa bbb ccc", 75);
        Assert.Equal(2, text.Bands.Count);
        Assert.Equal((0, 8), (text.Bands[0].FirstGlyphIndex, text.Bands[0].GlyphCount));
        Assert.Equal((8, 3), (text.Bands[1].FirstGlyphIndex, text.Bands[1].GlyphCount));
        Assert.Equal(0, text.AllLayoutedGlyphs[8].Rect.X);
        Assert.True(text.AllLayoutedGlyphs[8].Rect.Y > text.AllLayoutedGlyphs[0].Rect.Y);
        Assert.Equal(1, text.WrapCount);
        Assert.Equal(70, text.MaxLineWidth);
        Assert.True(text.IsComplete);

        // Narrower, every word has its own line; unbounded, one line holds all.
        Assert.Equal(3, Layout("aaa bbb ccc", 35).Bands.Count);
        Assert.Equal(1, Layout("aaa bbb ccc", float.MaxValue).Bands.Count);

        // A word longer than the width stays whole on its line.
        var longWord = Layout("aaaaaa bb", 35);
        Assert.Equal(7, longWord.Bands[0].GlyphCount);

        // A line feed ends its line, and one at the end leaves an empty last line for the caret.
        var lines = Layout("ab\ncd\n", 1000);
        Assert.Equal(3, lines.Bands.Count);
        Assert.Equal(0, lines.Bands[2].GlyphCount);
        Assert.Equal(0, lines.WrapCount);
    }

    [Fact]
    public void AFontDeltaWhoseBitsReadAsANaNEqualsItsCopy()
    {
        // A font pointer's low half can read as a NaN float: the text must not stay dirty on every pass.
        var delta = new TextLayoutPropertyDelta { Type = TextLayoutPropertyDelta.TextLayoutPropertyType.Font };
        delta.valueData = new System.Numerics.Vector4(BitConverter.Int32BitsToSingle(unchecked((int)0xFF961260)), 1.5f, 0, 0);
        var copy = delta;
        Assert.True(delta == copy);
        copy.FontSize = 2;
        Assert.True(delta != copy);
    }

    [Fact]
    public void TextEndingInACutUtf8SequenceIsReadToItsEnd()
    {
        var bytes = stackalloc byte[] { (byte)'a', 0xE2, 0x82 };
        var src = new View<byte>(bytes, 3);
        var read = Task.Run(() => RalnoNia.PlatformLayer.LineEndingNormalizer.DetectLineEnding(src, TextEncoding.Utf8));
        Assert.True(read.Wait(TimeSpan.FromSeconds(5)), "the iterator did not end");
        Assert.Equal(LineEndingStyle.LF, read.Result);
    }

    [Fact]
    public void DeletesOfTwoCursorsInsideOneWordRemoveOnlyThatWord()
    {
        // ctrl+Delete with cursors at 5 and 8 in a word at 5..10: the second delete starts inside the first.
        var mods = stackalloc TextModification[]
        {
            new TextModification { Type = TextModificationType.Delete, CodepointIndex = 5, CodepointCount = 5 },
            new TextModification { Type = TextModificationType.Delete, CodepointIndex = 8, CodepointCount = 2 },
        };
        var cursor = new Cursor { Start = new Caret { CharIndex = 8 }, End = new Caret { CharIndex = 8 } };
        mods[0].AdjustLaterCursorsAndModifications(new View<Cursor>(&cursor, 1), new View<TextModification>(mods, 2));
        Assert.Equal(5, cursor.Start.CharIndex);
        Assert.Equal(5, mods[1].CodepointIndex);
        Assert.Equal(0, mods[1].CodepointCount);
    }
}
