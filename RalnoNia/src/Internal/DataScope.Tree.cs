/*
 * The data of a data scope and the tree of scopes. Each scope lives in the value of a red-black
 * tree node that the system's slot allocator hands out; a parent finds its children by id in the
 * tree it holds inline. Every pass starts at the root scope. At the end of a served frame, a
 * time-bounded scope that was not entered for longer than its cleanup time is taken out of its
 * parent's tree and its resources are freed, with its children.
 */
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.Internal;

public unsafe partial struct DataScope : IComparable<DataScope>
{
	public Gui Gui;
	public TagId Id;
	public ScopeFlags Flags;
	public ScopeCleanup Cleanup;
	public float LastEnteredTime;
	public SlotHandle SlotHandle;
	public RedBlackTree<DataScope>.Node* RB_SelfNode;
	public DataScope* HierarchyParent;
	public DataScope* NextExpectedScope;
	ChildLookupTreeStorage childLookupTree;

	public RegionAllocator.Region* LayoutNodeRegion;
	public RegionAllocator.Region* InteractableNodeRegion;
	public RegionAllocator.Region* StorageAllocatorRegion;
	public bool StorageIsFaulty;
	public ScratchLinkedValueList<StorageSystem.RegionAdjustment> ScheduledStorageAdjustments;

	public int InteractableNotificationGroupCounter;
	public int FocusNavigationIdCounter;
	public ArenaList<Ptr<CrossPassTextLayout>> TextDatas;
	public int CurrentTextDatasIndex;
}

public unsafe partial struct DataScopeSystem
{
	const string OldScopeReactivationPassRequestReasonText = "A data scope that was not entered in the previous pass was entered.";

	public Gui Gui;
	public ArenaSlotAllocator<RedBlackTree<DataScope>.Node> ScopeNodeAllocator;
	public ArenaSlotAllocator<CrossPassTextLayout> TextLayoutManagers;
	public DataScope* RootScope;
	public DataScope* CurrentScope;
	public DataScope* LastScopeEntered;
	public ScopeCleanup DefaultScopeCleanup;

	DataScope* AllocateNewNode(TagId id)
	{
		var node = ScopeNodeAllocator.AssignSlotZeroed(out var handle);
		RedBlackTree<DataScope>.Init(node, new DataScope
		{
			Gui = Gui,
			Id = id,
			SlotHandle = handle,
			RB_SelfNode = node,
			TextDatas = ArenaList<Ptr<CrossPassTextLayout>>.Create(Gui.InternalData.AllocationContext, 0),
		});
		return &node->Value;
	}

	DataScope* FindOrCreateChildScope(DataScope* parent, TagId id)
	{
		var tree = parent->RB_ChildLookupTree;
		var probe = new DataScope { Id = id };
		for (var node = tree->Root; node != null;)
		{
			var order = probe.CompareTo(node->Value);
			if (order == 0) return &node->Value;
			node = order < 0 ? node->Left : node->Right;
		}

		var scope = AllocateNewNode(id);
		scope->HierarchyParent = parent;
		RedBlackTree<DataScope>.AddNodeToTree(tree, scope->RB_SelfNode);
		return scope;
	}

	static void BeginPass(Gui gui)
	{
		ref var system = ref gui.InternalData.DataScopeSystem;
		var enumerator = system.ScopeNodeAllocator.GetEnumerator();
		while (enumerator.MoveNext())
		{
			var scope = &((RedBlackTree<DataScope>.Node*)enumerator.Current)->Value;
			scope->Flags = (scope->Flags & ScopeFlags.WasEnteredSinceLastBeginPass) != 0
				? (scope->Flags & ~ScopeFlags.WasEnteredSinceLastBeginPass) | ScopeFlags.WasEnteredSinceLastBeginPass_Previous
				: scope->Flags & ~ScopeFlags.WasEnteredSinceLastBeginPass_Previous;
			scope->InteractableNotificationGroupCounter = 0;
			scope->FocusNavigationIdCounter = 0;
			scope->CurrentTextDatasIndex = 0;
			scope->StorageIsFaulty = false;
		}

		system.RootScope->Flags |= ScopeFlags.WasEnteredSinceLastBeginPass;
		system.CurrentScope = system.RootScope;
		system.LastScopeEntered = system.RootScope;
	}

	static void EndPass(Gui gui)
	{
		ref var system = ref gui.InternalData.DataScopeSystem;
		var now = gui.Time.Elapsed;
		var enumerator = system.ScopeNodeAllocator.GetEnumerator();
		while (enumerator.MoveNext())
		{
			var scope = &((RedBlackTree<DataScope>.Node*)enumerator.Current)->Value;
			if ((scope->Flags & ScopeFlags.WasEnteredSinceLastBeginPass) != 0)
				scope->LastEnteredTime = now;
		}

		if (gui.State.ServeFrame && CleanupUnusedChildren(ref system, system.RootScope, now))
		{
			// A predicted next scope may have been freed.
			enumerator = system.ScopeNodeAllocator.GetEnumerator();
			while (enumerator.MoveNext())
				((RedBlackTree<DataScope>.Node*)enumerator.Current)->Value.NextExpectedScope = null;
		}
	}

	static bool CleanupUnusedChildren(ref DataScopeSystem system, DataScope* scope, float now)
	{
		var tree = scope->RB_ChildLookupTree;
		List<nint>? removed = null;
		var anyRemoved = false;
		var iterator = tree->GetEnumerator();
		while (iterator.MoveNext())
		{
			var child = (DataScope*)iterator.Current;
			var unused = (child->Flags & ScopeFlags.WasEnteredSinceLastBeginPass) == 0
				&& child->Cleanup.Flags.HasFlag(ScopeCleanupFlags.TimeBounded)
				&& now - child->LastEnteredTime > child->Cleanup.CleanupAfterSecondsUnused;
			// Only this scope's own tree changes below, so its kept children are walked in place.
			if (unused) (removed ??= []).Add((nint)child);
			else anyRemoved |= CleanupUnusedChildren(ref system, child, now);
		}

		if (removed == null)
			return anyRemoved;

		foreach (var child in removed)
		{
			RedBlackTree<DataScope>.RemoveNode(tree, ((DataScope*)child)->RB_SelfNode);
			CleanupRecursive(ref system, (DataScope*)child);
		}
		return true;
	}
}
