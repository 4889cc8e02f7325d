namespace IXDATOR.Client.Ui.Views;

/// <summary>A place the user has been: the tab, and the URI of the panel it showed.</summary>
internal readonly record struct NavigationLocation(Guid TabId, string Uri);
