/*
 * The subsystems each Gui holds in its data, and the event lists they register their per-frame
 * and per-pass handlers on.
 */
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Internal;

public unsafe partial struct InternalData
{
	public AllocationContext AllocationContext;
	/// <summary>
	/// Handler lists for this Gui, one per event, declared in GuiEvents below; each list holds
	/// MethodPointer entries over the same argument types as the list.
	/// </summary>
	public GuiEvents Events;
	public GuiTimeSystem TimeSystem;
	public InputSystem InputSystem;
	public StorageSystem StorageSystem;
	public LayoutSystem LayoutSystem;
	public InteractableSystem InteractableSystem;
	public DataScopeSystem DataScopeSystem;
	public SelectorSystem SelectorSystem;
	public SdfAllocatorSystem SdfAllocatorSystem;
	public ZIndexNodeSystem ZIndexNodeSystem;
	public FrameDataBuffer TargetFrameDataBuffer;
	public ScratchArena ScratchArena;
	/// <summary>
	/// An untyped pointer carried with the rest of the data; nothing in this struct says what it
	/// points to or who frees it.
	/// </summary>
	public void* OptionalContext;
}

public partial struct GuiEvents
{
	public MethodPointerList<Gui> BeginFrame;
	public MethodPointerList<Gui> EndFrame;
	public MethodPointerList<Gui> BeginPass;
	public MethodPointerList<Gui> EndPass;
	public MethodPointerList<Gui> DisposeGui;
	/// <summary>
	/// Unlike the Gui-only lists, handlers here also get a RequestPreparePassMethodPointerArg, and
	/// BeginSample handlers get a string.
	/// </summary>
	public MethodPointerList<Gui, RequestPreparePassMethodPointerArg> RequestPreparePass;
	public MethodPointerList<Gui, string> BeginSample;
	public MethodPointerList<Gui> EndSample;
	public MethodPointerList<Gui> FrameDone;

	public struct RequestPreparePassMethodPointerArg
	{
		/// <summary>
		/// Text saying why a prepare pass was requested; MarkLayoutDirty below asks for layout to
		/// be marked dirty as well.
		/// </summary>
		public string RequestPassReason;
		public bool MarkLayoutDirty;
	}

	public partial struct MethodPointerList<TArg1, TArg2>
	{
		public ArenaList<MethodPointer<TArg1, TArg2>> InvocationList;
	}

	public partial struct MethodPointerList<TArg1>
	{
		public ArenaList<MethodPointer<TArg1>> InvocationList;
	}
}
