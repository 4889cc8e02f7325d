/*
 * Helpers for the immediate-mode GUI: a popup entry animation, a checkbox that writes back through
 * a ref, and a way to keep one managed object per data scope by storing a GCHandle pointer in a
 * long slot of that scope's storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IXDATOR.Ui.Controls;
using RalnoNia;
using RalnoNia.Text;

namespace IXDATOR.Client.Ui.Shared;

internal static class Controls
{
    public static void AnimatePopup(Gui gui, LayoutNode node)
    {
        using var scope = gui.EnterDataScope(0, cleanupAfterTimeUnused: 0f);

        ref var progress = ref gui.Storage.GetFloat(0);
        // Progress lives in float slot 0 of its own data scope, so each popup keeps its own value
        // between frames while SmoothLerp moves it towards 1.
        gui.SmoothLerp(ref progress, 1f, speed: 20f);

        if (progress > 1.0f)
        {
            return;
        }

        // At progress 0.5 the node draws at scale 0.9 around its center with alpha 0.5; at 0 it
        // starts at 0.8 and fully transparent.
        gui.SetScale(float.Lerp(0.8f, 1.0f, progress), node.Rect.Center);
        gui.SetBlendColor(new PgColor(1f, 1f, 1f, progress));
    }

    public static void CheckboxClassic(this Gui gui, ref bool value, bool disabled = false)
    {
        value = GuiControls.Checkbox(gui, value, disabled).Value;
    }

    static unsafe ReadOnlySpan<char> StringViewToSpan(StringView text)
    {
        return new ReadOnlySpan<char>(text.Bytes.Ptr, (int)text.Bytes.Count / sizeof(char));
    }

    public static T Get<T>(this Storage storage)
        where T : new()
    {
        const long sentinel = -1;
        ref var rawHandlePtr = ref storage.GetLong(sentinel);
        // A slot still holding -1 has no object yet; the first call creates one and stores its
        // handle, and later calls read that same object back.
        if (rawHandlePtr == sentinel)
        {
            var newPanel = new T();

            var newHandle = GCHandle.Alloc(newPanel);
            var newHandlePtr = GCHandle.ToIntPtr(newHandle);
            rawHandlePtr = Unsafe.BitCast<nint, long>(newHandlePtr);

            return newPanel;
        }

        var handlePtrToUse = Unsafe.BitCast<long, nint>(rawHandlePtr);
        var handle = GCHandle.FromIntPtr(handlePtrToUse);
        return (T)handle.Target!;
    }
}
