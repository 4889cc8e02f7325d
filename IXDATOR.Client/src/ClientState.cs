/*
 * Gathers one client's shared state: the project, app, server connection, UI components, command
 * and plugin hosts, and the current ClientSession. Model, layout, settings, history, active model
 * key and user id are not stored here; the properties forward them to Session on every access.
 * Most reference fields start as null! and must be assigned before use. The forwarding members
 * dereference Session, so they need it set first.
 */
using System.Collections.Immutable;
using IXDATOR.BaseModel.Ui;
using IXDATOR.Client.App;
using IXDATOR.Client.Commands;
using IXDATOR.Client.Diagnostics;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Chrome;
using IXDATOR.Client.Ui.Overlays;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Core;
using IXDATOR.Core.Plugins;
using IXDATOR.Core.Rpc;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Ui.Host;
using RalnoNia;
using RalnoNia.Text;

namespace IXDATOR.Client;

internal class ClientState
{
    public required ProjectInfo Project;
    public required ClientApp App;
    public IServerProcedures ServerProcedures = null!;
    public DbSession BaseSession => Session.BaseSession;
    /// <summary>
    /// The session is read before the await, so the subscription is marked on the session that was
    /// current when the call began, even if Session is replaced while the server call is pending.
    /// If the server call throws, nothing is marked.
    /// </summary>
    public async Task SubscribeType(Guid typId)
    {
        var session = Session;
        await ServerProcedures.SubscribeType(typId);
        session.Environment.MarkSubscribed(typId);
    }

    public RpcEndpoint RpcEndpoint = null!;
    public IProjectTransport Transport = null!;
    public bool IsLoaded;
    public int LoadCount;

    public readonly List<Notification> Notifications = [];

    public Workspace Workspace = null!;
    public Sidebar Sidebar = null!;
    public Alerts Alerts = null!;
    public readonly FrameStats FrameStats = new();
    public CommandRegistry CommandRegistry = null!;
    public readonly ShortcutBindings Shortcuts = new();
    public ClientObjStore ClientObjStore = null!;

    public ClientSession Session = null!;
    public DbSession ConfigSession => Session.ConfigSession;

    public ModelApplier ModelApplier => Session.ModelApplier;
    public ModelDraft ModelDraft => Session.ModelDraft;
    public LayoutManager LayoutManager => Session.LayoutManager;
    public SettingsManager SettingsManager => Session.SettingsManager;
    public SortedList<DateTime, HistoryCommit> Commits => Session.Commits;

    public PluginHost PluginHost = null!;

    public ManagedGui ManagedGui = null!;
    public CommandPalette CommandPalette = null!;

    public PanelPopups Popups = null!;
    public RpcMessageLog MessageLog = new();

    public string? ActiveModelKey
    {
        get => Session.ActiveModelKey;
        set => Session.ActiveModelKey = value;
    }

    public Guid UserId
    {
        get => Session.UserId;
        set => Session.UserId = value;
    }

    public NavigationHistory NavigationHistory = null!;
}
