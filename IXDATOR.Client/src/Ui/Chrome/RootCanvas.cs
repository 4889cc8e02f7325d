using System;
using System.Numerics;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Chrome;

internal static class RootCanvas
{
    /// <summary>
    /// The canvas transform kept in storage across frames, started at the default view and eased
    /// toward its target view for <paramref name="viewport"/>.
    /// </summary>
    public static ref CanvasTransform CreateCanvasTransform(Gui gui, PgRect viewport)
    {
        ref var canvas = ref gui.Storage.GetStruct<CanvasTransform>();
        if (!canvas.IsInitialized)
        {
            canvas.IsInitialized = true;
            canvas.TargetView = CanvasView.Default;
            canvas.SmoothSpeed = 15f;
        }

        canvas.Update(gui, viewport);
        return ref canvas;
    }

    /// <summary>
    /// Draws a faint grid whose step adapts to the current canvas zoom level.
    /// 
    /// Each step fades in and out depending on how far apart its lines are on screen,
    /// so the grid neither gets too dense nor too sparse.
    /// </summary>
    public static void DrawLogarithmicCanvasGrid(Gui gui,
        PgRect rect, Vector2 origin, float spacing = 5.0f)
    {
        using var scope = gui.EnterStateScope();
        gui.SetZIndex(ref ZIndexes.DebugOverlay);

        // World units per screen pixel at the view's center, used to determine the visible window in grid units.
        Matrix4x4 inv = gui.State.Transform.TransformInverse;
        PgRect worldRect = PgRect.Transform(in rect, in inv);
        float pxPerWorld = MathF.Max(
            Vector2.Distance(PgMath.TransformPoint(rect.Center, in inv), PgMath.TransformPoint(rect.Center + Vector2.UnitX, in inv)),
            1e-6f);

        // Log of the ratio between neighbouring grid steps.
        float logRatio = MathF.Log(spacing);
        int first = (int)MathF.Floor(MathF.Log(7.0f * pxPerWorld) / logRatio) - 1;
        int last = (int)MathF.Ceiling(MathF.Log(360f * pxPerWorld) / logRatio) + 1;

        int minBase = 0; // Limits the step range to the base grid.
        int exponentLower = Math.Max(first, minBase);
        last = Math.Min(last, minBase);

        for (int i = exponentLower; i <= last; i++)
        {
            float stepWorld = MathF.Pow(spacing, i);
            float screenSpacing = stepWorld / pxPerWorld;
            float visibility = PgMath.Smoothstep(7f, 34f, screenSpacing) * (1f - PgMath.Smoothstep(180f, 360f, screenSpacing));
            if (visibility <= 0.01f) continue;

            PgColor color = new PgColor(Colors.Gray1, 0.055f * visibility);

            int xi0 = (int)MathF.Floor((worldRect.Left - origin.X) / stepWorld) - 1;
            int xi1 = (int)MathF.Ceiling((worldRect.Right - origin.X) / stepWorld) + 1;
            int yi0 = (int)MathF.Floor((worldRect.Top - origin.Y) / stepWorld) - 1;
            int yi1 = (int)MathF.Ceiling((worldRect.Bottom - origin.Y) / stepWorld) + 1;

            int xCount = xi1 - xi0 + 1, yCount = yi1 - yi0 + 1;
            if (xCount + yCount <= 0 || xCount + yCount >= 10000)
                continue;

            // Each line is emitted as a thin, long quad one pixel wide:
            // first all x lines, then all y lines.
            gui.CurrentUiMesh.SetWhiteTexture();
            var quads = gui.CurrentUiMesh.AddTriangulatedQuads(xCount + yCount);

            var rectX = new PgRect(origin.X + xi0 * stepWorld, worldRect.Top, pxPerWorld, worldRect.Height);
            for (int xi = 0; xi < xCount; xi++)
            {
                ref var qx = ref quads[xi];
                qx.Set(in rectX, in color, Vector2.Zero);
                rectX.X += stepWorld;
            }
            PgRect rectY = new(worldRect.Left, origin.Y + yi0 * stepWorld, worldRect.Width, pxPerWorld);
            for (int yi = 0; yi < yCount; yi++)
            {
                ref var quadY = ref quads[xCount + yi];
                quadY.Set(in rectY, in color, Vector2.Zero);
                rectY.Y += stepWorld;
            }
        }
    }
}
