/*
 * Draws a shape as a white floating panel with a soft shadow offset downward and a thin gray
 * outline.
 */
using System.Numerics;
using IXDATOR.Ui;
using RalnoNia;

namespace IXDATOR.Client.Ui.Shared;

public static class UiIslandDrawing
{
    public static void DrawUiIsland(this Gui gui, SdShape shape)
    {
        gui.DrawSdShape(shape)
            .OuterShadow(new PgColor(0f, 0f, 0f, 0.1f), new Vector2(0f, 3f), 16f, -6f)
            .SolidColor(Colors.White)
            .Stroke(Colors.Gray11, 1f, 0.5f);
    }
}
