/*
 * Draws the current user's bookmarks as a vertical list of rows, each showing an icon and a name,
 * and turns this panel's fixed URI back into a panel. Clicking a row resolves the bookmark's
 * stored URI through PanelUri and opens the resulting panel in a new tab of the focused workspace
 * area. ConstructFromUri is the entry point from the other direction: it answers only for this
 * panel's own URI.
 */
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels;

class BookmarkPanel(ClientState _clientState) : IPanel
{
    private const string Uri = "ixdator://bookmarks";

    public void DrawGui(Gui gui, bool focused)
    {
        // The user is looked up on every draw, so the list shows the bookmarks as they are in the
        // config session at that frame.
        var user = CurrentUser.GetCurrentUser(_clientState.ConfigSession);
        using(gui.Node(Size.Expand()).Padding(14, 17).Gap(5).Enter())
        {
            foreach (var bookmark in user.Bookmarks)
            {
                using(gui.Node().FlowX().Gap(10).ContentAlignY(0.5f).PaddingX(5).Enter())
                {
                    // The interactable belongs to the whole row node, so hover and click cover the
                    // icon, the text and the row padding.
                    var i = gui.CurrentNode.GetInteractable();
                    if(i.OnHover())
                    {
                        gui.DrawSdBackgroundRect(2)
                            .SolidColor(Colors.Gray12);
                    }
                    if(i.OnClick())
                    {
                        var uriPanel = PanelUri.PanelFromUri(bookmark.Uri, _clientState);
                        // If no panel recognises the bookmark's URI, the click has no effect.
                        if (uriPanel != null)
                        {
                            _clientState.Workspace.Focused.OpenPanelInNewTab(uriPanel);
                        }
                    }
                    if(i.OnContextClick())
                    {
                        gui.OpenContextMenu(menu =>
                        {
                            menu.Add("Remove", IXDATOR.Ui.Icons.Cross, () => {});
                        });
                    }
                    IXDATOR.Ui.Icons.DrawIcon(gui, bookmark.Icon, 14);
                    gui.DrawText(bookmark.Name);
                }
            }
        }
    }

    public string GetTitle()
    {
        return "Bookmarks";
    }

    public string GetUri()
    {
        return Uri;
    }

    public string GetIcon()
    {
        return IXDATOR.Ui.Icons.Bookmark;
    }

    public static new IPanel? ConstructFromUri(string uri, ClientState clientState)
    {
        if (string.Equals(uri, Uri, StringComparison.InvariantCultureIgnoreCase))
        {
            return new BookmarkPanel(clientState);
        }

        return null;
    }
}
