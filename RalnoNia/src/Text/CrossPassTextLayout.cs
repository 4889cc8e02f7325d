/*
 * Keeps the input runs and property deltas of one text from pass to pass, marks what changed,
 * reshapes only the pieces whose bytes, style or carried shaping context differ, and caches
 * laid-out results per constraint. Each pass starts with StartBuilding, which empties the delta
 * lists. SetBaseProperties, AddRun and the string setters then write into slots that still hold
 * last pass's values, and each write that differs sets IsDirty or IsVisualDirty. FinishBuilding
 * turns those flags into Version and VisualVersion bumps and drops stale outputs. GetLayout
 * compares an entry's versions with the current ones to decide between recomputing, rebroadcasting
 * visuals or returning the entry as cached. RebuildShapePerRun reads the edit hints gathered by
 * HintDirtyRange, clears them, and swaps the current and previous shaped buffers so the last
 * pass's glyphs can be copied instead of shaped again.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Memory;
using RalnoNia;
using static RalnoNia.Text.ShapedText;
using static RalnoNia.Text.ShapedRun;

namespace RalnoNia.Text;
using static TextLayoutPropertyDelta;
using static TextVisualPropertyDelta;

public partial struct CrossPassTextLayout
{
    /*
     `CrossPassTextLayout` caches text shaping output (`LayoutedText`) keyed by layout constraints `(MaxAdvance, CrossAxisLimit)`
     without re-shaping unchanged input. `BuildLayoutContext` builds a single `TextPipelineContext` input view from
     `Runs` + layout/visual deltas.

     Owned state (allocated by this struct, freed in `Dispose`):
     - `Outputs: ArenaList<ConstraintOutputEntry>` — cached `LayoutedText*` results.
     - `LayoutPropertyDeltas: ArenaList<TextLayoutPropertyDelta>` — per-run layout sections.
     - `VisualPropertyDeltas: ArenaList<TextVisualPropertyDelta>` — per-run visual sections.
     - `RunVisualPropertyStateIndices: ArenaList<int>` — per input-run visual delta index.
     - `Shaped` / `ShapedPrev: ShapedText` — shaped glyph buffers, swapped on each reshape.

     Macro lifecycle (outer control flow):
     ```
     StartBuilding
       → SetBaseProperties(layout, visual)  -- base property block
       → [SetVisualDirty/SetDirty]
       → SetStringFixed / SetStringView     -- string updates
       → AddRun × N                         -- per-run spans with the current property states
        → FinishBuilding                     -- compare LastRunCount / LastPropertyDeltasCount; sets IsDirty if changed
        → GetLayout / GetTextPropertyReader / GetVisualPropertyReader / BuildLayoutContext
      ```
      */

    public void Init(AllocationContext allocationContext, SlotHandle handle)
    {
        // Clearing the whole struct first drops any flags, counts or handle left from earlier use,
        // so the fields set below start from zero.
        this = default;
        AllocationContext = allocationContext;
        // Runs and the delta lists start with room for one element and grow as AddRun and the
        // property setters append.
        Runs = ArenaList<RunInput>.Create(allocationContext, 1);
        Outputs = ArenaList<ConstraintOutputEntry>.Create(allocationContext, 1);
        LayoutPropertyDeltas = ArenaList<TextLayoutPropertyDelta>.Create(allocationContext, 1);
        VisualPropertyDeltas = ArenaList<TextVisualPropertyDelta>.Create(allocationContext, 1);
        RunVisualPropertyStateIndices = ArenaList<int>.Create(allocationContext, 1);
        // Shaped and ShapedPrev trade places on every RebuildShapePerRun. ShapeScratch only
        // receives fresh shaper output before it is copied into Shaped.
        CreateShapedArenas(ref Shaped, allocationContext);
        CreateShapedArenas(ref ShapedPrev, allocationContext);
        CreateShapedArenas(ref ShapeScratch, allocationContext);
        RunShapeTable = ArenaList<RunShapeEntry>.Create(allocationContext, 0);
        RunShapeTablePrev = ArenaList<RunShapeEntry>.Create(allocationContext, 0);
        BidiTypeScratch = ArenaList<byte>.Create(allocationContext, 0);
        BidiIntScratch = ArenaList<int>.Create(allocationContext, 0);

        BrokenLayout.AllLines = ArenaList<VisualLine>.Create(allocationContext, 0);
        BrokenLayout.AllLayoutedGlyphs = ArenaList<LayoutedGlyph>.Create(allocationContext, 0);
        BrokenLayout.GlyphSources = ArenaList<GlyphSource>.Create(allocationContext, 0);
        BrokenLayout.AllRuns = ArenaList<LayoutedRun>.Create(allocationContext, 0);
        BrokenLayout.Bands = ArenaList<Band>.Create(allocationContext, 0);
        // BrokenLayoutVersion and ShapeVersion start at -1, so they hold no valid version until
        // something sets them.
        BrokenLayoutVersion = -1;
        ShapeVersion = -1;
        // The "no hint" state: a start of -1 and an open end. It leaves both the pre-edit and
        // post-edit fast paths in RebuildShapePerRun off, so every sub-run is matched by its byte
        // hash. RebuildShapePerRun restores exactly these values after reading a hint.
        EditHintByteStart = -1;
        EditHintOldByteEnd = int.MaxValue;
        LastShapedByteCount = 0;

        DecomposeClusterByteStart = -1;
        DecomposeClusterByteEnd = -1;
        // Set last, once every list the struct owns has been created.
        IsAllocated = true;
        Handle = handle;
    }

    /// <summary>
    /// Gives each of the seven lists of a ShapedText an empty arena list. Init calls it for Shaped,
    /// ShapedPrev and ShapeScratch.
    /// </summary>
    private static void CreateShapedArenas(ref ShapedText s, AllocationContext ctx)
    {
        s.AllShapedGlyphs = ArenaList<ShapedGlyph>.Create(ctx, 0);
        s.GlyphSources = ArenaList<GlyphSource>.Create(ctx, 0);
        s.BreakOpportunities = ArenaList<BreakOpportunity>.Create(ctx, 0);
        s.Runs = ArenaList<ShapedRun>.Create(ctx, 0);
        s.RunLayoutProperties = ArenaList<GlyphLayoutProperties>.Create(ctx, 0);
        s.RunVisualProperties = ArenaList<GlyphVisualProperties>.Create(ctx, 0);
        s.GlyphBidiLevels = ArenaList<byte>.Create(ctx, 0);
    }

    /// <summary>
    /// Record byte-level edit hints for incremental re-shaping. Multiple hints per frame are
    /// merged as a union: minimum byteStart, maximum oldByteEnd.
    /// </summary>
    /// <param name="byteStart">Byte offset where the edit begins (inclusive).</param>
    /// <param name="oldByteEnd">Byte offset where the edit ends, measured on the previous frame's string (exclusive).</param>
    public void HintDirtyRange(int byteStart, int oldByteEnd)
    {
        // A negative start is ignored, so the -1 "no hint" value can never be recorded as a real
        // edit.
        if (byteStart < 0) return;
        // Merging example: a hint (10, 20) followed by (5, 15) leaves start 5 and old end 20,
        // which covers both edits.
        if (EditHintByteStart < 0 || byteStart < EditHintByteStart)
            EditHintByteStart = byteStart;
        // The int.MaxValue test lets the first real end replace the open-end value, because no
        // real end can exceed it.
        if (oldByteEnd > EditHintOldByteEnd || EditHintOldByteEnd == int.MaxValue)
            EditHintOldByteEnd = oldByteEnd;
    }

    /// <summary>
    /// Per-run shaping pass. Splits each input run at paragraph boundaries and at
    /// <see cref="MaxShapeRunBytes"/>, reuses the previous pass's shaped result for a sub-run when
    /// its bytes, style and carried context match, and shapes it anew otherwise.
    ///
    /// The current and previous shaped buffers and run tables are swapped on each pass, so entries
    /// in the previous table stay valid while new glyphs are appended to the (now empty) Shaped buffer.
    ///
    /// Sub-runs that end before the edit hint are matched at their own offset, sub-runs after it at
    /// the offset shifted by the byte length change; all others are matched by byte hash.
    /// </summary>
    public unsafe void RebuildShapePerRun()
    {
        // Only the two fields are exchanged here. Last pass's output becomes ShapedPrev and stays
        // readable, and the older buffer is emptied below to take this pass's output.
        ShapedText swap = ShapedPrev;
        ShapedText sCurr = Shaped;
        Shaped = swap;
        ShapedPrev = sCurr;

        var tableSwap   = RunShapeTablePrev;
        var tableCurr   = RunShapeTable;
        RunShapeTable = tableSwap;
        RunShapeTablePrev = tableCurr;

        // Only the new current buffer and table are emptied. ShapedPrev and RunShapeTablePrev keep
        // last pass's glyphs and entries as the reuse source.
        Shaped.Reset();
        RunShapeTable.Reset();
        RunReshapeCount = 0;
        RunByteHashCount = 0;

        // Example: the last pass shaped 100 bytes and the string now has 104, so byteLengthDelta
        // is +4. An edit whose old end was 20 now ends at newByteEnd 24.
        int editByteStart = EditHintByteStart;
        int oldByteEnd = EditHintOldByteEnd;
        int currentByteCount = (int)NativeString.Bytes.Count;
        int byteLengthDelta = currentByteCount - LastShapedByteCount;

        int newByteEnd;
        if (oldByteEnd == int.MaxValue) newByteEnd = int.MaxValue;
        else newByteEnd = oldByteEnd + byteLengthDelta;

        // The hint is used up by this pass. LastShapedByteCount becomes the baseline for the next
        // pass's length delta.
        EditHintByteStart = -1;
        EditHintOldByteEnd = int.MaxValue;
        LastShapedByteCount = currentByteCount;

        int runCount = (int)Runs.Count;
        // With no runs, the swap and reset above still happened, so Shaped and RunShapeTable are
        // left empty.
        if (runCount == 0) return;

        byte* bytes = NativeString.Bytes.Ptr;
        var enc = NativeString.Encoding;

        // Carried shaping context between sub-runs.
        int carriedCtx = -1;
        bool carriedWord = true;

        // Running property hashes, extended as runs reference later deltas.
        ulong layoutHash = 14695981039346656037UL;
        int layoutHashed = 0;
        ulong visualHash = 14695981039346656037UL;
        int visualHashed = 0;

        for (int i = 0; i < runCount; i++)
        {
            ref var input = ref Runs[i];
            int visStateIdx = RunVisualPropertyStateIndices[i];

            // Example: the first run refers to layout delta 21, the end of the 22-delta base
            // block, so deltas 0 to 21 are hashed. A later run referring to 23 adds only deltas 22
            // and 23.
            int layoutEnd = input.PropertyStateIndex + 1;
            if (layoutEnd > layoutHashed)
            {
                layoutHash = HashStructBytes(layoutHash, (byte*)(LayoutPropertyDeltas.Ptr + layoutHashed), (layoutEnd - layoutHashed) * sizeof(TextLayoutPropertyDelta));
                layoutHashed = layoutEnd;
            }

            int visEnd = visStateIdx + 1;
            if (visEnd > visualHashed)
            {
                visualHash = HashStructBytes(visualHash, (byte*)(VisualPropertyDeltas.Ptr + visualHashed), (visEnd - visualHashed) * sizeof(TextVisualPropertyDelta));
                visualHashed = visEnd;
            }

            // The 8 bytes of the visual hash are folded into the layout hash, so one StyleHash
            // changes when either side changes and blocks reuse in both cases.
            ulong styleHash = layoutHash;
            styleHash = HashStructBytes(styleHash, (byte*)&visualHash, 8);

            int parStart = input.ByteOffset;
            int runEnd = input.ByteOffset + input.ByteCount;
            int segPos = parStart;

            do
            {
                // Returns the position just past the next newline inside the run, or runEnd. A
                // newline therefore always closes a sub-run, and the newline stays in the earlier
                // piece.
                int parEnd = FindParagraphEnd(bytes, enc, segPos, runEnd);

                // Pieces are capped at MaxShapeRunBytes. A cut inside a paragraph is snapped back
                // to a character boundary, never below segPos + 1, so each iteration moves
                // forward. Example: a 10000-byte UTF-8 paragraph from 0 is cut near 4096, and the
                // next piece starts where that cut lands.
                int segEnd = segPos + MaxShapeRunBytes;
                if (segEnd >= parEnd)
                    segEnd = parEnd;
                else
                    segEnd = SnapShapeBoundary(bytes, enc, segEnd, segPos + 1);

                int segByteCount = segEnd - segPos;
                // Takes the context left by the previous piece before this piece's outputs
                // overwrite carriedCtx and carriedWord.
                int pInCtx = carriedCtx;
                bool pInWord = carriedWord;

                // preEdit holds when the piece ends at or before the edit start, so its bytes sit
                // where they sat last pass. postEdit holds when it starts at or after newByteEnd,
                // so its bytes moved by the length delta. Example: edit at 10, old end 20, delta
                // +4: the piece [30,40) was at [26,36) before.
                bool preEdit = editByteStart >= 0 && !(segEnd > editByteStart);
                bool postEdit = newByteEnd != int.MaxValue && !(segPos < newByteEnd);

                int matchIdx = -1;
                int byteShift = 0;
                bool reuseCandidate = false;

                // Fast path: sub-runs before the edit are looked up at their own offset,
                // sub-runs after it at the offset they had before the edit.
                if (preEdit)
                {
                    // On the fast path the previous entry's stored hash is taken on trust instead
                    // of hashing the bytes again. Style and carried context are still checked
                    // before any reuse.
                    int idx = FindPrevSubRunByOffset(segPos, segByteCount);
                    if (idx >= 0)
                    {
                        matchIdx = idx;
                        byteShift = 0;
                        reuseCandidate = true;
                    }
                }
                else if (postEdit && byteLengthDelta != 0)
                {
                    // Looks the piece up at its pre-edit offset. A delta of 0 skips this path,
                    // since the shifted offset would equal the current one.
                    int idx = FindPrevSubRunByOffset(segPos - byteLengthDelta, segByteCount);
                    if (idx >= 0)
                    {
                        matchIdx = idx;
                        byteShift = byteLengthDelta;
                        reuseCandidate = true;
                    }
                }

                // Compute hash only when needed (reuse candidate or hash-match path)
                ulong segHash;
                if (reuseCandidate)
                {
                    // Because segHash is copied from the candidate, the byte-hash test in the
                    // structural match passes by construction on this path.
                    segHash = RunShapeTablePrev[matchIdx].ByteHash;
                }
                else
                {
                    // Slow path: the bytes are hashed, then looked up at the current offset and,
                    // if the length changed, at the shifted offset. A hit counts only if both the
                    // offset and the byte count match and the stored hash is equal.
                    segHash = HashRunBytes(bytes, segPos, segByteCount);
                    RunByteHashCount++;
                    int idx = FindPrevSubRunByOffset(segPos, segByteCount);
                    if (idx >= 0 && RunShapeTablePrev[idx].ByteHash == segHash)
                    {
                        matchIdx = idx;
                        byteShift = 0;
                    }
                    else if (byteLengthDelta != 0)
                    {
                        int shiftedIdx = FindPrevSubRunByOffset(segPos - byteLengthDelta, segByteCount);
                        if (shiftedIdx >= 0 && RunShapeTablePrev[shiftedIdx].ByteHash == segHash)
                        {
                            matchIdx = shiftedIdx;
                            byteShift = byteLengthDelta;
                        }
                    }
                }

                // Structural-contract: the candidate must share bytes, style and the inContext / inWord carried state.
                bool structuralMatch = matchIdx >= 0
                    && RunShapeTablePrev[matchIdx].ByteHash == segHash
                    && RunShapeTablePrev[matchIdx].StyleHash == styleHash
                    && RunShapeTablePrev[matchIdx].InContextGlyph == pInCtx
                    && RunShapeTablePrev[matchIdx].InWordStart == pInWord;

                // Write out-entry with input context, then resolve.
                RunShapeEntry* outEntry = RunShapeTable.Add();
                // The new entry records this piece's own inputs: offset, hashes and the context it
                // received. The next pass matches against these. Reuse requires equal byte hash,
                // style hash, incoming context glyph and word-start flag; any difference forces a
                // reshape.
                outEntry->ByteOffset = segPos;
                outEntry->ByteCount = segByteCount;
                outEntry->PropertyStateIndex = input.PropertyStateIndex;
                outEntry->VisualPropertyStateIndex = visStateIdx;
                outEntry->InputRunIndex = i;
                outEntry->ByteHash = segHash;
                outEntry->StyleHash = styleHash;
                outEntry->InContextGlyph = pInCtx;
                outEntry->InWordStart = pInWord;

                // On reuse the glyphs are copied from ShapedPrev. matchIdx indexes its Runs and
                // property lists as well as its table. The fixed block pins the field so its
                // address can be passed on.
                if (structuralMatch)
                {
                    ref var pEntry = ref RunShapeTablePrev[matchIdx];
                    fixed (ShapedText* pPtr = &ShapedPrev)
                    {
                        AppendRunSlice(pPtr, matchIdx, pEntry.GlyphStart, pEntry.GlyphCount, pEntry.OppStart, pEntry.OppCount, i, byteShift, outEntry);
                    }
                    // The copied glyphs are identical, so the outgoing context is taken from the
                    // old entry unchanged.
                    outEntry->OutContextGlyph = pEntry.OutContextGlyph;
                    outEntry->OutWordStart = pEntry.OutWordStart;
                }
                else
                {
                    // Shapes the piece fresh through ShapeScratch. RunReshapeCount and
                    // RunByteHashCount let callers see how much work the pass actually did.
                    ShapeAndAppendRun(i, segPos, segByteCount, pInCtx, pInWord, outEntry);
                    RunReshapeCount++;
                }

                // Feeds this piece's last glyph and word state to the next one. A reshape that
                // changes the last glyph changes the next piece's incoming context too, so that
                // piece is reshaped as well.
                carriedCtx = outEntry->OutContextGlyph;
                carriedWord = outEntry->OutWordStart;
                segPos = segEnd;
            } while (segPos < runEnd);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe int SnapShapeBoundary(byte* bytes, TextEncoding enc, int pos, int minPos)
    {
        if (enc == TextEncoding.Utf16)
        {
            if (pos - 2 >= minPos)
            {
                ushort prev = (ushort)(bytes[pos - 2] | (bytes[pos - 1] << 8));
                if (prev >= 0xD800 && prev <= 0xDBFF)
                    pos -= 2;
            }
            return pos;
        }

        // Aligns to 4-byte steps counted from minPos - 1, the piece start. Example: start 0, cut
        // 4096 gives (4096 - 0) & 3 = 0, so the cut stays.
        if (enc == TextEncoding.Utf32)
            return pos - ((pos - (minPos - 1)) & 3);

        // In UTF-8 the cut steps back over continuation bytes (10xxxxxx) so it lands on the lead
        // byte of a character.
        while (pos > minPos && (bytes[pos] & 0xC0) == 0x80)
            pos--;
        return pos;
    }

    private static unsafe int FindParagraphEnd(byte* bytes, TextEncoding enc, int from, int end)
    {
        // The scan steps by the code unit size from 'from', looking for a line feed in
        // little-endian form. Example in UTF-8: "ab\ncd" from 0 to 5 returns 3.
        if (enc == TextEncoding.Utf16)
        {
            for (int p = from; p + 1 < end; p += 2)
                if (bytes[p] == '\n' && bytes[p + 1] == 0) return p + 2;
        }
        else if (enc == TextEncoding.Utf32)
        {
            for (int p = from; p + 3 < end; p += 4)
                if (bytes[p] == '\n' && bytes[p + 1] == 0 && bytes[p + 2] == 0 && bytes[p + 3] == 0) return p + 4;
        }
        else
        {
            for (int p = from; p < end; p++)
                if (bytes[p] == '\n') return p + 1;
        }
        return end;
    }

    private int FindPrevSubRunByOffset(int byteOffset, int byteCount)
    {
        // Binary search on ByteOffset. It finds the right entry only when the previous table is
        // ordered by offset, as it is when runs are added in increasing offset order. An offset
        // that matches with a different byte count returns -1.
        int lo = 0, hi = (int)RunShapeTablePrev.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            int offset = RunShapeTablePrev[mid].ByteOffset;
            if (offset < byteOffset) lo = mid + 1;
            else if (offset > byteOffset) hi = mid - 1;
            else return RunShapeTablePrev[mid].ByteCount == byteCount ? mid : -1;
        }

        return -1;
    }

    /// <summary>
    /// Append a sub-run from a previous ShapedText into the current one, rebasing indices.
    /// </summary>
    private unsafe void AppendRunSlice(ShapedText* src, int srcSegIndex,
        int srcGlyphStart, int srcGlyphCount, int srcOppStart, int srcOppCount,
        int inputRunIndex, int srcByteOffsetDelta, RunShapeEntry* outEntry)
    {
        // New glyphs and break opportunities go at the end of Shaped, so their current counts are
        // the bases for rebasing the copied indices.
        int curGlyphStart = (int)Shaped.AllShapedGlyphs.Count;
        int curOppStart = (int)Shaped.BreakOpportunities.Count;

        if (srcGlyphCount > 0)
        {
            Shaped.AllShapedGlyphs.AddRange(src->AllShapedGlyphs.Ptr + srcGlyphStart, srcGlyphCount);
            Shaped.GlyphSources.AddRange(src->GlyphSources.Ptr + srcGlyphStart, srcGlyphCount);
            // Moves the source byte offsets of reused glyphs to where their bytes sit now.
            // Example: with a +4 delta, a glyph from byte 26 now points at 30.
            if (srcByteOffsetDelta != 0)
            {
                for (int g = 0; g < srcGlyphCount; g++)
                {
                    var srcPtr = Shaped.GlyphSources.GetPtr(curGlyphStart + g);
                    srcPtr->SrcByteOffset += srcByteOffsetDelta;
                }
            }
        }

        for (int o = 0; o < srcOppCount; o++)
        {
            var oPtr = src->BreakOpportunities.GetPtr(srcOppStart + o);
            var newOpp = Shaped.BreakOpportunities.Add();
            *newOpp = *oPtr;
            // Example: a source slice starting at glyph 40 with an opportunity at glyph 42, copied
            // to current start 10, gets GlyphIndex 12.
            newOpp->GlyphIndex = oPtr->GlyphIndex - srcGlyphStart + curGlyphStart;
        }

        // Copies the run header at srcSegIndex: index 0 of scratch output, or matchIdx when
        // reusing. Its glyph range and input run index are then rewritten for the current buffer.
        var pSrcRun = src->Runs.GetPtr(srcSegIndex);
        var segRun = Shaped.Runs.Add();
        *segRun = *pSrcRun;
        segRun->FirstGlyphIndex = curGlyphStart;
        segRun->GlyphCount = srcGlyphCount;
        segRun->InputRunIndex = inputRunIndex;

        // One layout and one visual property record are added per run, parallel to Shaped.Runs, so
        // these lists stay index-aligned with the runs.
        var newLayoutProps = Shaped.RunLayoutProperties.Add();
        var newVisualProps = Shaped.RunVisualProperties.Add();
        *newLayoutProps = (*src).RunLayoutProperties[srcSegIndex];
        *newVisualProps = (*src).RunVisualProperties[srcSegIndex];

        outEntry->GlyphStart = curGlyphStart;
        outEntry->GlyphCount = srcGlyphCount;
        outEntry->OppStart = curOppStart;
        outEntry->OppCount = srcOppCount;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe ulong HashRunBytes(byte* bytes, int offset, int count)
    {
        // 64-bit FNV-1a: each byte is XORed in, then multiplied by the FNV prime. A count of 0
        // returns the offset basis.
        ulong h = 14695981039346656037UL;
        for (int i = 0; i < count; i++) { h ^= bytes[offset + i]; h *= 1099511628211UL; }
        return h;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe ulong HashStructBytes(ulong h, byte* bytes, int byteCount)
    {
        for (int i = 0; i < byteCount; i++) { h ^= bytes[i]; h *= 1099511628211UL; }
        return h;
    }

    public void SetDirty()
    {
        // Only sets the flag. Version moves, and cached layouts are dropped, when FinishBuilding
        // runs.
        IsDirty = true;
    }

    //--------------------------- Public API ---------------------------//

    public TextLayoutPropertyDeltaReader GetTextPropertyReader()
    {
        // The reader covers whatever deltas the current pass has written so far.
        return TextLayoutPropertyDeltaReader.Create(LayoutPropertyDeltas.AsView());
    }

    public TextVisualPropertyDeltaReader GetVisualPropertyReader()
    {
        return TextVisualPropertyDeltaReader.Create(VisualPropertyDeltas.AsView());
    }

    public TextPipelineContext BuildLayoutContext()
    {
        // Built fresh on each call, so it reflects the current string, runs and deltas.
        // ShapeAndAppendRun passes it to the shaper.
        return new TextPipelineContext
        {
            NativeString = NativeString,
            Runs = Runs.AsView(),
            LayoutPropertyDeltas = LayoutPropertyDeltas.AsView(),
            VisualPropertyDeltas = VisualPropertyDeltas.AsView(),
            RunVisualPropertyStateIndices = RunVisualPropertyStateIndices.AsView(),
            Allocator = AllocationContext,
        };
    }

    public void SetVisualDirty()
    {
        IsVisualDirty = true;
    }

    public void StartBuilding()
    {
        Building = true;
        CurrentRunIndex = 0;
        IsDirty = false;
        IsVisualDirty = false;
        // Last pass's counts are kept so FinishBuilding can spot added or removed runs and deltas.
        // Runs is not emptied: AddRun overwrites it slot by slot.
        LastPropertyDeltasCount = LayoutPropertyDeltas.Count;
        LastVisualPropertyDeltasCount = VisualPropertyDeltas.Count;
        LastRunCount = Runs.Count;

        // The counts drop to 0, but AddRangePtr then hands out the same slots. The writes that
        // follow compare each new delta with the one stored there last pass.
        LayoutPropertyDeltas.SetCount(0);
        VisualPropertyDeltas.SetCount(0);
    }

    /// <summary>
    /// Writes the base property block: 22 layout property deltas and one visual (color) delta.
    /// Marks the layout dirty when any layout delta differs from the one previously stored in its
    /// slot, and visual-dirty when the color delta differs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public unsafe void SetBaseProperties(in TextLayoutProperties properties, in TextVisualProperties visualProperties)
    {
        // Reserves 22 slots in one go. Called right after StartBuilding, the base block fills
        // slots 0 to 21, so the first run's state index is 21.
        TextLayoutPropertyDelta* layoutPtr = LayoutPropertyDeltas.AddRangePtr(22);

        var fontDelta            = new TextLayoutPropertyDelta { Font                     = properties.Font,                     Type = TextLayoutPropertyType.Font };
        var fontSizeDelta        = new TextLayoutPropertyDelta { FontSize                 = properties.FontSize,                 Type = TextLayoutPropertyType.FontSize };
        var paraAdvAlignDelta    = new TextLayoutPropertyDelta { ParagraphAdvanceAlign    = properties.ParagraphAdvanceAlign,    Type = TextLayoutPropertyType.ParagraphAdvanceAlign };
        var paraCrossAlignDelta  = new TextLayoutPropertyDelta { ParagraphCrossAlign      = properties.ParagraphCrossAlign,      Type = TextLayoutPropertyType.ParagraphCrossAlign };
        var textAdvOffsetDelta   = new TextLayoutPropertyDelta { TextAdvanceOffset        = properties.TextAdvanceOffset,        Type = TextLayoutPropertyType.TextAdvanceOffset };
        var textCrossOffsetDelta = new TextLayoutPropertyDelta { TextCrossOffset          = properties.TextCrossOffset,          Type = TextLayoutPropertyType.TextCrossOffset };
        var lineBreakModeDelta   = new TextLayoutPropertyDelta { LineBreakModeValue       = properties.LineBreakMode,            Type = TextLayoutPropertyType.LineBreakMode };
        var lineFeedModeDelta    = new TextLayoutPropertyDelta { LineFeedModeValue        = properties.LineFeedMode,             Type = TextLayoutPropertyType.LineFeedMode };
        var textCaseModeDelta    = new TextLayoutPropertyDelta { TextCaseModeValue        = properties.TextCaseMode,             Type = TextLayoutPropertyType.TextCaseMode };
        var textFrameDelta      = new TextLayoutPropertyDelta { TextFrameValue          = properties.TextFrame,                Type = TextLayoutPropertyType.TextFrame };
        var glyphAdvOffsetDelta  = new TextLayoutPropertyDelta { GlyphAdvanceOffset       = properties.GlyphAdvanceOffset,       Type = TextLayoutPropertyType.GlyphAdvanceOffset };
        var wsAdvOffsetDelta     = new TextLayoutPropertyDelta { WhitespaceAdvanceOffset  = properties.WhitespaceAdvanceOffset,  Type = TextLayoutPropertyType.WhitespaceAdvanceOffset };
        var baselineCrossDelta   = new TextLayoutPropertyDelta { BaselineCrossOffset      = properties.BaselineCrossOffset,      Type = TextLayoutPropertyType.BaselineCrossOffset };
        var firstLineAdvDelta    = new TextLayoutPropertyDelta { ParagraphFirstLineAdvanceOffset = properties.ParagraphFirstLineAdvanceOffset, Type = TextLayoutPropertyType.ParagraphFirstLineAdvanceOffset };
        var bodyLineAdvDelta     = new TextLayoutPropertyDelta { ParagraphBodyLineAdvanceOffset  = properties.ParagraphBodyLineAdvanceOffset,  Type = TextLayoutPropertyType.ParagraphBodyLineAdvanceOffset };
        var tabAdvDelta          = new TextLayoutPropertyDelta { TabAdvanceSize           = properties.TabAdvanceSize,           Type = TextLayoutPropertyType.TabAdvanceSize };
        var paraCrossGapDelta    = new TextLayoutPropertyDelta { ParagraphCrossGap        = properties.ParagraphCrossGap,        Type = TextLayoutPropertyType.ParagraphCrossGap };
        var paraJustifyDelta     = new TextLayoutPropertyDelta { ParagraphJustifyModeValue = properties.ParagraphJustifyMode,   Type = TextLayoutPropertyType.ParagraphJustifyMode };
        var lineCrossSizeDelta   = new TextLayoutPropertyDelta { LineCrossSizeValue       = properties.LineCrossSize,            Type = TextLayoutPropertyType.LineCrossSize };
        var lineLeadingTrimDelta = new TextLayoutPropertyDelta { LineLeadingTrimModeValue = properties.LineLeadingTrimMode,     Type = TextLayoutPropertyType.LineLeadingTrimMode };
        var lineTruncationDelta  = new TextLayoutPropertyDelta { LineTruncationValue      = properties.LineTruncation,           Type = TextLayoutPropertyType.LineTruncation };
        var lineOverflowModeDelta = new TextLayoutPropertyDelta { LineOverflowModeValue   = properties.LineOverflowMode,         Type = TextLayoutPropertyType.LineOverflowMode };

        // Every new delta is compared with its slot before any slot is overwritten, and a single
        // difference is enough to mark the layout dirty.
        if (fontDelta != *layoutPtr || fontSizeDelta != layoutPtr[1] ||
            paraAdvAlignDelta != layoutPtr[2] || paraCrossAlignDelta != layoutPtr[3] ||
            textAdvOffsetDelta != layoutPtr[4] || textCrossOffsetDelta != layoutPtr[5] ||
            lineBreakModeDelta != layoutPtr[6] || lineFeedModeDelta != layoutPtr[7] ||
            textCaseModeDelta != layoutPtr[8] || textFrameDelta != layoutPtr[9] ||
            glyphAdvOffsetDelta != layoutPtr[10] || wsAdvOffsetDelta != layoutPtr[11] ||
            baselineCrossDelta != layoutPtr[12] || firstLineAdvDelta != layoutPtr[13] ||
            bodyLineAdvDelta != layoutPtr[14] || tabAdvDelta != layoutPtr[15] ||
            paraCrossGapDelta != layoutPtr[16] || paraJustifyDelta != layoutPtr[17] ||
            lineCrossSizeDelta != layoutPtr[18] || lineLeadingTrimDelta != layoutPtr[19] ||
            lineTruncationDelta != layoutPtr[20] || lineOverflowModeDelta != layoutPtr[21])
        {
            IsDirty = true;
        }

        *layoutPtr                 = fontDelta;
        layoutPtr[1]               = fontSizeDelta;
        layoutPtr[2]               = paraAdvAlignDelta;
        layoutPtr[3]               = paraCrossAlignDelta;
        layoutPtr[4]               = textAdvOffsetDelta;
        layoutPtr[5]               = textCrossOffsetDelta;
        layoutPtr[6]               = lineBreakModeDelta;
        layoutPtr[7]               = lineFeedModeDelta;
        layoutPtr[8]               = textCaseModeDelta;
        layoutPtr[9]               = textFrameDelta;
        layoutPtr[10]              = glyphAdvOffsetDelta;
        layoutPtr[11]              = wsAdvOffsetDelta;
        layoutPtr[12]              = baselineCrossDelta;
        layoutPtr[13]              = firstLineAdvDelta;
        layoutPtr[14]              = bodyLineAdvDelta;
        layoutPtr[15]              = tabAdvDelta;
        layoutPtr[16]              = paraCrossGapDelta;
        layoutPtr[17]              = paraJustifyDelta;
        layoutPtr[18]              = lineCrossSizeDelta;
        layoutPtr[19]              = lineLeadingTrimDelta;
        layoutPtr[20]              = lineTruncationDelta;
        layoutPtr[21]              = lineOverflowModeDelta;

        // The single color delta goes in the visual list. A change in it marks only the visuals
        // dirty, not the layout.
        TextVisualPropertyDelta* visualPtr = VisualPropertyDeltas.AddRangePtr(1);
        var colorDelta = new TextVisualPropertyDelta { Color = visualProperties.TextColor, Type = TextVisualPropertyDelta.TextVisualPropertyType.Color };

        if (colorDelta != *visualPtr)
            IsVisualDirty = true;

        *visualPtr = colorDelta;
    }

    /// <summary>
    /// Repairs stale ByteCount when all properties are on run[0] and the string changed.
    /// </summary>
    private void FixUpSectionByteCounts(long byteCount)
    {
        // Only one shape is repaired: a single run starting at 0. Example: a run covering 20 bytes
        // under a 26-byte string becomes 26 bytes long.
        if (Runs.Count != 1) return;
        ref var run = ref Runs[0];
        if (run.ByteOffset == 0 && run.ByteCount != byteCount)
            run.ByteCount = (int)byteCount;
    }

    /// <summary>
    /// Fastest string update path: wraps fixed buffer directly as UTF-16 StringView.
    /// GCHandle allocation only happens when the string content actually changes.
    /// </summary>
    public unsafe void SetStringFixed(char* fixedPtr, int charLength, string str)
    {
        // Example: 5 chars give a 10-byte UTF-16 view. Clearing NativeStringVersionId keeps
        // SetStringView from seeing a leftover version on its next call.
        NativeStringVersionId = 0;
        var sv = new StringView(new View<byte>((byte*)fixedPtr, (long)charLength * 2), TextEncoding.Utf16);
        FixUpSectionByteCounts((int)sv.Bytes.Count);

        // An empty string clears the stored view, the codepoint count and the handle, but only
        // when something was stored before. Repeated empty calls mark nothing dirty.
        if (sv.IsEmpty)
        {
            if (!NativeString.IsEmpty)
            {
                SetDirty();
                NativeString = default;
                ContentCodepointCount = 0;
                if (StringObjectHandle.IsAllocated)
                {
                    StringObjectHandle.Free();
                    StringObjectHandle = default;
                }
            }
            return;
        }

        bool stringChanged;
        // The handle holds the string from the last call. Same reference means unchanged; equal
        // content in a new object only retargets the handle.
        if (StringObjectHandle.IsAllocated)
        {
            var currentStr = (string)StringObjectHandle.Target!;
            if (ReferenceEquals(currentStr, str))
            {
                stringChanged = false;
            }
            else if (currentStr == str)
            {
                // Reference changed but content is equal — rebind handle to new string object.
                StringObjectHandle.Target = str;
                stringChanged = false;
            }
            else
            {
                stringChanged = true;
            }
        }
        else
        {
            stringChanged = true;
        }

        // A new string marks the layout dirty, recounts codepoints and replaces the handle. The
        // handle keeps the string object alive between passes.
        if (stringChanged)
        {
            SetDirty();
            ContentCodepointCount = StringView.CountCodepoints(sv.Bytes, sv.Encoding);
            if (StringObjectHandle.IsAllocated)
                StringObjectHandle.Free();
            StringObjectHandle = System.Runtime.InteropServices.GCHandle.Alloc(str);
        }

        // The view is always replaced, even when the content is unchanged, because the same
        // content may now lie at a different address.
        NativeString = sv;
    }

    /// <summary>
    /// Fastest path when GCHandle is already allocated. Only updates the byte StringView
    /// (pointer + count); the GCHandle already keeps the string alive.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void RefreshStringPointer(char* fixedPtr, int charLength)
    {
        // Sets no dirty flag and recounts nothing, so it only suits a call where the content is
        // known to be unchanged.
        NativeString = new StringView(new View<byte>((byte*)fixedPtr, (long)charLength * 2), TextEncoding.Utf16);
    }

    /// <summary>
    /// The text, read outside a pass too: a managed string is read from its handle, as the view points where the
    /// string lay while the pass held it fixed, and a collection since may have moved it.
    /// </summary>
    public string ReadString() => StringObjectHandle.IsAllocated ? (string)StringObjectHandle.Target! : NativeString.ToString();

    public void SetStringView(StringView sv)
    {
        // Freeing the handle means a later SetStringFixed finds none and treats its string as
        // changed.
        if (StringObjectHandle.IsAllocated)
        {
            StringObjectHandle.Free();
            StringObjectHandle = default;
        }
        FixUpSectionByteCounts((int)sv.Bytes.Count);

        // Empty input marks the layout dirty only if a string was held or a version id was set.
        if (sv.IsEmpty)
        {
            if (!NativeString.IsEmpty || NativeStringVersionId != 0)
            {
                SetDirty();
                NativeString = default;
                ContentCodepointCount = 0;
                NativeStringContentHash = 0;
                NativeStringVersionId = 0;
            }
            return;
        }

        // Hashes the whole content on each call. A different byte count, encoding, hash or a set
        // version id marks the layout dirty.
        ulong contentHash = HashStringViewContent(sv);
        if (NativeString.Bytes.Count != sv.Bytes.Count ||
            NativeString.Encoding != sv.Encoding ||
            NativeStringContentHash != contentHash ||
            NativeStringVersionId != 0)
        {
            SetDirty();
            ContentCodepointCount = StringView.CountCodepoints(sv.Bytes, sv.Encoding);
            NativeStringContentHash = contentHash;
            NativeStringVersionId = 0;
        }

        NativeString = sv;
    }

    private static unsafe ulong HashStringViewContent(StringView sv)
    {
        unchecked
        {
            ulong hash = 14695981039346656037UL;
            // Encoding and length are folded in before the bytes, so identical bytes in another
            // encoding hash differently.
            hash = HashUInt64(hash, (byte)sv.Encoding);
            hash = HashUInt64(hash, (ulong)sv.Bytes.Count);

            byte* data = sv.Bytes.Ptr;
            for (long i = 0; i < sv.Bytes.Count; i++)
            {
                hash ^= data[i];
                hash *= 1099511628211UL;
            }
            return hash;
        }
    }

    private static ulong HashUInt64(ulong hash, ulong value)
    {
        unchecked
        {
            // Folds the 8 bytes of the value, lowest first, into the FNV-1a state.
            for (int i = 0; i < 8; i++)
            {
                hash ^= (byte)(value >> (8 * i));
                hash *= 1099511628211UL;
            }
            return hash;
        }
    }

    public void FinishBuilding()
    {
        Building = false;
        // Fewer or more runs, or a different number of layout deltas, than the last pass means the
        // layout changed even if every written slot matched.
        if (CurrentRunIndex != LastRunCount ||
            LayoutPropertyDeltas.Count != LastPropertyDeltasCount)
        {
            SetDirty();
        }
        if (VisualPropertyDeltas.Count != LastVisualPropertyDeltasCount)
        {
            SetVisualDirty();
        }

        // A layout change bumps Version, drops run slots past those written this pass, and
        // discards cached layouts. A visual-only change bumps VisualVersion and leaves outputs for
        // GetLayout to rebroadcast.
        if (IsDirty)
        {
            Version++;
            if (CurrentRunIndex < LastRunCount)
            {
                Runs.SetCount(CurrentRunIndex);
                RunVisualPropertyStateIndices.SetCount(CurrentRunIndex);
            }
            ClearAndDisposeOutputs();
        }
        if (IsVisualDirty)
        {
            VisualVersion++;
        }
    }

    /// <summary>
    /// Records a text run with the current layout and visual property states. Runs must not overlap:
    /// AddRun(0..20) followed by AddRun(20..30) is valid.
    /// </summary>
    /// <param name="byteOffset">Run start byte offset into the unified text buffer.</param>
    /// <param name="byteCount">Run length in bytes from byteOffset.</param>
    public unsafe void AddRun(int byteOffset, int byteCount)
    {
        // A run takes the index of the last delta written so far, so deltas written between AddRun
        // calls apply to the runs added after them.
        int stateIndex = GetStateIndex();
        int visualStateIndex = GetVisualStateIndex();

        // A slot beyond last pass's count is appended and always marks the layout dirty. An
        // existing slot is overwritten and marks it dirty only when offset, length or state index
        // differ.
        if (CurrentRunIndex >= Runs.Count)
        {
            Runs.Add(new RunInput { ByteCount = byteCount, ByteOffset = byteOffset, PropertyStateIndex = stateIndex });
            RunVisualPropertyStateIndices.Add(visualStateIndex);
            SetDirty();
        }
        else
        {
            ref var section = ref Runs[CurrentRunIndex];
            if (section.ByteCount != byteCount ||
                section.ByteOffset != byteOffset ||
                section.PropertyStateIndex != stateIndex)
            {
                section.ByteOffset = byteOffset;
                section.ByteCount = byteCount;
                section.PropertyStateIndex = stateIndex;
                SetDirty();
            }
            // A changed visual state index marks only the visuals dirty.
            ref int existingVisualStateIndex = ref RunVisualPropertyStateIndices[CurrentRunIndex];
            if (existingVisualStateIndex != visualStateIndex)
            {
                existingVisualStateIndex = visualStateIndex;
                SetVisualDirty();
            }
        }
        CurrentRunIndex++;
    }

    /// <summary>
    /// Lookup-or-produce path for cached LayoutedText outputs. Uses the entry whose
    /// Constraint matches, or takes a free or recycled entry and computes it.
    /// </summary>
    /// <param name="constraint">The MaxAdvance × CrossAxisLimit query. Repeated calls with the same
    /// constraint between dirty/visual-dirty events return the same cached pointer.</param>
    /// <returns>Pointer to the cached LayoutedText.</returns>
    /// <remarks>
    /// A matching entry is recomputed when <c>Version</c> changed or when it is incomplete and the
    /// cross-axis limit reaches beyond what was laid out so far; visual attributes are re-broadcast
    /// when <c>VisualVersion</c> changed.
    /// </remarks>
    public unsafe LayoutedText* GetLayout(LayoutConstraint constraint)
    {
        // Linear search by constraint. Ignoring entries whose MaxAdvance was set to NaN depends on
        // the constraint's equality check.
        var enumerator = Outputs.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var entry = (ConstraintOutputEntry*)enumerator.Current;
            if (entry->Constraint == constraint)
            {
                // A CrossAxisLimit of 0 or less counts as unlimited. Example: limit 0 on an
                // incomplete output always asks for more. Limit 300 asks only while less than 300
                // has been laid out.
                bool needsMoreContent = !entry->Output->IsComplete &&
                    (constraint.CrossAxisLimit > 0 ? constraint.CrossAxisLimit : float.MaxValue) > entry->Output->LastPumpedCrossAxis;
                // A layout version change recomputes fully and marks the visuals current. A
                // recompute resets ReuseRanking; a plain cache hit raises it.
                if (Version != entry->Version)
                {
                    entry->Output->Compute(ref this, constraint);
                    entry->Version = Version;
                    entry->VisualVersion = VisualVersion;
                    entry->ReuseRanking = 0;
                }
                else if (needsMoreContent)
                {
                    entry->Output->Compute(ref this, constraint);
                    if (VisualVersion != entry->VisualVersion)
                        entry->Output->BroadcastVisualAttributes(ref this);
                    entry->VisualVersion = VisualVersion;
                    entry->ReuseRanking = 0;
                }
                else if (VisualVersion != entry->VisualVersion)
                {
                    entry->Output->BroadcastVisualAttributes(ref this);
                    entry->VisualVersion = VisualVersion;
                }
                else
                {
                    entry->ReuseRanking++;
                }
                entry->WasUsedLastFrame = true;
                return entry->Output;
            }
        }
        // On a miss, an entry is taken and its summary values cleared before Compute fills it.
        var newEntry = GetNewInitializedOutputEntry();
        newEntry->Output->YMax = 0;
        newEntry->Output->XMin = 0;
        newEntry->Output->MaxLineWidth = 0;
        newEntry->Output->WrapCount = 0;
        newEntry->Constraint = constraint;
        newEntry->Version = Version;
        newEntry->VisualVersion = VisualVersion;
        newEntry->Output->Compute(ref this, constraint);
        return newEntry->Output;
    }

    private unsafe ConstraintOutputEntry* GetNewInitializedOutputEntry()
    {
        var enumerator = Outputs.GetEnumerator();
        while(enumerator.MoveNext())
        {
            var curOutput = (ConstraintOutputEntry*)enumerator.Current;
            // Entries that ClearAndDisposeOutputs marked with a NaN MaxAdvance are reused first,
            // with their lists emptied but their memory kept.
            if (float.IsNaN(curOutput->Constraint.MaxAdvance))
            {
                curOutput->Output->AllLayoutedGlyphs.Reset();
                curOutput->Output->AllLines.Reset();
                curOutput->Output->AllRuns.Reset();
                curOutput->Output->GlyphSources.Reset();
                curOutput->Output->Bands.Reset();
                curOutput->Output->RunLayoutProperties.Reset();
                curOutput->Output->RunVisualProperties.Reset();
                return curOutput;
            }
        }

        // With two entries present, the one with the lowest ReuseRanking is overwritten, the first
        // on a tie. Example: rankings [5, 2] recycle index 1. New entries are only appended below
        // two, so at most two layouts are cached.
        if (Outputs.Count >= 2)
        {
            int bestIndex = 0;
            uint maxReuseRanking = uint.MaxValue;
            for (int i = 0; i < Outputs.Count; i++)
            {
                uint ranking = Outputs[i].ReuseRanking;
                if (ranking < maxReuseRanking)
                {
                    bestIndex = i;
                    maxReuseRanking = ranking;
                }
            }

            var recycledEntry = Outputs.GetPtr(bestIndex);
            recycledEntry->Output->AllLayoutedGlyphs.Reset();
            recycledEntry->Output->AllLines.Reset();
            recycledEntry->Output->AllRuns.Reset();
            recycledEntry->Output->GlyphSources.Reset();
            recycledEntry->Output->Bands.Reset();
            recycledEntry->Output->RunLayoutProperties.Reset();
            recycledEntry->Output->RunVisualProperties.Reset();
            return recycledEntry;
        }

        // A new entry gets a zeroed LayoutedText from the allocation context and empty lists.
        var newEntry = Outputs.AddZeroed();
        newEntry->Output = AllocationContext.AllocZeroed<LayoutedText>();
        newEntry->Output->AllLayoutedGlyphs = ArenaList<LayoutedGlyph>.Create(AllocationContext, 0);
        newEntry->Output->AllLines = ArenaList<VisualLine>.Create(AllocationContext, 0);
        newEntry->Output->AllRuns = ArenaList<LayoutedRun>.Create(AllocationContext, 0);
        newEntry->Output->GlyphSources = ArenaList<GlyphSource>.Create(AllocationContext, 0);
        newEntry->Output->Bands = ArenaList<Band>.Create(AllocationContext, 0);
        newEntry->Output->RunLayoutProperties = ArenaList<GlyphLayoutProperties>.Create(AllocationContext, 0);
        newEntry->Output->RunVisualProperties = ArenaList<GlyphVisualProperties>.Create(AllocationContext, 0);
        return newEntry;
    }
    //--------------------------- Internal Helpers ---------------------------//

    /// <summary>
    /// Index of the last layout property delta written so far, used as the state index of the run being added.
    /// </summary>
    private int GetStateIndex()
    {
        // Returns 0 when no delta exists yet. Example: after the 22-delta base block it returns
        // 21.
        return PgMath.Max(0, (int)LayoutPropertyDeltas.Count - 1);
    }

    private int GetVisualStateIndex()
    {
        // Same rule for visual deltas: 0 when none exist, otherwise the index of the last one.
        if (VisualPropertyDeltas.Count <= 0)
            return 0;
        return (int)VisualPropertyDeltas.Count - 1;
    }

    public unsafe void Dispose()
    {
        // Frees every cached output's lists and its LayoutedText before releasing the struct's own
        // lists and string handle.
        IsDisposed = true;
        var enumerator = Outputs.GetEnumerator();
        while(enumerator.MoveNext())
        {
            var output = (ConstraintOutputEntry*)enumerator.Current;
            output->Output->AllLines.Dispose();
            output->Output->AllLayoutedGlyphs.Dispose();
            output->Output->AllRuns.Dispose();
            output->Output->GlyphSources.Dispose();
            output->Output->Bands.Dispose();
            output->Output->RunLayoutProperties.Dispose();
            output->Output->RunVisualProperties.Dispose();
            AllocationContext.Free(output->Output);
        }
        BrokenLayout.AllLines.Dispose();
        BrokenLayout.AllLayoutedGlyphs.Dispose();
        BrokenLayout.GlyphSources.Dispose();
        BrokenLayout.AllRuns.Dispose();
        BrokenLayout.Bands.Dispose();
        ShapedPrev.Dispose();
        ShapeScratch.Dispose();
        RunShapeTable.Dispose();
        RunShapeTablePrev.Dispose();
        BidiTypeScratch.Dispose();
        BidiIntScratch.Dispose();
        Outputs.Dispose();
        LayoutPropertyDeltas.Dispose();
        VisualPropertyDeltas.Dispose();
        RunVisualPropertyStateIndices.Dispose();
        Runs.Dispose();
        Shaped.Dispose();
        NativeString = default;
        if (StringObjectHandle.IsAllocated)
            StringObjectHandle.Free();
    }

    private unsafe void ClearAndDisposeOutputs()
    {
        // Keeps up to two entries' memory and frees the rest. The entry with the highest
        // ReuseRanking is moved to slot 0, the first on a tie. Example: rankings [1, 7] swap the
        // two. When all rankings are 0, nothing moves.
        long retainCount = PgMath.Min(2, Outputs.Count);
        if (retainCount > 0)
        {
            int bestIndex = 0;
            uint maxReuseRanking = 0;
            for (int i = 0; i < Outputs.Count; i++)
            {
                uint ranking = Outputs[i].ReuseRanking;
                if (ranking > maxReuseRanking)
                {
                    bestIndex = i;
                    maxReuseRanking = ranking;
                }
            }
            if (bestIndex > 0)
            {
                var temp = Outputs[0];
                Outputs[0] = Outputs[bestIndex];
                Outputs[bestIndex] = temp;
            }
        }
        for (int i = 0; i < retainCount; i++)
        {
            // NaN in MaxAdvance marks a kept entry as free, so GetNewInitializedOutputEntry takes
            // it before appending.
            Outputs[i].Constraint.MaxAdvance = float.NaN;
        }
        for (long i = retainCount; i < Outputs.Count; i++)
        {
            var output = Outputs.GetPtr(i);
            output->Output->AllLines.Dispose();
            output->Output->AllLayoutedGlyphs.Dispose();
            output->Output->AllRuns.Dispose();
            output->Output->GlyphSources.Dispose();
            output->Output->Bands.Dispose();
            output->Output->RunLayoutProperties.Dispose();
            output->Output->RunVisualProperties.Dispose();
            AllocationContext.Free(output->Output);
        }
        Outputs.SetCount(retainCount);
    }
}
