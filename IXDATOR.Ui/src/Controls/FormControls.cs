/*
 * Holds small shared form types. `Control<T>` bundles a control's value, its changed-this-frame
 * flag, its interactable and its layout node. `ScrollViewScope` closes a scroll view's content
 * node and then handles and draws its vertical and horizontal bars. `Tooltip` pairs optional text
 * with a shortcut.
 */
using System.Runtime.CompilerServices;
using IXDATOR.Data;
using RalnoNia;
using RalnoNia.Internal;

namespace IXDATOR.Ui.Controls;

public struct Control<T>
{
    public required T Value;
    public required bool Changed;
    public required Interactable ValueInteractable;
    public required LayoutNode LayoutNode;

    /// <summary>
    /// Lets a control result be used directly wherever its value type is expected.
    /// </summary>
    public static implicit operator T(Control<T> control) => control.Value;
}

public struct ScrollViewScope : IDisposable
{
    public EnteredLayoutNodeScope NodeScope;
    public ScrollView ScrollView;
    public Gui Gui;

    public void Dispose()
    {
        // The content node is left first, and the bars are drawn only after that.
        NodeScope.Dispose();
        DrawScrollBars(Gui, ScrollView);
    }

    private static void DrawScrollBars(Gui gui, ScrollView sv)
    {
        using var dataScope = gui.EnterDataScope("ScrollBarScope");

        if (sv.TryGetVerticalScrollBarArgs(8, out var barData, sv.Args.VerticalBarVisibility))
        {
            var trackInteractable = gui.GetInteractable(barData.TrackRect);
            var handleInteractable = gui.GetInteractable(barData.HandleRect);

            sv.HandleVerticalScrollBarInput(gui, ref barData, trackInteractable, handleInteractable);
            // A hovered or dragged handle targets 1, and `SmoothLerp` eases `t` toward it, so the
            // color fades from `Black15` toward `PureWhite15` rather than jumping.
            var target = handleInteractable.OnAny(Interactions.Drag | Interactions.Hover)
                ? 1f
                : 0f;
            var t = Animations.SmoothLerp(gui, target);

            gui.DrawSdRect(barData.HandleRect, 3)
                .SolidColor(PgColor.Lerp(Colors.Black15, Colors.PureWhite15, t));
        }

        if (sv.TryGetHorizontalScrollBarArgs(8, out var barData2,
                sv.Args.HorizontalBarVisibility))
        {
            var trackInteractable = gui.GetInteractable(barData2.TrackRect);
            var handleInteractable = gui.GetInteractable(barData2.HandleRect);

            sv.HandleHorizontalScrollBarInput(gui, ref barData2, trackInteractable,
                handleInteractable);
            var target = handleInteractable.OnAny(Interactions.Drag | Interactions.Hover)
                ? 1f
                : 0f;
            var t = Animations.SmoothLerp(gui, target);

            gui.DrawSdRect(barData2.HandleRect, 3)
                .SolidColor(PgColor.Lerp(Colors.Black15, Colors.PureWhite15, t));
        }
    }
}

public struct Tooltip
{
    public Shortcut Shortcut;
    public string? Text;

    public Tooltip(string? text, Shortcut shortcut = default)
    {
        Shortcut = shortcut;
        Text = text;
    }

    /// <summary>
    /// A tooltip is empty only when the shortcut is bitwise default and the text is null. An empty
    /// string therefore still counts as content.
    /// </summary>
    public bool IsEmpty() => Shortcut.MemoryEquals(default) && Text == null;

    public static implicit operator Tooltip(string? text) => new(text);
}
