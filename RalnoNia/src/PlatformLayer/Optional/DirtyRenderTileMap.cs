/*
 * Records which parts of a render target need repainting as a 64-bit mask over an 8×8 tile grid,
 * with a tile bounding box kept alongside it. Screen rectangles are turned into tile ranges, and
 * other maps are merged in bitwise. TryGetDirtyPixelBounds turns the bounding box back into a
 * pixel rectangle. The Min/Max tile fields mean something only while DirtyBits is nonzero. Every
 * marking path therefore overwrites them when the map was clean and widens them otherwise.
 */
using System.Runtime.CompilerServices;

namespace RalnoNia.PlatformLayer.Optional;

public struct DirtyRenderTileMap(int renderTargetWidth, int renderTargetHeight)
{
    public const int TileCountX = 8;
    public const int TileCountY = 8;
    public const int TileCount = TileCountX * TileCountY;
    public const float CoveragePaddingPx = 2f;

    public int RenderTargetWidth = renderTargetWidth;
    public int RenderTargetHeight = renderTargetHeight;
    /// <summary>
    /// Bit GetTileIndex(x, y) is set for each dirty tile, row-major from the top-left, so tile (3,
    /// 1) is bit 11.
    /// </summary>
    public ulong DirtyBits = 0;
    public int MinDirtyTileX = 0;
    public int MinDirtyTileY = 0;
    public int MaxDirtyTileX = 0;
    public int MaxDirtyTileY = 0;

    public void SetRenderTargetSize(int renderTargetWidth, int renderTargetHeight)
    {
        if (RenderTargetWidth == renderTargetWidth && RenderTargetHeight == renderTargetHeight)
            return;

        RenderTargetWidth = renderTargetWidth;
        RenderTargetHeight = renderTargetHeight;
        // A new size invalidates every tile's pixel mapping, so all tiles are marked. An unchanged
        // size keeps the current state.
        MarkAllDirty();
    }

    public void Clear()
    {
        // The bounds are zeroed too, but they are ignored until a tile is marked again.
        DirtyBits = 0;
        MinDirtyTileX = 0;
        MinDirtyTileY = 0;
        MaxDirtyTileX = 0;
        MaxDirtyTileY = 0;
    }

    public bool IsDirty()
    {
        return DirtyBits != 0;
    }

    public bool IsTileDirty(int x, int y)
    {
        if (x < 0 || x >= TileCountX || y < 0 || y >= TileCountY)
            return false;

        return (DirtyBits & (1UL << GetTileIndex(x, y))) != 0;
    }

    public void MarkTileDirty(int x, int y)
    {
        if (x < 0 || x >= TileCountX || y < 0 || y >= TileCountY)
            return;

        bool wasClean = DirtyBits == 0;
        DirtyBits |= 1UL << GetTileIndex(x, y);
        // The stale bounds of a clean map are replaced rather than merged; merging would pin the
        // minimum at tile 0.
        if (wasClean)
        {
            MinDirtyTileX = x;
            MinDirtyTileY = y;
            MaxDirtyTileX = x;
            MaxDirtyTileY = y;
            return;
        }

        MinDirtyTileX = PgMath.Min(MinDirtyTileX, x);
        MinDirtyTileY = PgMath.Min(MinDirtyTileY, y);
        MaxDirtyTileX = PgMath.Max(MaxDirtyTileX, x);
        MaxDirtyTileY = PgMath.Max(MaxDirtyTileY, y);
    }

    public void MarkAllDirty()
    {
        DirtyBits = ulong.MaxValue;
        MinDirtyTileX = 0;
        MinDirtyTileY = 0;
        MaxDirtyTileX = TileCountX - 1;
        MaxDirtyTileY = TileCountY - 1;
    }

    public void MarkDirty(DirtyRenderTileMap dirtyMap)
    {
        if (dirtyMap.DirtyBits == 0)
            return;

        // A source map sized for another target has tiles covering different pixels. This map
        // takes on that size and marks everything instead of OR-ing mismatched bits.
        if (RenderTargetWidth != dirtyMap.RenderTargetWidth || RenderTargetHeight != dirtyMap.RenderTargetHeight)
        {
            RenderTargetWidth = dirtyMap.RenderTargetWidth;
            RenderTargetHeight = dirtyMap.RenderTargetHeight;
            MarkAllDirty();
            return;
        }

        // A full source mask needs no merge and sets the bounds to the whole grid.
        if (dirtyMap.DirtyBits == ulong.MaxValue)
        {
            MarkAllDirty();
            return;
        }

        bool wasClean = DirtyBits == 0;
        DirtyBits |= dirtyMap.DirtyBits;
        if (wasClean)
        {
            MinDirtyTileX = dirtyMap.MinDirtyTileX;
            MinDirtyTileY = dirtyMap.MinDirtyTileY;
            MaxDirtyTileX = dirtyMap.MaxDirtyTileX;
            MaxDirtyTileY = dirtyMap.MaxDirtyTileY;
            return;
        }

        MinDirtyTileX = PgMath.Min(MinDirtyTileX, dirtyMap.MinDirtyTileX);
        MinDirtyTileY = PgMath.Min(MinDirtyTileY, dirtyMap.MinDirtyTileY);
        MaxDirtyTileX = PgMath.Max(MaxDirtyTileX, dirtyMap.MaxDirtyTileX);
        MaxDirtyTileY = PgMath.Max(MaxDirtyTileY, dirtyMap.MaxDirtyTileY);
    }

