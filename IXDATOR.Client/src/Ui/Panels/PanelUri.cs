/*
 * Maps a URI to a new panel by asking each panel kind in turn and taking the first non-null
 * result; null means no kind recognized it.
 */
namespace IXDATOR.Client.Ui.Panels;

internal static class PanelUri
{
    public static IPanel? PanelFromUri(string uri, ClientState clientState)
    {
        // The first match wins, so a URI claimed by an earlier kind never reaches the ones after
        // it.
        return NewTabPanel.ConstructFromUri(uri, clientState)
               ?? TextPanel.ConstructFromUri(uri, clientState)
               ?? ImportDumpPanel.ConstructFromUri(uri, clientState)
               ?? DemoPanel.ConstructFromUri(uri, clientState)
               ?? NetworkMessagesPanel.ConstructFromUri(uri, clientState)
               ?? ModelGraph.ModelGraphPanel.ConstructFromUri(uri, clientState)
               ?? BookmarkPanel.ConstructFromUri(uri, clientState)
               ?? SearchPanel.ConstructFromUri(uri, clientState)
               ?? CreateObjectPanel.ConstructFromUri(uri, clientState)
               ?? ObjectDetailPanel.ConstructFromUri(uri, clientState)
               ?? TablePanel.ConstructFromUri(uri, clientState)
               ?? HistoryPanel.ConstructFromUri(uri, clientState)
               ?? Settings.SettingsPanel.ConstructFromUri(uri, clientState);
    }

    /// <summary>
    /// The reverse direction is simply the panel's own URI; for the panels shown, PanelFromUri
    /// turns that URI back into the same kind of panel.
    /// </summary>
    public static string UriFromPanel(IPanel panel)
    {
        return panel.GetUri();
    }
}
