using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.PlatformLayer.Optional.Text
{
    /// <summary>
    /// A high-performance zero-dependency native parser for OpenType/TrueType fonts.
    /// Directly interprets the binary structure of .ttf/.otf files.
    /// </summary>
    public unsafe partial class NativeFontFile
    {
        public View<byte> Bytes; // Raw file data
        public byte* Ptr;        // Start of the raw file data
        
        // SFNT table offsets (read in place, zero allocations)
        public int maxp = -1;
        public int head = -1;
        public int name = -1;
        public int cmap = -1;
        public int kern = -1;
        // Geometry tables
        public int loca = -1;
        public int glyf = -1;
        public int hmtx = -1;
        public int hhea = -1;

        // OpenType layout tables
        public int gsub = -1;
        public int gpos = -1;
        public int os2 = -1;

        public NativeFontFile(View<byte> bytes)
        {
            Bytes = bytes;
            Ptr = bytes.Ptr;
            if (bytes.Count < 16) return;

            // Check for collections or standard OTF 'OTTO'
            uint sig = ReadUInt(Ptr);
            ushort numTables = 0;
            uint offset = 0;

            if (sig == 0x74746366) { // 'ttcf'
                // Load first font of collection
                ushort numFonts = ReadUShort(Ptr + 4);
                uint offsetTableOffset = ReadUInt(Ptr + 12);
                if ((long)offsetTableOffset + 12 > Bytes.Count) return;
                offset = offsetTableOffset; 
                // Dereference first font directory
                byte* subPtr = Ptr + offsetTableOffset;
                sig = ReadUInt(subPtr);
                numTables = ReadUShort(subPtr + 4);
                offset += 12;
            } else {
                numTables = ReadUShort(Ptr + 4);
                offset = 12;
            }

            Version = (SFNTVersion)sig;

            // Parse Tables
            for (int i = 0; i < numTables; i++) {
                if ((long)offset + (long)(i + 1) * 16 > Bytes.Count) break;
                byte* rec = Ptr + offset + i * 16;
                uint tag = ReadTag(rec);
                uint tableOffset = ReadUInt(rec + 8);
                if (tableOffset >= Bytes.Count) continue;

                switch (tag) {
                    case 0x6D617870: maxp = (int)tableOffset; break; // 'maxp'
                    case 0x68656164: head = (int)tableOffset; break; // 'head'
                    case 0x6E616D65: name = (int)tableOffset; break; // 'name'
                    case 0x636D6170: cmap = (int)tableOffset; break; // 'cmap'
                    case 0x6B65726E: kern = (int)tableOffset; break; // 'kern'
                    case 0x6C6F6361: loca = (int)tableOffset; break; // 'loca'
                    case 0x676C7966: glyf = (int)tableOffset; break; // 'glyf'
                    case 0x686D7478: hmtx = (int)tableOffset; break; // 'hmtx'
                    case 0x68686561: hhea = (int)tableOffset; break; // 'hhea'
                    case 0x47535542: gsub = (int)tableOffset; break; // 'GSUB'
                    case 0x47504F53: gpos = (int)tableOffset; break; // 'GPOS'
                    case 0x4F532F32: os2 = (int)tableOffset; break;  // 'OS/2'
                }
            }
        }

        /// <summary>Returns the number of glyphs in the font from the 'maxp' table, or 1 if unavailable.</summary>
        public int GetNumberOfGlyphs()
        {
            if (maxp >= 0)
            {
                int n = ReadUShort(Ptr + maxp + 4);
                return n < 1 ? 1 : n;
            }
            return 1;
        }

        // --- SFNT Font Properties ---
        public SFNTVersion Version;

        /// <summary>Reads the human readable font family name from the 'name' table.</summary>
        public unsafe string GetName()
        {
            if (name >= 0) {
                byte* p = Ptr + name;
                ushort format = ReadUShort(p);
                ushort nameCount = ReadUShort(p + 2);
                ushort stringOffset = ReadUShort(p + 4);
                byte* recP = p + 6;
                for (int i=0; i<nameCount; i++) {
                    byte* rec = recP + i * 12;
                    ushort platformID = ReadUShort(rec);
                    ushort encodingID = ReadUShort(rec + 2);
                    ushort languageID = ReadUShort(rec + 4);
                    ushort nameID = ReadUShort(rec + 6);
                    ushort length = ReadUShort(rec + 8);
                    ushort offset = ReadUShort(rec + 10);
                    
                    // 1 = Font Family Name, prioritize Windows (3) encodings
                    if (nameID == 1 && platformID == 3) {
                        byte* strPtr = p + stringOffset + offset;
                        char[] chars = new char[length / 2];
                        for (int c=0; c<chars.Length; c++) {
                            chars[c] = (char)ReadUShort(strPtr + c * 2);
                        }
                        return new string(chars);
                    }
                }
            }
            return "Unknown Font";
        }

        /// <summary>Extract ascent/descent scaling mapped to 'hhea'. Returns PgFontVerticalMetrics directly.</summary>
        public unsafe PgFontVerticalMetrics GetVMetrics(float pxSize)
        {
            if (hhea >= 0) {
                byte* p = Ptr + hhea;
                short asc = ReadShort(p + 4);
                short desc = ReadShort(p + 6);
                short gap = ReadShort(p + 8);
                return new PgFontVerticalMetrics { 
                    Scale = 1.0f, // No scaling, leave to font face
                    AscentPx = (float)asc, 
                    DescentPx = (float)desc, 
                    LineGapPx = (float)gap 
                };
            }
            return new PgFontVerticalMetrics { Scale = 1.0f, AscentPx = 800f, DescentPx = -200f, LineGapPx = 0f };
        }

        /// <summary>Returns the x-height of the font in unscaled font units.</summary>
        public unsafe int GetXHeight()
        {
            // 1) Authoritative: OS/2 sxHeight (version >= 2), read directly from the table.
            if (os2 >= 0) {
                byte* p = Ptr + os2;
                ushort version = ReadUShort(p);                 // table version
                if (version >= 2) {
                    short sxHeight = ReadShort(p + 86);
                    if (sxHeight > 0) return sxHeight;
                }
            }

            // 2) Fallback: measure 'x' via cmap + glyf bbox. This kicks in for fonts that omit
            //    sxHeight.
            if (TryGetNominalGlyph((int)'x', out uint xGlyph) && xGlyph != 0) {
                if (TryGetGlyphExtents(xGlyph, out NativeFontFile.NativeGlyphExtents ext)) {
                    int xh = (int)ext.YBearing; // yMax above baseline = x-height for flat-topped 'x'
                    if (xh > 0) return xh;
                }
            }

            return 0;
        }

        /// <summary>Retrieves horizontal kerning advance in font units between two glyphs, if a kern table exists.</summary>
        public unsafe int GetKerning(uint left, uint right)
        {
            if (kern < 0) return 0;
            byte* p = Ptr + kern;
            uint version = ReadUInt(p);
            if (version == 0x00010000) { // Apple style kern table (version 1.0)
                uint nTables = ReadUInt(p + 4);
                uint offset = 8;
                for (int i=0; i<nTables; i++) {
                    byte* sub = p + offset;
                    uint length = ReadUInt(sub);
                    ushort coverage = ReadUShort(sub + 4);
                    
                    bool isHorizontal = (coverage & 0x8000) == 0;
                    bool isKerningFormat = (coverage & 0xFF) == 0;
                    if (isHorizontal && isKerningFormat) {
                        ushort nPairs = ReadUShort(sub + 8);
                        byte* pairP = sub + 16;
                        // Binary search format 0 pair array
                        int low = 0, high = nPairs - 1;
                        uint key = (left << 16) | right;
                        while (low <= high) {
                            int mid = (low + high) / 2;
                            byte* rec = pairP + mid * 6;
                            uint pairKey = ReadUInt(rec);
                            if (pairKey < key) low = mid + 1;
                            else if (pairKey > key) high = mid - 1;
                            else return ReadShort(rec + 4);
                        }
                    }
                    offset += length;
                }
            } else {
                // Microsoft style kern table (version 0)
                ushort nTables = ReadUShort(p + 2);
                uint offset = 4;
                for (int i=0; i<nTables; i++) {
                    byte* sub = p + offset;
                    ushort version2 = ReadUShort(sub);
                    ushort length = ReadUShort(sub + 2);
                    ushort coverage = ReadUShort(sub + 4);
                    if ((coverage & 0x0001) != 0 && (coverage >> 8) == 0) { // horizontal & kerning
                        ushort nPairs = ReadUShort(sub + 6);
                        byte* pairP = sub + 14;
                        int low = 0, high = nPairs - 1;
                        uint key = (left << 16) | right;
                        while (low <= high) {
                            int mid = (low + high) / 2;
                            byte* rec = pairP + mid * 6;
                            uint pairKey = ReadUInt(rec);
                            if (pairKey < key) low = mid + 1;
                            else if (pairKey > key) high = mid - 1;
                            else return ReadShort(rec + 4);
                        }
                    }
                    offset += length;
                }
            }
            return 0;
        }


        // ---- LayoutBackend primitives ----

        /// <summary>
        /// Maps a Unicode codepoint to its nominal glyph index through the best available
        /// 'cmap' subtable (format 12 preferred over format 4). Returns false if unmapped.
        /// </summary>
        public unsafe bool TryGetNominalGlyph(int codepoint, out uint glyphIndex)
        {
            glyphIndex = 0;
            if (cmap < 0) return false;

            byte* cmapPtr = Ptr + cmap;
            ushort numSubtables = ReadUShort(cmapPtr + 2);
            byte* records = cmapPtr + 4;

            // Pick the highest-ranked encoding record.
            uint bestOffset = 0;
            int bestScore = -1;
            for (int i = 0; i < numSubtables; i++)
            {
                byte* rec = records + i * 8;
                ushort platformId = ReadUShort(rec);
                ushort encodingId = ReadUShort(rec + 2);
                uint subtableOffset = ReadUInt(rec + 4);
                ushort subtableFormat = ReadUShort(cmapPtr + subtableOffset);

                int score = -1;
                if (platformId == 3 && encodingId == 10 && subtableFormat == 12) score = 100;
                else if (platformId == 0 && encodingId == 4 && subtableFormat == 12) score = 90;
                else if (platformId == 3 && encodingId == 1 && subtableFormat == 4) score = 80;
                else if (platformId == 0 && encodingId == 3 && subtableFormat == 4) score = 70;
                else if (platformId == 0 && subtableFormat == 12) score = 60;
                else if (platformId == 3 && subtableFormat == 4) score = 50;
                else if (platformId == 0 && subtableFormat == 4) score = 40;

                if (score > bestScore)
                {
                    bestOffset = subtableOffset;
                    bestScore = score;
                }
            }
            if (bestOffset == 0) return false;

            byte* sub = cmapPtr + bestOffset;
            ushort format = ReadUShort(sub);
            if (format == 4)
            {
                // Format 4: segment mapping to delta values. Binary search on endCode.
                ushort segCountX2 = ReadUShort(sub + 6);
                ushort segCount = (ushort)(segCountX2 / 2);
                byte* endCodes = sub + 14;
                byte* startCodes = endCodes + segCountX2 + 2; // skip reservedPad
                byte* idDeltas = startCodes + segCountX2;
                byte* idRangeOffsets = idDeltas + segCountX2;

                int lo = 0, hi = segCount - 1;
                int segment = -1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    if (ReadUShort(endCodes + mid * 2) >= codepoint)
                    {
                        if (ReadUShort(startCodes + mid * 2) <= codepoint) { segment = mid; break; }
                        hi = mid - 1;
                    }
                    else lo = mid + 1;
                }

                if (segment != -1)
                {
                    ushort startCode = ReadUShort(startCodes + segment * 2);
                    short idDelta = ReadShort(idDeltas + segment * 2);
                    ushort idRangeOffset = ReadUShort(idRangeOffsets + segment * 2);
                    if (idRangeOffset == 0)
                    {
                        glyphIndex = (ushort)((codepoint + idDelta) & 0xFFFF);
                    }
                    else
                    {
                        byte* glyphPtr = idRangeOffsets + segment * 2 + idRangeOffset + (codepoint - startCode) * 2;
                        glyphIndex = ReadUShort(glyphPtr);
                        if (glyphIndex != 0)
                            glyphIndex = (ushort)((glyphIndex + idDelta) & 0xFFFF);
                    }
                    return glyphIndex != 0;
                }
            }
            else if (format == 12)
            {
                // Format 12: segmented coverage of sequential map groups. Binary search.
                uint numGroups = ReadUInt(sub + 12);
                byte* groups = sub + 16;
                int lo = 0, hi = (int)numGroups - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    byte* group = groups + mid * 12;
                    uint startChar = ReadUInt(group);
                    uint endChar = ReadUInt(group + 4);
                    if (codepoint >= startChar && codepoint <= endChar)
                    {
                        uint startGlyph = ReadUInt(group + 8);
                        glyphIndex = startGlyph + (uint)(codepoint - startChar);
                        return true;
                    }
                    if (codepoint < startChar) hi = mid - 1; else lo = mid + 1;
                }
            }
            return false;
        }

        /// <summary>Returns the horizontal advance of a glyph in font units from the 'hmtx' table.</summary>
        public unsafe int GetHorizontalGlyphAdvance(uint glyphIndex)
        {
            if (hmtx < 0 || hhea < 0) return 0;
            ushort numberOfHMetrics = ReadUShort(Ptr + hhea + 34);
            byte* hmtxPtr = Ptr + hmtx;
            if (glyphIndex < numberOfHMetrics)
                return ReadUShort(hmtxPtr + glyphIndex * 4);
            // Glyphs past the metrics array share the last advance.
            return ReadUShort(hmtxPtr + (numberOfHMetrics - 1) * 4);
        }

        /// <summary>Reads a glyph's bounding box from 'glyf' and its left side bearing from 'hmtx'.</summary>
        public unsafe bool TryGetGlyphExtents(uint glyphIndex, out NativeFontFile.NativeGlyphExtents extents)
        {
            extents = default(NativeFontFile.NativeGlyphExtents);
            if (glyf < 0 || loca < 0 || head < 0 || maxp < 0) return false;

            short indexToLocFormat = ReadShort(Ptr + head + 50); // 0 = short format, 1 = long format
            byte* locaPtr = Ptr + loca;
            uint glyphOffset;
            uint nextGlyphOffset;
            if (indexToLocFormat == 0) {
                glyphOffset = ReadUShort(locaPtr + glyphIndex * 2) * 2u;
                nextGlyphOffset = ReadUShort(locaPtr + (glyphIndex + 1) * 2) * 2u;
            } else {
                glyphOffset = ReadUInt(locaPtr + glyphIndex * 4);
                nextGlyphOffset = ReadUInt(locaPtr + (glyphIndex + 1) * 4);
            }
            if (glyphOffset == nextGlyphOffset) return false; // Empty glyph

            byte* glyfData = Ptr + glyf + glyphOffset;
            short xMin = ReadShort(glyfData + 2);
            short yMin = ReadShort(glyfData + 4);
            short xMax = ReadShort(glyfData + 6);
            short yMax = ReadShort(glyfData + 8);

            int leftSideBearing = 0;
            if (hmtx >= 0 && hhea >= 0) {
                ushort numberOfHMetrics = ReadUShort(Ptr + hhea + 34);
                byte* hmtxPtr = Ptr + hmtx;
                if (glyphIndex < numberOfHMetrics) {
                    leftSideBearing = ReadShort(hmtxPtr + glyphIndex * 4 + 2);
                } else if (glyphIndex < GetNumberOfGlyphs()) {
                    // Trailing leftSideBearings array for glyphs without their own metrics.
                    leftSideBearing = ReadShort(hmtxPtr + numberOfHMetrics * 4 + (glyphIndex - numberOfHMetrics) * 2);
                }
            }

            extents.XBearing = leftSideBearing;
            extents.YBearing = yMax;
            extents.Width = xMax - xMin;
            extents.Height = yMax - yMin;
            return true;
        }

        /// <summary>Returns unitsPerEm from the 'head' table, or 1000 if unavailable.</summary>
        public unsafe ushort GetUnitsPerEm()
        {
            if (head < 0) return 1000;
            byte* p = Ptr + head;
            return (ushort)((p[18] << 8) | p[19]);
        }

        /// <summary>Returns the nominal glyph index for a codepoint, or 0 (.notdef) if unmapped.</summary>
        public int GetFontGlyphIndexByCodepoint(Codepoint codepoint)
        {
            if (TryGetNominalGlyph((int)codepoint, out uint glyphIndex))
                return (int)glyphIndex;
            return 0;
        }

        private unsafe int GsubCoverageIndex(byte* coveragePtr, uint glyphIndex)
        {
            ushort format = ReadUShort(coveragePtr);
            if (format == 1)
            {
                // Coverage format 1: sorted glyph array. Binary search.
                ushort glyphCount = ReadUShort(coveragePtr + 2);
                byte* arr = coveragePtr + 4;
                int lo = 0, hi = glyphCount - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    ushort g = ReadUShort(arr + mid * 2);
                    if (g == glyphIndex) return mid;
                    if (g < glyphIndex) lo = mid + 1; else hi = mid - 1;
                }
                return -1;
            }
            if (format == 2)
            {
                // Coverage format 2: glyph ranges with starting coverage index.
                // Subranges are sorted by StartGlyphID. Binary search.
                ushort rangeCount = ReadUShort(coveragePtr + 2);
                byte* ranges = coveragePtr + 4;
                int lo = 0, hi = rangeCount - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    byte* r = ranges + mid * 6;
                    ushort startG = ReadUShort(r);
                    ushort endG   = ReadUShort(r + 2);
                    if (glyphIndex < startG) hi = mid - 1;
                    else if (glyphIndex > endG) lo = mid + 1;
                    else return ReadUShort(r + 4) + ((int)glyphIndex - startG);
                }
                return -1;
            }
            return -1;
        }

        // GPOS ValueFormat flags.
        private const ushort ValueFormatXPlacement = 0x0001;
        private const ushort ValueFormatYPlacement = 0x0002;
        private const ushort ValueFormatXAdvance   = 0x0004;
        private const ushort ValueFormatYAdvance   = 0x0008;

        // GPOS value-record size: each set bit in valueFormat contributes 2 bytes.
        // Used to size the PairValueRecords in PairPos subtables.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GposValueRecordSizeBytes(ushort valueFormat)
        {
            int n = 0;
            ushort f = valueFormat;
            while (f != 0) { n += f & 1; f >>= 1; }
            return n * 2;
        }

        // Resolve a pair-adjustment (positioning lookup type 2) subtable against a
        // glyph-index pair. Returns XAdvance delta in font units, or 0 if no match.
        private unsafe int GposPairAdjustmentSubtable(byte* subPtr, uint left, uint right)
        {
            ushort posFormat = ReadUShort(subPtr);

            ushort coverageOffset = ReadUShort(subPtr + 2);
            ushort vf1            = ReadUShort(subPtr + 4);
            ushort vf2            = ReadUShort(subPtr + 6);

            // Coverage gate (shared by both formats): `left` must be in the
            // coverage table, mapped to a 0-based coverage index. Skips this
            // subtable entirely if `left` isn't a covered first glyph.
            int coverageIdx = GsubCoverageIndex(subPtr + coverageOffset, left);
            if (coverageIdx < 0) return 0;

            int vf1Bytes = GposValueRecordSizeBytes(vf1);
            int vf2Bytes = GposValueRecordSizeBytes(vf2);

            // XAdvance, if present, follows XPlacement and YPlacement in the first
            // glyph's ValueRecord. Byte offset within the record: 2 per preceding bit.
            int xAdvanceOffset = -1;
            if ((vf1 & ValueFormatXAdvance) != 0)
            {
                int o = 0;
                if ((vf1 & ValueFormatXPlacement) != 0) o += 2;
                if ((vf1 & ValueFormatYPlacement) != 0) o += 2;
                xAdvanceOffset = o;
            }

            if (posFormat == 1)
            {
                // Format 1, individual glyph pairs:
                // PairSetCount(2) + PairSetOffsets[PairSetCount]. Each pair set is a
                // sorted array of PairValueRecords: SecondGlyph(2) + Value1(vf1Bytes)
                // + Value2(vf2Bytes). Look up: PairSetOffsets[coverageIdx] → binary
                // search SecondGlyphId == right.
                ushort pairSetCount = ReadUShort(subPtr + 8);
                if (coverageIdx >= pairSetCount) return 0;

                ushort pairSetOffset = ReadUShort(subPtr + 10 + coverageIdx * 2);
                byte*  pairSetPtr    = subPtr + pairSetOffset;

                ushort pairValueCount = ReadUShort(pairSetPtr);
                int recSize = 2 + vf1Bytes + vf2Bytes;
                byte* recsP = pairSetPtr + 2;

                int lo = 0, hi = pairValueCount - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    byte* rec   = recsP + mid * recSize;
                    ushort second = ReadUShort(rec);
                    if (second == right)
                        return xAdvanceOffset < 0 ? 0 : ReadShort(rec + 2 + xAdvanceOffset);
                    if (second < right) lo = mid + 1; else hi = mid - 1;
                }
                return 0;
            }

            if (posFormat == 2)
            {
                // Format 2, Class-2 pair matrix: each (Class1, Class2) entry holds
                // a PairValueRecord directly — no inner binary search needed. Class
                // of `left` = ClassDef1.GetClass(left); same for `right` with ClassDef2.
                ushort classDef1Offset = ReadUShort(subPtr + 8);
                ushort classDef2Offset = ReadUShort(subPtr + 10);
                ushort class1Count     = ReadUShort(subPtr + 12);
                ushort class2Count     = ReadUShort(subPtr + 14);

                int class1 = GposClassDefLookup(subPtr + classDef1Offset, left);
                int class2 = GposClassDefLookup(subPtr + classDef2Offset, right);
                if (class1 < 0 || class1 >= class1Count) return 0;
                if (class2 < 0 || class2 >= class2Count) return 0;

                int recSize     = vf1Bytes + vf2Bytes;
                int classRowSize = class2Count * recSize;
                byte* rec = subPtr + 16 + class1 * classRowSize + class2 * recSize;

                return xAdvanceOffset < 0 ? 0 : ReadShort(rec + xAdvanceOffset);
            }

            return 0;
        }

        // Look up the class of a glyph in a ClassDef table. Returns 0 (the
        // implicit default class) for any glyph that isn't covered.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe int GposClassDefLookup(byte* classDefPtr, uint glyphIndex)
        {
            ushort format = ReadUShort(classDefPtr);
            if (format == 1)
            {
                // Format 1: StartGlyphID / GlyphCount / ClassValueArray[GlyphCount].
                ushort start = ReadUShort(classDefPtr + 2);
                ushort count = ReadUShort(classDefPtr + 4);
                if (glyphIndex < start || glyphIndex >= start + (uint)count) return 0;
                return ReadUShort(classDefPtr + 6 + (int)((glyphIndex - start) * 2));
            }
            if (format == 2)
            {
                // Format 2: ClassRangeCount / ClassRangeRecords[count] of
                // (StartGlyphID, EndGlyphID, Class). Sorted by StartGlyphID. Binary search.
                ushort rangeCount = ReadUShort(classDefPtr + 2);
                byte* ranges = classDefPtr + 4;
                int lo = 0, hi = rangeCount - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    byte* r = ranges + mid * 6;
                    ushort startG = ReadUShort(r);
                    ushort endG   = ReadUShort(r + 2);
                    if (glyphIndex < startG) hi = mid - 1;
                    else if (glyphIndex > endG) lo = mid + 1;
                    else return ReadUShort(r + 4);
                }
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Look up horizontal pair advance adjustment between glyph indices `left` and
        /// `right`, using only the GPOS table. Returns font-unit X-advance delta (negative
        /// for tighter kerning). Honors script + language system selection, falling back
        /// to 'DFLT' and the default language system. Returns 0 if no GPOS table is present
        /// or no pair adjustment applies.
        /// </summary>
        public unsafe int GposGetKerning(uint scriptTag, uint langTag, uint left, uint right)
        {
            if (gpos < 0) return 0;
            byte* gposRoot = Ptr + gpos;

            // GPOS header (v1.0): +4 ScriptList offset, +6 FeatureList offset, +8 LookupList offset.
            ushort scriptOff = ReadUShort(gposRoot + 4);
            ushort featureOff = ReadUShort(gposRoot + 6);
            ushort lookupOff = ReadUShort(gposRoot + 8);
            if (scriptOff == 0 || featureOff == 0 || lookupOff == 0) return 0;

            // ---- ScriptList: same shape as GSUB. script → langSys → featureIndices. ----
            // Script table offsets are relative to the ScriptList.
            byte* scriptList = gposRoot + scriptOff;
            ushort scriptCount = ReadUShort(scriptList);
            ushort scriptOffsetInRoot = 0;
            ushort defaultOffsetInRoot = 0;
            for (int i = 0; i < scriptCount; i++)
            {
                byte* rec = scriptList + 2 + i * 6;
                uint tag = ReadTag(rec);
                ushort off = ReadUShort(rec + 4);
                if (tag == scriptTag) { scriptOffsetInRoot = off; break; }
                if (tag == 0x44464C54 /* 'DFLT' */) defaultOffsetInRoot = off;
            }
            if (scriptOffsetInRoot == 0) scriptOffsetInRoot = defaultOffsetInRoot;
            if (scriptOffsetInRoot == 0) return 0;

            byte* scriptTable = scriptList + scriptOffsetInRoot;
            ushort langSysOffsetInScript = ReadUShort(scriptTable);
            ushort langCount = ReadUShort(scriptTable + 2);
            ushort chosenLangSysOffset = langSysOffsetInScript;
            if (langTag != 0)
            {
                for (int i = 0; i < langCount; i++)
                {
                    byte* rec = scriptTable + 4 + i * 6;
                    if (ReadTag(rec) == langTag) { chosenLangSysOffset = ReadUShort(rec + 4); break; }
                }
            }
            if (chosenLangSysOffset == 0) return 0;

            byte* langSysPtr = scriptTable + chosenLangSysOffset;
            ushort featureIndexCount = ReadUShort(langSysPtr + 4);
            byte* featureIndicesPtr = langSysPtr + 6;

            // ---- FeatureList: find 'kern' tag(s) among queried lang features. ----
            byte* featureList = gposRoot + featureOff;
            ushort featureCount = ReadUShort(featureList);
            byte* lookupList    = gposRoot + lookupOff;
            ushort lookupCount  = ReadUShort(lookupList);

            int totalKern = 0;
            for (int idx = 0; idx < featureIndexCount; idx++)
            {
                ushort fi = ReadUShort(featureIndicesPtr + idx * 2);
                if (fi >= featureCount) continue;
                byte* featureRec = featureList + 2 + fi * 6;
                uint featureTag = ReadTag(featureRec);
                if (featureTag != 0x6B65726E /* 'kern' */) continue;

                // Feature table → FeatureParams(2) + LookupIndexCount(2) + LookupIndexArray[N].
                ushort featureTableOff = ReadUShort(featureRec + 4);
                byte*  featureTable    = featureList + featureTableOff;
                ushort lookupIndexCount = ReadUShort(featureTable + 2);
                byte* lookupIndices = featureTable + 4;

                for (int li = 0; li < lookupIndexCount; li++)
                {
                    ushort lookupIdx = ReadUShort(lookupIndices + li * 2);
                    if (lookupIdx >= lookupCount) continue;

                    byte*  lookupOffPtr = lookupList + 2 + lookupIdx * 2;
                    byte*  lookup       = lookupList + ReadUShort(lookupOffPtr);
                    // lookup: Type(2) + Flag(2) + SubTableCount(2) + SubTableOffset[]
                    ushort lookupType = ReadUShort(lookup);
                    if (lookupType != 2) continue; // Only PairPos

                    ushort subTableCount = ReadUShort(lookup + 4);
                    byte* subTableOffsetsP = lookup + 6;

                    for (int si = 0; si < subTableCount; si++)
                    {
                        ushort subOff = ReadUShort(subTableOffsetsP + si * 2);
                        int adjust = GposPairAdjustmentSubtable(lookup + subOff, left, right);
                        if (adjust != 0) { totalKern += adjust; break; }
                    }
                }
            }
            return totalKern;
        }

        #region Binary Utilities

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe ushort ReadUShort(byte* ptr) => (ushort)((ptr[0] << 8) | ptr[1]);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe short ReadShort(byte* ptr) => (short)((ptr[0] << 8) | ptr[1]);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe uint ReadUInt(byte* ptr) => (uint)((ptr[0] << 24) | (ptr[1] << 16) | (ptr[2] << 8) | ptr[3]);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe uint ReadTag(byte* ptr) => (uint)((ptr[0] << 24) | (ptr[1] << 16) | (ptr[2] << 8) | ptr[3]);
        
        #endregion

        public struct NativeGlyphExtents
        {
            public float Width;
            public float Height;
            public float XBearing;
            public float YBearing;
        }

        /// <summary>Reads a glyph contour boundaries directly onto a ScratchArena View of Shape.</summary>
        public Shape ReadShape(ScratchArenaThreadSafe scratch, int glyphIndex)
        {
            return ReadShape(scratch, glyphIndex, 0);
        }

        // Max recursion depth for composite glyph expansion. Composite glyphs can reference
        // other composite glyphs, so we need real recursion. The bound is a safety net against
        // pathological or malicious fonts that contain composite cycles.
        private const int MaxCompositeDepth = 8;

        private unsafe Shape ReadShape(ScratchArenaThreadSafe scratch, int glyphIndex, int depth)
        {
            if (depth > MaxCompositeDepth)
                return new Shape(); // recursion safety net.

            if (glyf < 0 || loca < 0 || head < 0) 
                return new Shape();
                
            short indexToLocFormat = ReadShort(Ptr + head + 50); // 0 = short format, 1 = long format
            byte* locaPtr = Ptr + loca;
            uint glyphOffset;
            uint nextGlyphOffset;
            
            if (indexToLocFormat == 0) {
                ushort off1 = ReadUShort(locaPtr + glyphIndex * 2);
                ushort off2 = ReadUShort(locaPtr + (glyphIndex + 1) * 2);
                glyphOffset = (uint)(off1 * 2);
                nextGlyphOffset = (uint)(off2 * 2);
            } else {
                glyphOffset = ReadUInt(locaPtr + glyphIndex * 4);
                nextGlyphOffset = ReadUInt(locaPtr + (glyphIndex + 1) * 4);
            }
            
            if (glyphOffset == nextGlyphOffset) return new Shape(); // Empty glyph (e.g. space)
            
            byte* glyfData = Ptr + glyf + glyphOffset;
            short numberOfContours = ReadShort(glyfData);
            
            // Contour data follows the bounding box [xMin, yMin, xMax, yMax].
            if (numberOfContours >= 0) {
                return ReadSimpleGlyph(scratch, glyfData + 10, numberOfContours);
            } else if (numberOfContours == -1) {
                // Composite glyfData
                return ReadCompositeGlyph(scratch, glyfData + 10, depth);
            } else {
                return new Shape();
            }
        }

        /// <summary>
        /// Parses a simple glyph (endPtsOfContours, instructions, flags, x and y deltas) into closed
        /// contours of quadratic curves. A straight segment becomes a curve whose control point is its
        /// midpoint, and two off-curve points in a row imply an on-curve point halfway between them.
        /// </summary>
        private unsafe Shape ReadSimpleGlyph(ScratchArenaThreadSafe scratch, byte* ptr, int numberOfContours)
        {
            if (numberOfContours == 0) return new Shape();
            int pointCount = ReadUShort(ptr + (numberOfContours - 1) * 2) + 1;
            byte* p = ptr + numberOfContours * 2;
            p += 2 + ReadUShort(p); // instructionLength and instructions

            View<byte> flags = scratch.PushArray<byte>(pointCount);
            for (int i = 0; i < pointCount;) {
                byte flag = *p++;
                int repeat = (flag & (byte)SimpleGlyphFlags.REPEAT_FLAG) != 0 ? *p++ : 0;
                for (int r = 0; r <= repeat && i < pointCount; r++) flags[i++] = flag;
            }

            View<Vector2> points = scratch.PushArray<Vector2>(pointCount);
            int coord = 0;
            for (int i = 0; i < pointCount; i++) {
                byte flag = flags[i];
                if ((flag & (byte)SimpleGlyphFlags.X_SHORT_VECTOR) != 0) {
                    int dx = *p++;
                    coord += (flag & (byte)SimpleGlyphFlags.X_IS_SAME_OR_POSITIVE_X_SHORT_VECTOR) != 0 ? dx : -dx;
                } else if ((flag & (byte)SimpleGlyphFlags.X_IS_SAME_OR_POSITIVE_X_SHORT_VECTOR) == 0) {
                    coord += ReadShort(p);
                    p += 2;
                }
                points[i].X = coord;
            }
            coord = 0;
            for (int i = 0; i < pointCount; i++) {
                byte flag = flags[i];
                if ((flag & (byte)SimpleGlyphFlags.Y_SHORT_VECTOR) != 0) {
                    int dy = *p++;
                    coord += (flag & (byte)SimpleGlyphFlags.Y_IS_SAME_OR_POSITIVE_Y_SHORT_VECTOR) != 0 ? dy : -dy;
                } else if ((flag & (byte)SimpleGlyphFlags.Y_IS_SAME_OR_POSITIVE_Y_SHORT_VECTOR) == 0) {
                    coord += ReadShort(p);
                    p += 2;
                }
                points[i].Y = coord;
            }

            View<Contour> contours = scratch.PushArray<Contour>(numberOfContours);
            long contourCount = 0;
            int first = 0;
            for (int c = 0; c < numberOfContours; c++) {
                int last = ReadUShort(ptr + c * 2);
                int n = last - first + 1;
                if (n < 2 || last >= pointCount) { first = last + 1; continue; }

                // Each source point adds at most two curves, each curve two points after the start.
                View<Vector2> outPoints = scratch.PushArray<Vector2>(4 * n + 3);
                long count = 0;

                // Start on an on-curve point: the first, else the last, else the midpoint of both.
                bool firstOn = (flags[first] & (byte)SimpleGlyphFlags.ON_CURVE_POINT) != 0;
                bool lastOn = (flags[last] & (byte)SimpleGlyphFlags.ON_CURVE_POINT) != 0;
                Vector2 start = firstOn ? points[first] : lastOn ? points[last] : (points[first] + points[last]) * 0.5f;
                outPoints[count++] = start;

                bool hasControl = false;
                Vector2 control = default, current = start;
                int begin = firstOn ? 1 : 0;
                int end = !firstOn && lastOn ? n - 1 : n;
                for (int k = begin; k <= end; k++) {
                    // k == end closes the contour back on the start point.
                    bool on = k == end || (flags[first + k] & (byte)SimpleGlyphFlags.ON_CURVE_POINT) != 0;
                    Vector2 pt = k == end ? start : points[first + k];
                    if (on) {
                        if (!hasControl && pt == current) continue; // a zero-length segment
                        outPoints[count++] = hasControl ? control : (current + pt) * 0.5f;
                        outPoints[count++] = pt;
                        current = pt;
                        hasControl = false;
                    } else {
                        if (hasControl) {
                            Vector2 mid = (control + pt) * 0.5f;
                            outPoints[count++] = control;
                            outPoints[count++] = mid;
                            current = mid;
                        }
                        control = pt;
                        hasControl = true;
                    }
                }
                outPoints.Count = count;
                contours[contourCount++] = new Contour { Points = outPoints };
                first = last + 1;
            }
            contours.Count = contourCount;
            return new Shape { Contours = contours };
        }

        /// <summary>
        /// Parses a composite glyph. Recursive: sub-glyphs may themselves be composite.
        /// Each sub-shape's contours are transformed (scale + rotation + offset) and
        /// appended. The offset is applied only when ARGS_ARE_XY_VALUES (0x0002) is set;
        /// the point-matching path is unimplemented (sub-shape is appended without offset).
        /// </summary>
        public unsafe Shape ReadCompositeGlyph(ScratchArenaThreadSafe scratch, byte* glyphData, int depth)
        {
            View<Contour> allContours = scratch.PushArray<Contour>(512);
            long cCount = 0;

            byte* ptr = glyphData;
            bool moreComponents = true;
            while (moreComponents) {
                ushort flags = ReadUShort(ptr);
                ushort subGlyphIndex = ReadUShort(ptr + 2);
                ptr += 4;
                
                short arg1, arg2;
                if ((flags & 0x0001) != 0) { // ARG_1_AND_2_ARE_WORDS
                    arg1 = ReadShort(ptr);
                    arg2 = ReadShort(ptr + 2);
                    ptr += 4;
                } else {
                    arg1 = (sbyte)*ptr;
                    arg2 = (sbyte)ptr[1];
                    ptr += 2;
                }
                
                float scaleX = 1f, scaleY = 1f, scale01 = 0f, scale10 = 0f;
                if ((flags & 0x0008) != 0) { // WE_HAVE_A_SCALE
                    scaleX = scaleY = ReadShort(ptr) / 16384f;
                    ptr += 2;
                } else if ((flags & 0x0040) != 0) { // WE_HAVE_AN_X_AND_Y_SCALE
                    scaleX = ReadShort(ptr) / 16384f;
                    scaleY = ReadShort(ptr + 2) / 16384f;
                    ptr += 4;
                } else if ((flags & 0x0080) != 0) { // WE_HAVE_A_TWO_BY_TWO
                    scaleX   = ReadShort(ptr)     / 16384f;
                    scale01  = ReadShort(ptr + 2) / 16384f;
                    scale10  = ReadShort(ptr + 4) / 16384f;
                    scaleY   = ReadShort(ptr + 6) / 16384f;
                    ptr += 8;
                }
                
                float dx = arg1, dy = arg2;
                
                // Composite component handling:
                //
                // When ARGS_ARE_XY_VALUES is set (the common case in mainstream fonts),
                // (arg1, arg2) are a signed unit offset (dx, dy) applied to the
                // transformed sub-shape.
                //
                // When ARGS_ARE_XY_VALUES is CLEAR, (arg1, arg2) are *point indices* —
                // `arg1` selects a point on the parent glyph and `arg2` selects a point on
                // the sub-glyph, and the two points should be aligned by translation.
                // Proper implementation requires tracking the running x/y of the
                // parent-glyph point list. We skip it: the component is appended
                // without an offset, which may misplace a mark slightly but won't crash.

                Shape subShape = ReadShape(scratch, subGlyphIndex, depth + 1);

                // Defensive: cap the append at the 512 contours reserved above.
                if (cCount + subShape.Contours.Count > 512) break;

                Vector2 transOffset = Vector2.Zero;
                if ((flags & 0x0002) != 0) { // ARGS_ARE_XY_VALUES
                    transOffset = new Vector2(dx, dy);
                }

                /*
                    a   b   0
                    c   d   0
                    tx  ty  1
                */
                // Transform sub-contours and append to allContours
                for (long j = 0; j < subShape.Contours.Count; j++) {
                    ref var srcContour = ref subShape.Contours[j];
                    View<Vector2> transPoints = scratch.PushArray<Vector2>(srcContour.Points.Count);
                    for (long p = 0; p < srcContour.Points.Count; p++) {
                        var pOld = srcContour.Points[p];
                        var pNew = new Vector2(
                            pOld.X * scaleX + pOld.Y * scale10,
                            pOld.X * scale01 + pOld.Y * scaleY
                        );

                        // Translate
                        pNew += transOffset;

                        transPoints[p] = pNew;
                    }
                    allContours[cCount++] = new Contour { Points = transPoints };
                }

                moreComponents = (flags & 0x0020) != 0; // MORE_COMPONENTS
            }
            
            // Set shape contours count
            allContours.Count = cCount;
            return new Shape { Contours = allContours };
        }
    }
}
