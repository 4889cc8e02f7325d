/*
 * The LayoutNode handle and the scopes that are entered and left around gui code: entering a node
 * makes it the current node and brings back the state its style left (StateToRestoreTo); leaving
 * restores the node and state that were current before. State, data and perspective scopes do the
 * same for the state snapshot and the data scope.
 */
using RalnoNia.Internal;

namespace RalnoNia;

public unsafe partial struct LayoutNode
{
	public LayoutNodeData* DataPtr;

	public bool IsValid => DataPtr != null;
	public PgRect Rect => DataPtr->Rect;
	public PgRect ContentRect => DataPtr->ContentRect;
	public float Left => Rect.Left;
	public float Right => Rect.Right;
	public float Top => Rect.Top;
	public float Bottom => Rect.Bottom;

	public EnteredLayoutNodeScope Enter()
	{
		var gui = DataPtr->System->Gui;
		var scope = new EnteredLayoutNodeScope
		{
			Internal = new EnteredLayoutNodeScope.InternalData
			{
				DataPtr = DataPtr,
				Gui = gui,
				PreviousNode = gui.DataPtr->CurrentNode,
				StateToRestoreTo = gui.State.GetState(),
			},
		};
		gui.DataPtr->CurrentNode = DataPtr;
		gui.State.SetState(DataPtr->StateToRestoreTo);
		return scope;
	}
}

public static class GuiEnterExtensions
{
	public static EnteredLayoutNodeScope Enter(this Gui gui, LayoutNode node) => node.Enter();
}

public unsafe partial struct EnteredLayoutNodeScope
{
	public struct InternalData
	{
		public LayoutNodeData* DataPtr;
		public Gui Gui;
		public LayoutNodeData* PreviousNode;
		public int StateToRestoreTo;
	}

	public InternalData Internal;

	public void Dispose()
	{
		if (Internal.DataPtr == null) return;
		Internal.Gui.DataPtr->CurrentNode = Internal.PreviousNode;
		Internal.Gui.State.SetState(Internal.StateToRestoreTo);
		Internal.DataPtr = null;
	}
}

public struct StateScope : IDisposable
{
	public Gui Gui;
	public int StateToRestoreTo;

	public void Dispose() => Gui.State.SetState(StateToRestoreTo);
}

public unsafe struct DataScopeScope : IDisposable
{
	public Gui Gui;
	public DataScope* PrevScope;

	public void Dispose()
	{
		Gui.InternalData.DataScopeSystem.CurrentScope = PrevScope;
		Gui.State.DirtySnapshotFlags |= GuiState.StateProp.ScopeNodePointer;
	}
}

public struct DataAndStateScope : IDisposable
{
	public DataScopeScope DataScope;
	public StateScope StateScope;

	public void Dispose()
	{
		DataScope.Dispose();
		StateScope.Dispose();
	}
}

public struct PerspectiveScope : IDisposable
{
	public StateScope StateScope;

	public void Dispose() => StateScope.Dispose();
}
