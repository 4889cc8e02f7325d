using RalnoNia;
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;

namespace IXDATOR.Ui.Host;

public class ManagedGui
{
    // this is a little hacky
    public static ManagedGui Instance = null!;

    /// <summary>
    /// The scheduler that task continuations which touch UI - or anything not
    /// thread-safe - should run on. Set once at startup by a host that has one; if
    /// unset, <see cref="ContinuationScheduler"/> falls back to the current scheduler.
    /// </summary>
    public static TaskScheduler? UiTaskScheduler;

    /// <summary>
    /// What <see cref="ClientData.RunAsync"/> reports errors on after the action fails.
    /// </summary>
    public static TaskScheduler ContinuationScheduler => UiTaskScheduler ?? TaskScheduler.Current;

    public Gui gui;

    /// <summary>The one host-wide context menu - see <see cref="ContextMenu"/>.</summary>
    internal readonly ContextMenu ContextMenu;

    /// <summary>
    /// Appends <paramref name="callback"/> to run right after the current frame
    /// is complete (in <see cref="AfterFrameCallbacks"/>).
    /// </summary>
    public void RunAfterFrame(Action callback) => afterFrameCallbacks.Add(callback);
    
    public ManagedGui()
    {
        ContextMenu = new ContextMenu(this);
    }
    
    public List<Action> afterFrameCallbacks = new();

    /// <summary>
    /// App-level overlays - modals that float above everything and must never be
    /// removed by another frame. See <see cref="Host.Overlays"/>.
    /// </summary>
    public readonly Overlays Overlays = new();

    private Dictionary<nint, object> thisFrameStorage = [];
    private Dictionary<nint, object> lastFrameStorage = [];
    
    /// <summary>
    /// Returns a reused list for this call site: call positions are already unique within
    /// their parent pass, so the previous frame's list is handed back and handed
    /// to <see cref="thisFrameStorage"/> so it survives the next swap.
    /// </summary>
    public List<T> StoreList<T>() => StoreList<T>(out _);

    public List<T> StoreList<T>(out bool isNew)
    {
        unsafe //hack - what can go wrong?
        {
            var arrayPtr = (nint)gui.Storage.GetArrayPtr<byte>(1);

            if (lastFrameStorage.TryGetValue(arrayPtr, out var value) && value is List<T> list)
            {
                //preserve
                thisFrameStorage.Add(arrayPtr, value);
                isNew = false;
                return list;
            }
        
            var newList = new List<T>();
            isNew = true;
            thisFrameStorage.Add(arrayPtr, newList);
            return newList;
        }
    }

    public T GetObj<T>() where T: class, new() => GetObj<T>(out _);

    public T GetObj<T>(out bool isNew) where T : class, new()
    {
        unsafe
        {
            var arrayPtr = (nint)gui.Storage.GetArrayPtr<byte>(1);

            if (lastFrameStorage.TryGetValue(arrayPtr, out var value) && value.GetType() == typeof(T))
            {
                //preserve
                thisFrameStorage.Add(arrayPtr, value);
                isNew = false;
                return (T) value;
            }
        
            var newList = new T();
            isNew = true;
            thisFrameStorage.Add(arrayPtr, newList);
            return newList;
        }
    }
    
    public void AfterFrameCallbacks()
    {
        var args = afterFrameCallbacks.ToArray();
        afterFrameCallbacks.Clear();
        foreach (var afterFrameCallback in args)
        {
            afterFrameCallback();
        }
    }

    public void ResetPass()
    {
        (lastFrameStorage, thisFrameStorage) = (thisFrameStorage, lastFrameStorage);
        thisFrameStorage.Clear();
    }
}
