using IXDATOR.Ui;
using RalnoNia;
using IXDATOR.Ui.Controls;

namespace IXDATOR.Client.Ui.Chrome;

internal static partial class MainChrome
{
    /// <summary>The bar above the workspace: back and forward, the project's name (to the projects overview), the command palette and the member avatar.</summary>
    private static void DrawTopBar(Gui gui, ClientState clientState)
    {
        using var _ = gui.Node().Width(Size.Expand()).Height(40).PaddingX(10).FlowX().ContentAlignY(0.5f).Gap(6).Enter();
        var history = clientState.NavigationHistory;
        if (gui.IconButton(Icons.ArrowLeft, new Tooltip("Back"), disabled: !history.CanGoBack))
            history.GoBack(clientState.Workspace);
        if (gui.IconButton(Icons.ArrowRight, new Tooltip("Forward"), disabled: !history.CanGoForward))
            history.GoForward(clientState.Workspace);
        gui.SetTextFont(Fonts.FontMedium);
        // The project's name leads to the projects overview, whose back link returns here.
        using (gui.Node().Enter())
        {
            if (gui.CurrentNode.GetInteractable().OnClick()) clientState.App.ShowProjectsOverview = true;
            gui.DrawText(clientState.Project.Name);
        }
        gui.Node().Width(Size.Expand());
        if (gui.IconButton(Icons.Search, new Tooltip("Command palette")))
            clientState.CommandPalette.Open();
        DrawUserAvatar(gui, clientState.App);
    }
}
