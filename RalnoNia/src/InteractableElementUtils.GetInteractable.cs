using System.Numerics;
using RalnoNia.Internal;

namespace RalnoNia;

public static partial class InteractableElementUtils
{
    public static unsafe Interactable GetInteractable(this Gui gui, LayoutNode node)
    {
        var e = NextInteractable(gui, default);
        e->LayoutNodePtr = node.DataPtr;
        return new Interactable { DataPtr = e };
    }

    public static unsafe Interactable GetInteractable(this Gui gui, LayoutNode node, TagId id)
    {
        var e = NextInteractable(gui, id);
        e->LayoutNodePtr = node.DataPtr;
        e->ParentLayoutNodePtr = node.DataPtr;
        return new Interactable { DataPtr = e };
    }

    public static unsafe Interactable GetInteractable(this Gui gui, PgRect rect)
    {
        var e = NextInteractable(gui, default);
        e->LayoutNodePtr = null;
        e->Rect = rect;
        return new Interactable { DataPtr = e };
    }

    public static unsafe Interactable GetInteractable(this Gui gui, PgRect rect, TagId id)
    {
        var e = NextInteractable(gui, id);
        e->LayoutNodePtr = null;
        e->Rect = rect;
        return new Interactable { DataPtr = e };
    }

    public static unsafe Interactable GetInteractable(this Gui gui, TagId id)
    {
        var e = NextInteractable(gui, id);
        e->LayoutNodePtr = null;
        return new Interactable { DataPtr = e };
    }

    /// <summary>
    /// Takes the next interactable of the current data scope, gives it the current gui mode, focus
    /// scope, notification group and state, and adds it to the current z-index.
    /// </summary>
    static unsafe InteractableData* NextInteractable(Gui gui, TagId id)
    {
        ref var system = ref gui.InternalData.InteractableSystem;
        var e = gui.InternalData.DataScopeSystem.CurrentScope->GetNextInteractable();
        e->Id = id;
        e->Mode = gui.State.GuiMode;
        // Propagation is asked anew in each pass, as the mode is: a slot's last user may have been another element.
        e->PropagationSettings = default;
        e->AllowedEvents = gui.State.GuiMode switch
        {
            GuiMode.Disabled => gui.Config.DefaultAllowedInteractableEventsDuringGuiDisabled,
            GuiMode.Readonly => gui.Config.DefaultAllowedInteractableEventsDuringGuiReadonly,
            _ => (Interactions)~0,
        };
        var scope = gui.State.CurrentFocusNavigationScope.DataPtr != null
            ? gui.State.CurrentFocusNavigationScope
            : system.RootFocusNavigationScope;
        scope.DataPtr->LastFrameIdUse = gui.State.CompletedFrameCount;
        e->FocusNavigationScope = scope;
        e->NextFocusableElement = null;
        e->PreviousFocusableElement = null;
        // This pass's parent links: the data they pointed at may have moved or gone since the last pass.
        e->Parent = null;
        e->ParentLayoutNodePtr = null;
        e->StateIndex = gui.State.GetState();
        e->NotificationGroupIndexPlusOne = system.CurrentNotificationGroupIndexPlusOne;

        var z = gui.InternalData.ZIndexNodeSystem.Current;
        e->IndexOfLastZIndexNodeAddition = z->Interactables.Count;
        e->LastAddedToZIndexNodePointer = z;
        z->Interactables.Add(new Interactable { DataPtr = e });
        return e;
    }

    public ref partial struct EnteredFocusNavigationScope
    {
        public Gui Gui;
        public FocusNavigationScope PreviousScope;

        public void Exit()
        {
            Gui.State.CurrentFocusNavigationScope = PreviousScope;
            Gui.State.DirtySnapshotFlags |= GuiState.StateProp.FocusNavigationScope;
        }

        public void Dispose()
        {
            Exit();
        }
    }
}
