/*
 * Fixed z-index layers that set drawing order, from tab bars through tab content, popups and menus
 * up to the debug overlay.
 */
using RalnoNia;

namespace IXDATOR.Ui.Controls;



public static class ZIndexes
{
    public static int GetControlPopup(Gui gui)
    {
        // Offset from the current z-index, so the popup stacks above whatever is drawing it.
        return gui.State.ZIndex + 10;
    }
    //TabBar
    public static int TabBar = 10;
    public static int TabBarActiveBackground = 11;
    public static int TabBarActive = 12;

    //Tab Content
    public static int TabContent = 100;
    public static int PopUp = 1000;
    
    public static int PopUpBand = 1000;

    //Menu
    public static int Menu = 100000;
    
    public static int DebugOverlay = 1000000;

    
}
