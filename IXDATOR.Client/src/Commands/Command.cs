/*
 * Defines the client's command catalogue as a value type that pairs a label, an action on
 * ClientState and an icon. Each command is built once as a static field, and all of them are
 * gathered into the Commands array. Most actions work on the workspace's focused tab panel, or
 * open a search definition in the command palette whose selection callback does the real work.
 * Longer work, such as model export and test data generation, runs through ClientData.RunAsync and
 * reports its outcome as notifications. Equality and hashing use only the label's characters.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Chrome;
using IXDATOR.Client.Ui.Overlays;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Client.Ui.Panels.ModelGraph;
using IXDATOR.Client.Ui.Panels.Settings;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;
using System;
using System.Linq;

namespace IXDATOR.Client.Commands;

/// <summary>
/// Equality uses only Id, so two commands with the same label are equal even if their actions or
/// icons differ.
/// </summary>
internal struct Command : IEquatable<Command>
{
    public static readonly Command ImportJsonDump =
        Create("Import JSON dump", static c => c.Workspace.Focused.OpenPanelInNewTab(new ImportDumpPanel(c)), Icons.Import);

    public static readonly Command GenerateTestData =
        Create("Generate test data", GenerateTestDataFromPlugin, Icons.Plus);

    /// <summary>
    /// The three close commands share CreateCloseTabs, so each scope's label and icon come from
    /// TabPanel and stay in step with the tab panel's own close actions.
    /// </summary>
    public static readonly Command CloseActiveTab =
        CreateCloseTabs(TabPanel.TabCloseScope.Tab);

    public static readonly Command CloseOtherTabs =
        CreateCloseTabs(TabPanel.TabCloseScope.Others);

    public static readonly Command CloseRightTabs =
        CreateCloseTabs(TabPanel.TabCloseScope.Right);

    public static readonly Command DuplicateTab =
        Create("Duplicate tab", static c => c.Workspace.Focused.DuplicateTab(), Icons.OpenNew);

    public static readonly Command NavigateForward =
        Create("Forward", static c => c.NavigationHistory.GoForward(c.Workspace), Icons.ArrowRight);

    public static readonly Command NavigateBackwards =
        Create("Back", static c => c.NavigationHistory.GoBack(c.Workspace), Icons.ArrowLeft);

    public static readonly Command ReopenLastTab =
        Create("Reopen last tab", static c => c.Workspace.Focused.ReopenLastTab(), Icons.Undo);

    public static readonly Command NextTab =
        Create("Next tab", static c => c.Workspace.Focused.ActivateNextTab(), Icons.ChevronRight);

    public static readonly Command PreviousTab =
        Create("Previous tab", static c => c.Workspace.Focused.ActivatePreviousTab(), Icons.ChevronLeft);

    public static readonly Command OpenNewTab =
        Create("Open new tab", static c => c.Workspace.Focused.OpenPanelInNewTab(new NewTabPanel()), Icons.OpenNew);

    public static readonly Command SplitVertically =
        Create("Split vertically", static c => c.Workspace.Split(c.Workspace.Focused, RalnoNia.Axis.Y), Icons.SplitVertically);

    public static readonly Command SplitHorizontally =
        Create("Split horizontally", static c => c.Workspace.Split(c.Workspace.Focused, RalnoNia.Axis.X), Icons.SplitHorizontally);

    public static readonly Command FocusPanelLeft =
        Create("Focus panel to the left", static c => c.Workspace.FocusTabPanelInDirection(FocusDirection.Left), Icons.ArrowLeft);

    public static readonly Command FocusPanelRight =
        Create("Focus panel to the right", static c => c.Workspace.FocusTabPanelInDirection(FocusDirection.Right), Icons.ArrowRight);

    public static readonly Command FocusPanelUp =
        Create("Focus panel above", static c => c.Workspace.FocusTabPanelInDirection(FocusDirection.Up), Icons.ArrowUp);

    public static readonly Command FocusPanelDown =
        Create("Focus panel below", static c => c.Workspace.FocusTabPanelInDirection(FocusDirection.Down), Icons.ArrowDown);

    public static readonly Command Save =
        Create("Save", c =>
        {
            // No completion callback is passed, so this command shows no success notice of its
            // own.
            Saver.StartSave(c.BaseSession, c);
        });

    public static readonly Command CreateObject = Create("Create object", c =>
    {
        // Only non-abstract definitions are offered, so the create panel is never opened for an
        // abstract type.
        var definitions = c.BaseSession.ModelCollection.EntityDefinitions.Where(x => !x.IsAbstract);

        c.CommandPalette.OpenSearchDefinition(new ListSearchDefinition<EntityDefinition>("Create object",
            definitions.Select(x => new ListSearchDefinition<EntityDefinition>.Entry { Text = x.Name, Data = x })
            .ToArray(),e =>
            {
                // Choosing a definition opens a CreateObjectPanel in a new tab of the focused
                // panel; the second callback receives an object and opens it in the workspace.
                c.Workspace.Focused.OpenPanelInNewTab(new CreateObjectPanel(e.Data, c, _ =>
                {
                },o =>
                {
                    c.Workspace.Open(o);
                }));
            }));
    });

    public static readonly Command SearchByType = Create("Search by type", static c =>
    {
        // Unlike CreateObject, abstract definitions are listed too; choosing one swaps the palette
        // over to an object search for that type, titled with its name.
        var tabs = c.BaseSession.ModelCollection.EntityDefinitions;

        c.CommandPalette.OpenSearchDefinition(new ListSearchDefinition<EntityDefinition>("Search by type",
            tabs.Select(x => new ListSearchDefinition<EntityDefinition>.Entry { Text = x.Name, Data = x }).ToArray(), e => c.CommandPalette.OpenSearchDefinition(new ObjectSearchDefinition(c, e.Data, e.Data.Name))));
    }, Icons.Search);

    public static readonly Command SearchObjects = Create("Search objects", static c =>
    {
        // The definition looked up by RootEntity.TypId is used as the search type, with the title
        // "Search".
        c.CommandPalette.OpenSearchDefinition(new ObjectSearchDefinition(c, c.BaseSession.ModelCollection.GetById<EntityDefinition>(RootEntity.TypId), "Search"));
    }, Icons.Search);

    public static readonly Command OpenCommandPalette =
        Create("Open command palette", static c => c.CommandPalette.Open());

    /// <summary>
    /// The label becomes Id, which is both the text shown and the equality key; the icon defaults
    /// to an empty string.
    /// </summary>
    public static Command Create(string id, Action<ClientState> execute, string icon = "")
    {
        return new Command { Id = id.AsMemory(), Execute = execute, Icon = icon };
    }

    /// <summary>
    /// True both for default(Command), whose Id is zero-length, and for a command created with an
    /// empty label.
    /// </summary>
    public bool IsEmpty()
    {
        return Id.IsEmpty;
    }

    public static readonly Command ExportModel = Create("Export model", static c =>
    {
        var models = c.BaseSession.ModelCollection.Models;
        c.CommandPalette.OpenSearchDefinition(new ListSearchDefinition<Model>("Export model",
            models.Select(x => new ListSearchDefinition<Model>.Entry { Text = x.Name, Data = x }).ToArray(),
            e =>
            {
                // Export runs asynchronously using the model's Key; success shows that key in the
                // notice, and failure shows result.Error.
                ClientData.RunAsync(async () =>
                {
                    var result = await c.ServerProcedures.ExportModel(e.Data.Key);
                    c.Notifications.Add(result.Success
                        ? Notification.Create("Model exported", e.Data.Key, Icons.Export)
                        : Notification.Create("Export failed", result.Error, Icons.Error));
                });
            }));
    }, Icons.Export);

    private static void GenerateTestDataFromPlugin(ClientState clientState)
    {
        // The generators are copied into an array once, so the empty check and the picker see the
        // same list.
        var generators = clientState.PluginHost.TestDataGenerators.Generators.ToArray();
        if (generators.Length == 0)
        {
            clientState.Notifications.Add(Notification.Create("No test data generators",
                "None of the loaded plugins provides one.", Icons.Info));
            return;
        }

        ClientData.RunAsync(async () =>
        {
            // The picker is awaited, and the generator the user picks drives the rest of this
            // method.
            var generator = await ClientData.PickFromList("Generate test data", generators,
                g => g.Name);

            // A new DbSession is opened on the base session's environment and user id, keeping
            // generated data apart from the base session until it is saved.
            var session = new DbSession(clientState.BaseSession.DbEnvironment, clientState.UserId, false, true);
            try
            {
                generator.Generate(session);
            }
            catch (Exception e)
            {
                // This session is disposed here because the save callback that would otherwise
                // dispose it never runs on this path.
                session.Dispose();
                Logging.LogException(e);
                clientState.Notifications.Add(Notification.CreateFromException("Generating test data failed", e));
                return;
            }

            // From here the save callback owns the session and disposes it whether the save
            // succeeds or fails; a notice is added only on success.
            Saver.StartSave(session, clientState, isSuccess =>
            {
                session.Dispose();
                if (isSuccess)
                {
                    clientState.Notifications.Add(Notification.Create("Test data generated", generator.Name,
                        Icons.Success));
                }
            });
        });
    }

    /// <summary>
    /// Static fields initialise in textual order, so this array must stay below every field it
    /// lists; above them it would capture empty default commands.
    /// </summary>
    public static readonly Command[] Commands =
    [
        CloseActiveTab, CloseOtherTabs, CloseRightTabs,
        DuplicateTab, ReopenLastTab,
        NextTab, PreviousTab, NavigateBackwards, NavigateForward,
        OpenNewTab, SplitVertically, SplitHorizontally,
        FocusPanelLeft, FocusPanelRight, FocusPanelUp, FocusPanelDown,
        CreateObject, SearchObjects, OpenCommandPalette, SearchByType,
        ImportJsonDump, GenerateTestData, ExportModel, Save,
        CreateOpenPanelCommand(NetworkMessagesPanel.Uri, "Network Messages", Icons.Default),
        CreateOpenPanelCommand(ModelGraphPanel.Uri, "Model Graph", Icons.Graph),
        CreateOpenPanelCommand(SettingsPanel.Uri, "Settings", Icons.Settings)
    ];

    /// <summary>
    /// The scope is captured by the lambda, so each close command closes tabs with the scope it was
    /// created with.
    /// </summary>
    private static Command CreateCloseTabs(TabPanel.TabCloseScope scope)
    {
        return Create(TabPanel.CloseTabsLabel(scope),
            c => { c.Workspace.Focused.CloseTabs(scope); },
            TabPanel.CloseTabsIcon(scope));
    }

    public static Command CreateOpenPanelCommand(string constructUri, string name, string icon)
    {
        return new Command
        {
            Icon = icon,
            Execute = c =>
            {
                // The URI is resolved each time the command runs, so every run builds a new panel;
                // a null result opens nothing.
                var panel = PanelUri.PanelFromUri(constructUri, c);
                if (panel is not null)
                {
                    c.Workspace.Focused.OpenPanelInNewTab(panel);
                }
            },
            Id = name.AsMemory()
        };
    }

    public ReadOnlyMemory<char> Id;
    public Action<ClientState> Execute;
    public string Icon;

    /// <summary>
    /// Comparison is by the characters of Id, not by reference, so labels built from different
    /// strings still match.
    /// </summary>
    public bool Equals(Command other) => Id.Span.SequenceEqual(other.Id.Span);

    public override bool Equals(object? obj) => obj is Command other && Equals(other);

    /// <summary>
    /// The hash is taken over the same characters Equals compares, so equal commands always hash
    /// the same.
    /// </summary>
    public override int GetHashCode() => string.GetHashCode(Id.Span);

}
