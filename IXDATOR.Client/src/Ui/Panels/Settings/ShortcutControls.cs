/*
 * Provides the input box for recording keyboard shortcuts and helpers that draw and describe them.
 * ShortcutInput is a focusable box. While it has focus, Backspace or Escape clears an existing
 * shortcut; otherwise TryCapture records the first newly pressed non-modifier key together with
 * the currently held modifiers. The box does not store anything itself. It returns the new value
 * and a Changed flag, so the caller must keep the value and pass it back on the next frame.
 * DrawKeys, DrawHeldKeys and Describe share the fixed Ctrl, Alt, Shift order.
 */
using IXDATOR.Client.Commands;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels.Settings;

internal static class ShortcutControls
{
    // the lowest key codes are the modifier keys and are never captured on their own
    static readonly Key[] CapturableKeys = Enum.GetValues<Key>()
        .Distinct()
        .Where(x => (int)x is < 0 or > 8)
        .ToArray();

    public static bool TryCapture(Gui gui, out Shortcut shortcut)
    {
        // do not capture modifiers. these are only modifiers for a given key
        foreach (var key in CapturableKeys)
        {
            if (gui.Input.OnKeyDown(key))
            {
                // Modifiers are read at the moment of the key press, so Ctrl held with K gives a
                // Ctrl+K shortcut.
                shortcut = Shortcut.Create(ShortcutBindings.HeldModifiers(gui), key);
                return true;
            }
        }

        shortcut = default;
        return false;
    }

    public static IXDATOR.Ui.Controls.Control<Shortcut> ShortcutInput(this Gui gui, Shortcut value, string placeholder)
    {
        LayoutNode node;
        Interactable interactable;
        bool changed;
        using (gui.Node().MinWidth(140).Height(28).PaddingX(9).FlowX().Gap(6).ContentAlignY(.5f).Enter())
        {
            interactable = gui.CurrentNode.GetInteractable().MakeFocusable(focusReason: FocusReason.Interact);
            var focused = interactable.HasFocus();
            changed = false;

            var bg = gui.DrawSdBackgroundRect(4);
            if (focused)
                bg.Stroke(Colors.Blue, 2);
            else
                bg.Stroke(Colors.BorderGray, 1);
            
            if (focused)
            {
                // use this to reset a shortcut
                if (!value.IsNone() && (gui.Input.OnKeyDown(Key.Backspace) || gui.Input.OnKeyDown(Key.Escape)))
                {
                    value = default;
                    changed = true;
                }
                else if (TryCapture(gui, out var v))
                {
                    value = v;
                    changed = true;
                }
            }

            gui.SetTextSize(13);
            
            // A set value is shown as key chips. An empty, focused box shows the modifiers being
            // held as live feedback. An empty, unfocused box shows the placeholder.
            if (!value.IsNone())
                DrawKeys(gui, value, Colors.Gray13, Colors.Gray4);
            else if (focused)
                DrawHeldKeys(gui);
            else
            {
                gui.SetTextColor(ref Colors.Gray7);
                gui.DrawText(placeholder);
            }

            node = gui.CurrentNode;
        }
        return new IXDATOR.Ui.Controls.Control<Shortcut>
        {
            Value = value,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = node,
        };
    }

    public static void DrawHeldKeys(Gui gui)
    {
        using (gui.Node().Height(20).PaddingX(6).FlowX().Gap(5).ContentAlignY(.5f).Enter())
        {
            gui.DrawSdBackgroundRect(3).SolidColor(Colors.White).Stroke(Colors.Blue4, 1.5f);

            gui.SetTextSize(12);
            DrawModifiers(gui, ShortcutBindings.HeldModifiers(gui), Colors.Blue2);
            // A thin 1x12 bar after the held modifiers marks where the captured key will appear.
            using (gui.Node(1, 12).Enter())
                gui.DrawBackgroundRect(ref Colors.Blue4);
        }
    }

    public static void DrawKeys(Gui gui, Shortcut shortcut, PgColor background, PgColor text)
    {
        using (gui.Node().Height(20).PaddingX(6).FlowX().Gap(5).ContentAlignY(.5f).Enter())
        {
            gui.DrawSdBackgroundRect(3).SolidColor(background);

            gui.SetTextSize(12);
            DrawModifiers(gui, shortcut.Modifiers, text);

            gui.SetTextColor(ref text);
            gui.DrawText(KeyName(shortcut.Key));
        }
    }

    static void DrawModifiers(Gui gui, Modifiers modifiers, PgColor text)
    {
        if (modifiers.HasFlag(Modifiers.Control))
            DrawModifier(gui, "Ctrl", text);
        if (modifiers.HasFlag(Modifiers.Alt))
            DrawModifier(gui, "Alt", text);
        if (modifiers.HasFlag(Modifiers.Shift))
            DrawModifier(gui, "Shift", text);
    }

    /// <summary>
    /// Each modifier is followed by a grey "+", so Ctrl with Shift reads "Ctrl+Shift+" ahead of the
    /// key.
    /// </summary>
    static void DrawModifier(Gui gui, string name, PgColor text)
    {
        gui.SetTextColor(ref text);
        gui.DrawText(name);
        gui.SetTextColor(ref Colors.Gray8);
        gui.DrawText("+");
    }

    public static string Describe(Shortcut shortcut)
    {
        // Control with Shift and ArrowLeft gives "Ctrl+Shift+Left", in the same order as
        // DrawModifiers.
        return $"{(shortcut.Modifiers.HasFlag(Modifiers.Control) ? "Ctrl+" : "")}{(shortcut.Modifiers.HasFlag(Modifiers.Alt) ? "Alt+" : "")}{(shortcut.Modifiers.HasFlag(Modifiers.Shift) ? "Shift+" : "")}{KeyName(shortcut.Key)}";
    }

    /// <summary>
    /// Gives short labels for a few keys; every other key falls back to its enum name.
    /// </summary>
    static string KeyName(Key key) => key switch
    {
        Key.Escape => "Esc",
        Key.Backspace => "Backspace",
        Key.Minus => "-",
        Key.ArrowLeft => "Left",
        Key.ArrowRight => "Right",
        Key.ArrowUp => "Up",
        Key.ArrowDown => "Down",
        _ => key.ToString(),
    };
}
