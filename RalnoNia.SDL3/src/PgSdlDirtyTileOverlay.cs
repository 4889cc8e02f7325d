/*
 * Keeps a fade intensity for each tile of an 8×8 grid of dirty render tiles, so an overlay can
 * show recently redrawn tiles fading out. Each Update sets dirty tiles to full intensity 1, decays
 * the others linearly by elapsed time over the fade duration, and snaps tiny values to zero. It
 * returns whether any tile is still lit, which tells the caller whether to keep redrawing. The
 * parameterless-delta overload measures time itself, using zero on the first call after a Clear.
 * Create must run before Update because it allocates the fade array, and Dispose releases the
 * allocator-owned parts.
 */
using System.Diagnostics;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional;

namespace RalnoNia.SDL3;

public struct PgSdlDirtyTileOverlay
{
    public const float DefaultFadeDurationSeconds = 0.35f;
    public const float DefaultFadeThreshold = 0.01f;

    public bool IsVisible;
    public bool IsAnimating;
    public long LastUpdateTimestamp;
    public float FadeDurationSeconds;
    public float FadeThreshold;
    public float[] FadeValues;
    public AllocationContext Allocator;
    public Gui Gui;
    public FrameDataSwapBuffer FrameDataBuffer;

    public static PgSdlDirtyTileOverlay Create()
    {
        var overlay = new PgSdlDirtyTileOverlay
        {
            Allocator = AllocationContext.CreateAllocationContext("Dirty Render Tile Map Overlay"),
        };
        overlay.Gui = Gui.Create(overlay.Allocator);
        overlay.FrameDataBuffer = FrameDataSwapBuffer.Create(overlay.Allocator);
        // One entry per tile of the 8×8 grid that Update walks.
        overlay.FadeValues = new float[64];
        return overlay;
    }

    public unsafe void Dispose()
    {
        if (Gui.IsAllocated)
        {
            Gui.Dispose();
        }
        if (FrameDataBuffer.IsAllocated)
        {
            FrameDataBuffer.Dispose();
        }
        if (Allocator.Handle != null)
        {
            Allocator.Dispose();
        }
        // Resets every field to its default, so afterwards IsVisible is false and FadeValues is
        // null.
        this = new PgSdlDirtyTileOverlay();
    }

    public bool Update(DirtyRenderTileMap renderMap)
    {
        if (!IsVisible)
        {
            Clear();
            return false;
        }

        long now = Stopwatch.GetTimestamp();
        // A zero timestamp means no previous frame, after Create or Clear, so the first update
        // decays nothing instead of using a stale interval.
        float deltaTime = LastUpdateTimestamp == 0
            ? 0
            : (float)((double)(now - LastUpdateTimestamp) / Stopwatch.Frequency);
        LastUpdateTimestamp = now;

        return Update(renderMap, deltaTime);
    }

    public bool Update(DirtyRenderTileMap renderMap, float deltaTime)
    {
        if (!IsVisible)
        {
            Clear();
            return false;
        }

        // Non-positive settings fall back to the defaults, so a zero-initialized overlay still
        // fades.
        var fadeDuration = FadeDurationSeconds > 0 ? FadeDurationSeconds : DefaultFadeDurationSeconds;
        var fadeThreshold = FadeThreshold > 0 ? FadeThreshold : DefaultFadeThreshold;
        // Example: 0.035 s frames with the 0.35 s default give a decay of 0.1 per update, so an
        // untouched tile goes from 1 to 0 in about ten updates.
        var decayAmount = deltaTime / fadeDuration;
        bool anyVisible = false;

        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                int index = DirtyRenderTileMap.GetTileIndex(x, y);

                float fadeValue = renderMap.IsTileDirty(x, y)
                    ? 1f
                    : PgMath.Max(0, FadeValues[index] - decayAmount);

                // Values under the threshold snap to zero so the overlay stops animating instead
                // of chasing near-invisible remnants.
                if (fadeValue < fadeThreshold)
                {
                    fadeValue = 0;
                }

                FadeValues[index] = fadeValue;
                // One lit tile is enough to report that the fade is still running.
                anyVisible |= fadeValue > 0;
            }
        }

        IsAnimating = anyVisible;
        return IsAnimating;
    }

    public void Clear()
    {
        if (FadeValues != null)
        {
            Array.Clear(FadeValues);
        }

        IsAnimating = false;
        LastUpdateTimestamp = 0;
    }
}
