using IXDATOR.Client.Ui.Panels;
using RalnoNia;

namespace IXDATOR.Client.Ui.Overlays;

// A panel shown in a popup over the workspace, with a header to move it into a tab or close it.
internal sealed class PanelPopup(IPanel panel)
{
    public readonly IPanel Panel = panel;
    public Size Width = Size.Pixels(700);
    public Size Height = Size.Fit;
    public bool DrawHeader = true;
    public bool Opened;
}
