/*
 * Splits a codepoint stream into grapheme clusters, one codepoint at a time. StartsNewCluster
 * classifies each codepoint, decides against the previous class whether a boundary falls before
 * it, then updates the carried state. Because of that order, the emoji-ZWJ and regional-indicator
 * rules see only codepoints already passed. The rules cover CR LF, controls, Hangul jamo,
 * extenders, prepends, emoji ZWJ sequences and regional-indicator pairs.
 */
namespace RalnoNia.PlatformLayer.Optional.Text;

public struct GraphemeBreaker
{
	public enum Gb : byte
	{
		Other,
		CR,
		LF,
		Control,
		Extend,        // combining marks, variation selectors, modifiers
		ZWJ,
		RI,            // Regional Indicator
		Prepend,
		SpacingMark,
		L,             // Hangul leading jamo
		V,             // Hangul vowel
		T,             // Hangul trailing jamo
		LV,            // Hangul LV syllable
		LVT,           // Hangul LVT syllable
		ExtPict,       // Extended_Pictographic (emoji)
	}

	public Gb Prev;
	public bool HasPrev;
	public bool PictPending;   // true if previous allows GB11 continuation (EP + Extend* + ZWJ)
	public bool ZwjEmoji;      // true if this ZWJ came from pict+Extend*+ZWJ path (enables GB11)
	public int RiCount;

	public void Reset()
	{
		Prev = Gb.Other;
		// Clearing HasPrev makes the next codepoint always start a cluster.
		HasPrev = false;
		PictPending = false;
		ZwjEmoji = false;
		RiCount = 0;
	}

	public bool StartsNewCluster(int cp)
	{
		Gb cur = Classify(cp);
		bool boundary = !HasPrev || DecideBoundary(Prev, cur);
		// This is read before PictPending is updated, so it is true for a ZWJ that follows a
		// pictograph plus any extenders.
		bool joinedZwj = (cur == Gb.ZWJ && PictPending);
		if (cur == Gb.ExtPict)
		{
			PictPending = true;
		}
		else if (cur == Gb.Extend && PictPending)
		{
			PictPending = true;   // pict + extend may continue
		}
		else
		{
			PictPending = false;
		}
		ZwjEmoji = joinedZwj;
		// Counts consecutive regional indicators ending at this codepoint; any other class resets
		// it to 0.
		RiCount = (cur == Gb.RI) ? RiCount + 1 : 0;
		Prev = cur;
		HasPrev = true;
		return boundary;
	}

	private bool DecideBoundary(Gb prev, Gb cur)
	{
		if (prev == Gb.CR && cur == Gb.LF)
		{
			return false;
		}
		if (prev == Gb.Control || prev == Gb.CR || prev == Gb.LF)
		{
			return true;
		}
		if (cur == Gb.Control || cur == Gb.CR || cur == Gb.LF)
		{
			return true;
		}
		// Hangul syllable sequences (GB6–GB8)
		if (prev == Gb.L && (cur == Gb.L || cur == Gb.V || cur == Gb.LV || cur == Gb.LVT))
		{
			return false;
		}
		if ((prev == Gb.LV || prev == Gb.V) && (cur == Gb.V || cur == Gb.T))
		{
			return false;
		}
		if ((prev == Gb.LVT || prev == Gb.T) && cur == Gb.T)
		{
			return false;
		}
		if (cur == Gb.Extend || cur == Gb.ZWJ)
		{
			return false;
		}
		if (cur == Gb.SpacingMark)
		{
			return false;
		}
		if (prev == Gb.Prepend)
		{
			return false;
		}
		// ZwjEmoji still describes the previous codepoint here, so a pictograph right after an
		// emoji ZWJ joins that cluster.
		if (ZwjEmoji && cur == Gb.ExtPict)
		{
			return false;
		}
		// RiCount covers the run up to prev, and an odd count means prev is unpaired. For four
		// indicators in a row, the first starts a cluster, the second joins (count 1), the third
		// breaks (count 2) and the fourth joins.
		if (prev == Gb.RI && cur == Gb.RI && (RiCount % 2 == 1))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Order matters: exact codepoints and fixed ranges are tested before the PlatformEncoding
	/// category checks, so 0x200C is classed as Extend before any category check sees it.
	/// </summary>
	private static Gb Classify(int cp)
	{
		if (cp == 0x000A)
		{
			return Gb.LF;
		}
		if (cp == 0x000D)
		{
			return Gb.CR;
		}
		if (cp == 0x200D)
		{
			return Gb.ZWJ;
		}
		if (cp == 0x200C)
		{
			return Gb.Extend;
		}
		if (cp >= 0x1F1E6 && cp <= 0x1F1FF)
		{
			return Gb.RI;
		}
		if (cp >= 0x1F3FB && cp <= 0x1F3FF)
		{
			return Gb.Extend;   // skin tone modifiers
		}
		if ((cp >= 0xFE00 && cp <= 0xFE0F) || (cp >= 0xE0100 && cp <= 0xE01EF))
		{
			return Gb.Extend;   // variation selectors + VS supplement
		}
		if ((cp >= 0x1100 && cp <= 0x115F) || (cp >= 0xA960 && cp <= 0xA97C))
		{
			return Gb.L;
		}
		if ((cp >= 0x1160 && cp <= 0x11A7) || (cp >= 0xD7B0 && cp <= 0xD7C6))
		{
			return Gb.V;
		}
		if ((cp >= 0x11A8 && cp <= 0x11FF) || (cp >= 0xD7CB && cp <= 0xD7FB))
		{
			return Gb.T;
		}
		if (cp >= 0xAC00 && cp <= 0xD7A3)
		{
			// Precomposed syllables repeat every 28 codepoints, and the first of each group has no
			// trailing jamo: 0xAC00 is LV and 0xAC01 is LVT.
			return ((cp - 0xAC00) % 28 == 0) ? Gb.LV : Gb.LVT;
		}
		if (IsPrepend(cp))
		{
			return Gb.Prepend;
		}
		if (IsExtendedPictographic(cp))
		{
			return Gb.ExtPict;
		}
		if (PlatformEncoding.IsCombiningMark(cp))
		{
			return Gb.Extend;
		}
		if (PlatformEncoding.IsSpacingMark(cp))
		{
			return Gb.SpacingMark;
		}
		if (PlatformEncoding.IsControlOrFormat(cp))
		{
			return Gb.Control;
		}
		return Gb.Other;
	}

	private static bool IsPrepend(int cp)
	{
		return cp == 0x0600 || cp == 0x0601 || cp == 0x0602 || cp == 0x0603 || cp == 0x0604 || cp == 0x0605
			|| cp == 0x06DD || cp == 0x070F || cp == 0x08E2 || cp == 0x0D4E;
	}

	private static bool IsExtendedPictographic(int cp)
	{
		if (cp >= 0x1F000 && cp <= 0x1FAFF)
		{
			return true;
		}
		if (cp >= 0x1FC00 && cp <= 0x1FFFD)
		{
			return true;
		}
		if (cp >= 0x2600 && cp <= 0x27BF)
		{
			return true;
		}
		if (cp >= 0x2300 && cp <= 0x23FF)
		{
			return true;
		}
		if (cp >= 0x2B00 && cp <= 0x2BFF)
		{
			return true;
		}
		if (cp >= 0x2194 && cp <= 0x21AA)
		{
			return true;
		}
		return cp == 0x00A9 || cp == 0x00AE || cp == 0x203C || cp == 0x2049
			|| cp == 0x2122 || cp == 0x2139 || cp == 0x3030 || cp == 0x303D || cp == 0x3297 || cp == 0x3299;
	}
}
