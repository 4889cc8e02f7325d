/*
 * The unmanaged data behind a Gui handle: its id and record, the per-pass state, the internal
 * subsystems, the config and storage, the node that is current and the rect of the frame. Create
 * allocates it in an allocation context and starts every subsystem; BeginFrame takes the frame's
 * rect, time, scratch arena and target frame data before the passes run.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia;

public unsafe partial struct Gui
{
	public GuiData* DataPtr;

	public ref GuiState State => ref DataPtr->State;
	public ref InternalData InternalData => ref DataPtr->InternalData;
	public ref GuiConfig Config => ref DataPtr->Config;
	public ref Storage Storage => ref DataPtr->Storage;
	public ref DragAndDrop DragAndDrop => ref DataPtr->DragAndDrop;
	public PgRect Rect => DataPtr->Rect;
	public StyleSheet StyleSheet => DataPtr->StyleSheet;

	/// <summary>
	/// The node that new nodes are added to: the one last entered, else the root node of the frame.
	/// </summary>
	public LayoutNode CurrentNode => new(DataPtr->CurrentNode);

	/// <summary>
	///     Creates a new instance of a Gui. Gui instances always need to be disposed after use.
	/// </summary>
	public static Gui Create(AllocationContext allocationContext, StyleSheet styleSheet)
	{
		RalnoNiaCore.PanicIfNotInitialized();
		var data = (GuiData*)allocationContext.AllocZeroed(sizeof(GuiData));
		var gui = new Gui { DataPtr = data };
		data->Id = RalnoNiaCore.CreateGuiId();
		data->InstanceRecord = new GuiInstanceRecord { Id = data->Id };
		data->Config = GuiConfig.Default;
		data->StyleSheet = styleSheet;
		data->InternalData.AllocationContext = allocationContext;
		data->InternalData.Events.Init(gui);
		data->InternalData.TimeSystem.Init(gui);
		data->State.Init(gui);
		data->Storage = Storage.Create(gui);
		data->InternalData.InputSystem.Init(gui);
		data->InternalData.StorageSystem.Init(gui);
		// Interactables before layout: each pass begins by serving the last pass's interactables, whose layout nodes
		// the layout's BeginPass then starts anew.
		data->InternalData.InteractableSystem.Init(gui);
		data->InternalData.LayoutSystem.Init(gui);
		data->InternalData.DataScopeSystem.Init(gui);
		data->InternalData.SelectorSystem.Init(gui);
		data->InternalData.SdfAllocatorSystem.Init(gui);
		data->InternalData.ZIndexNodeSystem.Init(gui);
		data->DragAndDrop.Init(gui);
		data->InternalData.Events.DisposeGui.Add(&OnDispose);
		return gui;
	}

	/// <summary>
	/// Takes the frame's arguments; the passes that follow run until the state serves the frame.
	/// </summary>
	public void BeginFrame(in ProcessFrameArgs args)
	{
		DataPtr->Rect = args.Rect;
		InternalData.ScratchArena = args.Scratch;
		InternalData.TargetFrameDataBuffer = args.FrameBuffer;
		Time.BeginFrame(args.DeltaTime);
		State.ServeFrame = false;
		State.CompletedPassesThisFrame = 0;
		State.RequestedFrameIn = float.MaxValue;
		InternalData.Events.BeginSample.Invoke(this, "Frame");
		InternalData.Events.BeginSample.Invoke(this, "Begin Frame");
		InternalData.TargetFrameDataBuffer.OnBeginFrame(this);
		InternalData.Events.BeginFrame.Invoke(this);
		InternalData.Events.EndSample.Invoke(this);
	}

	static void OnDispose(Gui gui)
	{
		gui.State.Dispose();
	}
}

public unsafe struct GuiData
{
	public GuiId Id;
	public GuiInstanceRecord InstanceRecord;
	public GuiState State;
	public InternalData InternalData;
	public GuiConfig Config;
	public Storage Storage;
	public DragAndDrop DragAndDrop;
	public StyleSheet StyleSheet;
	public LayoutNodeData* RootNode;
	public LayoutNodeData* CurrentNode;
	public PgRect Rect;
}

/// <summary>
/// What the registry keeps of a Gui instance.
/// </summary>
public struct GuiInstanceRecord
{
	public GuiId Id;
	public TagId Label;
}

public struct ProcessFrameArgs
{
	public PgRect Rect;
	public FrameDataBuffer FrameBuffer;
	public double DeltaTime;
	public ScratchArena Scratch;
	public Action<Gui> OnGui;
}
