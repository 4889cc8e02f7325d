/*
 * Phase 2 of the bidirectional algorithm: explicit embedding levels (UAX #9 rules X1 to X9). A
 * directional status stack of at most MaxDepth levels follows embeddings, overrides and isolates;
 * pushes past the depth are counted as overflow and their pops matched against those counts. Each
 * glyph takes the level on top of the stack, an override turns its type into L or R, and the
 * embedding and override controls (and PDF) become BN, which the later phases skip.
 */
namespace RalnoNia.Text;

public static partial class BidiResolver
{
	private static unsafe void ResolveExplicit(byte* types, byte* levels, int* matchPDI, int n, int baseLevel)
	{
		const int stackCapacity = MaxDepth + 2;
		var stackLevel = stackalloc byte[stackCapacity];
		var stackOverride = stackalloc byte[stackCapacity]; // 0 neutral, else (byte)Bc.L or (byte)Bc.R + 1
		var stackIsolate = stackalloc bool[stackCapacity];
		var top = 0;
		stackLevel[0] = (byte)baseLevel;
		stackOverride[0] = 0;
		stackIsolate[0] = false;
		int overflowIsolates = 0, overflowEmbeddings = 0, validIsolates = 0;

		for (var i = 0; i < n; i++) {
			var t = (Bc)types[i];
			switch (t) {
				case Bc.RLE or Bc.LRE or Bc.RLO or Bc.LRO: {
					levels[i] = stackLevel[top];
					var newLevel = t is Bc.RLE or Bc.RLO ? NextOdd(stackLevel[top]) : NextEven(stackLevel[top]);
					if (newLevel <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0) {
						top++;
						stackLevel[top] = (byte)newLevel;
						stackOverride[top] = t == Bc.RLO ? (byte)(Bc.R + 1) : t == Bc.LRO ? (byte)(Bc.L + 1) : (byte)0;
						stackIsolate[top] = false;
					}
					else if (overflowIsolates == 0) {
						overflowEmbeddings++;
					}
					types[i] = (byte)Bc.BN;
					break;
				}
				case Bc.RLI or Bc.LRI or Bc.FSI: {
					levels[i] = stackLevel[top];
					var rtl = t == Bc.RLI || (t == Bc.FSI && IsolateIsRtl(types, matchPDI, n, i));
					if (stackOverride[top] != 0)
						types[i] = (byte)(stackOverride[top] - 1);
					var newLevel = rtl ? NextOdd(stackLevel[top]) : NextEven(stackLevel[top]);
					if (newLevel <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0) {
						validIsolates++;
						top++;
						stackLevel[top] = (byte)newLevel;
						stackOverride[top] = 0;
						stackIsolate[top] = true;
					}
					else {
						overflowIsolates++;
					}
					break;
				}
				case Bc.PDI: {
					if (overflowIsolates > 0) {
						overflowIsolates--;
					}
					else if (validIsolates > 0) {
						overflowEmbeddings = 0;
						while (!stackIsolate[top])
							top--;
						top--;
						validIsolates--;
					}
					levels[i] = stackLevel[top];
					if (stackOverride[top] != 0)
						types[i] = (byte)(stackOverride[top] - 1);
					break;
				}
				case Bc.PDF: {
					if (overflowIsolates == 0) {
						if (overflowEmbeddings > 0)
							overflowEmbeddings--;
						else if (!stackIsolate[top] && top > 0)
							top--;
					}
					levels[i] = stackLevel[top];
					types[i] = (byte)Bc.BN;
					break;
				}
				case Bc.B:
					levels[i] = (byte)baseLevel;
					break;
				case Bc.BN:
					levels[i] = stackLevel[top];
					break;
				default:
					levels[i] = stackLevel[top];
					if (stackOverride[top] != 0)
						types[i] = (byte)(stackOverride[top] - 1);
					break;
			}
		}
	}
}
