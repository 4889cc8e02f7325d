using System.Runtime.CompilerServices;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe partial struct SelectorSystem
{
	public Gui Gui;
	public TagId WildcardTagId;
	public SelectorTagEntry* CurrentTag;

	public void Init(Gui gui)
	{
		Gui = gui;
		WildcardTagId = TagId.FromString("*");
	}

	public unsafe void PushTag(Interactable e, TagId tagId)
	{
		var newEntry = Gui.InternalData.ScratchArena.PushStruct<SelectorTagEntry>();
		*newEntry = new SelectorTagEntry()
		{
			Tag = tagId,
			Interactable = e,
			Modifiers = default,
			Parent = CurrentTag
		};
		
		Gui.State.DirtySnapshotFlags |= GuiState.StateProp.SelectorTag;
		CurrentTag = newEntry;
	}
	
	public unsafe void PushTag(Interactable e, TagId tagId, scoped in ReadOnlySpan<TagId> modifiers)
	{
		var arena = Gui.InternalData.ScratchArena;
		var newEntry = arena.PushStruct<SelectorTagEntry>();
		*newEntry = new SelectorTagEntry()
		{
			Tag = tagId,
			Interactable = e,
			Modifiers = arena.PushArray(modifiers),
			Parent = CurrentTag
		};
		
		Gui.State.DirtySnapshotFlags |= GuiState.StateProp.SelectorTag;
		CurrentTag = newEntry;
	}

	public unsafe void PopTag()
	{
		if (CurrentTag is not null)
		{
			Gui.State.DirtySnapshotFlags |= GuiState.StateProp.SelectorTag;
			CurrentTag = CurrentTag->Parent;
		}
	}

	public unsafe bool TestSelector(Selector selector, bool ignoreModifiers = false)
	{
		return TestSelector(selector.DataPtr, ignoreModifiers);
	}
	
	public unsafe bool TestSelector(SelectorData* selector, bool ignoreModifiers = false)
	{
		if (CurrentTag is null)
			return false;

		var currentQuery = selector;
		var tag = CurrentTag;
		var searchForTag = true;

		while (true)
		{
			if (searchForTag)
			{
				var currentTagId = currentQuery->TagId;
				// We skip this while loop if we are at a wildcard
				if (currentTagId != WildcardTagId)
				{
					// Find the closest parent that has our tag id
					while (tag->Tag.Id != currentTagId)
					{
						tag = tag->Parent;
							
						// We reached the end without finding the tag, cannot apply selector
						if (tag is null)
							return false;
					}
				}
			}
			
			// If we are not ignoring modifiers check modifiers
			if (!ignoreModifiers)
			{
				var modifiersApply = currentQuery->Type switch
				{
					RequirementFlags.Hover => tag->Interactable.OnHover(),
					RequirementFlags.Hold => tag->Interactable.OnHold(),
					RequirementFlags.Focus => tag->Interactable.HasFocus(),
					RequirementFlags.FocusNavigation =>
						tag->Interactable.HasFocus() && tag->Interactable.FocusReason == FocusReason.Navigation,
					RequirementFlags.FocusInteract =>
						tag->Interactable.HasFocus() && tag->Interactable.FocusReason == FocusReason.Interact,
					RequirementFlags.AnyChildFocus => tag->Interactable.OnChildAny(Interactions.HasFocus),
					RequirementFlags.GuiEnabled => tag->Interactable.IsEnabled(),
					RequirementFlags.GuiDisabled => tag->Interactable.IsDisabled(),
					RequirementFlags.GuiReadonly => tag->Interactable.IsReadonly(),
					RequirementFlags.Modifier =>
						tag->Modifiers.AsSpan().Contains(currentQuery->ModifierId),
					_ => true
				};
				// Check if our selector specified requirements are met
				if (!modifiersApply)
				{
					return false;
				}
			}

			// All of our requirements are met, move on to checking the next selector
			// If we are at the end of the selector stack, return true
			if (currentQuery->PrevTest is null)
			{
				return true;
			}
				
			// Special case in case that selector has the DontAdvanceTag flag
			if (currentQuery->DontAdvanceTag)
			{
				currentQuery = currentQuery->PrevTest;
				searchForTag = false;
				continue;
			}

			// Otherwise we set the next tag to search for (parent) and run the query on it.
			tag = tag->Parent;
				
			// We reached the end of the tag stack without finding a match
			if (tag is null)
			{
				return false;
			}
				
			currentQuery = currentQuery->PrevTest;

			// If the found selector specifies deep search, we need to continue searching through the parent tree
			searchForTag = currentQuery->AllowDeepSearch;
			if (searchForTag)
			{
				continue;
			}
				
			// Otherwise if the next tag that we seek matches, we loop, otherwise we return false
			if (currentQuery->TagId != WildcardTagId && currentQuery->TagId != tag->Tag.Id)
			{
				break;
			}
		}	

		return false;
	}
}
