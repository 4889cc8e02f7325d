using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional.Debugger;
using RalnoNia.PlatformLayer.Optional.Text;
using RalnoNia.Text;

namespace RalnoNia.SDL3;

// Represents an opened font file and considered a "resource" because it needs to be GC'd exactly like
// the surface and texture handles that SDL3 uses are resource handles, difference is that this is a 
// managed resource instead of a native resource.
public partial class PlatformFont
{
    public static Dictionary<ResourceHandle, PlatformFont> FontResourceLookup = new();
    public static Dictionary<string, PlatformFont> FontNameLookup = new();
    
    public GCHandle PlatformFontGcHandle;
    public GCHandle BytesGcHandle;
    
    public string ResourceId;
    
    public int FontDataLength;
    
    // Scalar info, unscaled
    public NativeFontFile FontFile;
    
    public Memory.ArenaList<PgFontGlyph> GlyphsByFontIndex;
    public int NumGlyphs;
    public int Ascent;
    public int Descent;
    public int LineGap;
    public int XHeight;
    public float ScaleMultiplier;

    private PgFontVerticalMetrics cachedVerticalMetrics;
    private float cachedVerticalMetricsFontSize;
    

    
    public unsafe PlatformFont(byte[] fontBytes, string resourceId)
    {
        ResourceId = resourceId;
        FontDataLength = fontBytes.Length;
        
        // A normal handle keeps this font reachable until Dispose; the font bytes are pinned so the native font file can read them.
        PlatformFontGcHandle = GCHandle.Alloc(this, GCHandleType.Normal);
        BytesGcHandle = GCHandle.Alloc(fontBytes, GCHandleType.Pinned);

        // Initialize font info.
        fixed (byte* fontDataPointer = fontBytes)
        {
            var fontFileBytes = new View<byte>(fontDataPointer, fontBytes.Length);
            
            FontFile = new NativeFontFile(fontFileBytes);
        }
        NumGlyphs = FontFile.GetNumberOfGlyphs();
        GlyphsByFontIndex = Memory.ArenaList<PgFontGlyph>.Create(Memory.AllocationContext.GlobalContext, 200);
        var vmetrics = FontFile.GetVMetrics(1.0f);
        Ascent = (int)vmetrics.AscentPx;
        Descent = (int)vmetrics.DescentPx;
        LineGap = (int)vmetrics.LineGapPx;
        XHeight = FontFile.GetXHeight();
        ScaleMultiplier = 1.0f / FontFile.GetUnitsPerEm();
    }

    
    public static bool TryGetFont(string resourceId, out PlatformFont font)
    {
        // The path can be a file in the current executable directory (worst case), a file in the system font directory, or a
        // full path to a font file that we should just load anyway.
        if (FontNameLookup.TryGetValue(resourceId, out font)) return true;
        
        var fontBytes = TryLoadFontBytesByPathOrName(resourceId);
        if (fontBytes == null) return false;
        
        font = new PlatformFont(fontBytes, resourceId);
        var fontHandle = new ResourceHandle{Data1 = (ulong)GCHandle.ToIntPtr(font.PlatformFontGcHandle)};
        FontResourceLookup[fontHandle] = font;
        FontNameLookup[resourceId] = font;
        // The external debugger tracks resources to show a nice resources panel in the GUI debugger. 
        // We can disregard this, for games, but it's not too expensive to add (just a dictionary of handle -> resource data).
        PlatformResources.Add(new Resource(ResourceType.Font, fontHandle));
        return true;
        
        // Try to match for a file with the font name in the given directories.
        static string? SearchForFontByNameInDirectories(string fontName, Span<string> fontDirs)
        {
            // First, check for exact match.
            foreach (var fontDir in fontDirs)
            {
                if (fontDir == null) continue;
                if (!Directory.Exists(fontDir)) continue;
                var files = Directory.EnumerateFiles(fontDir, fontName, SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    return file;
                }
            }

            // On Linux and OSX, try a bit harder, because weird fonts are shipped with full names.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var baseName = Path.GetFileNameWithoutExtension(fontName);
                string? styledFileName = null;
                string extension = Path.GetExtension(fontName);
                if (baseName.EndsWith("bi", StringComparison.OrdinalIgnoreCase))
                    styledFileName = baseName[..^2] + " Bold Italic" + extension;
                else if (baseName.EndsWith("bd", StringComparison.OrdinalIgnoreCase))
                    styledFileName = baseName[..^2] + " Bold" + extension;
                else if (baseName.EndsWith("i", StringComparison.OrdinalIgnoreCase) && baseName.Length > 1)
                    styledFileName = baseName[..^1] + " Italic" + extension;
                
                if (styledFileName != null)
                {
                    foreach (var fontDir in fontDirs)
                    {
                        if (fontDir == null) continue;
                        if (!Directory.Exists(fontDir)) continue;
                        var files = Directory.EnumerateFiles(fontDir, styledFileName, SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            return file;
                        }
                    }
                }
            }
            
            return null;
        }
        
