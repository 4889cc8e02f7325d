/*
 * Adapts the IXDATOR.Ui host contract to one open project. Each member forwards to the client
 * state's object store, command registry, settings, workspace, server procedures or prompt
 * dialogs, or returns the image and blob services given at construction. The class keeps no state
 * beyond its three constructor values, so every call acts on the project state it was built with.
 */
using System;
using System.Threading.Tasks;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Client.Ui.Overlays;
using IXDATOR.Core.Rpc;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.App;

/// <summary>
///     The client's implementation of the IXDATOR.Ui host contract, backed by the project's client state
///     and the workspace watching it. The one seam between the IXDATOR.Ui library and the client.
/// </summary>
/// <param name="clientState">The open project's client state.</param>
/// <param name="imageService">The project's image download service.</param>
/// <param name="blobService">The project's blob upload and download service.</param>
internal sealed class ClientHostServices(ClientState clientState, ImageService imageService, BlobService blobService) : IHostServices {
	public ImageService ImageService => imageService;
	public BlobService BlobService => blobService;
	/// <summary>
	/// Wraps the exception in a notification and appends it to the client state's notification
	/// list, so the message appears in the UI.
	/// </summary>
	public void ShowNotification(string title, Exception exception)
		=> clientState.Notifications.Add(Notification.CreateFromException(title, exception));

	public CurrencyInfo GetCurrencyInfo(CurrencyCode currency)
		=> new(new("CHF"), "Swiss Franc", "CHF", 2);

	public void RequestObj(Guid objId)
		=> clientState.ClientObjStore.RequestObj(objId);

	public void RegisterContextCommand(ContextCommand command)
		=> clientState.CommandRegistry.RegisterContextCommand(command);

	/// <summary>
	/// Object and list context menus are both built by the command registry from commands
	/// registered through the methods here.
	/// </summary>
	public ContextMenuEntry[] GetObjectContextCommands(CommandContext context, ReadOnlySpan<Guid> objIds)
		=> clientState.CommandRegistry.GetObjectContextCommands(context, objIds);

	public void RegisterListCommand(ListCommand command)
		=> clientState.CommandRegistry.RegisterListCommand(command);

	public void RegisterListCommandProvider(IListCommandProvider provider)
		=> clientState.CommandRegistry.RegisterListCommandProvider(provider);

	public ContextMenuEntry[] GetListContextCommands(
		CommandContext context, Guid ownerObjId, ReferenceField field)
		=> clientState.CommandRegistry.GetListContextCommands(context, ownerObjId, field);

	public string? GetSetting(string key)
		=> clientState.SettingsManager.Get(key);

	public void SetSetting(string key, string json)
		=> clientState.SettingsManager.Set(key, json);

	/// <summary>
	/// Read from the configuration session's version, not from the settings manager that GetSetting
	/// and SetSetting use.
	/// </summary>
	public int SettingsVersion => clientState.ConfigSession.Version;

	/// <summary>
	/// Both pickers await the prompt dialogs and pass the optional initializer through for any
	/// object created from the dialog.
	/// </summary>
	public async Task<RootEntity?> Pick(EntityDefinition entity, Action<RootEntity>? initNewObj)
		=> await Prompts.Pick(clientState, entity, initNewObj);

	public async Task<RootEntity?> PickCreateObject(EntityDefinition entity, Action<RootEntity>? initNewObj)
		=> await Prompts.PickCreateObject(clientState, entity, initNewObj);

	/// <summary>
	/// Passes the current UTC time to GetCommits together with the count and object id.
	/// </summary>
	public Task<HistoryCommit[]> GetObjectHistory(Guid objId, int count)
		=> clientState.ServerProcedures.GetCommits(DateTime.UtcNow, count, objId);

	public Task<string?> GiveText(string title, string initialValue)
		=> Prompts.GiveText(clientState, title, initialValue);

	public Task<T?> PickFromList<T>(string title, T[] items, Func<T, string> toString, Func<T, string> toIcon)
		=> Prompts.PickFromList(clientState, title, items, toString, toIcon);

	/// <summary>
	/// Only starts a save of the base session; the method returns before any save result is known.
	/// </summary>
	public void TrySave()
		=> Session.Saver.StartSave(clientState.BaseSession, clientState, null);

	public void Open(Guid objId, OpenOptions options) {
		// Ids that do not resolve to a root entity in the base session are ignored without opening
		// anything or raising an error.
		if (clientState.BaseSession.GetObjFromGuid<RootEntity>(objId) is { } obj)
			clientState.Workspace.Open(obj, options);
	}
}
