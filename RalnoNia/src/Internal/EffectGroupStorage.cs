/*
 * Keeps a named list of style effect groups owned by a container node and hands out pointers into
 * that list. Lookups use a linear name search that yields -1 when nothing matches.
 * GetOrCreateGroup and SetGroup create the list on first use with capacity 1 and allocate a name
 * copy for each new group. SetGroup also places a group at the position an insertion mode asks
 * for. CopyEffectsToComposite replays every group into another storage through SetGroup, then
 * replaces that group's shape name and effects.
 */
using System;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

[StructLayout(LayoutKind.Sequential)]
public partial struct EffectGroupStorage // The space that a top-level container node is allowed to declare custom shapes / effect groups
{
	/// Frees the memory of everything.
	public unsafe void FreeMemory(AllocationContext allocationContext)
	{
		// Each group owns memory of its own, so every group is freed before the list itself is
		// disposed.
		if (Items.IsAllocated)
		{
			foreach (StyleEffectGroup* item in Items)
				item->FreeMemory(allocationContext);

			Items.Dispose();
		}
	}

	public unsafe StyleEffectGroup* FindGroup(PgString name)
	{
		int groupIdx = GetGroupIndex(name);
		return groupIdx == -1 ? null : Items.GetPtr(groupIdx);
	}

	public unsafe StyleEffectGroup* FindGroup(ReadOnlySpan<char> name)
	{
		int groupIdx = GetGroupIndex(name);
		return groupIdx == -1 ? null : Items.GetPtr(groupIdx);
	}

	public unsafe StyleEffectGroup* GetOrCreateGroup(ReadOnlySpan<char> name,
		AllocationContext allocationContext)
	{
		int groupIdx = GetGroupIndex(name);
		if (groupIdx != -1)
		{
			return Items.GetPtr(groupIdx);
		}

		// The list is created on first use, so a storage that never receives a group allocates
		// nothing.
		if (!Items.IsAllocated)
		{
			Items = ArenaList<StyleEffectGroup>.Create(allocationContext, 1);
		}

		// Create the effect group
		var newGroup = Items.AddZeroed();
		(*newGroup).Name = PgString.Allocate(name, allocationContext);
		return newGroup;
	}

	/// Gets the index of an effect group by name, or -1 if not found.
	public int GetGroupIndex(PgString name)
	{
		// A name with no characters returns -1 without searching the list.
		if (name.CharCount is 0)
			return -1;

		for (int i = 0; i < Items.Count; ++i)
		{
			if (Items[i].Name == name)
				return i;
		}

		return -1;
	}

	/// Gets the index of an effect group by name, or -1 if not found.
	public int GetGroupIndex(ReadOnlySpan<char> name)
	{
		// A default span returns -1 at once; otherwise stored names are compared in list order and
		// the first match wins.
		if (name == default)
			return -1;

		for (int i = 0; i < Items.Count; ++i)
		{
			if (Items[i].Name == name)
				return i;
		}

		return -1;
	}

	public unsafe void ClearEffectGroups(AllocationContext allocationContext)
	{
		if (Items.IsAllocated)
		{
			// Unlike FreeMemory, the groups' own memory is released but the list is reset rather
			// than disposed.
			foreach (StyleEffectGroup* item in Items)
				item->FreeMemory(allocationContext);
			Items.Reset();
		}
	}

	public unsafe StyleEffectGroup* SetGroup(
		ReadOnlySpan<char> name,
		ReadOnlySpan<char> insertionTarget,
		InsertionMode insertionMode,
		AllocationContext allocationContext)
	{
		if (!Items.IsAllocated)
		{
			Items = ArenaList<StyleEffectGroup>.Create(allocationContext, 1);
		}

		StyleEffectGroup* n = null;
		int idxToSetToGroup = GetGroupIndex(name);
		StyleEffectGroup existingGroup = default;
		// For every mode but Set, an existing group is lifted out by value before placement, so it
		// moves to its new spot with its name and contents kept; a Before or After target is
		// therefore searched for in the list without the moved group.
		if (idxToSetToGroup != -1 && insertionMode != InsertionMode.Set)
		{
			existingGroup = Items[idxToSetToGroup];
			Items.RemoveAt(idxToSetToGroup);
		}

		switch (insertionMode)
		{
			case InsertionMode.Set:
				// Set leaves an existing group where it is and returns it unchanged; only a
				// missing name gets a new zeroed entry at the end.
				if (idxToSetToGroup == -1)
					n = Items.AddZeroed();
				else
					n = Items.GetPtr(idxToSetToGroup);
				break;
			case InsertionMode.Append:
				n = Items.AddZeroed();
				break;
			case InsertionMode.Prepend:
				n = Items.InsertZeroed(0);
				break;
			case InsertionMode.Before:
			case InsertionMode.After:
				if (insertionTarget == default)
				{
					PgDebug.Panic("Cannot insert an effect before or after an effect without specifying a target. "
					              + "The parser should not have called this method in this situation.");
				}

				int idx = GetGroupIndex(insertionTarget);
				if (idx == -1)
				{
					PgDebug.Panic("Cannot insert an effect before or after an effect that does not exist. The parser "
					              + "should not have called this method in this situation.");
				}

				// Before inserts at the target's index, pushing the target back one place; After
				// inserts just past it. Example: with groups [a, b] and target b, After gives [a,
				// b, new].
				n = insertionMode == InsertionMode.Before ? Items.InsertZeroed(idx) : Items.InsertZeroed(idx + 1);
				break;
		}

		// A moved group is written back whole, and a brand-new group gets its name copied into the
		// allocation context; a Set on an existing group takes neither branch.
		if (idxToSetToGroup != -1 && insertionMode != InsertionMode.Set)
		{
			*n = existingGroup;
		}
		else if (idxToSetToGroup == -1)
		{
			n->Name = PgString.Allocate(name, allocationContext);
		}

		return n;
	}

	/// <summary>
	/// The span copies of name and target live in the scratch arena only for the SetGroup call,
	/// which copies the name itself when it creates a group.
	/// </summary>
	public unsafe void CopyEffectsToComposite(ref EffectGroupStorage otherEffects, GuiStyleData* other, ScratchArena scratch)
	{
		if (!Items.IsAllocated)
			return;

		foreach (StyleEffectGroup* effectGroup in Items)
		{
			StyleEffectGroup* newGroup = otherEffects.SetGroup(
				effectGroup->Name.GetSpan(scratch),
				effectGroup->GroupInsertionTarget.GetSpan(scratch),
				effectGroup->GroupInsertionMode,
				other->AllocationContext);
			
			// The target's old shape name and effects are dropped first, so the target group ends
			// with this group's shape name and a copy of its effects rather than a mix of both.
			newGroup->ShapeName.FreeMemory(other->AllocationContext);
			newGroup->ShapeName = effectGroup->ShapeName.CreateCopy(other->AllocationContext);
			
			newGroup->ClearEffects(other->AllocationContext);
			effectGroup->AppendEffectCopiesTo(newGroup, other->AllocationContext);
		}
	}
}
