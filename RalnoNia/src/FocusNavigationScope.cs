/*
 * Moves keyboard focus among the interactables of one scope, with all state reached through
 * DataPtr and one scope per system marked active. Activate points the system at this scope and
 * stamps a new ActiveId. The Try methods walk the next/previous links with optional wraparound.
 * HandleKeyboardNavigation maps Tab, Shift+Tab and Escape onto those moves, but only while the
 * scope is active.
 */
using System.Threading;
namespace RalnoNia;
public unsafe partial struct FocusNavigationScope {
    public Interactable FirstInteractable => DataPtr->FirstInteractable;
    public Interactable LastInteractable => DataPtr->LastInteractable;
    public Interactable CurrentFocusedElement => DataPtr->CurrentFocusedElement;
    public Interactable Interactable => DataPtr->Interactable;
    
    /// <summary>
    /// This counter is shared by all scopes and bumped with Interlocked, so each activation gets
    /// its own id. It starts at 1, so the first activation stamps 2.
    /// </summary>
    static ulong GlobalActiveIdCounter;

    static FocusNavigationScope() {
        GlobalActiveIdCounter = 1;
    }
    
    public bool IsActive() {
        // Active means the system's active scope points at this very data block.
        return DataPtr->System->ActiveFocusNavigationScope.DataPtr == DataPtr;
    }
    
    
    public void SetActive() {
        Drawing.RequestPass(DataPtr->System->Gui, "Changed focus navigation scope.");
        Activate();
    }
    
    internal void Activate() {
        DataPtr->System->ActiveFocusNavigationScope.DataPtr = DataPtr;
        DataPtr->ActiveId = Interlocked.Increment(ref GlobalActiveIdCounter);
    }

    /// <summary>
    /// With no current element, or no next link, wrapping jumps to FirstInteractable.
    /// </summary>
    public bool TryGetNextFocusableElement(bool wrapAround, out Interactable e) {
        e = default;
        if (CurrentFocusedElement.DataPtr != null 
            && CurrentFocusedElement.DataPtr->NextFocusableElement != null) {
            e.DataPtr = CurrentFocusedElement.DataPtr->NextFocusableElement;
        }
        else if(wrapAround) {
            // Wrap around
            e.DataPtr = FirstInteractable.DataPtr;
        }

        // Null means there is no link, wrapping was off, or the scope is empty. Wrapping back onto
        // the current element, as in a one-element scope, also yields false.
        if (e.DataPtr == null) return false;
        
        // Stop after wraparound
        if (e.DataPtr == CurrentFocusedElement.DataPtr) return false;
        return true;
    }
    public bool TryGetPreviousFocusableElement(bool wrapAround, out Interactable e) {
        e = default;
        if (CurrentFocusedElement.DataPtr != null 
            && CurrentFocusedElement.DataPtr->PreviousFocusableElement != null) {
            e.DataPtr = CurrentFocusedElement.DataPtr->PreviousFocusableElement;
        }
        else if(wrapAround) {
            // Wrap around
            e.DataPtr = LastInteractable.DataPtr;
        }

        if (e.DataPtr == null) return false;
        
        // Stop after wraparound
        if (e.DataPtr == CurrentFocusedElement.DataPtr) return false;
        return true;
    }
    
    public void FocusNextInteractable(FocusReason reason = FocusReason.Navigation)
    {
        // Wrapping is always on here; if it still finds nothing, the current element loses focus,
        // whereas FocusPrevious leaves focus as is.
        if (TryGetNextFocusableElement(true, out Interactable nextElement)) {
            nextElement.RequestFocus(reason);
        }
        else if (CurrentFocusedElement.DataPtr != null) {
            CurrentFocusedElement.RemoveFocus();
        }
    }
    
    public void FocusPrevious(FocusReason reason = FocusReason.Navigation)
    {
        if (TryGetPreviousFocusableElement(true, out Interactable previousElement)) {
            previousElement.RequestFocus(reason);
        }
    }

    public void HandleKeyboardNavigation() {
        if (!IsActive()) return;
        
        bool shiftDown =
            DataPtr->System->Gui.Input.OnKeyHold(Key.LeftShift) || DataPtr->System->Gui.Input.OnKeyHold(Key.RightShift);
        bool ctrlDown =
            DataPtr->System->Gui.Input.OnKeyHold(Key.LeftControl) || DataPtr->System->Gui.Input.OnKeyHold(Key.RightControl);

        // An element with CaptureKeyboardNavigation keeps plain Tab for itself.
        bool currIgnoresTabNav = CurrentFocusedElement.DataPtr != null 
                                 && (CurrentFocusedElement.DataPtr->PresentFlags.HasFlag(Interactions
                                     .CaptureKeyboardNavigation));
        bool focusNext = !currIgnoresTabNav ||
                              (ctrlDown);
        bool ignoreTabNavDueToCtrlTabBind = ctrlDown && !currIgnoresTabNav;
        // Together these flags make Tab navigate only when Ctrl's state matches the capture flag.
        // No capture and no Ctrl navigates, and capture with Ctrl navigates; the other two
        // combinations do not.
        if(focusNext && !shiftDown && !ignoreTabNavDueToCtrlTabBind)
            if (Interactable.OnKeyDownWithRepeat(Key.Tab, Internal.KeyPropagationSettings.EatAll)) {
                FocusNextInteractable();
            }
        if (focusNext && shiftDown && !ignoreTabNavDueToCtrlTabBind) {
            if (Interactable.OnKeyDownWithRepeat(Key.Tab, Internal.KeyPropagationSettings.EatAll)) {
                FocusPrevious();
            }
        }

        // Escape clears focus from the current element, whatever its capture flag.
        if (Interactable.OnKeyDown(Key.Escape, Internal.KeyPropagationSettings.EatAll)
            && CurrentFocusedElement.DataPtr != null) {
            CurrentFocusedElement.RemoveFocus();
        }
    }
}
