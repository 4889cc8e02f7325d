using IXDATOR.Client.App;
using IXDATOR.Client.Commands;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Data;
using IXDATOR.Data.PerfTrace;
using IXDATOR.Ui.Host;
using RalnoNia;
namespace IXDATOR.Client.Ui.Chrome;

/// <summary>Chrome root: the top bar, side bar, and workspace of one project.</summary>
internal static class GuiRoot
{
    /// <summary>Owns GUI objects by their creation context.</summary>
    public static readonly ManagedGui ManagedGui = new();

    /// <summary>
    /// One-time setup: the default font, required before anything draws.
    /// </summary>
    public static void InitializeGui(Gui gui)
    {
        ManagedGui.gui = gui;
        IXDATOR.Ui.Host.ManagedGui.Instance = ManagedGui;
        gui.Config.DefaultFont = IXDATOR.Ui.Fonts.FontRegular;
    }

    /// <summary>Runs the callbacks queued for the end of the frame.</summary>
    public static void AfterFrame() => ManagedGui.AfterFrameCallbacks();

    /// <summary>Runs every pass: handles shortcuts and draws the full UI.</summary>
    public static void OnGui(Gui gui, ClientState clientState)
    {
        using var trace = Systrace.BeginEvent("OnGui");

        // Once per frame: reconnect a lost session and pull the latest base state.
        if (gui.State.IsFirstPassThisFrame())
        {
            // A lost connection is reconnected in place.
            if (clientState.Session.LostConnection(clientState.RpcEndpoint)) ProjectLoader.Reconnect(clientState);
            clientState.FrameStats.BeginFrame();
            clientState.BaseSession.UpdateFromBase();
            clientState.ConfigSession.UpdateFromBase();
        }

        using (gui.Node(Size.Expand()).FlowDir(Axis.Y).Enter())
        {
            using (gui.EnterDataScope("connected"))
            {
                if (clientState.IsLoaded)
                {
                    // Per-frame rebuild of the authored-object views, on the first pass only.
                    if (gui.State.IsFirstPassThisFrame()) clientState.ClientObjStore.BeforeFirstPassOfFrame();

                    clientState.Popups.Draw(gui, clientState.Workspace.Focused);
                    MainChrome.Draw(gui, clientState);
                    HandleShortcuts(gui, clientState);
                    clientState.CommandPalette.Handle(gui);
                    Overlays.Notifications.Draw(gui, clientState.Notifications, clientState);
                    clientState.Alerts.DrawAlerts(gui);
                }
                else if (clientState.RpcEndpoint.IsConnected)
                {
                    gui.CurrentNode.ContentAlign(0.5f, 0.5f);
                    gui.DrawText("Loading project...");
                }
                else if (clientState.App.Directory.Token == null) LoginScreen.Draw(gui, clientState.App.Directory);
                else
                {
                    gui.CurrentNode.ContentAlign(0.5f, 0.5f);
                    gui.DrawText("Connecting...");
                }
            }
        }

        // Edits made by retained controls during this pass show from the next frame.
        clientState.BaseSession.EndReadPass();
        clientState.ConfigSession.EndReadPass();
    }

    /// <summary>Runs the command of every invoked shortcut.</summary>
    private static void HandleShortcuts(Gui gui, ClientState clientState)
    {
        using var trace = Systrace.BeginEvent(nameof(HandleShortcuts));

        foreach (ShortcutAction action in ShortcutActions.All)
        {
            if (action.Command is Command command && clientState.Shortcuts.IsInvoked(gui, action)) command.Execute(clientState);
        }
    }
}