    public void MarkDirty(PgRect uiRect, float uiScale)
    {
        if (RenderTargetWidth <= 0 || RenderTargetHeight <= 0)
            return;

        if (uiRect.Width <= 0f || uiRect.Height <= 0f || uiScale <= 0f)
            return;

        // The rectangle is scaled to pixels and padded by CoveragePaddingPx on each side; Min/Max
        // keep the edges ordered.
        float left = PgMath.Min(uiRect.Left, uiRect.Right) * uiScale - CoveragePaddingPx;
        float right = PgMath.Max(uiRect.Left, uiRect.Right) * uiScale + CoveragePaddingPx;
        float top = PgMath.Min(uiRect.Top, uiRect.Bottom) * uiScale - CoveragePaddingPx;
        float bottom = PgMath.Max(uiRect.Top, uiRect.Bottom) * uiScale + CoveragePaddingPx;

        left = PgMath.Max(left, 0f);
        top = PgMath.Max(top, 0f);
        right = PgMath.Min(right, RenderTargetWidth);
        bottom = PgMath.Min(bottom, RenderTargetHeight);

        // This drops rectangles that lie wholly outside the target after clamping.
        if (right <= left || bottom <= top)
            return;

        // On an 800-pixel-wide target, a rect spanning 100 to 200 at scale 1 pads to 98 to 202.
        // That gives floor(0.98) = 0 and ceil(2.02) - 1 = 2, so tiles 0 to 2 are marked. The -1 on
        // the max edge stops an edge that lands exactly on a boundary from pulling in the next
        // tile.
        int minX = Clamp((int)PgMath.Floor(left / RenderTargetWidth * TileCountX), 0, TileCountX - 1);
        int minY = Clamp((int)PgMath.Floor(top / RenderTargetHeight * TileCountY), 0, TileCountY - 1);
        int maxX = Clamp((int)PgMath.Ceiling(right / RenderTargetWidth * TileCountX) - 1, 0, TileCountX - 1);
        int maxY = Clamp((int)PgMath.Ceiling(bottom / RenderTargetHeight * TileCountY) - 1, 0, TileCountY - 1);

        MarkTileRangeDirty(minX, minY, maxX, maxY);
    }

    public void MarkTileRangeDirty(int x0, int y0, int x1, int y1)
    {
        // Expects tile coordinates inside 0 to TileCount-1 and does no clamping of its own; an
        // inverted range is ignored.
        if (x1 < x0 || y1 < y0)
            return;

        // With x0 = 2 and x1 = 4, ((1 << 3) - 1) << 2 gives 0b11100. Each row y then shifts this
        // by y * 8.
        ulong rowMask = ((1UL << (x1 - x0 + 1)) - 1UL) << x0;
        ulong newTiles = 0;
        for (int y = y0; y <= y1; y++)
            newTiles |= rowMask << (y * TileCountX);

        bool wasClean = DirtyBits == 0;
        DirtyBits |= newTiles;

        if (wasClean)
        {
            MinDirtyTileX = x0;
            MinDirtyTileY = y0;
            MaxDirtyTileX = x1;
            MaxDirtyTileY = y1;
            return;
        }

        MinDirtyTileX = PgMath.Min(MinDirtyTileX, x0);
        MinDirtyTileY = PgMath.Min(MinDirtyTileY, y0);
        MaxDirtyTileX = PgMath.Max(MaxDirtyTileX, x1);
        MaxDirtyTileY = PgMath.Max(MaxDirtyTileY, y1);
    }

    public bool TryGetDirtyPixelBounds(out int x, out int y, out int width, out int height)
    {
        x = 0;
        y = 0;
        width = 0;
        height = 0;

        if (DirtyBits == 0 || RenderTargetWidth <= 0 || RenderTargetHeight <= 0)
            return false;

        // A full mask reports the entire target straight away.
        if (DirtyBits == ulong.MaxValue)
        {
            width = RenderTargetWidth;
            height = RenderTargetHeight;
            return true;
        }

        // The result covers the tile bounding box, so clean tiles inside it are included. With
        // width 800 and tiles 0 to 2, x = 0 and right = ceil(3 / 8 * 800) = 300. Floor and ceiling
        // round outward.
        x = (int)PgMath.Floor(MinDirtyTileX / (float)TileCountX * RenderTargetWidth);
        y = (int)PgMath.Floor(MinDirtyTileY / (float)TileCountY * RenderTargetHeight);
        int right = (int)PgMath.Ceiling((MaxDirtyTileX + 1) / (float)TileCountX * RenderTargetWidth);
        int bottom = (int)PgMath.Ceiling((MaxDirtyTileY + 1) / (float)TileCountY * RenderTargetHeight);
        width = right - x;
        height = bottom - y;
        return true;
    }

    public static int GetTileIndex(int x, int y)
    {
        return y * TileCountX + x;
    }

    /// <summary>
    /// Public entry to the same inclusive clamp the rectangle mapping uses.
    /// </summary>
    public static int ClampTileIndex(int value, int min, int max)
    {
        return Clamp(value, min, max);
    }

    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
}