        // When we don't have an actual path to a font the caller wants to load. We just receive a name. So we check the entry assembly directory,
        // fonts directory, or common font directories on various platforms with that font name.
        static byte[]? TryLoadFontBytesByName(string fontName)
        {
            if (!fontName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                fontName += ".ttf";
            
            string? foundPath = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsPaths.Init();
                Span<string> fontDirs = [WindowsPaths.EntryAssemblyDir, WindowsPaths.FontsDir];
                foundPath = SearchForFontByNameInDirectories(fontName, fontDirs);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Span<string> fontDirs = [
                    AppContext.BaseDirectory,
                    "/usr/share/fonts", 
                    "/usr/local/share/fonts", 
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/.fonts"];
                
                foundPath = SearchForFontByNameInDirectories(fontName, fontDirs);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Span<string> fontDirs = [
                    AppContext.BaseDirectory, 
                    "/System/Library/Fonts", 
                    "/System/Library/Fonts/Supplemental",
                    "/Library/Fonts",
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Library/Fonts"];
                
                foundPath = SearchForFontByNameInDirectories(fontName, fontDirs);
            }
            
            if (foundPath == null)
                return null;
            
            return File.ReadAllBytes(foundPath);
        }
        
        // We could receive a path to a font we want to load, or a specific font file we want to load, or a font name.
        static byte[]? TryLoadFontBytesByPathOrName(string path)
        {
            if (SDL3Platform.TryResolveFilePath(path, out var resolvedPath))
                return File.ReadAllBytes(resolvedPath);

            return TryLoadFontBytesByName(path);
        } 
    }
    
    
    public void Dispose()
    {
        ResourceHandle handle = !PlatformFontGcHandle.IsAllocated ? default : new ResourceHandle { Data1 = (ulong)GCHandle.ToIntPtr(PlatformFontGcHandle) };
        if (PlatformFontGcHandle.IsAllocated) PlatformFontGcHandle.Free();
        if (BytesGcHandle.IsAllocated) BytesGcHandle.Free();
        PlatformResources.Remove(ResourceType.Font, handle);
        FontResourceLookup.Remove(handle);
        FontNameLookup.Remove(ResourceId);
    }

    
    
    //Returns the kerning distance between two font glyphs.
    public float GetGlyphKernAdvance(int previousFontGlyphIndex, int currentFontGlyphIndex)
    {
        // Invalid glyphs
        if (previousFontGlyphIndex < 0 || currentFontGlyphIndex < 0) return 0.0f;
        
        // Always prefer GPOS if the font provides it.
        var gpos = FontFile.GposGetKerning(0x6C61746Eu /* 'latn' */, 0u, (UInt32)previousFontGlyphIndex, (UInt32)currentFontGlyphIndex);
        if (gpos != 0) return gpos;
        return FontFile.GetKerning((UInt32)previousFontGlyphIndex, (UInt32)currentFontGlyphIndex);
    }

    
    public int GetFontGlyphIndexByCodepoint(Codepoint c)
    {
        return FontFile.GetFontGlyphIndexByCodepoint(c);
    }
    public ref PgFontGlyph GetGlyph(Codepoint c) => ref GetGlyphByFontIndex(GetFontGlyphIndexByCodepoint(c));

    /// <summary>
    /// A glyph's metrics in font units, read from the font the first time it is asked for and kept
    /// by font index; an index outside the font gives glyph 0.
    /// </summary>
    public unsafe ref PgFontGlyph GetGlyphByFontIndex(int fontGlyphIndex)
    {
        if (fontGlyphIndex < 0 || fontGlyphIndex >= NumGlyphs)
            fontGlyphIndex = 0;
        while (GlyphsByFontIndex.Count <= fontGlyphIndex)
            GlyphsByFontIndex.Add(new PgFontGlyph { FontGlyphIndex = -1 });

        ref var glyph = ref GlyphsByFontIndex[fontGlyphIndex];
        if (glyph.FontGlyphIndex < 0)
        {
            glyph.FontGlyphIndex = fontGlyphIndex;
            glyph.AdvanceX = FontFile.GetHorizontalGlyphAdvance((uint)fontGlyphIndex);
            if (FontFile.TryGetGlyphExtents((uint)fontGlyphIndex, out var extents))
            {
                glyph.XOffset = (int)extents.XBearing;
                glyph.YOffset = (int)extents.YBearing;
                glyph.Width = (int)extents.Width;
                glyph.Height = (int)extents.Height;
            }
        }
        return ref glyph;
    }

    /// <summary>
    /// Vertical metrics are used for a lot of code and in a lot of situations, so they're cached to avoid excessive amounts of div and mult.
    /// </summary>
    public PgFontVerticalMetrics GetVMetrics(float pxSize)
    {
        if (cachedVerticalMetricsFontSize == pxSize)
            return cachedVerticalMetrics;
        
        cachedVerticalMetricsFontSize = pxSize;
        float scale = ScaleMultiplier * pxSize;
        cachedVerticalMetrics.Scale = scale;
        cachedVerticalMetrics.AscentPx = Ascent * scale;
        cachedVerticalMetrics.DescentPx = Descent * scale;
        cachedVerticalMetrics.LineGapPx = LineGap * scale;
        cachedVerticalMetrics.XHeightPx = XHeight * scale;
        
        return cachedVerticalMetrics;
    }
}
