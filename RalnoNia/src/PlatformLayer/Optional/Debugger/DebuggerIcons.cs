/*
 * Gui extension helpers: DrawIcon draws an icon code as one character in the given font, at size
 * 18 when Size is not positive, inside a state scope; DrawDebuggerToggleRow returns a checkbox
 * row's value.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static class DebuggerIcons
{
    public static void DrawIcon(this Gui gui, in DebuggerIconDrawArgs args)
    {
        using var _ = gui.EnterStateScope();

        float size = args.Size <= 0 ? 18f : args.Size;

        gui.SetTextFont(args.IconFont);
        gui.SetTextSize(size);
        gui.DrawTextAtPosition(((char)args.Icon).ToString(), args.Position);
    }

    public static bool DrawDebuggerToggleRow(this Gui gui, string label, bool value)
    {
        return gui.CheckboxRow(label, value).Value;
    }
}
