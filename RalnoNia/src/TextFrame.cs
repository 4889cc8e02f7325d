/*
 * Describes a text frame as two enum choices: the screen axis lines run along, and the side toward
 * which paragraphs stack. FromWritingMode builds the preset frames. GlyphTurn reads only Inline to
 * decide whether glyphs stand upright or turn a quarter.
 */
namespace RalnoNia;

/// <summary> Orthonormal basis: which world axis runs along lines (inline) and along
/// paragraph flow (block). <c>Inline</c> and <c>Block</c> use different enums because
/// only ±X/±Y are allowed for inline (no depth), while block can be ±Z for true
/// isometric "stacking away from viewer" text.</summary>
///
/// <remarks> 
/// Note: may be an orthonormal quaternion if applying this frame to a world-space
/// projection of text, under certain conditions. Not required for screen- or
/// camera-space layout.
/// 
/// Certain framework-intended uses may lean on this being cast as a Quaternion -- may
/// change if that prove tricky.
/// </remarks>
public struct TextFrame
{
	/// <summary>
	/// Axis and direction along which glyphs in a line advance.
	/// </summary>
	public InlineAxis Inline;
	/// <summary>
	/// Side toward which successive lines are placed.
	/// </summary>
	public BlockSide Block;

	/// <summary> Derives from Inline because <see cref="TextFrame"/> invariants ensure
	/// perpendicularity. Inline along PlusX or MinusX, glyphs upright (<see cref="GlyphRotation"/>.Deg0)
	/// Inline along PlusY or MinusY, glyphs rotated 90° (<see cref="GlyphRotation"/>.Deg90) </summary>
	public readonly GlyphRotation GlyphTurn() => Inline switch
	{
		InlineAxis.PlusX or InlineAxis.MinusX => GlyphRotation.Deg0,
		InlineAxis.PlusY or InlineAxis.MinusY => GlyphRotation.Deg90,
		_ => GlyphRotation.Deg0
	};

	/// <summary> Project an abstract pair+direction tag into a concrete frame.
	/// Convenience wrapper around <see cref="WritingMode"/> values that are
	/// already orthonormal on all three world axes. </summary>
	public static TextFrame FromWritingMode(WritingMode mode)
	{
		// Both vertical modes run inline along PlusY and differ only in block side: Left for
		// VerticalRl, Right for VerticalLr. Horizontal modes run along PlusX, with HorizontalBt
		// stacking toward Top and every other value toward Bottom.
		return mode switch
		{
			WritingMode.VerticalRl => new TextFrame
			{
				Inline = InlineAxis.PlusY,
				Block = BlockSide.Left
			},
			WritingMode.VerticalLr => new TextFrame
			{
				Inline = InlineAxis.PlusY,
				Block = BlockSide.Right
			},
			WritingMode.HorizontalBt => new TextFrame
			{
				Inline = InlineAxis.PlusX,
				Block = BlockSide.Top
			},
			_ => new TextFrame // HorizontalLr and any out-of-range value
			{
				Inline = InlineAxis.PlusX,
				Block = BlockSide.Bottom
			}
		};
	}

	/// <summary>
	/// Frames are equal only when both Inline and Block match.
	/// </summary>
	public static bool operator ==(TextFrame a, TextFrame b)
		=> a.Inline == b.Inline && a.Block == b.Block;

	public static bool operator !=(TextFrame a, TextFrame b)
		=> !(a == b);
}
