using IXDATOR.Client.Ui.Views;
namespace IXDATOR.Client.Ui.Chrome;

/// <summary>Mouse back / forward navigation over the places the user has been.</summary>
internal sealed class NavigationHistory
{
    /// <summary>Locations the user has been at, oldest to newest.</summary>
    public readonly List<NavigationLocation> Locations = [];

    /// <summary>Index of the location currently being shown.</summary>
    public int Current = -1;

    /// <summary>True when there is a location before the current one.</summary>
    public bool CanGoBack => Current > 0;

    /// <summary>True when there is a location after the current one.</summary>
    public bool CanGoForward => Current < Locations.Count - 1;

    /// <summary>
    /// Records the current location; navigating away from a past point forks off
    /// the locations that followed it.
    /// </summary>
    public void Record(NavigationLocation location)
    {
        if (Current >= 0 && Locations[Current] == location) return;

        Locations.RemoveRange(Current + 1, Locations.Count - (Current + 1));
        Locations.Add(location);
        Current = Locations.Count - 1;
    }

    /// <summary>Goes to the previous location.</summary>
    public void GoBack(Workspace workspace)
    {
        if (CanGoBack) GoTo(workspace, Current - 1);
    }

    /// <summary>Goes to the next location.</summary>
    public void GoForward(Workspace workspace)
    {
        if (CanGoForward) GoTo(workspace, Current + 1);
    }

    private void GoTo(Workspace workspace, int index)
    {
        var location = Locations[index];
        // Reopens the tab if it was closed while away; the tab kind decides the view.
        var panel = Workspace.FindTabPanel(workspace.Root, x => x.HasOpenTab(location.TabId))
            ?? Workspace.FindTabPanel(workspace.Root, x => x.HasClosedTab(location.TabId))
            ?? workspace.Focused;
        if (!panel.GoToLocation(location)) return;
        workspace.Focused = panel;
        Current = index;
    }
}
