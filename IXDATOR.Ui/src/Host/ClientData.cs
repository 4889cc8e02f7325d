using System.Numerics;
using RalnoNia;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.Model;

namespace IXDATOR.Ui.Host;

internal static class ClientData
{
    private static IHostServices? host;

    /// <summary>
    /// The services the host (Web or Desktop) provides - see <see cref="IHostServices"/>.
    /// Throws if nothing installed yet; call this from code that runs after startup.
    /// </summary>
    public static IHostServices Host => host ?? throw new InvalidOperationException(
        "No IHostServices installed - the host calls ClientData.Install during startup.");

    public static void Install(IHostServices hostServices) => host = hostServices;
    
    public static Guid UserId;

    public static ImageService ImageService => Host.ImageService;

    /// <summary>See <see cref="BlobService.GetBlob"/>: starts a load of an unseen blob and
    /// returns its Loading state; Loaded once its bytes are there; Missing if the handle
    /// has no blob.</summary>
    public static (BlobState state, byte[] svgBytes) GetBlob(BlobHandle handle) => Host.BlobService.GetBlob(handle);

    public static void ShowNotification(string title, Exception exception) => Host.ShowNotification(title, exception);

    public static CurrencyInfo? GetCurrencyInfo(CurrencyCode moneyCurrency)
    {
        return host?.GetCurrencyInfo(moneyCurrency);
    }

    /// <summary>
    /// Opens an object - falls through to the host-specific open (e.g. pushing a document onto the currently
    /// focused window on desktop, or selecting a tenant on web when opening a product).
    /// </summary>
    public static void Open(Guid objId, OpenOptions options = default) => Host.Open(objId, options);
    
    public static void RequestObj(Guid referencedObjId)
    {
        Host.RequestObj(referencedObjId);
    }
    
    /// <summary>Opens a right-click context menu of <paramref name="entries"/> at the mouse position; an
    /// entry with <see cref="ContextMenuEntry.IsSeparator"/> set is drawn as a divider instead. Each
    /// entry's <see cref="ContextMenuEntry.Execute"/> runs only when that entry is picked.</summary>
    public static void OpenContextMenu(Gui gui, ContextMenuEntry[] entries)
        => ManagedGui.Instance.ContextMenu.Open(gui, entries);

    /// <summary>All context-menu commands the host offers for the given objects. Pair with
    /// <see cref="OpenContextMenu"/> to show them.</summary>
    public static ContextMenuEntry[] GetObjectContextCommands(CommandContext context, ReadOnlySpan<Guid> objIds)
        => Host.GetObjectContextCommands(context, objIds);

    /// <summary>All list-commands registered that apply to the given list within the given
    /// owner. Pair with <see cref="OpenContextMenu"/> to show them.</summary>
    public static ContextMenuEntry[] GetListContextCommands(CommandContext context, Guid ownerObjId, ReferenceField field)
        => Host.GetListContextCommands(context, ownerObjId, field);

    /// <summary>
    /// A user preference as its raw JSON string, or null if not set.
    /// </summary>
    public static string? GetSetting(string key) => Host.GetSetting(key);

    public static void SetSetting(string key, string json) => Host.SetSetting(key, json);

    /// <summary>
    /// Bumps on every SetSetting, but also when another session's write reaches our
    /// storage - consumers comparing against a field of their own need a sentinel
    /// that can never equal it (-1) to ever re-read an underwritten key.
    /// </summary>
    public static int SettingsVersion => Host.SettingsVersion;

    /// <summary>
    /// <typeparamref name="T"/> parsed from the setting's JSON, or null if there's no
    /// setting to parse. Call it every frame and <b>keep the instance</b> - re-parsing
    /// per call would produce a fresh instance each frame, which anything comparing by
    /// reference reads as changed.
    /// Use <see cref="SetState"/> for changes, never mutate the returned instance in
    /// place. The parsed instance is cached in this process's memory;
    /// <see cref="SetState"/> writes through to the setting.
    /// </summary>
    public static T? GetState<T>(string key) where T : class => SettingState.Get<T>(key);

    /// <summary>
    /// Keeps <paramref name="value"/> as this process's copy of the setting (memory
    /// only, no storage round trip, <see cref="GetState"/> of this key returns it from
    /// now on) and schedules a write-through - coalesced on a short delay, since drag
    /// handlers call this on every mouse wobble: N calls within the delay become one
    /// serialize + <see cref="SetSetting"/> (which also bumps
    /// <see cref="SettingsVersion"/>, so other consumers' next <see cref="GetState"/>
    /// pulls this instead of their stale copy). Call with a new instance each change -
    /// same caveat as <see cref="GetState"/>.
    /// </summary>
    public static void SetState<T>(string key, T value) where T : class => SettingState.Set(key, value);

