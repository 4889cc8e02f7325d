/*
 * Selector records form singly linked chains through PrevTest, each record living in a slot that
 * Selector.Allocate hands out and that Handle identifies. The copy helpers allocate a fresh slot,
 * overwrite it with the source record and then put the fresh Handle back, so a copy never shares a
 * slot with its source. FreeSelectorData walks a chain and returns its slots to
 * Selector.Allocator. The debug properties turn TagId into a readable name through TagId.IdMap.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

/// <summary>
/// Contains the pushed or popped IDs from the Gui's IdStack.
/// </summary>
public unsafe struct SelectorData
{
    public string DebugIdStr
    {
        get
        {
            // Falls back to NONE when the id has no entry in IdMap.
            return RalnoNia.TagId.IdMap.GetValueOrDefault((TagId)TagId, "NONE");
        }
    }

    public string DebugTypeStr
    {
        get
        {
            // Modifier selectors show the tag name found from TagId inside Custom (...); other
            // types print their enum names.
            if (Type == RequirementFlags.Modifier)
            {
                return "Custom (" + (RalnoNia.TagId.IdMap.GetValueOrDefault((TagId)TagId, "NONE")) + ")";
            }
            
            return Type.ToString();
        }
    }

    public int TagId;
    
    /// <summary>
    /// Theoretically, if all allowed functionality of the style selector
    /// has been tested, there is no point in jumping to the next state.
    /// <br />
    /// Example:
    /// ":has whatever Region.NavOne in Derp"
    /// <br />
    /// Merges two regions, ":has" and "Region". If ":has" fails, we know that 
    /// the rest of this selector cannot result in a match.
    /// In the future, when more specific style selection is needed
    /// and if there is an algorithmic need for a PrevTest to not start recursive
    /// tests if the previous test hadn't succeeded once, this variable will be valid.
    /// Currently, it serves nothing, since PrevTest's start doesn't depend on
    /// if the current one has succeeded not.
    /// </summary>
    public bool AllowDeepSearch;

    /// <summary>
    /// This series of selectors stems from a ":has", which allows us to
    /// recursively test selectors on children, so this is used to 
    /// indicate that more selectors on this selector should be applied
    /// to the same list of gui items.
    /// </summary>
    public bool DontAdvanceTag;
    
    public SelectorData* PrevTest;

    // The requirement flags of this selector.
    public RequirementFlags Type;

    // used for type: n-th
    public int NthElement;

    // used for custom modifiers
    public TagId ModifierId;
    
    // this is awkward, but we will allocate the pointer the first time, so that
    // if stuff goes "poof" due to random SelectorData* ptr == null checks, we find out why.
    // and if we forget to allocate this pointer and we accidentally have some random behavior,
    // at least we will know because something will crash instead.
    public SlotHandle Handle;
    
    /// <summary>
    /// A deep copy: the recursion follows PrevTest, so the whole chain is duplicated and the copy's
    /// links point only at new records. Recursion depth equals chain length.
    /// </summary>
    public static SelectorData* CopySelectorData(SelectorData* ptr)
    {
        SelectorData* copy = Selector.Allocate(ptr->TagId, ptr->Type);
        // The whole-struct copy below would overwrite Handle with the source's, so the new slot's
        // handle is saved and restored.
        var copyHandle = copy->Handle;
        *copy = *ptr;
        copy->Handle = copyHandle;

        if (ptr->PrevTest is not null)
            copy->PrevTest = CopySelectorData(ptr->PrevTest);
        
        return copy;
    }

    /// <summary>
    /// Copies the chain iteratively with every Type cleared to None. The first record is always
    /// copied, and after each copy, records flagged DontAdvanceTag are passed over, so a chain A, B
    /// (DontAdvanceTag), C becomes A', C'.
    /// </summary>
    public static SelectorData* CopySelectorDataWithoutModifiers(SelectorData* ptr)
    {
        SelectorData* CurrentSelector = ptr;
        SelectorData* SelectorToModify = null;
        SelectorData* FirstSelector = null;
        while (CurrentSelector is not null)
        {
            var val = *CurrentSelector;
            
            SelectorData* copy = Selector.Allocate(CurrentSelector->TagId, RequirementFlags.None);
            var copyHandle = copy->Handle;
            *copy = *CurrentSelector;
            copy->Handle = copyHandle;
            copy->Type = RequirementFlags.None;
            copy->PrevTest = null;
            
            if (FirstSelector is null)
                FirstSelector = copy;
            else
                SelectorToModify->PrevTest = copy;

            SelectorToModify = copy;
            
            CurrentSelector = CurrentSelector->PrevTest;
            while (CurrentSelector is not null && CurrentSelector->DontAdvanceTag) CurrentSelector = CurrentSelector->PrevTest;
        }

        return FirstSelector;
    }

    /// <summary>
    /// Frees the tail first, then this record's slot. A handle with either part zero counts as
    /// unallocated, and clearing Handle afterwards means a second call on the same chain frees
    /// nothing again.
    /// </summary>
    public static void FreeSelectorData(SelectorData *ptr)
    {
        if (ptr->PrevTest is not null)
            FreeSelectorData(ptr->PrevTest);

        if (ptr->Handle is { SlotChunk: not 0, SlotIndex: not 0 })
        {
            Selector.Allocator.FreeSlot(in ptr->Handle);
            ptr->Handle = default;
        }
    }
}
