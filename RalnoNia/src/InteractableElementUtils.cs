/*
 * Extension methods on Gui and Interactable that read and change the unmanaged data behind
 * interactables. They find the focused element across focus navigation scopes, move an element
 * into the current z-index node, set propagation flags and parent pointers, open notification
 * groups and enter focus navigation scopes. The propagation and parent setters return the element
 * so calls can be chained. Entering a scope makes it current, marks the snapshot dirty and hands
 * back the scope it replaced.
 */
namespace RalnoNia;

using RalnoNia.Internal;

public static partial class InteractableElementUtils
{
    public unsafe static bool TryGetFocusedElement(this Gui gui, out Interactable focused)
    {
        // Scopes are checked in the order FocusNavigationScopes yields them, and the first one
        // with a non-null focused element wins. If several scopes hold focus, only that first one
        // is reported.
        foreach (var scope in gui.InternalData.InteractableSystem.FocusNavigationScopes)
        {
            if (scope->DataPtr->CurrentFocusedElement.DataPtr is not null)
            {
                focused = scope->DataPtr->CurrentFocusedElement;
                return true;
            }
        }
        focused = default;
        return false;
    }

    public unsafe static void MoveToCurrentZIndex(this Interactable interactable, Gui gui) {
        var z = gui.InternalData.ZIndexNodeSystem.Current;
        var memberOfZ = interactable.DataPtr->LastAddedToZIndexNodePointer;

        // If the element is already in the current node, returning here stops it from clearing its
        // own slot and being added a second time.
        if (memberOfZ == z) return;
        // The old slot is overwritten with default rather than removed, so the indices other
        // interactables stored for that node stay valid.
        memberOfZ->Interactables[interactable.DataPtr->IndexOfLastZIndexNodeAddition] = default;

        // The index is taken before Add, so Count is the new element's position: with a Count of 3
        // it lands at index 3.
        interactable.DataPtr->IndexOfLastZIndexNodeAddition = z->Interactables.Count;
        interactable.DataPtr->LastAddedToZIndexNodePointer = z;
        z->Interactables.Add(interactable);
    }

    public unsafe static Interactable IgnorePropagation(this Interactable element)
    {
        // The OR keeps any propagation flags that were already set.
        element.DataPtr->PropagationSettings |= PropagationSettings.IgnorePropagation;
        return element;
    }

    public unsafe static Interactable PassThroughPropagation(this Interactable element)
    {
        element.DataPtr->PropagationSettings |= PropagationSettings.PassThroughPropagation;
        return element;
    }

    public unsafe static Interactable PreventInputPropagation(this Interactable element)
    {
        // This is an assignment, so it replaces any request flags set earlier instead of adding to
        // them.
        element.DataPtr->RequestFlags = Interactions.AllInputEvents;
        return element;
    }

    public unsafe static Interactable SetParent(this Interactable element, Interactable parent)
    {
        element.DataPtr->Parent = parent.DataPtr;
        return element;
    }

    /// <summary>
    /// Creates a new group to collect messages on Interactables based on the desired flags.
    /// If new Interactables are added to this group later on on later frames, they automatically 
    /// get added to this group as well. 
    /// </summary>
    /// <param name="notifyFlags">Based on what interactions the collection should be made.</param>
    /// <param name="dontPropagateEventsToFormerGroup">If the events that are recorded under this group should not be propageted to the former group.</param>
    /// <returns>View to the array_pool messages that have been associated with this group in the current frame.</returns>
    public unsafe static View<InteractableMessage> GetInteractableNotificationsInScope(this Gui gui, Interactions notifyFlags, bool dontPropagateEventsToFormerGroup = false)
    {
        var groupId = gui.InternalData.DataScopeSystem.CurrentScope->GetNextInteractableGroupId();

        // The former group index is CurrentNotificationGroupIndexPlusOne minus one, or -1 when
        // events must not propagate. With no current group the stored value is 0, which also gives
        // -1.
        gui.InternalData.InteractableSystem.CreateAndSetNotificationGroup(groupId, notifyFlags, dontPropagateEventsToFormerGroup ? -1 : gui.InternalData.InteractableSystem.CurrentNotificationGroupIndexPlusOne - 1, out var view);
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.InteractableNotificationGroup;
        return view;
    }

    public static FocusNavigationScope GetActiveNavigationScope(this Gui gui)
    {
        return gui.InternalData.InteractableSystem.ActiveFocusNavigationScope;
    }

    public unsafe static EnteredFocusNavigationScope EnterFocusNavigationScope(this Gui gui)
    {
        var id = gui.InternalData.CurrentScope->GetNextFocusNavigationScopeId();
        // The scope that was current is captured before it is overwritten and returned as
        // PreviousScope.
        var before = gui.State.CurrentFocusNavigationScope;
        var scope = gui.InternalData.InteractableSystem.GetFocusNavigationScope(id);

        // The tag comes from the scope id, so id 4 gives "focus navigation scope 4".
        scope.DataPtr->Interactable = gui.GetInteractable((TagId)("focus navigation scope " + scope.DataPtr->Id.ToString()));

        gui.State.CurrentFocusNavigationScope = scope;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.FocusNavigationScope;
        // Keyboard navigation runs only after the scope is current and its interactable is
        // assigned.
        scope.HandleKeyboardNavigation();

        return new EnteredFocusNavigationScope() {
            Gui = gui,
            PreviousScope = before
        };
    }

    /// <summary>
    /// Works like the parameterless overload, except the caller supplies the id instead of taking
    /// the next one from the current data scope.
    /// </summary>
    public unsafe static EnteredFocusNavigationScope EnterFocusNavigationScope(this Gui gui, int id)
    {
        var before = gui.State.CurrentFocusNavigationScope;
        var scope = gui.InternalData.InteractableSystem.GetFocusNavigationScope(id);
        scope.DataPtr->Interactable = gui.GetInteractable((TagId)("focus navigation scope " + scope.DataPtr->Id.ToString()));

        gui.State.CurrentFocusNavigationScope = scope;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.FocusNavigationScope;
        scope.HandleKeyboardNavigation();

        return new EnteredFocusNavigationScope() {
            Gui = gui,
            PreviousScope = before
        };
    }
}
