/*
 * Packs language, region and script codes into 32-bit values and combines them into a locale value
 * that can serve as a key. ScriptTag.PackFourCC turns up to four characters into one uint, with
 * the first character in the high byte. Both LanguageTag.From overloads reuse it, so all three tag
 * kinds share one encoding. TextLocale holds two LanguageTags and a ScriptTag and compares them
 * field by field. Its hash mixes the same raw uints that Equals compares, so equal locales always
 * hash alike.
 */
using System;

namespace RalnoNia; //based on CSS syntax:
//https://www.w3.org/International/questions/qa-lang-2or3
//recommends:
// * ISO 639-1 for languages
// * ISO 15924 Script Tags (like "Hani" for Chinese, "Arab" for Arabic, etc)
// * ISO 3166-1 country codes ("US", "JP", "FI", "UK"...)
// Each are serialized as a fixed-width four-letter code;
// two letters for regular codes, pad with spaces for a single letter,
// or four letters for a script tag.

/// <summary> For text layout, a locale is a combination of multiple tags: Language and Script are required components, and Region is optional. </summary>
public struct TextLocale(LanguageTag language, ScriptTag script, LanguageTag locale) : IEquatable<TextLocale>
{
	/// <summary>
	/// Language and Locale are both LanguageTags, each carrying its own language and region words.
	/// The constructor takes language, script, locale, which is not the field order.
	/// </summary>
	public LanguageTag Language = language;
	public LanguageTag Locale = locale;
	public ScriptTag Script = script;

	public bool Equals(TextLocale other)
	{
		return Language == other.Language && Script == other.Script && Locale == other.Locale;
	}

	public override bool Equals(object? obj)
	{
		if (obj is TextLocale l) return Equals(l);
		return false;
	}

	public override int GetHashCode()
	{
		// Hashes the five uints beneath the three tags, exactly the data Equals looks at, so two
		// locales equal under Equals give the same hash.
		return HashCode.Combine(
			Language.Language, Language.Region, Script.Tag,
			Locale.Language, Locale.Region);
	}

	public static bool operator ==(TextLocale a, TextLocale b) => a.Equals(b);
	public static bool operator !=(TextLocale a, TextLocale b) => !a.Equals(b);
}

/// <summary> For language flow and layout, identifies a linguistic script. </summary>
/// <remarks> In CSS, this is a four-letter fourCC code, which can be lowercase. Technically, all alphanumeric are accepted,
/// so in Human Script parlance, "Aaaa" would be a "Private Script" - they define Q, R, S, T, U, V, W, X, Y, Z to be private.
/// (These are used for standarization but not universal usage.) </remarks>
public struct ScriptTag(uint tag) : IEquatable<ScriptTag>
{
	/// <summary>
	/// Holds the packed four-byte code from PackFourCC, or the raw numeric value supplied by a
	/// TextScript conversion.
	/// </summary>
	public uint Tag = tag;

	/// <summary> Serializes a valid ISO 15924 script code, or spaces (" ") for "unspecified" to the PackFourCC scheme. </summary>
	public static ScriptTag From(string fourCC) => new(PackFourCC(fourCC));

	public bool Equals(ScriptTag other) => Tag == other.Tag;

	public override bool Equals(object? obj)
	{
		if (obj is ScriptTag l) return Equals(l);
		return false;
	}

	/// <summary>
	/// The packed bits themselves serve as the hash, so tags differing in any byte hash
	/// differently.
	/// </summary>
	public override int GetHashCode() => (int)Tag;

	public static bool operator ==(ScriptTag a, ScriptTag b) => a.Tag == b.Tag;
	public static bool operator !=(ScriptTag a, ScriptTag b) => a.Tag != b.Tag;
	/// <summary>
	/// Converts by numeric value alone, so a tag made from a TextScript equals a From-built tag
	/// only when the enum value equals the packed code.
	/// </summary>
	public static implicit operator ScriptTag(TextScript s) => new((uint)s);

	/// <summary> Serializes a valid ISO 639-1 code, or " " for "unspecified" to a single uint (four bytes). </summary>
	internal static uint PackFourCC(string s)
	{
		// Starts empty and shifts left one byte per character, so the first character ends up in
		// the highest byte.
		uint v = 0;
		for (int i = 0; i < 4; ++i)
		{
			// Worked example for "en": 0x65, then 0x656E, then 0x656E20, then 0x656E2020.
			// Characters past the fourth are ignored, and missing ones become spaces.
			v = v << 8 | (i < s.Length ? (byte)s[i] : (byte)' ');
		}
		return v;
	}
}

/// <summary> For text rendering, identifies a linguistic language along with its region and <see cref="ScriptTag"/>. </summary>
/// <remarks> In CSS, this is a two-letter fourCC code, which can be mixed case (or all-lower) and decimal digits. Technically,
/// all alphanumeric are accepted, so in Human Language parlance, "Aa" might count as a "Private Language" (in the style of
/// ISO 3166) - they define 'Q' through 'Z' to be private; never used as country code.
/// (The regional IDs are used for language standardization but not universal usage.) </remarks>
public struct LanguageTag(uint language, uint region) : IEquatable<LanguageTag>
{
	public uint Language = language;
	public uint Region = region;

	/// <summary> Serializes a valid ISO 3166 country code, or spaces (" ") for "unspecified" to the PackFourCC scheme. </summary>
	public static LanguageTag From(string language, string region = "") => new(ScriptTag.PackFourCC(language), ScriptTag.PackFourCC(region));
	/// <summary> Serializes a valid ISO 3166 country code, or " " for "unspecified" to a single uint (four bytes). </summary>
	public static LanguageTag From(TextLanguage language, string region) => new((uint)language, ScriptTag.PackFourCC(region));

	/// <summary>
	/// Both the language word and the region word must match.
	/// </summary>
	public bool Equals(LanguageTag other) => Language == other.Language && Region == other.Region;

	public override bool Equals(object? obj)
	{
		if (obj is LanguageTag l) return Equals(l);
		return false;
	}

	public override int GetHashCode() => HashCode.Combine(Language, Region);

	public static bool operator ==(LanguageTag a, LanguageTag b) => a.Equals(b);
	public static bool operator !=(LanguageTag a, LanguageTag b) => !a.Equals(b);
	/// <summary>
	/// Sets Region to 0, whereas From with the default region packs four spaces, so these two forms
	/// never compare equal even for the same language value.
	/// </summary>
	public static implicit operator LanguageTag(TextLanguage lang) => new((uint)lang, 0);
}
