/*
 * Contract for a tab panel: it draws itself each frame and reports an icon, a title and a URI that
 * identifies it.
 */
using IXDATOR.Ui;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels;

internal interface IPanel
{
    void DrawGui(Gui gui, bool focused);

    public string GetIcon() => Icons.Default;

    public string GetTitle();

    public string GetUri();
}
