/*
 * Opens a project in the client: builds its client state (local database, sessions, commands,
 * overlays, the host services the UI library calls, the built-in commands), then connects to the project's server and
 * loads it: the current user, the plugins and the model, and the configuration objects the
 * workspace reads (settings, layouts, users and their bookmarks). The RPC endpoint runs on the main thread, and the
 * objects each response carries are merged into the base session. A lost connection is made again
 * in place by Reconnect, over the same endpoint.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Ui.Controls;
using IXDATOR.Client.App;
using IXDATOR.Core.Client;
using IXDATOR.Client.Commands;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Chrome;
using IXDATOR.Client.Ui.Overlays;
using IXDATOR.Core.Generated;
using IXDATOR.Core.Plugins;
using IXDATOR.Core.Rpc;
using IXDATOR.Data;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client;

internal static class ProjectLoader
{
	/// <summary>The types the configuration session reads locally, subscribed on every load.</summary>
	private static readonly Guid[] ConfigTypes = [Setting.TypId, ObjectLayout.TypId, User.TypId, Bookmark.TypId];

	public static ClientState Start(ClientApp app, ProjectInfo project)
	{
		var clientState = new ClientState { Project = project, App = app };
		clientState.PluginHost = new PluginHost(typeof(TextControl).Assembly);
		clientState.ManagedGui = GuiRoot.ManagedGui;
		clientState.Session = new ClientSession(clientState, clientState.PluginHost);
		clientState.ClientObjStore = new ClientObjStore(clientState);
		clientState.CommandRegistry = new CommandRegistry(clientState);
		clientState.Alerts = new Alerts();
		clientState.Popups = new PanelPopups(clientState.ManagedGui);
		clientState.CommandPalette = new CommandPalette(clientState);
		clientState.NavigationHistory = new NavigationHistory();

		clientState.Transport = new ProjectTransport(app.Server, app.Directory, project);
		clientState.RpcEndpoint = new RpcEndpoint(clientState.Transport, new PipelineInfo
		{
			Dispatcher = new GeneratedClientProceduresDispatcher(new ClientProcedures(clientState)),
			BeforeRequest = () => { },
			AfterRequest = (ref _) => { },
			OnResponse = response => NetworkObjContainer.UpdateSessionWithObjs(response.MetaData.Objs, clientState.BaseSession),
		});
		clientState.ServerProcedures = new GeneratedServerProcedures(clientState.RpcEndpoint);

		var blobs = new ServerBlobStore(clientState.ServerProcedures);
		ClientData.Install(new ClientHostServices(clientState, new ImageService(blobs), new BlobService(blobs)));
		BuiltInCommands.Register(clientState);

		Connect(clientState);
		return clientState;
	}

	/// <summary>Connects again after the connection was lost, and loads the project anew.</summary>
	public static void Reconnect(ClientState clientState)
	{
		// Until the new connection is loaded, the session counts as not yet connected.
		clientState.Session.ConnectionId = 0;
		Connect(clientState);
	}

	private static void Connect(ClientState clientState)
	{
		ClientData.RunAsync(async () =>
		{
			try
			{
				await Load(clientState);
			}
			catch (Exception e)
			{
				// Another try from the next frame on, a second from now (GuiRoot reconnects a lost session).
				Logging.LogException(e);
				await Task.Delay(TimeSpan.FromSeconds(1));
				clientState.Session.ConnectionId = -1;
			}
		});
	}

	private static async Task Load(ClientState clientState)
	{
		if (!clientState.RpcEndpoint.IsConnected)
		{
			await clientState.Transport.Connect();
			_ = clientState.RpcEndpoint.RunAsync();
		}

		var server = clientState.ServerProcedures;
		clientState.UserId = await server.GetCurrentUserId();
		clientState.BaseSession.SetCurrentUser(clientState.UserId);
		clientState.ConfigSession.SetCurrentUser(clientState.UserId);
		if (clientState.LoadCount == 0)
			PluginHost.LogResult(clientState.PluginHost.Load(await server.GetPlugins()));
		clientState.ModelApplier.Apply(await server.GetModel());
		await server.OpenProject(ConfigTypes);
		foreach (var typId in ConfigTypes)
			clientState.Session.Environment.MarkSubscribed(typId);

		// The configuration the response carried is read now (the shortcuts), not from the next frame on.
		clientState.ConfigSession.UpdateFromBase();
		if (clientState.LoadCount++ == 0)
			MainChrome.Initialize(clientState);
		clientState.IsLoaded = true;
		clientState.Session.ConnectionId = clientState.RpcEndpoint.ConnectionId;
	}
}
