/*
 * The SDF glyph atlas the renderers sample text from. NoteAndGet hands out a font's glyph entry and
 * queues glyphs never seen before; RasterizePending reads each queued glyph's outline from the font
 * file (through the platform's font data), renders its distance field with SDFGenerator at
 * glyphPixelSize pixels per em (or takes it from GlyphCache), packs it on shelves of byte pages of
 * textureSize² and uploads the pages it touched. An entry's Uv is its bitmap's region of page
 * SpriteAtlasIndex, and PaddingRatio is the padding around the outline's box as a fraction of that
 * box, so a quad over the glyph's box grown by it shows the whole bitmap. Row and column 0 of each
 * page stay empty: glyphs with no outline get a zero-size Uv there.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Text;

public unsafe class SdfFontAtlas
{
    public enum GlyphState : byte { Unseen, Pending, Ready, Empty }

    public struct SdfGlyph
    {
        public PgUvRect Uv;
        public Vector2 PaddingRatio;
        public int SpriteAtlasIndex;
        public GlyphState State;
    }

    sealed class FontEntry
    {
        public required NativeFontFile File;
        public required View<SdfGlyph> Glyphs;
    }

    /// <summary>Where rendered glyph bitmaps are kept between runs; none by default.</summary>
    public static IGlyphSdfCache? GlyphCache;

    public PgTexture[] Textures = [];

    readonly int textureSize;
    readonly int glyphPixelSize;
    readonly SDFGenerator.Settings settings;
    readonly Dictionary<PgFont, FontEntry> fonts = new();
    readonly List<(FontEntry Entry, PgFont Font, int GlyphIndex)> pending = new();
    readonly List<byte[]> pages = new();
    readonly List<bool> dirtyPages = new();
    int shelfX = 1, shelfY = 1, shelfHeight;

    public SdfFontAtlas(int textureSize, int glyphPixelSize, int paddingPixels, byte edgeValue)
    {
        this.textureSize = textureSize;
        this.glyphPixelSize = glyphPixelSize;
        settings = new SDFGenerator.Settings { edgeValue = edgeValue, paddingPixels = paddingPixels };
    }

    ~SdfFontAtlas()
    {
        foreach (var entry in fonts.Values)
            NativeMemory.Free(entry.Glyphs.Ptr);
    }

    /// <summary>Every glyph entry of the font, indexed by font glyph index.</summary>
    public View<SdfGlyph> GetLookup(PgFont font)
    {
        if (!fonts.TryGetValue(font, out var entry))
        {
            var file = new NativeFontFile(Platform.Spec.Font_GetFontData(font.Handle));
            int count = file.GetNumberOfGlyphs();
            var glyphs = new View<SdfGlyph>((SdfGlyph*)NativeMemory.AllocZeroed((nuint)(count * sizeof(SdfGlyph))), count);
            fonts[font] = entry = new FontEntry { File = file, Glyphs = glyphs };
        }
        return entry.Glyphs;
    }

    /// <summary>
    /// The glyph's entry as it stands; a glyph seen for the first time is queued for
    /// RasterizePending and reported through needsRasterization.
    /// </summary>
    public SdfGlyph NoteAndGet(PgFont font, int fontGlyphIndex, out bool needsRasterization)
    {
        var glyphs = GetLookup(font);
        if (fontGlyphIndex < 0 || fontGlyphIndex >= glyphs.Count)
            fontGlyphIndex = 0;
        ref var glyph = ref glyphs[fontGlyphIndex];
        needsRasterization = glyph.State == GlyphState.Unseen;
        if (needsRasterization)
        {
            glyph.State = GlyphState.Pending;
            pending.Add((fonts[font], font, fontGlyphIndex));
        }
        return glyph;
    }

    /// <summary>Renders every queued glyph into the pages and uploads the pages that changed.</summary>
    public void RasterizePending()
    {
        if (pending.Count == 0)
            return;

        var arena = ScratchArena.Get();
        var spinLock = new SimpleSpinLock();
        var scratch = new ScratchArenaThreadSafe { Arena = arena, Lock = &spinLock };
        try
        {
            foreach (var (entry, font, glyphIndex) in pending)
            {
                var pos = arena.GetPos();
                Rasterize(scratch, entry, font.Name, glyphIndex, ref entry.Glyphs[glyphIndex]);
                arena.SetPos(pos);
            }
        }
        finally
        {
            pending.Clear();
            arena.Release();
        }

        if (Textures.Length < pages.Count)
        {
            var textures = Textures;
            Array.Resize(ref textures, pages.Count);
            Textures = textures;
        }
        for (int i = 0; i < pages.Count; i++)
        {
            if (!dirtyPages[i])
                continue;
            if (!Textures[i].IsAlive)
                Textures[i] = PgTexture.Create(textureSize, textureSize, TextureFormat.Byte, TextureFiltering.Linear);
            Textures[i].UploadColorsWithRawBytes(pages[i]);
            dirtyPages[i] = false;
        }
    }

    void Rasterize(ScratchArenaThreadSafe scratch, FontEntry entry, string fontName, int glyphIndex, ref SdfGlyph glyph)
    {
        glyph = new SdfGlyph { State = GlyphState.Empty };
        float scale = (float)glyphPixelSize / entry.File.GetUnitsPerEm();
        if (!entry.File.TryGetGlyphExtents((uint)glyphIndex, out var extents))
            return;

        string key = $"{fontName}/{glyphIndex}/{glyphPixelSize}/{settings.paddingPixels}/{settings.edgeValue}";
        int width, height;
        ReadOnlySpan<byte> bytes;
        if (GlyphCache == null || !GlyphCache.TryGet(key, out width, out height, out bytes))
        {
            var shape = entry.File.ReadShape(scratch, glyphIndex);
            if (!SDFGenerator.GetPixelDimensions(shape, scale, settings.paddingPixels, out width, out height))
                return;
            var texture = scratch.PushArray<byte>(width * height);
            var target = new TextureTarget { texture = texture, width = width, height = height, flipVertically = true };
            SDFGenerator.WriteSDFBytesWithGrid(scratch, target, shape, scale, settings);
            bytes = texture.AsSpan();
            GlyphCache?.Store(key, width, height, bytes);
        }

        if (width + 1 > textureSize || height + 1 > textureSize)
            return;
        if (shelfX + width + 1 > textureSize)
        {
            shelfX = 1;
            shelfY += shelfHeight + 1;
            shelfHeight = 0;
        }
        if (pages.Count == 0 || shelfY + height + 1 > textureSize)
        {
            pages.Add(new byte[textureSize * textureSize]);
            dirtyPages.Add(false);
            shelfX = shelfY = 1;
            shelfHeight = 0;
        }

        int page = pages.Count - 1;
        var pixels = pages[page];
        for (int row = 0; row < height; row++)
            bytes.Slice(row * width, width).CopyTo(pixels.AsSpan((shelfY + row) * textureSize + shelfX, width));
        dirtyPages[page] = true;

        float size = textureSize;
        float contentWidth = PgMath.Max(extents.Width * scale, 1e-3f);
        float contentHeight = PgMath.Max(extents.Height * scale, 1e-3f);
        glyph = new SdfGlyph
        {
            Uv = new PgUvRect(shelfX / size, shelfY / size, (shelfX + width) / size, (shelfY + height) / size),
            PaddingRatio = new Vector2((width - contentWidth) * 0.5f / contentWidth, (height - contentHeight) * 0.5f / contentHeight),
            SpriteAtlasIndex = page,
            State = GlyphState.Ready,
        };
        shelfX += width + 1;
        shelfHeight = PgMath.Max(shelfHeight, height);
    }
}
