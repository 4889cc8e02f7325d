/*
 * Small value types that describe how text is measured and cut off: size limits, lengths in pixels
 * or em, line cross-size rules and truncation settings. Most pair a mode with a number and compare
 * by both, so the same number under different modes is never equal. An em length stays unresolved
 * until Resolve receives the font size in pixels.
 */
using System;
using System.Linq;

namespace RalnoNia;

/// <summary>
/// Equality and the hash use only MaxAdvance and MaxCross, so two constraints that differ only in
/// CrossAxisLimit compare equal.
/// </summary>
public struct LayoutConstraint : IEquatable<LayoutConstraint>
{
	public float MaxAdvance;
	public float MaxCross;
	public float CrossAxisLimit;

	public bool Equals(LayoutConstraint other)
	{
		return MaxAdvance == other.MaxAdvance && MaxCross == other.MaxCross;
	}

	public override bool Equals(object? obj)
	{
		if (obj is LayoutConstraint lc) return Equals(lc);
		return false;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(MaxAdvance, MaxCross);
	}

	public static bool operator ==(LayoutConstraint a, LayoutConstraint b) => a.Equals(b);
	public static bool operator !=(LayoutConstraint a, LayoutConstraint b) => !a.Equals(b);
}

/// <summary> Specifies length along a single axis from a specific docking edge (not axis plus sign). </summary>
public struct TextLength(TextLengthMode mode, float value) : IEquatable<TextLength>
{
	public TextLengthMode Mode = mode;
	public float Value = value;

	public static TextLength Pixels(float px) => new(TextLengthMode.Pixels, px);
	public static TextLength Em(float em) => new(TextLengthMode.Em, em);

	public float Resolve(float fontSizePx)
	{
		// Em scales by the font size: Em(1.5) with a 16 px font gives 24. A Pixels length returns
		// Value unchanged whatever the font size.
		return Mode == TextLengthMode.Em ? Value * fontSizePx : Value;
	}

	/// <summary>
	/// A bare float converts to pixels, so assigning 12f gives the same value as Pixels(12).
	/// </summary>
	public static implicit operator TextLength(float pixels) => new(TextLengthMode.Pixels, pixels);

	public bool Equals(TextLength other) => Mode == other.Mode && Value == other.Value;

	public override bool Equals(object? obj)
	{
		if (obj is TextLength v) return Equals(v);
		return false;
	}

	public override int GetHashCode() => HashCode.Combine((int)Mode, Value);

	public override string ToString()
	{
		// Appends the unit suffix to the number, so Em(1.5) prints as 1.5em.
		return Mode == TextLengthMode.Em ? Value + "em" : Value + "px";
	}

	public static bool operator ==(TextLength a, TextLength b) => a.Equals(b);
	public static bool operator !=(TextLength a, TextLength b) => !a.Equals(b);
}

public struct LineCrossSize(LineSizeMode mode, float value) : IEquatable<LineCrossSize>
{
	public LineSizeMode Mode = mode;
	public float Value = value;

	/// <summary>
	/// Value is fixed at 0 here. Since equality also compares Value, a FontDerived size built
	/// through the constructor with a nonzero Value differs from this one.
	/// </summary>
	public static LineCrossSize FontDerived() => new(LineSizeMode.FontDerived, 0f);
	public static LineCrossSize Pixels(float px) => new(LineSizeMode.Pixels, px);
	public static LineCrossSize FontMultiplier(float multiplier) => new(LineSizeMode.FontMultiplier, multiplier);
	/// <summary>
	/// Em and FontMultiplier both store a multiplier, but their modes differ, so Em(1.2) never
	/// equals FontMultiplier(1.2).
	/// </summary>
	public static LineCrossSize Em(float multiplier) => new(LineSizeMode.Em, multiplier);

	public bool Equals(LineCrossSize other) => Mode == other.Mode && Value == other.Value;

	public override bool Equals(object? obj)
	{
		if (obj is LineCrossSize c) return Equals(c);
		return false;
	}

	public override int GetHashCode() => HashCode.Combine((int)Mode, Value);

	public static bool operator ==(LineCrossSize a, LineCrossSize b) => a.Equals(b);
	public static bool operator !=(LineCrossSize a, LineCrossSize b) => !a.Equals(b);
}

public partial struct LineTruncation(int countMax, LineTruncationMode mode) : IEquatable<LineTruncation>
{
	/// <remarks> 4 is a pretty weird number for max terminator codepoints; the longest actual string is ". . . ", but that's entirely improbable to be used. Codepoint lengths are realistically going to be less than 4 anyway. </remarks>
	public const int MaxTerminatorCodepoints = 4;
	public int CountMax = countMax;
	/// <summary>
	/// Inline buffer of up to MaxTerminatorCodepoints UTF-16 units holding the terminator text.
	/// TerminatorLength says how many entries are in use.
	/// </summary>
	public unsafe fixed ushort Terminator[MaxTerminatorCodepoints];
	public byte TerminatorLength = 0;
	public LineTruncationMode Mode = mode;

	public readonly int GetEffectiveTerminatorLength()
	{
		// Never reports less than one: a length of 0 gives 1, and a length of 3 gives 3.
		return TerminatorLength > 0 ? TerminatorLength : 1;
	}

	/// <summary>The terminator's code unit at index; with no terminator set, an ellipsis.</summary>
	public unsafe int GetTerminatorCodepoint(int index) => TerminatorLength > 0 ? Terminator[index] : '\u2026';

	public readonly unsafe bool Equals(LineTruncation other)
	{
		if (CountMax != other.CountMax || Mode != other.Mode || TerminatorLength != other.TerminatorLength) return false;
		for (int i = 0; i < TerminatorLength; i++)
			if (Terminator[i] != other.Terminator[i]) return false;
		return true;
	}

	public override readonly int GetHashCode() => HashCode.Combine(CountMax, Mode, TerminatorLength);

	public override bool Equals(object? obj)
	{
		if (obj is LineTruncation l) return Equals(l);
		return false;
	}

	/// <summary>
	/// Both operators route through the typed Equals overload.
	/// </summary>
	public static bool operator ==(LineTruncation a, LineTruncation b) => a.Equals(b);
	public static bool operator !=(LineTruncation a, LineTruncation b) => !a.Equals(b);
}
