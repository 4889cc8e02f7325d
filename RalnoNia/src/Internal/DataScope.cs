/*
 * Keeps a tree of data scopes that persists across GUI passes. Each scope creates its layout,
 * interactable and storage regions on first use, owns its text layouts, and keeps its children in
 * a red-black tree stored inline in the struct. EnterScope first tries the scope that followed the
 * last entered one before, and only otherwise calls FindOrCreateChildScope. JumpScope and
 * ExitScope move CurrentScope directly. Entering a scope that was not entered in the previous pass
 * can request another pass. Init must run before any scope is used, and Dispose frees every
 * scope's resources before it disposes the slot allocators.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.Internal;

public partial struct InternalData
{
	/// <summary>
	/// Forwards to the scope system's CurrentScope field, so it reflects every Enter, Jump and Exit
	/// call.
	/// </summary>
	public unsafe DataScope* CurrentScope => DataScopeSystem.CurrentScope;
}

public partial struct DataScopeSystem
{
	/// <summary>
	/// Creates both slot allocators from the GUI's allocation context and allocates the root scope,
	/// which uses the layout system's root region. The root has no cleanup flags, while
	/// DefaultScopeCleanup releases a scope once it has gone unused for one second. Finally it
	/// hooks the pass and dispose events.
	/// </summary>
	public unsafe void Init(Gui gui)
	{
		Gui = gui;
		ScopeNodeAllocator = ArenaSlotAllocator<RedBlackTree<DataScope>.Node>.Create
			(gui.InternalData.AllocationContext);
		TextLayoutManagers = ArenaSlotAllocator<CrossPassTextLayout>.Create(gui.InternalData.AllocationContext);
		CurrentScope = RootScope;
		
		RootScope = AllocateNewNode(default);
		RootScope->LayoutNodeRegion = gui.InternalData.LayoutSystem.RootRegion;
		RootScope->Cleanup = new ScopeCleanup() { Flags = ScopeCleanupFlags.None };
		DefaultScopeCleanup = new ScopeCleanup()
			{ Flags = ScopeCleanupFlags.TimeBounded, CleanupAfterSecondsUnused = 1f };
		
		gui.InternalData.Events.BeginPass.Add(&BeginPass);
		gui.InternalData.Events.EndPass.Add(&EndPass);
		gui.InternalData.Events.DisposeGui.Add(&Dispose);
	}

	/// <summary>
	/// Disposes the resources of every allocated scope node before it disposes the node allocator,
	/// and only then disposes and frees the remaining text layouts.
	/// </summary>
	public static unsafe void Dispose(Gui gui)
	{
		ref DataScopeSystem system = ref gui.InternalData.DataScopeSystem;
		var enumerator = system.ScopeNodeAllocator.GetEnumerator();
		while (enumerator.MoveNext())
		{
			var node = (RedBlackTree<DataScope>.Node*)enumerator.Current;
			node->Value.DisposeResources();
		}
		
		system.ScopeNodeAllocator.Dispose();
		
		var textLayoutEnumerator = system.TextLayoutManagers.GetEnumerator();
		while(textLayoutEnumerator.MoveNext())
		{
			var layout = (CrossPassTextLayout*)textLayoutEnumerator.Current;
			layout->Dispose();
		}
		
		system.TextLayoutManagers.Dispose();
	}

	/// <summary>
	/// Because of the Conditional attribute, call sites compile away unless the VerifyIntegrity
	/// symbol is defined. It records the address of every allocated node and then walks the child
	/// trees from the root.
	/// </summary>
	[Conditional("VerifyIntegrity")]
	public unsafe void VerifyIntegrity()
	{
		void AddScopesRecursive(RedBlackTree<DataScope>.Node* node, HashSet<nint> seen)
		{
			var iterator = node->Value.RB_ChildLookupTree->GetEnumerator();
			while (iterator.MoveNext())
			{
				var childScope = (DataScope*)iterator.Current;
				AddScopesRecursive(childScope->RB_SelfNode, seen);
			}
		}
		
		var seenLookup = new HashSet<nint>();
		var enumerator = ScopeNodeAllocator.GetEnumerator();
		while (enumerator.MoveNext())
		{
			var node = (RedBlackTree<DataScope>.Node*)enumerator.Current;
			_ = seenLookup.Add((nint)node);
		}

		AddScopesRecursive(RootScope->RB_SelfNode, seenLookup);
	}

	/// <summary>
	/// Works post-order, so children release their regions before their parent does. A scope marked
	/// for cleanup keeps its slot and gets ActuallyCleanedUp instead; any other scope returns its
	/// slot to the node allocator.
	/// </summary>
	public static unsafe void CleanupRecursive(ref DataScopeSystem system, DataScope* scope)
	{
		var iterator = scope->RB_ChildLookupTree->GetEnumerator();
		while (iterator.MoveNext())
		{
			var childScope = (DataScope*)iterator.Current;
			CleanupRecursive(ref system, childScope);
		}

		scope->DisposeResources();
		if (scope->Flags.HasFlag(ScopeFlags.MarkedForCleanup))
		{
			scope->Flags |= ScopeFlags.ActuallyCleanedUp;
			return;
		}

		system.ScopeNodeAllocator.FreeSlot(scope->SlotHandle);
	}

	/// <summary>
	/// Sets CurrentScope without touching LastScopeEntered. A pass is requested only when the scope
	/// was not entered during the previous pass and already owns a layout region.
	/// </summary>
	public unsafe void JumpScope(DataScope* scope)
	{
		CurrentScope = scope;
		scope->Flags |= ScopeFlags.WasEnteredSinceLastBeginPass;
		if (!scope->Flags.HasFlag(ScopeFlags.WasEnteredSinceLastBeginPass_Previous)
			&& scope->LayoutNodeRegion is not null)
		{
			Drawing.RequestPass(Gui, OldScopeReactivationPassRequestReasonText, true);
		}
	}

	/// <summary>
	/// Fast path: if the scope that followed LastScopeEntered before has the same id and parent, it
	/// is reused without a tree lookup. On the slow path, recording the found scope as
	/// NextExpectedScope makes the next pass hit the fast path in the same order.
	/// </summary>
	public unsafe void EnterScope(DataScope* fromScope, TagId id, ScopeCleanup cleanup)
	{
		var lastScope = LastScopeEntered;
		if (lastScope is not null
			&& lastScope->NextExpectedScope is not null
			&& lastScope->NextExpectedScope->Id == id
			&& lastScope->NextExpectedScope->HierarchyParent == fromScope)
		{
			var expectedScope = LastScopeEntered->NextExpectedScope;
			CurrentScope = expectedScope;
			LastScopeEntered = expectedScope;
			expectedScope->Flags |= ScopeFlags.WasEnteredSinceLastBeginPass;
			expectedScope->Cleanup = cleanup;
			if (!expectedScope->Flags.HasFlag(ScopeFlags.WasEnteredSinceLastBeginPass_Previous)
				&& expectedScope->LayoutNodeRegion is not null)
			{
				Drawing.RequestPass(Gui, OldScopeReactivationPassRequestReasonText, true);
			}

			return;
		}

		var scope = FindOrCreateChildScope(fromScope, id);
		if (LastScopeEntered is not null)
		{
			LastScopeEntered->NextExpectedScope = scope;
		}

		CurrentScope = scope;
		LastScopeEntered = scope;
		scope->Flags |= ScopeFlags.WasEnteredSinceLastBeginPass;
		scope->Cleanup = cleanup;
		// Unlike the fast path, this requests a pass even when the scope has no layout region yet.
		if (!scope->Flags.HasFlag(ScopeFlags.WasEnteredSinceLastBeginPass_Previous))
		{
			Drawing.RequestPass(Gui, OldScopeReactivationPassRequestReasonText, true);
		}
	}

	/// <summary>
	/// The root is never left. Exiting moves to the hierarchy parent, not to the scope that was
	/// current before a JumpScope.
	/// </summary>
	public unsafe void ExitScope()
	{
		if (CurrentScope == RootScope)
		{
			return;
		}

		CurrentScope = CurrentScope->HierarchyParent;
	}
}

public unsafe partial struct DataScope
{
	/// <summary>
	/// RB_ChildLookupTree reinterprets these two pointer-sized slots as the tree, so the tree must
	/// fit in them.
	/// </summary>
	[InlineArray(2)]
	public struct ChildLookupTreeStorage
	{
		// A field of a type instantiated over DataScope would make DataScope fail to load.
		private nint First;
	}

	/// <summary>
	/// The pointer stays valid only while this DataScope stays at its current address.
	/// </summary>
	public RedBlackTree<DataScope>* RB_ChildLookupTree =>
		(RedBlackTree<DataScope>*)Unsafe.AsPointer(ref childLookupTree);

	/// <summary>
	/// Creates the layout region on first use, then hands out the next node from it.
	/// </summary>
	public LayoutNodeData* GetNextLayoutNode()
	{
		if (LayoutNodeRegion is null)
		{
			LayoutNodeRegion = Gui.InternalData.LayoutSystem.GetNewRegion();
		}

		return Gui.InternalData.LayoutSystem.GetNextNode(LayoutNodeRegion);
	}

	public InteractableData* GetNextInteractable()
	{
		if (InteractableNodeRegion is null)
		{
			InteractableNodeRegion = Gui.InternalData.InteractableSystem.GetNewRegion();
		}

		return Gui.InternalData.InteractableSystem.GetNextElement(InteractableNodeRegion);
	}

	/// <summary>
	/// Post-increments the counter, so each call within a scope gets a distinct group index.
	/// </summary>
	public InteractableGroupId GetNextInteractableGroupId()
	{
		var result = new InteractableGroupId { DataScopeId = Id, GroupIndex = InteractableNotificationGroupCounter++ };
		return result;
	}

	public FocusNavigationScopeId GetNextFocusNavigationScopeId()
	{
		var result = new FocusNavigationScopeId { ScopeId = Id, Id = FocusNavigationIdCounter++ };
		return result;
	}
	
	/// <summary>
	/// Returns false with a null result when storage is marked faulty. Otherwise it creates the
	/// storage region if needed and peeks into it.
	/// </summary>
	public bool TryPeekStorage<T>(out T* result) where T : unmanaged
	{
		if (StorageIsFaulty)
		{
			result = null;
			return false;
		}
		
		if (StorageAllocatorRegion is null)
		{
			StorageAllocatorRegion = Gui.InternalData.StorageSystem.GetNewRegion();
		}
		
		return RegionAllocator.TryPeek(StorageAllocatorRegion, out result);
	}

	public byte* GetNextStorageBytes(long bytesWithoutFooter)
	{
		if (StorageAllocatorRegion is null)
		{
			StorageAllocatorRegion = Gui.InternalData.StorageSystem.GetNewRegion();
		}
		
		return Gui.InternalData.StorageSystem.GetNextBytes(StorageAllocatorRegion, bytesWithoutFooter);
	}
	
	/// <summary>
	/// Each TextDatas entry points at a CrossPassTextLayout. The layout is disposed first and then
	/// its slot is returned to the shared allocator.
	/// </summary>
	public void DisposeResources()
	{
		if (LayoutNodeRegion is not null)
		{
			Gui.InternalData.LayoutSystem.FreeRegion(LayoutNodeRegion);
		}
		
		if (InteractableNodeRegion is not null)
		{
			Gui.InternalData.InteractableSystem.FreeRegion(InteractableNodeRegion);
		}
		
		if (StorageAllocatorRegion is not null)
		{
			Gui.InternalData.StorageSystem.FreeRegion(StorageAllocatorRegion);
		}
		
		var textDataIt = TextDatas.GetEnumerator();
		while (textDataIt.MoveNext())
		{
			var data = (CrossPassTextLayout*)(*(Ptr<CrossPassTextLayout>*)textDataIt.Current);
			data->Dispose();
			Gui.InternalData.DataScopeSystem.TextLayoutManagers.FreeSlot(data->Handle);
		}
		TextDatas.Dispose();
	}

	/// <summary>
	/// Builds the ancestor chain from the root downward. For root R, parent P and scope S, the
	/// result is "S", then "P &lt;- S", then "(ROOT) R &lt;- P &lt;- S".
	/// </summary>
	public override string ToString()
	{
		var result = Id.ToString();
		var lookupParent = HierarchyParent;
		while (lookupParent is not null)
		{
			result = (lookupParent->HierarchyParent is null ? "(ROOT) " : "") + lookupParent->Id + " <- " + result;
			lookupParent = lookupParent->HierarchyParent;
		}

		return result;
	}

	/// <summary>
	/// Compares numeric ids only, so two scopes with the same id compare equal whatever their
	/// parents are.
	/// </summary>
	public int CompareTo(DataScope other)
	{
		return Id.Id.CompareTo(other.Id.Id);
	}
}

partial struct DataScopeSystem
{
	/// <summary>
	/// Recurses depth-first through each child's lookup tree.
	/// </summary>
	internal static unsafe void VisitChildScopes(RedBlackTree<DataScope>.Node* node, HashSet<nint> seen)
	{
		var iterator = node->Value.RB_ChildLookupTree->GetEnumerator();
		while (iterator.MoveNext())
		{
			var childScope = (DataScope*)iterator.Current;
			VisitChildScopes(childScope->RB_SelfNode, seen);
		}
	}
}
