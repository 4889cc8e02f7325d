using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Ui.Host;

/// <summary>
/// What the program hosting the UI (the client) provides to the controls, installed with
/// <see cref="ClientData.Install"/>; <see cref="ClientData"/> hands its calls on to it.
/// </summary>
internal interface IHostServices
{
    ImageService ImageService { get; }
    BlobService BlobService { get; }
    void ShowNotification(string title, Exception exception);
    CurrencyInfo GetCurrencyInfo(CurrencyCode currency);
    /// <summary>Asks for an object that isn't in the local copy yet.</summary>
    void RequestObj(Guid objId);
    void RegisterContextCommand(ContextCommand command);
    ContextMenuEntry[] GetObjectContextCommands(CommandContext context, ReadOnlySpan<Guid> objIds);
    void RegisterListCommand(ListCommand command);
    void RegisterListCommandProvider(IListCommandProvider provider);
    ContextMenuEntry[] GetListContextCommands(CommandContext context, Guid ownerObjId, ReferenceField field);
    string? GetSetting(string key);
    void SetSetting(string key, string json);
    int SettingsVersion { get; }
    Task<RootEntity?> Pick(EntityDefinition entity, Action<RootEntity>? initNewObj);
    Task<RootEntity?> PickCreateObject(EntityDefinition entity, Action<RootEntity>? initNewObj);
    /// <summary>The last <paramref name="count"/> commits that touched the object, newest first.</summary>
    Task<HistoryCommit[]> GetObjectHistory(Guid objId, int count);
    /// <summary>Asks for a line of text; null if cancelled.</summary>
    Task<string?> GiveText(string title, string initialValue = "");
    Task<T?> PickFromList<T>(string title, T[] items, Func<T, string>? toString, Func<T, string?>? toIcon);
    void TrySave();
    void Open(Guid objId, OpenOptions options);
}
