/*
 * Assigns a bidirectional embedding level to every shaped glyph by following the Unicode
 * Bidirectional Algorithm, then copies the level of each run's first glyph onto that run. Resolve
 * decodes each glyph's source code point and classifies it into a Bc type. It then matches isolate
 * initiators with their PDIs, finds the paragraph level, and works through explicit levels, level
 * runs, isolating run sequences and the trailing-whitespace reset, in that order. Types and levels
 * live in caller-supplied arena lists that are reset on every call, and all working int arrays are
 * carved from one scratch block, so the phases share state only through those pointers.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Text;

public static partial class BidiResolver
{
	private const int MaxDepth = 125;

	public static unsafe void Resolve(ShapedText* shaped, byte* srcBytes, TextEncoding enc,
	                                  ArenaList<byte>* typeScratch,
	                                  ArenaList<int>* intScratch)
	{
		// The glyph count sizes every array, and an empty text leaves GlyphBidiLevels empty and
		// the run records untouched.
		var n = (int)shaped->AllShapedGlyphs.Count;
		shaped->GlyphBidiLevels.Reset();
		if (n == 0)
			return;

		var levelRef = shaped->GlyphBidiLevels.AddRangePtr(n);

		typeScratch->Reset();
		var typeRef = typeScratch->AddRangePtr(n);

		intScratch->Reset();
		// Six n-sized int arrays sit back to back in one block: code points, matching PDI,
		// matching initiator, run first, run last and the sequence buffer. For n = 10 this
		// reserves 76 ints, and seqBuf starts at offset 50.
		var ireq = 6 * n + 16;
		var iptr = intScratch->AddRangePtr(ireq);
		var cps = iptr;
		var matchPDI = iptr + n;
		var matchInit = iptr + 2 * n;
		var runFirst = iptr + 3 * n;
		var runLast = iptr + 4 * n;
		var seqBuf = iptr + 5 * n;
		var hasRtlOrIsolate = false;
		var hasOverrides = false;
		for (var i = 0; i < n; i++) {
			var gs = shaped->GlyphSources.GetPtr(i);
			// A glyph with no source bytes gets code point 0, which Classify reports as BN, so run
			// building and sequence resolution skip it.
			var cp = gs->SrcByteSize == 0
			             ? 0
			             : PlatformEncoding.BytesToCodepoint(
				               new View<byte>(srcBytes + gs->SrcByteOffset, gs->SrcByteSize), enc);
			cps[i] = cp;
			var class_ = Classify(cp);
			typeRef[i] = (byte)class_;
			if (class_ is Bc.R or Bc.AL or Bc.AN)
				hasRtlOrIsolate = true;
			// Every class from LRE to PDI, including the isolate controls, sets this flag, because
			// those are the highest values in Bc.
			if ((byte)class_ >= (byte)Bc.LRE)
				hasOverrides = true;
		}

		// Pre-compute matching isolate initiator and PDI maps using the
		// rule BD9 stack discipline. We need both maps because rule P2/P3
		// (compute paragraph level) may scan past an isolate, while rule
		// X10 (build isolating run sequences) needs to find the matching
		// PDI for each isolate initiator without rescanning.
		DetermineMatchingIsolates(typeRef, n, matchInit, matchPDI);

		// The paragraph level is 0 or 1, taken from the first strong type outside isolates across
		// the whole text.
		var baseLevel = ComputeBaseLevel(typeRef, matchPDI, n, 0, n);

		// A left-to-right paragraph with no R, AL or AN glyph and no explicit control needs no
		// further resolution, so every glyph gets level 0 directly.
		if (baseLevel == 0 && !hasRtlOrIsolate && !hasOverrides) {
			for (var i = 0; i < n; i++)
				levelRef[i] = 0;
			StampRunLevels(shaped, levelRef, n);
			return;
		}

		ResolveExplicit(typeRef, levelRef, matchPDI, n, baseLevel);

		var runCount = BuildLevelRuns(typeRef, levelRef, n, runFirst, runLast);

		ResolveSequences(typeRef, levelRef, cps, matchPDI, matchInit, n, baseLevel,
		                 runFirst, runLast, runCount, seqBuf);

		// This reset must come after implicit resolution, because it overwrites levels that
		// ResolveImplicit has just raised.
		ResetTrailingLevels(cps, levelRef, n, baseLevel);

		StampRunLevels(shaped, levelRef, n);
	}

	// ---- Phase 1 & 2: paragraph level + explicit embedding levels (UAX §5.3) ----

	private static unsafe int ComputeBaseLevel(byte* types, int* matchPDI, int n, int start, int end)
	{
		// Scans [start, end) for the first L, R or AL and jumps over each isolate to its matching
		// PDI. An unmatched initiator (matchPDI equal to n) ends the scan, and a range with no
		// strong type gives 0. Example: RLI R PDI L gives 0, since the R inside the isolate is
		// skipped and the L decides.
		for (var i = start; i < end; i++) {
			var t = (Bc)types[i];
			if (t is Bc.LRI or Bc.RLI or Bc.FSI) {
				var matched = matchPDI[i];
				i = matched >= end ? end : matched;
				continue;
			}
			if (t == Bc.L) return 0;
			if (t is Bc.R or Bc.AL) return 1;
		}

		return 0;
	}

	private static unsafe void DetermineMatchingIsolates(byte* types, int n, int* matchInit, int* matchPDI)
	{
		// Until the stack pass pairs them, every initiator is marked unmatched (matchPDI = n) and
		// every PDI is marked unmatched (matchInit = -1).
		for (var i = 0; i < n; i++) {
			matchInit[i] = -1;
			matchPDI[i] = n;
		}

		const int maxStack = 127;
		var stack = stackalloc int[maxStack];
		var sp = 0;
		for (var i = 0; i < n; i++) {
			var t = (Bc)types[i];
			if (t is Bc.RLI or Bc.LRI or Bc.FSI) {
				// An initiator beyond 127 open levels is not pushed and keeps the unmatched
				// default; a PDI met with an empty stack also stays unmatched.
				if (sp < maxStack) stack[sp++] = i;
				continue;
			}
			if (t == Bc.PDI && sp > 0) {
				var parent = stack[--sp];
				matchPDI[parent] = i;
				matchInit[i] = parent;
			}
		}
	}

	private static unsafe bool IsolateIsRtl(byte* types, int* matchPDI, int n, int fsiIndex)
	{
		// The first-strong scan covers only the text between the FSI and its matching PDI, or runs
		// to the end of the text when there is no match.
		var end = matchPDI[fsiIndex];
		if (end > n) end = n;
		return ComputeBaseLevel(types, matchPDI, n, fsiIndex + 1, end) == 1;
	}

	// ---- UBA §3.3 embedding level helpers ----

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int NextOdd(int level) => (level + 1) | 1;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int NextEven(int level) => (level + 2) & ~1;

	// ---- Phase 3: split the gconfig into level runs (excluding BN) ----

	private static unsafe int BuildLevelRuns(byte* types, byte* levels, int n, int* runFirst, int* runLast)
	{
		// A level run is a maximal span of non-BN glyphs at one level. BN glyphs inside a span do
		// not break it, and BN glyphs start no run. Example: levels 0 0 BN 1 give runs [0,1] and
		// [3,3].
		var count = 0;
		var i = 0;
		while (i < n) {
			if (types[i] == (byte)Bc.BN) {
				i++;
				continue;
			}

			var level = levels[i];
			var start = i;
			var end = i;
			var j = i + 1;
			while (j < n) {
				if (types[j] == (byte)Bc.BN) {
					j++;
					continue;
				}

				if (levels[j] != level) break;
				end = j;
				j++;
			}

			runFirst[count] = start;
			runLast[count] = end;
			count++;
			i = j;
		}

		return count;
	}

	// ---- Phase 4: resolve each isolating run sequence ----

	private static unsafe void ResolveSequences(
		byte* types, byte* levels, int* cps, int* matchPDI, int* matchInit, int n, int paraLevel,
		int* runFirst, int* runLast, int runCount, int* seqBuf)
	{
		for (var runIdx = 0; runIdx < runCount; runIdx++) {
			var startChar = runFirst[runIdx];

			// Only run-sequence ROOTS (runs whose first char is not a
			// matching PDI) drive resolution. Linked-up runs are
			// consumed by the root's chain walk.
			if (Classify(cps[startChar]) == Bc.PDI && matchInit[startChar] >= 0) continue;

			var seqLen = 0;
			var curRun = runIdx;
			// Collects the non-BN indices of this run. While a run ends in an initiator that has a
			// matching PDI, the walk continues with the run that starts at that PDI, so the
			// sequence leaves out the isolate's contents.
			while (true) {
				var rStart = runFirst[curRun];
				var rEnd = runLast[curRun];
				for (var k = rStart; k <= rEnd; k++) {
					if (types[k] == (byte)Bc.BN) continue;
					seqBuf[seqLen++] = k;
				}

				var lastC = runLast[curRun];
				var lastT = (Bc)types[lastC];
				if (!(lastT is Bc.LRI or Bc.RLI or Bc.FSI) || matchPDI[lastC] >= n) break;
				var nextIdx = FindRunStartingAt(runFirst, runCount, matchPDI[lastC]);
				if (nextIdx < 0) break;
				curRun = nextIdx;
			}

			if (seqLen == 0) continue;

			var firstChar = seqBuf[0];
			var firstLevel = levels[firstChar];
			var prevLevel = PrevNonBnLevel(types, levels, firstChar, paraLevel);
			// sos is the parity of the higher of the sequence level and the preceding non-BN level
			// (the paragraph level at the text start). Levels 2 and 1 give 2, so sos is 0, meaning
			// L.
			var sos = (Max(firstLevel, prevLevel) & 1) == 1 ? 1 : 0;

			var lastChar = seqBuf[seqLen - 1];
			var lastType = (Bc)types[lastChar];
			int nextLevelOfSeq;
			// A sequence ending in an unmatched isolate initiator is compared with the paragraph
			// level instead of the following glyph.
			if ((lastType is Bc.LRI or Bc.RLI or Bc.FSI) && matchPDI[lastChar] >= n) {
				nextLevelOfSeq = paraLevel;
			} else {
				nextLevelOfSeq = NextNonBnLevel(types, levels, lastChar, n, paraLevel);
			}

			var eos = (Max(firstLevel, nextLevelOfSeq) & 1) == 1 ? 1 : 0;

			// The order matters: bracket pairing reads numbers already settled by the weak rules,
			// neutral resolution fills what pairing left, and the implicit rules act on the types
			// left after both.
			ResolveWeak(types, seqBuf, seqLen, sos);
			ResolveBrackets(types, cps, seqBuf, seqLen, firstLevel, sos);
			ResolveNeutral(types, seqBuf, seqLen, firstLevel, sos, eos);
			ResolveImplicit(types, levels, seqBuf, seqLen);
		}
	}

	/// <summary>
	/// A linear search; -1 means no run begins at that glyph, which ends the chain walk.
	/// </summary>
	private static unsafe int FindRunStartingAt(int* runFirst, int runCount, int charIndex)
	{
		for (var i = 0; i < runCount; i++)
			if (runFirst[i] == charIndex)
				return i;
		return -1;
	}

	/// <summary>
	/// Walks backwards past BN glyphs and falls back to the paragraph level at the text start.
	/// </summary>
	private static unsafe int PrevNonBnLevel(byte* types, byte* levels, int from, int paraLevel)
	{
		for (var i = from - 1; i >= 0; i--)
			if (types[i] != (byte)Bc.BN)
				return levels[i];
		return paraLevel;
	}

	/// <summary>
	/// Walks forwards past BN glyphs and falls back to the paragraph level at the text end.
	/// </summary>
	private static unsafe int NextNonBnLevel(byte* types, byte* levels, int from, int n, int paraLevel)
	{
		for (var i = from + 1; i < n; i++)
			if (types[i] != (byte)Bc.BN)
				return levels[i];
		return paraLevel;
	}

	// ---- W rules (UAX §3.3.4) ----

	private static unsafe void ResolveWeak(byte* types, int* seq, int count, int sos)
	{
		// W1: each NSM takes the type before it in the sequence (sos at the start, 0 as L and 1 as
		// R), or ON after an isolate initiator or PDI. The new type is carried forward, so a chain
		// of marks all inherit it.
		var prev = (Bc)(byte)sos;

		for (var i = 0; i < count; i++) {
			var t = (Bc)types[seq[i]];
			if (t == Bc.NSM) {
				var newT = prev is Bc.LRI or Bc.RLI or Bc.FSI or Bc.PDI ? Bc.ON : prev;
				types[seq[i]] = (byte)newT;
				prev = newT;
			} else {
				prev = t;
			}
		}

		// W2: an EN whose nearest preceding strong type is AL becomes AN, with sos standing in at
		// the start.
		var lastStrong = (Bc)(byte)sos;
		for (var i = 0; i < count; i++) {
			var t = (Bc)types[seq[i]];
			if (t is Bc.L or Bc.R or Bc.AL) {
				lastStrong = t;
				continue;
			}

			if (t == Bc.EN && lastStrong == Bc.AL)
				types[seq[i]] = (byte)Bc.AN;
		}

		// W3: AL folds into R only after W2 has used it.
		for (var i = 0; i < count; i++)
			if ((Bc)types[seq[i]] == Bc.AL)
				types[seq[i]] = (byte)Bc.R;

		// W4: a single ES between two EN becomes EN, and a single CS between two EN or two AN
		// takes their type. The ends are skipped because they lack a neighbour. Example: EN CS EN
		// becomes EN EN EN.
		for (var i = 1; i + 1 < count; i++) {
			var t = (Bc)types[seq[i]];
			var pre = (Bc)types[seq[i - 1]];
			var post = (Bc)types[seq[i + 1]];
			if (t == Bc.ES && pre == Bc.EN && post == Bc.EN)
				types[seq[i]] = (byte)Bc.EN;
			else if (t == Bc.CS && pre == post && pre is Bc.EN or Bc.AN)
				types[seq[i]] = (byte)pre;
		}

		// W5: a whole run of ET touching an EN on either side becomes EN, and i jumps to the run's
		// end so each run is handled once. Example: ET ET EN becomes EN EN EN.
		for (var i = 0; i < count; i++) {
			if ((Bc)types[seq[i]] != Bc.ET) continue;
			var j = i;
			while (j < count && (Bc)types[seq[j]] == Bc.ET) j++;
			var pre = i > 0 && (Bc)types[seq[i - 1]] == Bc.EN;
			var post = j < count && (Bc)types[seq[j]] == Bc.EN;
			if (pre || post)
				for (var k = i; k < j; k++)
					types[seq[k]] = (byte)Bc.EN;
			i = j - 1;
		}

		// W6: any separators and terminators still left become ON, which makes them bracket and
		// neutral candidates.
		for (var i = 0; i < count; i++) {
			var t = (Bc)types[seq[i]];
			if (t is Bc.ET or Bc.ES or Bc.CS)
				types[seq[i]] = (byte)Bc.ON;
		}

		// W7: an EN whose nearest preceding strong type is L, or whose sos is L, becomes L; AL no
		// longer occurs after W3.
		var lastStrongRule = (Bc)(byte)sos;
		for (var i = 0; i < count; i++) {
			var t = (Bc)types[seq[i]];
			if (t is Bc.L or Bc.R) {
				lastStrongRule = t;
				continue;
			}

			if (t == Bc.EN && lastStrongRule == Bc.L)
				types[seq[i]] = (byte)Bc.L;
		}
	}

	// ---- N0 bracket pairs (UAX §3.3.5) ----

	private struct OpenBracket
	{
		/// <summary>
		/// ClosingCp is the canonical closer this opener expects; SeqPos is a position in the
		/// sequence, not in the glyph array.
		/// </summary>
		public int ClosingCp;
		public int SeqPos;
	}

	private struct BracketPair
	{
		/// <summary>
		/// Pairs are recorded in closing order and sorted by OpenSeqPos before the N0 pass.
		/// </summary>
		public int OpenSeqPos;
		public int CloseSeqPos;
	}

	private struct DirStatus
	{
		public int Level;
		public byte Override;
		public byte Isolate;
	}

	/// <summary>
	/// L and R are 0 and 1, so sos and eos values cast straight to a strong type, and the explicit
	/// controls are numbered from LRE up, so one comparison detects them all.
	/// </summary>
	private enum Bc : byte
	{
		L = 0,
		R = 1,
		AL = 2,
		EN = 3,
		ES = 4,
		ET = 5,
		AN = 6,
		CS = 7,
		NSM = 8,
		BN = 9,
		B = 10,
		S = 11,
		WS = 12,
		ON = 13,
		LRE = 14,
		LRO = 15,
		RLE = 16,
		RLO = 17,
		PDF = 18,
		LRI = 19,
		RLI = 20,
		FSI = 21,
		PDI = 22
	}

	private static unsafe void ResolveBrackets(byte* types, int* cps, int* seq, int count, int seqLevel, int sos)
	{
		const int stackSize = 63;
		var opens = stackalloc OpenBracket[stackSize];
		var pairs = stackalloc BracketPair[stackSize];
		var oSp = 0;
		var pCount = 0;

		// Only glyphs still ON after the weak rules are bracket candidates. An opener is pushed
		// with the closer it expects; a closer pops back to the nearest opener expecting it and
		// records the pair, or is ignored if none does. A full opener stack stops the scan but
		// keeps the pairs found so far.
		for (var i = 0; i < count; i++) {
			if ((Bc)types[seq[i]] != Bc.ON) continue;
			var cp = cps[seq[i]];
			var closeCp = OpeningBracketClose(cp);

			if (closeCp != 0) {
				if (oSp >= stackSize) break;
				opens[oSp].ClosingCp = closeCp;
				opens[oSp].SeqPos = i;
				oSp++;
				continue;
			}

			if (!IsCloseBracket(cp)) continue;

			var canon = CanonicalBracket(cp);
			for (var j = oSp - 1; j >= 0; j--) {
				if (opens[j].ClosingCp != canon) continue;

				if (pCount < stackSize) {
					pairs[pCount].OpenSeqPos = opens[j].SeqPos;
					pairs[pCount].CloseSeqPos = i;
					pCount++;
				}

				oSp = j;
				break;
			}
		}

		// Sort by OpenSeqPos (insertion sort; at most 63 pairs).
		for (var i = 1; i < pCount; i++) {
			var p = pairs[i];
			var j = i - 1;
			while (j >= 0 && pairs[j].OpenSeqPos > p.OpenSeqPos) {
				pairs[j + 1] = pairs[j];
				j--;
			}

			pairs[j + 1] = p;
		}

		var embedSide = (seqLevel & 1) == 1 ? Bc.R : Bc.L;
		var oppositeSide = embedSide == Bc.L ? Bc.R : Bc.L;

		for (var q = 0; q < pCount; q++) {
			var openIdx = pairs[q].OpenSeqPos;
			var closeIdx = pairs[q].CloseSeqPos;

			// The inner scan stops at the first strong type matching the embedding direction, with
			// numbers counting as R through StrongOf.
			var foundEmb = false;
			var foundOpp = false;
			for (var k = openIdx + 1; k < closeIdx; k++) {
				var s = StrongOf((Bc)types[seq[k]]);
				if (s == embedSide) {
					foundEmb = true;
					break;
				}

				if (s == oppositeSide) foundOpp = true;
			}

			Bc newType;
			if (foundEmb) {
				newType = embedSide;
			} else if (foundOpp) {
				// When only the opposite direction occurs inside the pair, the nearest strong type
				// before the opener (or sos) decides. Example: at level 0, R ( R ) makes both
				// brackets R, while L ( R ) makes them L.
				var prev = (Bc)(byte)sos;
				for (var k = openIdx - 1; k >= 0; k--) {
					var s = StrongOf((Bc)types[seq[k]]);
					if (s is Bc.L or Bc.R) {
						prev = s;
						break;
					}
				}

				newType = prev == oppositeSide ? oppositeSide : embedSide;
			} else {
				// A pair with no strong type inside stays ON and is left to the neutral rules.
				continue;
			}

			// Both brackets always get the same type, and later pairs that scan over them see it.
			types[seq[openIdx]] = (byte)newType;
			types[seq[closeIdx]] = (byte)newType;
		}
	}

	/// <summary>
	/// Folds EN and AN into R and maps every non-strong type to ON.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Bc StrongOf(Bc c) => c switch {
		Bc.R or Bc.EN or Bc.AN => Bc.R,
		Bc.L => Bc.L,
		_ => Bc.ON
	};

	// ---- N1-N2 neutral resolution (UAX §3.3.5) ----

	private static unsafe void ResolveNeutral(byte* types, int* seq, int count, int seqLevel, int sos, int eos)
	{
		var embedSide = (seqLevel & 1) == 1 ? Bc.R : Bc.L;

		var i = 0;
		while (i < count) {
			if (!IsNeutralOrIsolate((Bc)types[seq[i]])) {
				i++;
				continue;
			}

			var start = i;
			var end = i;
			while (end < count && IsNeutralOrIsolate((Bc)types[seq[end]]))
				end++;

			// N1/N2: a maximal run of neutrals and isolate marks takes its neighbours' direction
			// when both sides agree, with EN and AN counting as R and sos or eos at the ends;
			// otherwise it takes the embedding direction. Example: at level 0, R WS AN makes the
			// space R, while L WS R makes it L.
			var leftSide = start == 0 ? StrongSide((Bc)sos) : StrongSide((Bc)types[seq[start - 1]]);
			var rightSide = end == count ? StrongSide((Bc)eos) : StrongSide((Bc)types[seq[end]]);

			var resolved = leftSide == rightSide ? leftSide : embedSide;

			for (var k = start; k < end; k++)
				types[seq[k]] = (byte)resolved;

			i = end;
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static bool IsNeutralOrIsolate(Bc c) =>
		c is Bc.B or Bc.S or Bc.WS or Bc.ON or Bc.LRI or Bc.RLI or Bc.FSI or Bc.PDI;

	/// <summary>
	/// Anything other than L counts as R, which lets numbers and the 0 or 1 sos and eos values feed
	/// N1 directly.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Bc StrongSide(Bc c) => (byte)c == 0 ? Bc.L : Bc.R;

	// ---- I1-I2 implicit levels (UAX §3.3.6) ----

	private static unsafe void ResolveImplicit(byte* types, byte* levels, int* seq, int count)
	{
		// I1/I2: on an even level R adds 1 and any type other than L adds 2; on an odd level
		// anything other than R adds 1. Example: an EN at level 0 ends at 2, and an L at level 1
		// ends at 2.
		for (var i = 0; i < count; i++) {
			var ch = seq[i];
			var t = (Bc)types[ch];
			var lvl = (int)levels[ch];
			if ((lvl & 1) == 0) {
				switch (t) {
					case Bc.R: lvl += 1; break;
					case Bc.L: break;
					default: lvl += 2; break;
				}
			} else {
				if (t != Bc.R)
					lvl += 1;
			}

			levels[ch] = (byte)lvl;
		}
	}

	// ---- L1 trailing-whitespace and segment-separator reset (UAX §3.3.6) ----

	private static unsafe void ResetTrailingLevels(int* cps, byte* levels, int n, int paraLevel)
	{
		// runStart marks where the current run of whitespace and controls began, or n when no run
		// is open. Classes are recomputed from code points because the resolved types have been
		// overwritten.
		var runStart = n;
		for (var i = 0; i < n; i++) {
			var c = Classify(cps[i]);
			switch (c) {
				// A segment or paragraph separator resets itself and the whitespace run just
				// before it to the paragraph level. Example: in x, space, tab, both the space and
				// the tab get paraLevel.
				case Bc.B or Bc.S: {
					var from = runStart < i ? runStart : i;
					for (var k = from; k <= i; k++)
						levels[k] = (byte)paraLevel;
					runStart = n;
					break;
				}
				case Bc.WS or Bc.BN or Bc.LRE or Bc.RLE or Bc.LRO or Bc.RLO
					or Bc.PDF or Bc.LRI or Bc.RLI or Bc.FSI or Bc.PDI:
					if (runStart == n) runStart = i;
					break;
				default:
					runStart = n;
					break;
			}
		}

		// Whitespace and controls at the end of the text are reset in the same way.
		if (runStart < n) {
			for (var k = runStart; k < n; k++)
				levels[k] = (byte)paraLevel;
		}
	}

	// ---- L2 reordering: stamp per-run levels back onto the run records ----

	private static unsafe void StampRunLevels(ShapedText* shaped, byte* levels, int n)
	{
		// A run takes the level of its first glyph; a run whose first index is past the glyph
		// count gets 0.
		var runs = shaped->Runs.Count;
		for (var i = 0; i < (int)runs; i++) {
			var rn = shaped->Runs.GetPtr(i);
			var first = (int)rn->FirstGlyphIndex;
			rn->BidiLevel = first < n ? levels[first] : (byte)0;
		}
	}

	// ---- Inline helpers ----

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int Max(int a, int b) => a > b ? a : b;

	/// <summary>
	/// Fixed code points and ranges for controls, separators, spaces, number signs, digits and
	/// right-to-left letters come first. The platform's combining-mark, control/format and letter
	/// tests run only after them, and anything left over is ON.
	/// </summary>
	private static Bc Classify(int cp)
	{
		switch (cp) {
		case 0x202A: return Bc.LRE;
		case 0x202B: return Bc.RLE;
		case 0x202C: return Bc.PDF;
		case 0x202D: return Bc.LRO;
		case 0x202E: return Bc.RLO;
		case 0x2066: return Bc.LRI;
		case 0x2067: return Bc.RLI;
		case 0x2068: return Bc.FSI;
		case 0x2069: return Bc.PDI;
		case 0x200E: return Bc.L;
		case 0x200F: return Bc.R;
		case 0x061C: return Bc.AL;
		case 0x000A: case 0x000D: case 0x001C: case 0x001D: case 0x001E:
		case 0x0085: case 0x2029: return Bc.B;
		case 0x0009: case 0x000B: case 0x001F: return Bc.S;
		case 0x000C: case 0x0020: case 0x2028: case 0x205F: case 0x3000:
			return Bc.WS;
		case 0x002B: case 0x002D: return Bc.ES;
		case 0x0023: case 0x0024: case 0x0025: case 0x00A2: case 0x00A3:
		case 0x00A4: case 0x00A5: case 0x00B0: case 0x066A: return Bc.ET;
		case 0x002C: case 0x002E: case 0x002F: case 0x003A: case 0x00A0:
			return Bc.CS;
		case 0x00AD: case 0x200B: case 0x2060: case 0xFEFF: return Bc.BN;
		}

		if (cp is >= 0x0030 and <= 0x0039) return Bc.EN;
		if (cp is >= 0x0660 and <= 0x0669) return Bc.AN;
		if (cp is >= 0x06F0 and <= 0x06F9) return Bc.EN;
		if (cp is >= 0x2000 and <= 0x200A) return Bc.WS;

		if (cp is < 0x0009 or (>= 0x000E and <= 0x001B)
			or (>= 0x007F and <= 0x0084) or (>= 0x0086 and <= 0x009F))
			return Bc.BN;

		if (cp is (>= 0x0590 and <= 0x05FF) or (>= 0xFB1D and <= 0xFB4F)) return Bc.R;
		if (cp is (>= 0x0600 and <= 0x07BF) or (>= 0x0860 and <= 0x08FF)
			or (>= 0xFB50 and <= 0xFDFF) or (>= 0xFE70 and <= 0xFEFF))
			return Bc.AL;

		if (RalnoNia.PlatformLayer.PlatformEncoding.IsCombiningMark(cp)) return Bc.NSM;
		if (RalnoNia.PlatformLayer.PlatformEncoding.IsControlOrFormat(cp)) return Bc.BN;
		if (RalnoNia.PlatformLayer.PlatformEncoding.IsLetter(cp)) return Bc.L;

		return Bc.ON;
	}

	// ---- Bidi bracket canonicalization (mirror of BidiBrackets.txt) ----

	private static int OpeningBracketClose(int cp)
	{
		// Returns the closer that an opener pairs with, compared against CanonicalBracket of the
		// closer, or 0 for anything that is not an opening bracket.
		switch (cp) {
		case 0x0028: return 0x0029;
		case 0x005B: return 0x005D;
		case 0x007B: return 0x007D;
		case 0x0F3A: return 0x0F3B;
		case 0x0F3C: return 0x0F3D;
		case 0x169B: return 0x169C;
		case 0x2045: return 0x2046;
		case 0x207D: return 0x207E;
		case 0x208D: return 0x208E;
		case 0x2308: return 0x2309;
		case 0x230A: return 0x230B;
		case 0x2329: return 0x3009;
		case 0x2768: return 0x2769;
		case 0x276A: return 0x276B;
		case 0x276C: return 0x276D;
		case 0x2770: return 0x2771;
		case 0x2772: return 0x2773;
		case 0x2774: return 0x2775;
		case 0x27E6: return 0x27E7;
		case 0x27E8: return 0x27E9;
		case 0x27EA: return 0x27EB;
		case 0x27EC: return 0x27ED;
		case 0x27EE: return 0x27EF;
		case 0x2983: return 0x2984;
		case 0x2985: return 0x2986;
		case 0x2987: return 0x2988;
		case 0x2989: return 0x298A;
		case 0x298B: return 0x298C;
		case 0x298D: return 0x298E;
		case 0x298F: return 0x2990;
		case 0x2991: return 0x2992;
		case 0x2993: return 0x2994;
		case 0x2995: return 0x2996;
		case 0x2997: return 0x2998;
		case 0x29FC: return 0x29FD;
		case 0x3008: return 0x3009;
		case 0x300A: return 0x300B;
		case 0x300C: return 0x300D;
		case 0x300E: return 0x300F;
		case 0x3010: return 0x3011;
		case 0x3014: return 0x3015;
		case 0x3016: return 0x3017;
		case 0x3018: return 0x3019;
		case 0x301A: return 0x301B;
		case 0xFF08: return 0xFF09;
		case 0xFF3B: return 0xFF3D;
		case 0xFF5B: return 0xFF5D;
		case 0xFF5F: return 0xFF60;
		case 0xFF62: return 0xFF63;
		default: return 0;
		}
	}

	private static bool IsCloseBracket(int cp) => CanonicalBracket(cp) != 0;

	private static int CanonicalBracket(int cp)
	{
		// Returns a closer's own code point, a shared value for the two closers that pair with the
		// same opener, or 0 for non-closers.
		switch (cp) {
		case 0x0029: case 0x005D: case 0x007D: case 0x0F3B: case 0x0F3D:
		case 0x169C: case 0x2046: case 0x207E: case 0x208E: case 0x2309:
		case 0x230B: case 0x2769: case 0x276B: case 0x276D:
		case 0x2771: case 0x2773: case 0x2775: case 0x27E7: case 0x27E9:
		case 0x27EB: case 0x27ED: case 0x27EF: case 0x2984: case 0x2986:
		case 0x2988: case 0x298A: case 0x298C: case 0x298E: case 0x2990:
		case 0x2992: case 0x2994: case 0x2996: case 0x2998:
		case 0x29FD: case 0x300B: case 0x300D: case 0x300F:
		case 0x3011: case 0x3015: case 0x3017: case 0x3019: case 0x301B:
		case 0xFF09: case 0xFF3D: case 0xFF5D: case 0xFF60: case 0xFF63:
			return cp;
		case 0x232A: return 0x3009;
		case 0x3009: return 0x3009;
		default: return 0;
		}
	}
}
