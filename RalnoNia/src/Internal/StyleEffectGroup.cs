/*
 * Keeps a named, ordered list of style effects, plus the group's own name strings, all allocated
 * from a caller-supplied AllocationContext. Lookups go through GetEffectIndex, a linear name
 * match, and FindEffect, GetOrCreateEffect and SetEffect build on it. The Effects list is created
 * lazily by whichever method first adds to it. Effect pointers returned here point into the list's
 * storage, so a later add, insert or remove can move or invalidate them. FreeMemory releases every
 * effect and the list itself, while ClearEffects frees the effects but keeps the group usable.
 */
using RalnoNia.Memory;
using RalnoNia.Debugging;
using System;

namespace RalnoNia.Internal;

public partial struct StyleEffectGroup
{
	public unsafe void FreeMemory(AllocationContext allocationContext)
	{
		Name.FreeMemory(allocationContext);
		ShapeName.FreeMemory(allocationContext);
		GroupInsertionTarget.FreeMemory(allocationContext);

		// Each effect is freed before Dispose, because the list only holds the structs, not what
		// they point to.
		if (Effects.IsAllocated)
		{
			var effIter = Effects.GetEnumerator();
			while (effIter.MoveNext())
				effIter.Current->FreeMemory(allocationContext);

			Effects.Dispose();
		}
	}

	public unsafe StyleEffect* FindEffect(ReadOnlySpan<char> name)
	{
		var index = GetEffectIndex(name);
		if (index != -1)
			return Effects.GetPtr(index);

		return null;
	}

	/// <summary>
	/// An existing effect keeps its name, and only a newly added one gets a fresh name allocated
	/// from allocationContext.
	/// </summary>
	public unsafe StyleEffect* GetOrCreateEffect(ReadOnlySpan<char> name, AllocationContext allocationContext)
	{
		var index = GetEffectIndex(name);
		if (index != -1)
			return Effects.GetPtr(index);

		if (!Effects.IsAllocated)
			Effects = ArenaList<StyleEffect>.Create(allocationContext, 1);

		var effect = Effects.AddZeroed();
		effect->Name = PgString.Allocate(name, allocationContext);
		return effect;
	}

	public int GetEffectIndex(ReadOnlySpan<char> name)
	{
		// A default span never matches, even if an effect's name compares equal to it.
		if (name == default)
			return -1;

		// Returns the first match, so with duplicate names the later ones cannot be found.
		for (var i = 0; i < Effects.Count; ++i)
		{
			if (Effects[i].Name == name)
				return i;
		}

		return -1;
	}

	/// <summary>
	/// Unlike FreeMemory, this ends with Reset rather than Dispose.
	/// </summary>
	public unsafe void ClearEffects(AllocationContext allocationContext)
	{
		if (Effects.IsAllocated)
		{
			var effIter = Effects.GetEnumerator();
			while (effIter.MoveNext())
				effIter.Current->FreeMemory(allocationContext);

			Effects.Reset();
		}
	}

	/// <summary>
	/// Set overwrites an existing effect in place or appends a new one. Every other mode first
	/// takes an existing effect out of the list and then re-inserts it at the requested position.
	/// </summary>
	public unsafe StyleEffect* SetEffect(ReadOnlySpan<char> name, in StyleSheet.Parser.TempStyleEffect tempEffect, ReadOnlySpan<char> insertionTarget, InsertionMode insertionMode, AllocationContext allocationContext)
	{
		if (!Effects.IsAllocated)
			Effects = ArenaList<StyleEffect>.Create(allocationContext, 1);

		StyleEffect* newEffect = default;
		var existingIndex = GetEffectIndex(name);
		var existingEffect = default(StyleEffect);
		// The old value is copied out before removal so it can be written into the new slot below.
		if (existingIndex != -1 && insertionMode != InsertionMode.Set)
		{
			existingEffect = Effects[existingIndex];
			Effects.RemoveAt(existingIndex);
		}

		switch (insertionMode)
		{
			case InsertionMode.Set:
				if (existingIndex == -1)
					newEffect = Effects.AddZeroed();
				else
					newEffect = Effects.GetPtr(existingIndex);
				break;
			case InsertionMode.Append:
				newEffect = Effects.AddZeroed();
				break;
			case InsertionMode.Prepend:
				newEffect = Effects.InsertZeroed(0);
				break;
			case InsertionMode.Before:
			case InsertionMode.After:
				if (insertionTarget == default)
					PgDebug.Panic("Cannot insert an effect before or after an effect without specifying a target. The parser should not have called this method in this situation.");

				// The target is looked up after the removal above. For example, moving a After c
				// in [a,b,c] leaves [b,c], so c is at 1 and a is inserted at 2, giving [b,c,a].
				var targetIndex = GetEffectIndex(insertionTarget);
				if (targetIndex == -1)
					PgDebug.Panic("Cannot insert an effect before or after an effect that does not exist. The parser should not have called this method in this situation.");

				if (insertionMode == InsertionMode.Before)
					newEffect = Effects.InsertZeroed(targetIndex);
				else
					newEffect = Effects.InsertZeroed(targetIndex + 1);

				break;
		}
		
		// A moved effect keeps its name and program pointer, so nothing is allocated here.
		if (existingIndex != -1 && insertionMode != InsertionMode.Set)
			*newEffect = existingEffect; // Move the previous effect to the new location.
		else if (existingIndex == -1)
			newEffect->Name = PgString.Allocate(name, allocationContext);
		
		newEffect->Effect = tempEffect.Effect;
		// This frees the program of an overwritten or moved effect before it is replaced. For a
		// fresh zeroed slot the Program is default.
		newEffect->Program.FreeMemory(allocationContext);

		if (tempEffect.HasProgram)
			newEffect->Program = tempEffect.ProgramBuilder.AllocateFinalProgram(allocationContext);
		else
			newEffect->Program = default;
		
		return newEffect;
	}

	/// <summary>
	/// Appends a deep copy of each effect to the target without checking for names it already has.
	/// A target list that is not yet allocated is created with room for this group's count.
	/// </summary>
	public unsafe void AppendEffectCopiesTo(StyleEffectGroup* group, AllocationContext ctx)
	{
		if (!group->Effects.IsAllocated)
			group->Effects = ArenaList<StyleEffect>.Create(ctx, Effects.Count);
		
		var iter = Effects.GetEnumerator();
		while (iter.MoveNext())
		{
			var effectCopy = iter.Current->CreateCopy(ctx);
			group->Effects.Add(effectCopy);
		}
	}
}
