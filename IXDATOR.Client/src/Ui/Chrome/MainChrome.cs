using IXDATOR.Client.App;
using IXDATOR.Client.Commands;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Client.Ui.Views;
using IXDATOR.Core.Rpc;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;
using RalnoNia;
using static IXDATOR.Ui.Controls.GuiControls;
namespace IXDATOR.Client.Ui.Chrome;

/// <summary>Workspace construction and drawing: the sections on either side of the workspace.</summary>
internal static partial class MainChrome
{
    /// <summary>The member avatar and the name it was built for.</summary>
    private sealed class Avatar
    {
        public Guid UserId;
        public string UserName = "";
        public string Initials = "?";
    }

    /// <summary>Builds the workspace and side bar from the saved UI state, or a default layout, and loads the shortcuts.</summary>
    public static void Initialize(ClientState clientState)
    {
        SerializedUiState? saved = UiStateFile.Read(clientState);
        SplitItem root = saved?.Root is { } tree
            ? UiStateFile.RestoreSplitItem(tree, clientState)
            // Without a saved state, one tab panel holds a demo and a search panel.
            : SplitItem.ForTabPanel(new TabPanel(clientState,
                new DemoPanel(clientState), new SearchPanel(clientState)));
        clientState.Workspace = new Workspace(clientState, root);
        clientState.Sidebar = new Sidebar(clientState);
        if (saved?.Sidebar is { } sidebar) UiStateFile.RestoreSidebar(clientState.Sidebar, sidebar);
        clientState.Shortcuts.Load(clientState.SettingsManager);
    }

    /// <summary>The workspace: a top bar, the side bar, and the split tiles.</summary>
    public static void Draw(Gui gui, ClientState clientState)
    {
        Workspace workspace = clientState.Workspace;
        Sidebar sidebar = clientState.Sidebar;
        using var _ = gui.Node(Size.Expand()).Enter();
        Drawing.DrawBackgroundRect(gui, Colors.Gray13);

        // Update the tab drag once per frame, even when the screen gets more than one draw pass.
        if (gui.State.IsFirstPassThisFrame()) workspace.UpdateTabDrag(gui);
        workspace.RemoveEmptyTabPanels();

        // Once per frame: record the location for back/forward navigation and save the
        // UI state when it changed.
        if (gui.State.IsFirstPassThisFrame())
        {
            if (workspace.Focused.CurrentLocation() is { } location)
                clientState.NavigationHistory.Record(location);
            if (workspace.PollChanges() | sidebar.PollChanges()) UiStateFile.Save(clientState);
        }

        DrawTopBar(gui, clientState);
        bool sidebarDrawn = !clientState.Popups.HasOpen && sidebar.HasFocus && sidebar.Active != null;
        bool workspaceInteractive = !clientState.Popups.HasOpen && !sidebarDrawn;
        using (gui.Node(Size.Expand()).FlowX().Enter())
        {
            // The strip beside the workspace is always drawn, active panel or not.
            PgRect bar = sidebar.DrawBar(gui);
            using (gui.Node(Size.Expand()).FlowX().Enter())
            {
                // The active panel takes the left width and the workspace keeps the rest,
                // one shared draggable divider between them.
                ResizableSplitResult split = ResizableSplit.Horizontal(gui, ref sidebar.SplitState, sidebar.Active != null,
                    new ResizableSplitOptions
                    {
                        HandleWidth = 10f,
                        MinPrimaryWidth = 100f,
                        MinSecondaryWidth = 100f,
                        ControlledSide = ResizableSplitSide.Primary,
                        HandleColor = PgColor.TransparentWhite,
                        HandleHoverColor = Colors.Gray12
                    });

                if (split.ShouldDrawPrimary)
                    using (split.Primary.Enter())
                    {
                        Interactable panelInput = gui.CurrentNode.GetInteractable().PassThroughPropagation();
                        if (panelInput.OnPointerDown() || panelInput.OnChildAny(Interactions.KeyDown)) sidebar.HasFocus = true;
                        sidebar.DrawActivePanel(gui, bar, sidebarDrawn);
                    }

                if (split.ShouldDrawHandle) split.DrawHandle(gui, ref sidebar.SplitState);

                using (split.Secondary.Enter())
                using (gui.EnterDataAndStateScope("main"))
                using (gui.Node(Size.Expand()).PaddingRight(10).PaddingBottom(10).Enter())
                {
                    Interactable workspaceInput = gui.CurrentNode.GetInteractable().PassThroughPropagation();
                    if (workspaceInput.OnPointerDown() || workspaceInput.OnChildAny(Interactions.KeyDown)) sidebar.HasFocus = false;
                    workspace.Draw(gui, workspaceInteractive);
                }
            }
        }

        // Keeps a dragged tab visible when the pointer left the tab it was picked from.
        workspace.DrawTabDragOverlay(gui);
    }

    /// <summary>Draws the member avatar for opening the account context menu.</summary>
    public static void DrawUserAvatar(Gui gui, ClientApp clientApp)
    {
        if (clientApp.Directory.Account == null) return;
        using var _ = gui.Node(30, 30)
            .ContentAlign(0.5f)
            .Enter();

        var avatar = ManagedGui.Instance.GetObj<Avatar>();
        if (avatar.UserId != clientApp.Directory.Account.AccountId)
        {
            avatar.UserId = clientApp.Directory.Account.AccountId;
            avatar.UserName = clientApp.Directory.Account.Name;
            avatar.Initials = avatar.UserName.Length > 0
                ? avatar.UserName[..Math.Min(2, avatar.UserName.Length)].ToUpperInvariant() : "?";
        }
        var interactable = gui.CurrentNode.GetInteractable();
        gui.DrawSdCircle(gui.CurrentNode.Rect.Center, 15).SolidColor(interactable.OnHover() ? Colors.Blue10 : Colors.Blue11);
        gui.SetTextColor(Colors.Blue2);
        gui.SetTextFont(IXDATOR.Ui.Fonts.FontSemiBold);
        gui.DrawText(avatar.Initials);
        gui.AddTooltip(gui.CurrentNode, new(avatar.UserName));

        if (interactable.OnClick())
        {
            gui.OpenContextMenu(menu =>
            {
                menu.Add("Log out", Icons.Locked, () => clientApp.Logout());
            });
        }
    }
}
