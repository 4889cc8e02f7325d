using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional.Text;
using Xunit;

namespace IXDATOR.Tests;

/// <summary>The font pipeline on a real TrueType file (Debian's fonts-dejavu-core, installed by .ci/run).</summary>
public unsafe class FontTests : IDisposable
{
    const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    readonly GCHandle bytesHandle;
    readonly NativeFontFile font;
    readonly ScratchArena arena = ScratchArena.Get();
    readonly SimpleSpinLock* spinLock = (SimpleSpinLock*)NativeMemory.AllocZeroed((nuint)sizeof(SimpleSpinLock));

    public FontTests()
    {
        var bytes = File.ReadAllBytes(FontPath);
        bytesHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        font = new NativeFontFile(new View<byte>((byte*)bytesHandle.AddrOfPinnedObject(), bytes.Length));
    }

    public void Dispose()
    {
        arena.Release();
        NativeMemory.Free(spinLock);
        bytesHandle.Free();
    }

    ScratchArenaThreadSafe Scratch => new() { Arena = arena, Lock = spinLock };

    Shape ReadGlyph(char c, out uint glyphIndex)
    {
        Assert.True(font.TryGetNominalGlyph(c, out glyphIndex));
        return font.ReadShape(Scratch, (int)glyphIndex);
    }

    [Fact]
    public void GlyphOutlineIsClosedQuadraticContoursWithinTheGlyphBox()
    {
        var o = ReadGlyph('O', out var glyphIndex);

        // An 'O' is an outer and an inner contour, wound in opposite directions.
        Assert.Equal(2, o.Contours.Count);
        foreach (var contour in o.Contours)
        {
            Assert.True(contour.Curvecount > 2);
            Assert.Equal(1, (int)(contour.Points.Count % 2));
            Assert.Equal(contour.Points[0], contour.Points[contour.Points.Count - 1]);
        }
        Assert.Equal(-(int)o.Contours[0].ComputeWinding(), (int)o.Contours[1].ComputeWinding());

        // The decoded points span exactly the box the glyph's header gives.
        Assert.True(font.TryGetGlyphExtents(glyphIndex, out var extents));
        Assert.True(o.GetBounds(out var min, out var max));
        Assert.Equal(new Vector2(extents.XBearing, extents.YBearing - extents.Height), min);
        Assert.Equal(new Vector2(extents.XBearing + extents.Width, extents.YBearing), max);

        // A space has no outline.
        Assert.False(ReadGlyph(' ', out _).HasGeometry());
    }

    [Fact]
    public void SdfBitmapRampsFromOutsideThroughTheEdgeToInside()
    {
        var shape = ReadGlyph('O', out _);
        float scale = 48f / font.GetUnitsPerEm();
        var settings = new SDFGenerator.Settings { edgeValue = 128, paddingPixels = 4 };
        Assert.True(SDFGenerator.GetPixelDimensions(shape, scale, settings.paddingPixels, out int width, out int height));

        var texture = arena.PushArray<byte>(width * height);
        var target = new TextureTarget { texture = texture, width = width, height = height, flipVertically = true };
        SDFGenerator.WriteSDFBytesWithGrid(Scratch, target, shape, scale, settings);

        // The corner lies past the padding (fully outside), the hole in the middle is outside too,
        // and the ring is inside.
        int mid = height / 2;
        byte At(int x, int y) => texture[y * width + x];
        Assert.Equal(0, At(0, 0));
        Assert.True(At(width / 2, mid) < 128);

        // Along the middle row from the left: a rising ramp of distances up to the stroke's centre,
        // crossing the edge value between two neighbouring pixels.
        int x = 0;
        while (At(x + 1, mid) >= At(x, mid) && At(x + 1, mid) < 255) x++;
        Assert.True(At(x, mid) > 128);
        int outsideRamp = 0, insideRamp = 0;
        for (int i = 0; i <= x; i++)
        {
            byte v = At(i, mid);
            if (v > 0 && v < 128) outsideRamp++;
            if (v > 128 && v < 255) insideRamp++;
        }
        Assert.InRange(outsideRamp, 2, 5);
        Assert.True(insideRamp >= 1);
    }
}
