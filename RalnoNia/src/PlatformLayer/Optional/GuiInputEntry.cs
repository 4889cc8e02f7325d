/*
 * Entries of a GuiInputRelay: a registered Gui with the z-index it sorts by (higher first), and an
 * event filter, a callback with its user data that returns true to keep an event from a Gui.
 */
namespace RalnoNia.PlatformLayer.Optional;

public struct GuiInputEntry
{
    public Gui Gui;
    public int ZIndex;
}

public unsafe struct InputEventFilter
{
    public delegate*<Gui, InputEvent, ulong, bool> Callback;
    public ulong UserData;
}
