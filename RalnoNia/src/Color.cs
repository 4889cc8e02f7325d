/*
 * Packs an 8-bit-per-channel color into one uint with R in the low byte and A in the high byte. It
 * builds the value from bytes or a hex string and prints it back as #RRGGBBAA.
 * Theme.ColorJsonConverter handles JSON serialization, and equality and hashing compare only the
 * packed value.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace RalnoNia;

[JsonConverter(typeof(Theme.ColorJsonConverter))]
public struct PgColor4B
{
	// BGRA32, i.e. R becomes the LSB
	public uint Rgba;

	public byte R => (byte)(Rgba);
	public byte G => (byte)(Rgba >> 8);
	public byte B => (byte)(Rgba >> 16);
	public byte A => (byte)(Rgba >> 24);

	public PgColor4B()
	{
		// nothing to set up
	}

	public PgColor4B(byte r, byte g, byte b, byte a)
	{
		FromRgba(r, g, b, a);
	}

	public PgColor4B(PgColor color)
	{
		this = color;
	}

	/// <summary>
	/// Reads channel pairs in R, G, B order after an optional leading '#', and alpha stays 255
	/// unless more than six digits follow. Example: "#FF8000" gives R=255, G=128, B=0, A=255, so
	/// Rgba is 0xFF0080FF.
	/// </summary>
	public PgColor4B(string hex)
	{
		var span = hex.AsSpan();

		var (b0, b1, b2, alpha) = ((byte)255, (byte)255, (byte)255, (byte)255);


		if (span.StartsWith("#"))
		{
			span = span[1..];
		}

		b0 = byte.Parse(span.Slice(0, 2), System.Globalization.NumberStyles.HexNumber);
		b1 = byte.Parse(span.Slice(2, 2), System.Globalization.NumberStyles.HexNumber);
		b2 = byte.Parse(span.Slice(4, 2), System.Globalization.NumberStyles.HexNumber);

		var len = span.Length;

		if (len > 6)
		{
			alpha = byte.Parse(span.Slice(6, 2), System.Globalization.NumberStyles.HexNumber);
		}

		FromRgba(b0, b1, b2, alpha);
	}

	public void FromRgba(byte r, byte g, byte b, byte a)
	{
		Rgba = ((uint)a << 24) | ((uint)b << 16) | ((uint)g << 8) | (uint)r;
	}

	public uint ToUint() => Rgba;

	public static bool operator ==(PgColor4B a, PgColor4B b) => a.Rgba == b.Rgba;
	public static bool operator !=(PgColor4B a, PgColor4B b) => a.Rgba != b.Rgba;
	public override bool Equals(object? obj) => obj is PgColor4B other && other.Rgba == Rgba;
	public override int GetHashCode() => (int)Rgba;

	/// <summary>
	/// Emits the high and then the low nibble of each byte from R up to A, so 0xFF0080FF prints as
	/// "#FF8000FF" and alpha is always included.
	/// </summary>
	public override string ToString()
	{
		const string hex = "0123456789ABCDEF";
		var c0 = hex[((int)Rgba & 0x000000F0) >> 4];
		var c1 = hex[((int)Rgba & 0x0000000F) >> 0];
		var c2 = hex[((int)Rgba & 0x0000F000) >> 12];
		var c3 = hex[((int)Rgba & 0x00000F00) >> 8];
		var c4 = hex[((int)Rgba & 0x00F00000) >> 20];
		var c5 = hex[((int)Rgba & 0x000F0000) >> 16];
		var c6 = hex[(int)((Rgba & 0xF0000000) >> 28)];
		var c7 = hex[((int)Rgba & 0x0F000000) >> 24];
		return $"#{c0}{c1}{c2}{c3}{c4}{c5}{c6}{c7}";
	}
}

public struct PgColor4F
{
	public float R;
	public float G;
	public float B;
	public float A;
}
