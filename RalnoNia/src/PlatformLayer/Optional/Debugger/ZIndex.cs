/*
 * Z-order constants; Popup.Enter adds AppOverlay to the current index, so 5 becomes 1005.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public static class ZIndex
{
    public const int ResizeHandle = 10;
    public const int AppOverlay = 1000;
    public const int Popup = 999999;
    public const int ContextMenu = 998000;
    public const int InputPlayback = int.MaxValue;
}
