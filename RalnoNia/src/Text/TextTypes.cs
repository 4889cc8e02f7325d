/*
 * Text shaping and layout records: break opportunities, shaped and laid-out glyphs and runs, and
 * small enums for caret side, step size and edit kind. Runs refer to their glyphs by
 * FirstGlyphIndex and GlyphCount rather than holding the glyphs themselves.
 */
using System.Numerics;

namespace RalnoNia.Text;

[Flags]
public enum BreakFlags : ushort
{
    None = 0,
    Grapheme = 1 << 0,
    Word = 1 << 1,
    Sentence = 1 << 2,
    LineBreakAllowed = 1 << 3,
    LineBreakMandatory = 1 << 4,
    Whitespace = 1 << 5,
    Space = 1 << 6,
    Tab = 1 << 7,
    CarriageReturn = 1 << 8,
    SoftHyphen = 1 << 9,
}

public struct BreakOpportunity
{
    /// <summary>
    /// Matches the struct's bytes: 4 for GlyphIndex, 2 for the ushort Flags and 2 for _pad0, for a
    /// total of 8.
    /// </summary>
    public const int Size = 8;

    public int GlyphIndex;
    public BreakFlags Flags;
    public ushort _pad0;
}

public enum CaretPosition : byte
{
    Leading,
    Trailing,
}

public struct LayoutedGlyph
{
    /// <summary>
    /// FontGlyphIndex takes 4 of the 20 bytes, which leaves 16 for Rect.
    /// </summary>
    public const int Size = 20;

    public PgRect Rect;
    public int FontGlyphIndex;
}

public struct LayoutedRun
{
    public int FirstGlyphIndex;
    public int GlyphCount;
    public Vector2 Origin;
    public float AdvanceExtent;
    public float Ascent;
    public float Descent;
    public InlineAxis Direction;
    public int InputRunIndex;
}

/// <summary>
/// Holds its byte, glyph and break-opportunity ranges as start and count pairs, plus hashes of the
/// bytes and of the style.
/// </summary>
public struct RunShapeEntry
{
    public int ByteOffset;
    public int ByteCount;
    public int PropertyStateIndex;
    public int VisualPropertyStateIndex;
    public int InputRunIndex;
    public ulong ByteHash;
    public ulong StyleHash;
    public int InContextGlyph;
    public bool InWordStart;
    public int OutContextGlyph;
    public bool OutWordStart;
    public int GlyphStart;
    public int GlyphCount;
    public int OppStart;
    public int OppCount;
}

public struct ShapedGlyph
{
    /// <summary>
    /// The six floats take 24 bytes and the ushort takes 2 more; sequential layout pads the 26
    /// bytes to 28 so the float fields stay 4-byte aligned in arrays.
    /// </summary>
    public const int Size = 28;

    public float AdvanceX;
    public float XOffset;
    public float YOffset;
    public float Width;
    public float Height;
    public float KerningFromPrev;
    public ushort FontGlyphIndex;
}

public struct ShapedRun
{
    public int FirstGlyphIndex;
    public int GlyphCount;
    public PgFont Font;
    public float Scale;
    public float AscentPx;
    public float DescentPx;
    public float XHeightPx;
    public float LineGapPx;
    public float FontSizePx;
    public LineBreakMode LineBreakMode;
    public LineFeedMode LineFeedMode;
    public InlineAxis Direction;
    public int InputRunIndex;
    public int PropertyStateIndex;
    public byte BidiLevel;
}

public enum StepSize : byte
{
    Grapheme,
    Codepoint,
    Word,
    LineBoundary,
    PageBoundary,
}

public enum TextModificationType : byte
{
    None,
    Insert,
    Delete,
}
