using System.Linq;
using System.Numerics;
using IXDATOR.Data;

using RalnoNia;

using System.Runtime.CompilerServices;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;

namespace IXDATOR.Ui;

public static class RalnoNiaExtensions
{
    /// <summary>
    /// Smoothly animates a drawn <see cref="LayoutNode"/> from its previous position to its current one — a
    /// translation offset decaying toward zero via <see cref="Animations.SmoothLerp(Gui,
    /// ref Vector2, Vector2, float)"/>.
    /// </summary>
    /// <remarks>
    /// The first draw, and a draw after the node was skipped for a frame, only record the position without
    /// animating; one further frame is waited for the layout to settle before animating.
    /// </remarks>
    public static void AnimateNode(this Gui gui, LayoutNode layoutNode, bool enabled = true, float speed = 22f)
    {
        ref var info = ref gui.Storage.GetStruct<AnimInfo>();
        var pos = layoutNode.Rect.Position - layoutNode.Parent.Rect.Position;
        var frame = gui.State.CompletedFrameCount;
        bool reappeared = info.HasPosition && frame > info.LastDrawnFrame + 1;
        info.LastDrawnFrame = frame;

        if (!enabled)
        {
            info.PreviousPosition = pos;
            info.Offset = Vector2.Zero;
            info.HasPosition = true;
            info.IsReadyToAnimate = true;
            return;
        }
        if (!info.HasPosition | reappeared)
        {
            // First draw, or the node wasn't drawn in the previous frame: record the position, animate nothing.
            info.PreviousPosition = pos;
            info.Offset = Vector2.Zero;
            info.InitializedFrame = frame;
            info.HasPosition = true;
            info.IsReadyToAnimate = false;
            return;
        }
        if (!info.IsReadyToAnimate)
        {
            // One extra frame gives the layout time to settle.
            if (frame <= info.InitializedFrame + 1)
            {
                info.PreviousPosition = pos;
                return;
            }
            info.IsReadyToAnimate = true;
        }

        if (Vector2.DistanceSquared(info.PreviousPosition, pos) > 0.0001f)
        {
            info.Offset += info.PreviousPosition - pos;
            info.PreviousPosition = pos;
        }
        Animations.SmoothLerp(gui, ref info.Offset, Vector2.Zero, speed);
        if (info.Offset != Vector2.Zero)
            gui.SetLocalTranslation(info.Offset);
    }

    public static void SetLocalTranslation(this Gui gui, Vector2 translation)
    {
        gui.SetTransform(Matrix4x4.CreateTranslation(new Vector3(translation, 0)) * gui.State.Transform.Transform);
    }

    public static bool OnControlHold(this TransformedInput input)
        => input.OnKeyHold(Key.LeftControl) || input.OnKeyHold(Key.RightControl);

    public static bool OnShiftHold(this TransformedInput input)
        => input.OnKeyHold(Key.LeftShift) || input.OnKeyHold(Key.RightShift);

    public static bool OnAltHold(this TransformedInput input)
        => input.OnKeyHold(Key.LeftAlt) || input.OnKeyHold(Key.RightAlt);

    /// <summary>
    /// Open mode from the held modifiers: none → default, ctrl → new tab without switching, ctrl+shift → new tab
    /// with switching.
    /// </summary>
    public static OpenMode OpenModeFromModifiers(this Gui gui)
    {
        if (!gui.Input.OnControlHold())
            return OpenMode.Default;
        return gui.Input.OnShiftHold() ? OpenMode.NewTabWithSwitch : OpenMode.NewTabWithoutSwitch;
    }

    /// <summary>
    /// Middle-click opens in a new tab without switching; a left click (or a click with the given
    /// <paramref name="clickCount"/>) opens according to the held modifiers.
    /// </summary>
    public static bool OnOpenClick(this Interactable input, Gui gui, out OpenMode openMode, int clickCount = 0)
    {
        // Middle-click: open in a new tab without switching.
        if (input.OnClick(MouseButtons.Middle))
        {
            openMode = OpenMode.NewTabWithoutSwitch;
            return true;
        }
        // A click count of 0 means a plain single click.
        if (clickCount == 0 ? input.OnClick(MouseButtons.Left) : input.OnClick(clickCount, MouseButtons.Left))
        {
            openMode = OpenModeFromModifiers(gui);
            return true;
        }
        openMode = OpenMode.Default;
        return false;
    }

    public static Picker<T> GetPicker<T>(this Gui gui)
        => ManagedGui.Instance.GetObj<Picker<T>>();

    private struct AnimInfo
    {
        public Vector2 PreviousPosition;
        /// <summary>Remaining translation — decays toward zero each frame.</summary>
        public Vector2 Offset;
        public ulong InitializedFrame;
        public ulong LastDrawnFrame;
        public bool HasPosition;
        public bool IsReadyToAnimate;
    }
}
