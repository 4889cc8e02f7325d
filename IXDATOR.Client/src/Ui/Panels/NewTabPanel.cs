/*
 * Simple tab for the new-tab URI: centered greeting text plus a line that turns red while hovered.
 */
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels;

internal class NewTabPanel : IPanel
{
    public static string Uri = "ixdator://newtab";

    public void DrawGui(Gui gui, bool focused)
    {
        gui.CurrentNode.ContentAlign(0.5f);
        gui.DrawText("New Tab :)");

        // The hover line gets its own node so hovering is tested on that node alone, not on the
        // whole panel.
        using var _ = gui.Node().Enter();

        if (gui.CurrentNode.GetInteractable().OnHover())
            gui.SetTextColor(PgColor.Red);
        else
            gui.SetTextColor(PgColor.Black);
        gui.DrawText("Hover me!");
    }


    public string GetTitle()
    {
        return "New Tab";
    }

    public string GetUri()
    {
        return Uri;
    }

    /// <summary>
    /// The client state is not used; any other URI returns null.
    /// </summary>
    public static IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (uri.Equals(Uri, StringComparison.OrdinalIgnoreCase))
            return new NewTabPanel();

        return null;
    }
}