    /// <summary>
    /// Registers a provider of context-menu commands on list objects - re-exposed by the host so
    /// UI add-on logic (which lives here) needn't reach into host internals.
    /// </summary>
    public static void RegisterListCommandProvider(IListCommandProvider provider) => Host.RegisterListCommandProvider(provider);

    /// <summary>Registers <paramref name="command"/> under <paramref name="key"/> for the objects of type
    /// <typeparamref name="T"/> and its subtypes; its entries show in <paramref name="group"/>, in registration order.</summary>
    public static void RegisterContextCommand<T>(string key, IContextCommand<T> command, Group? group = null)
        where T : struct, ITransactionObject
        => Host.RegisterContextCommand(new ContextCommand
        {
            Key = key,
            TypId = T.TypId,
            Title = command.GetTitle,
            Icon = command.Icon,
            IsAvailable = (objs, context) => command.IsAvailable(AsTyped<T>(objs), context),
            Execute = (objs, context) => command.Execute(AsTyped<T>(objs), context),
            CacheableAvailability = command.CacheableAvailability,
            Group = group ?? Group.Default,
            Order = commandOrder++,
        });

    /// <summary>Registers <paramref name="command"/> under <paramref name="key"/> for lists whose objects can be of
    /// type <typeparamref name="T"/>.</summary>
    public static void RegisterListCommand<T>(string key, IListCommand<T> command, Group? group = null)
        where T : struct, ITransactionObject
        => Host.RegisterListCommand(new ListCommand
        {
            Key = key,
            TypId = T.TypId,
            Title = command.GetTitle,
            Icon = command.Icon,
            IsAvailable = command.IsAvailable,
            Execute = command.Execute,
            Group = group ?? Group.Default,
            Order = commandOrder++,
        });

    private static int commandOrder;
    
    private static T[] AsTyped<T>(RootEntity[] objs) where T: struct, ITransactionObject
    {
        var result = new T[objs.Length];
        for (var i = 0; i < objs.Length; i++)
            result[i] = objs[i].DbSession.GetObjFromGuid<T>(objs[i].ObjId).OrThrow();

        return result;
    }
    
    /// <summary>Asks the host's pick UI for a new instance of <paramref name="otherEntity"/> (e.g.
    /// a member account), passing the new instance to <paramref name="initNewObj"/> before it's
    /// returned (to be added to the owner list). Resolves to <c>null</c> if cancelled.</summary>
    public static Task<RootEntity?> PickCreateObject(EntityDefinition otherEntity, Action<RootEntity> initNewObj)
        => Host.PickCreateObject(otherEntity, initNewObj);

    /// <summary>Asks the host's pick UI for an existing instance of <paramref name="otherEntity"/>
    /// (e.g. a member account) to add to a list. Resolves to <c>null</c> if cancelled.</summary>
    public static Task<RootEntity?> Pick(EntityDefinition otherEntity, Action<RootEntity> initNewObj) => Host.Pick(otherEntity, initNewObj);
    
    /// <summary>Asks the host to save the object it's showing.</summary>
    public static void TrySave() => Host.TrySave();
    
    /// <summary>Shows a host-provided list picker containing the given items, returning the
    /// item picked, or <c>null</c> if cancelled.</summary>
    public static Task<T?> PickFromList<T>(string title, T[] items, Func<T, string>? toString, Func<T, string?>? toIcon = null)
        => Host.PickFromList(title, items, toString, toIcon);
    
    /// <summary>
    /// Runs <paramref name="action"/> without awaiting it. Any exception -
    /// thrown synchronously by <paramref name="action"/> before the first await, or later
    /// inside it - is reported via <see cref="ShowNotification"/> rather than lost. Use
    /// this for async click handlers instead of rolling your own await + try/catch.
    /// </summary>
    public static void RunAsync(Func<Task> action)
    {
        Task task;
        try { task = action(); }
        catch (Exception e) { task = Task.FromException(e); }
        task.ContinueWith(faultedTask =>
        {
            if (faultedTask.Exception?.InnerExceptions.Count > 0)
            {
                foreach (var innerException in faultedTask.Exception.InnerExceptions)
                    ShowNotification("An error occured", innerException);
            }
            else
            {
                ShowNotification("-An error occured", faultedTask.Exception?.InnerException);
            }   
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, ManagedGui.ContinuationScheduler);
    }
}
