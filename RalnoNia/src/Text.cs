/*
 * Enums and small records for text: glyph emission, orientation and rotation, line breaking, line
 * feeds, trimming, truncation and justification, plus font hinting factors, raw SDF glyph bytes
 * and per-glyph metrics.
 */
namespace RalnoNia;

public struct FontHintingConfig
{
	public float SnapBaselineT;
	public float SnapXHeightT;
}

public enum GlyphEmitKind
{
	Identity,
	Affine,
	Custom,
	CustomMatrix,
}

public enum GlyphOrientation : byte
{
	Auto,
	Upright,
	Sideways,
}

public enum GlyphRotation : byte
{
	Deg0,
	Deg90,
	Deg180,
	Deg270,
}

/// <summary>
/// Pairs a raw byte pointer with W and H and no separate length field, so the extent of the data is
/// given only by W and H.
/// </summary>
public unsafe struct GlyphSdfBytes
{
	public byte* Ptr;
	public int W;
	public int H;
}

public enum HyphenationMode : byte
{
	None,
	Manual,
	Auto,
}

public enum InlineAxis : byte
{
	PlusX,
	MinusX,
	PlusY,
	MinusY,
}

public enum LineBreakMode
{
	WordOnly,
	Never,
	GraphemeOnly,
	KeepAll,
	BreakAll,
	Anywhere,
}

public enum LineEndingStyle : byte
{
	Undefined,
	LF,
	CRLF,
	CR,
}

public enum LineFeedMode
{
	Break,
	Inline,
}

[Flags]
public enum LineLeadingTrimMode
{
	Normal = 0,
	Start = 1 << 0,
	End = 1 << 1,
	/// <summary>
	/// Both is 1 | 2 = 3.
	/// </summary>
	Both = Start | End,
}

public enum LineOverflowMode
{
	Overflow,
	Break,
}

public enum LineSizeMode
{
	FontDerived,
	Pixels,
	FontMultiplier,
	Em,
}

public enum LineTruncationMode : byte
{
	None,
	Character,
	Word,
}

[Flags]
public enum ParagraphJustifyMode
{
	None = 0,
	InterWord = 1 << 0,
	InterGlyph = 1 << 1,
	IncludeLastLine = 1 << 2,
}

[Serializable]
public struct PgFontGlyph
{
	public int FontGlyphIndex;
	public float AdvanceX;
	public int XOffset;
	public int YOffset;
	public int Width;
	public int Height;
}
