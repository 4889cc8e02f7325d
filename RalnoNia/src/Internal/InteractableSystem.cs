using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Memory;
using static RalnoNia.Memory.RegionAllocator;

namespace RalnoNia.Internal;

public unsafe partial struct InteractableSystem
{
    private const int INTERACTABLE_STACK_CAPACITY = 10;
    private const int INTERACTABLE_STACK_BLOCK_CAPACITY = 4;

    /// <summary>
    /// Initializes the interactable system.
    /// </summary>
    public void Init(Gui gui)
    {
        PgDebug.RuntimeAssert(
            RegionAllocator.AllocSizeIsAligned(sizeof(InteractableData)),
            $"{nameof(InteractableData)}'s runtime size is not aligned to the RegionAllocator's allocation alignment " +
            $"size.");
        RegionAllocator = new(
            gui,
            &SetDefaultData,
            &CopyAndClearPointers,
            &VerifyIntegrity,
            sizeof(InteractableData) * INTERACTABLE_STACK_CAPACITY,
            sizeof(InteractableData) * INTERACTABLE_STACK_BLOCK_CAPACITY);
        RegionAllocator.ResetUnusedDataToDefault = true;
        RequestNotifications = ArenaList<InteractableNotificationGroup>.Create(
            gui.InternalData.AllocationContext,
            0);
        ServeNotifications = ArenaList<InteractableNotifications>.Create(
            gui.InternalData.AllocationContext,
            0);
        FocusNavigationScopes = ArenaList<FocusNavigationScope>.Create(
            gui.InternalData.AllocationContext,
            0);
        RequestKeyInteractionAllocator = LinearChunkAllocator.Create(
            gui.InternalData.AllocationContext,
            (uint)(sizeof(KeyInput) * KEY_INTERACTIONS_CAPACITY));
        ServeKeyInteractionAllocator = LinearChunkAllocator.Create(
            gui.InternalData.AllocationContext,
            (uint)(sizeof(KeyInput) * KEY_INTERACTIONS_CAPACITY));
        DefaultMaxMultiClickInterval = 0.3f;

        Gui = gui;
        RootFocusNavigationScope = GetFocusNavigationScope(0);
        ActiveFocusNavigationScope = RootFocusNavigationScope;
        gui.InternalData.Events.EndPass.Add(&EndPass);
        gui.InternalData.Events.BeginPass.Add(&BeginPass);
        gui.InternalData.Events.DisposeGui.Add(&Dispose);
    }

    /// <summary>
    /// A static method compatible with function pointers to dispose the interactable system.
    /// </summary>
    public static void Dispose(Gui gui)
    {
        ref var sys = ref gui.InternalData.InteractableSystem;
        sys.RegionAllocator.Dispose();
        sys.RequestNotifications.Dispose();
        for (int i = 0; i < sys.ServeNotifications.Count; i++)
        {
            sys.ServeNotifications[i].Messages.Dispose();
        }
        sys.ServeNotifications.Dispose();
        sys.RequestKeyInteractionAllocator.Dispose();
        sys.ServeKeyInteractionAllocator.Dispose();
        var enumerator = sys.FocusNavigationScopes.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var scope = enumerator.Current;
            gui.InternalData.AllocationContext.Free(scope->DataPtr);
        }
        sys.FocusNavigationScopes.Dispose();
    }

    private static void EndPass(Gui gui)
    {
        gui.InternalData.InteractableSystem.CleanUpUnusedFocusNavigationScopes(gui);
    }

    public static void BeginPass(Gui gui)
    {
        ref var sys = ref gui.InternalData.InteractableSystem;
        // Purge unused key interactions.
        sys.ServeKeyInteractionAllocator.ResetAndMaybeCompact(
            LinearChunkAllocator.CompactionMemoryInitialization.DontInitializeMemory,
            (uint)(sizeof(KeyInput) * KEY_INTERACTIONS_CAPACITY / 2));
        sys.ProcessNotificationRequests(gui);
        sys.ProcessInteractables(gui);
        // Clear the request notifications.
        sys.RequestNotifications.SetCount(0);
        sys.RegionAllocator.BeginPass();
        sys.RequestKeyInteractionAllocator.ResetAndMaybeCompact(
            LinearChunkAllocator.CompactionMemoryInitialization.DontInitializeMemory,
            (uint)(sizeof(KeyInput) * KEY_INTERACTIONS_CAPACITY / 2));
    }

    private void CleanUpUnusedFocusNavigationScopes(Gui gui)
    {
        // Root focus navigation scope has index 0, so we start the for loop at 1.
        for (int i = 1; i < FocusNavigationScopes.Count; i++)
        {
            // If this scope is not used at all this frame, we get rid of it.
            if (FocusNavigationScopes[i].DataPtr->LastFrameIdUse < gui.State.CompletedFrameCount )
            {
                // Check if this scope was active.
                if (ActiveFocusNavigationScope.DataPtr == FocusNavigationScopes[i].DataPtr)
                {
                    // If it was, clear the active scope.
                    ActiveFocusNavigationScope.DataPtr = null;
                    // To fix this and to avoid setting the state of the gui, we just do a linear search for the
                    // scope with the highest active id and set it as active. Recall that each scope has its own
                    // counter, and these counters are only incremented every time a different scope is activated.
                    ulong highestActiveId = default;
                    for (int j = 0; j < FocusNavigationScopes.Count; j++)
                    {
                        // Skip the scope we are about to remove.
                        if (j == i)
                        {
                            continue;
                        }
                        // We select the first one with the largest active id.
                        if (FocusNavigationScopes[j].DataPtr->ActiveId >= highestActiveId)
                        {
                            highestActiveId = FocusNavigationScopes[j].DataPtr->ActiveId;
                            ActiveFocusNavigationScope = FocusNavigationScopes[j];
                        }
                    }
                }
                gui.InternalData.AllocationContext.Free(FocusNavigationScopes[i].DataPtr);
                FocusNavigationScopes.RemoveAt(i--);
            }
        }
    }

    /// <summary>
    /// Called at the start of each pass. It makes the notification requests of this pass the one that will be used for
    /// the pass, and it generates new notifications for this pass.
    /// </summary>
    private void ProcessNotificationRequests(Gui gui)
    {
        // We reset the current group index to 0.
        CurrentNotificationGroupIndexPlusOne = 0;
        // Notice that the notification request array may have a different size than the notification serve array.
        // We need to dispose the extra notification arrays.
        var newCount = RequestNotifications.Count;
        if (RequestNotifications.Count < ServeNotifications.Count)
        {
            for (long i = newCount; i < ServeNotifications.Count; i++)
            {
                ServeNotifications[i].Messages.Dispose();
            }
        }
        ServeNotifications.SetCount(RequestNotifications.Count);
        for (int i = 0; i < ServeNotifications.Count; i++)
        {
            ref var element = ref ServeNotifications[i];
            element.Request = RequestNotifications[i];
            if (!element.Messages.IsAllocated)
            {
                element.Messages = ArenaList<InteractableMessage>.Create(
                    gui.InternalData.AllocationContext);
            }
            else
            {
                element.Messages.SetCount(0);
            }
        }
    }

    /// <summary>
    /// Creates a notification group and appends it to the list of requested notification groups (starts off causing
    /// no effect, but interactables must be mapped to the notification group to suscribe to it). Recall that the
    /// notification group one request this frame correspond to the query results of the notification group one requests
    /// the next pass. For example, creation of a notification group will result on a non zero return in the next pass.
    /// This function then returns either:
    /// (1) A non-null view of interactable messages.
    /// (2) A default view for repeated group ids.
    /// The returned array gets populated with information of all of the interactable events that happened the last pass
    /// that matched the notify about flags. Additionally, the group inheritance is computed with the parent group index
    /// that we pass. We also set the current group index.
    /// </summary>
    public void CreateAndSetNotificationGroup(
        InteractableGroupId id,
        Interactions notifyAboutFlags,
        int parentGroupIndex,
        out View<InteractableMessage> notifications)
    {
        // We first attempt to check if there was a pevious request made for this group of elements.
        // We do so by a linear search.
        for (int i = 0; i < RequestNotifications.Count; i++)
        {
            if (RequestNotifications[i].Id == id)
            {
                // If this is the case, do not authorize the request and tell the user to try again with a different
                // label.
                notifications = default;
                return;
            }
        }
        // Otherwise, we can procede to serve the request and add its data to the list of notification requests.
        // We do it without any validation, since if a group was requested with a notify about flag set to 0, it will
        // yield no notifications.
        var index = (int)RequestNotifications.Count;
        InteractableNotificationGroup request = new()
        {
            ParentGroupIndexPlusOne = parentGroupIndex + 1,
            ThisGroupIndex = index,
            Id = id,
            NotifyAboutFlags = notifyAboutFlags,
        };
        RequestNotifications.Add(request);
        // Clear any previous current group index and set this one as the current group.
        CurrentNotificationGroupIndexPlusOne = index + 1;
        // Now we search for the serve notification inside the serve array.
        for (int i = 0; i < ServeNotifications.Count; i++)
        {
            ref var serve = ref ServeNotifications[i];
            if (serve.Request.Id == id)
            {
                // If we found the notification, we return that
                notifications = serve.Messages.AsView();
                return;
            }
        }
        // If no serve notification was found, the only thing we do is return a default view.
        notifications = default;
    }
    /// <summary>
    /// Sets the current notification group to the one with the given index.
    /// A negative value implies that there is no current notification group.
    /// </summary>
    public void SetCurrentNotificationGroup(int index)
    {
        CurrentNotificationGroupIndexPlusOne = index + 1;
    }

    /// <summary>
    /// Finds the topmost interactable at the given screen position and interaction filter. This function gets called
    /// each frame for inputs that may be requesting visual feedback. The element with highest Z index gets returned. For
    /// elements with the same Z index, the last one that got assigned that Z-index gets returned.
    /// </summary>
    public bool FindInteractableAtPoint(Vector2 screenPosition, Interactions flags, out Interactable interactable)
    {
        interactable = default;
        uint currentTransformIndex = uint.MaxValue, currentClipRectIndex = uint.MaxValue;
        GuiTransform currentTransform = default;
        GuiClipArea currentClipRect = default;
        return FindInteractableAtPoint(
            Gui.InternalData.ZIndexNodeSystem.Root, screenPosition, flags, Gui, ref currentTransformIndex,
            ref currentClipRectIndex, ref currentTransform, ref currentClipRect, out interactable);
    }

    private static bool FindInteractableAtPoint(
        ZIndexNode* zIndexNode,
        Vector2 screenPosition,
        Interactions flags,
        Gui gui,
        ref uint currentTransformIndex,
        ref uint currentClipRectIndex,
        ref GuiTransform currentTransform,
        ref GuiClipArea currentClipRect,
        out Interactable hitInteractable)
    {
        hitInteractable = default;
        // Query all child nodes. We query backwards since the last child is on top of its siblings.
        for (ZIndexNode* child = zIndexNode->LastChild; (nint)child != 0; child = child->Previous)
        {
            if (FindInteractableAtPoint(
                child, screenPosition, flags, gui, ref currentTransformIndex, ref currentClipRectIndex,
                ref currentTransform, ref currentClipRect, out hitInteractable))
            {
                return true;
            }
        }
        // Afterwards, query all interactables. We query backwards since more recent additions are on top of older ones.
        ref ArenaList<Interactable> interactables = ref zIndexNode->Interactables;
        for (int i = (int)interactables.Count - 1; i >= 0; i--)
        {
            var interactableStack = interactables[i]; 
            var interactableData = interactableStack.DataPtr;
            if ((nint)interactableData == 0 || (interactableData->RequestFlags & flags) == 0)
            {
                continue;
            }
            // If we are here, we checked the item's transform and see if it matches the current transform, loading a new
            // matrices if needed, and we do the same with the clip rect.
            var stateSnapshot = gui.State.Snapshots.GetPtr(interactableData->StateIndex);
            if (currentTransformIndex != stateSnapshot->Transform)
            {
                // Load a new transform matrix if the current one does not correspond to this one.
                currentTransformIndex = stateSnapshot->Transform;
                currentTransform = *gui.State.Read<GuiTransform>(currentTransformIndex);
            }
            if (currentClipRectIndex != stateSnapshot->ClipArea)
            {
                // Load a new clip rectangle if the current one does not correspond to this one.
                currentClipRectIndex = stateSnapshot->ClipArea;
                currentClipRect = *gui.State.Read<GuiClipArea>(currentClipRectIndex);
            }
            // We now transform the element into the local space of the current clip-area and screen positition into
            // clip-area space. We then store the element into a collider.
            var element = PgRect.Transform(in interactableData->Rect, in currentTransform.Transform);
            var intersection = element.ClipTo(in currentClipRect.ClipRect);
            // We check that the intersection is positive, denoting that we can interact with this element.
            if (currentClipRect.ClipRect.Height <= 0 || currentClipRect.ClipRect.Width <= 0 || intersection.Width <= 0 ||
                intersection.Height <= 0)
            {
                continue;
            }
            var inputPositionLocal = PgMath.TransformPoint(screenPosition, in currentTransform.TransformInverse);
            // If we are here, we can carry hit detection of the item. That is trivial and done in local space of the
            // clip rect.
            bool isHit = interactableData->Rect.Contains(inputPositionLocal);
            // If we hit the rect, we then test the clip area shape if it exists.
            if (isHit && currentClipRect.ClipShape is not null)
            {
                // After we hit test with an elements rectangle, we can also hit test with its SDF.
                if (currentClipRect.ClipShape->ComputeSd(inputPositionLocal) > 0)
                {
                    isHit = false;
                }
            }
            else if (isHit && !currentClipRect.ClipRect.Contains(screenPosition))
            {
                isHit = false;
            }
            if (isHit && interactableData->Shape is not null)
            {
                // Since the shape was defined in local space, its center must be placed at the interactable's center
                // in local space.
                Vector2 localPos = inputPositionLocal - interactableData->Rect.Center;
                // After we hit test with an elements rectangle, we can also hit test with its SDF.
                if (interactableData->Shape->ComputeSd(localPos) > 0)
                {
                    isHit = false;
                }
            }
            // If we are done at this point, we can return the interactable in case it was hit. 
            if (isHit)
            {
                hitInteractable = interactableStack;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Gets the focus navigation scope with the given ID to the current list of focus navigation scopes. The focus
    /// navigation scope lasts for at least frame and is automatically deallocated when not used anymore. If a
    /// focus navigation scope with the same ID is passed, then the previous one just gets returned (the ID must be
    /// unique).
    /// </summary>
    public FocusNavigationScope GetFocusNavigationScope(int id)
    {
        return GetFocusNavigationScope(new FocusNavigationScopeId { Id = id });
    }

    private void ProcessChildInteractablesRecursively(ZIndexNode* zIndexNode, ref InteractionContext context)
    {
        // Query all children first. We go backwards on the children since these are rendered on top of their siblings.
        for (ZIndexNode* child = zIndexNode->LastChild; (nint)child != 0; child = child->Previous)
        {
            ProcessChildInteractablesRecursively(child, ref context);
        }
        // Afterwards, query all interactables.
        ref var interactables = ref zIndexNode->Interactables;
        var gui = context.Gui;
        if (!interactables.IsAllocated)
        {
            return;
        }
        for (int i = (int)interactables.Count - 1; i >= 0; i--)
        {
            var interactableData = interactables[i].DataPtr;
            // Skip interactables with no data.
            if ((nint)interactableData == 0)
            {
                continue;
            }
            if (interactableData->RequestFlags.HasFlag(Interactions.EnableFocusNavigation))
            {
                var scope = interactableData->FocusNavigationScope.DataPtr;
                // If this is the first interactable we visit this frame in this scope, we set it as this scopes last
                // one.
                if ((nint)scope->LastInteractable.DataPtr == 0)
                {
                    scope->LastInteractable.DataPtr = interactableData;
                }
                if ((nint)scope->FirstInteractable.DataPtr != 0)
                {
                    interactableData->NextFocusableElement = scope->FirstInteractable.DataPtr;
                    scope->FirstInteractable.DataPtr->PreviousFocusableElement = interactableData;
                }
                scope->FirstInteractable.DataPtr = interactableData;
            }
            // If the transformation state changed, we update it for hit detection purposes.
            if (interactableData->StateIndex != prevState)
            {
                var stateSnapshot = gui.State.Snapshots.GetPtr(interactableData->StateIndex);
                if (currentTransformIndex != stateSnapshot->Transform)
                {
                    // Load a new transform matrix if the current one does not correspond to this one.
                    currentTransformIndex = stateSnapshot->Transform;
                    context.CurrentTransform = gui.State.ReadTransform(currentTransformIndex);
                    context.CurrentTransform.ComputeTransformedInput(gui);
                }
                if (currentClipRectIndex != stateSnapshot->ClipArea)
                {
                    // Load a new clip rectangle if the current one does not correspond to this one.
                    currentClipRectIndex = stateSnapshot->ClipArea;
                    context.CurrentClipRect = *gui.State.Read<GuiClipArea>(currentClipRectIndex);
                }
                prevState = interactableData->StateIndex;
            }
            // An interactable can either store a layout node pointer, in which case we use that one's rectangle in
            // case we are aligning. If we are not aligning, we just use the same rectangle as the layout and just
            // operate with that. If the interactable does not have a layout node pointer, then we use a pre-determined
            // position instead.
            if (interactableData->LayoutNodePtr is not null)
            {
                context.Rect = interactableData->LayoutNodePtr->Rect;
            }
            else
            {
                context.Rect = interactableData->Rect;
            }
            // We calculate the new transformed rectangle from the one we got from the last pass.
            var element = PgRect.Transform(in context.Rect, in context.CurrentTransform.Transform);
            var intersection = element.ClipTo(in context.CurrentClipRect.ClipRect);
            // We calculate visibility.
            context.IsVisible = context.CurrentClipRect.ClipRect.Height > 0 && context.CurrentClipRect.ClipRect.Width > 0
                && intersection.Width > 0 && intersection.Height > 0;
            // We propagate some present flags.
            interactableData->PresentFlags &= Interactions.HasFocus | Interactions.CaptureKeyboardNavigation;
            // We clear child interactable flags.
            interactableData->ChildPresentFlags = 0;
            // We query interactable data and write to the present flags if condition is met.
            HandleFocus(interactableData, ref context);
            HandleVisibility(interactableData, ref context);
            HandleMouseInput(interactableData, ref context);
            HandleKeyInput(interactableData, ref context);
            HandleNotifications(
                interactableData,
                Interactions.CaptureKeyboardNavigation | Interactions.PresentClearFlags);
            // We clear the request flags and the key requests, whose allocator is reset after this pass.
            interactableData->RequestFlags = 0;
            interactableData->RequestKeyInputs = null;
            // We discard the z index node pointer.
            interactableData->LastAddedToZIndexNodePointer = null;
        }
    }

    private void BubbleUpChildEventFlagsRecursively(ZIndexNode* zIndexNode, ref InteractionContext context)
    {
        // Query all children first. We go backwards on the children since these are rendered on top of their siblings.
        for (ZIndexNode* child = zIndexNode->LastChild; (nint)child != 0; child = child->Previous)
        {
            BubbleUpChildEventFlagsRecursively(child, ref context);
        }
        // Afterwards, query all interactables.
        ref var interactables = ref zIndexNode->Interactables;
        if (!interactables.IsAllocated)
        {
            return;
        }
        for (int i = (int)interactables.Count - 1; i >= 0; i--)
        {
            var interactableData = interactables[i].DataPtr;
            // Skip interactables with no data.
            if ((nint)interactableData == 0)
            {
                continue;
            }
            // Bubble up if this child has any present flags.
            if ((int)interactableData->PresentFlags != 0)
            {
                for (var parent = GetParent(interactableData); (nint)parent != 0; parent = GetParent(parent))
                {
                    parent->ChildPresentFlags |= interactableData->PresentFlags;
                }
            }
        }
    }

    private InteractableData* GetParent(InteractableData* e)
    {
        // We look for the parent in the following manner:
        // (1) Check if the interactable has an explicit parent set.
        if ((nint)e->Parent != 0)
        {
            return e->Parent;
        }
        // (2) Go through all of the layout parents until finding an interactable.
        var node = e->ParentLayoutNodePtr;
        if ((nint)node != 0)
        {
            node = node->Props.HierarchyParent;
            for (; (nint)node != 0; node = node->Props.HierarchyParent)
            {
                if ((nint)node->InteractableElement.DataPtr != 0)
                {
                    e->Parent = node->InteractableElement.DataPtr;
                    return e->Parent;
                }
            }
        }
        return null;
    }

    private void HandleKeyInput(InteractableData* e, ref InteractionContext context)
    {
        // We reset the interactable's served key inputs at the start of this method's execution.
        e->ServeKeyInputs = null;
        // If there were not active key inputs, we do nothing.
        if (context.AllActiveInputKeys.Count == 0)
        {
            return;
        }
        // First, we most try to handle all of the requests that we can. Recall that the request key input linked list
        // is stored in stack order, so we traverse it normally.
        // We also wish to clear all of the propagated flags before propagation occurs in the next step.
        if ((nint)e->RequestKeyInputs != 0)
        {
            var k = e->RequestKeyInputs;
            for (; (nint)k != 0; k = k->Previous)
            {
                // We attempt to find the matching key with the requests flags.
                for (int i = 0; i < context.AllActiveInputKeys.Count; i++)
                {
                    var activeKey = context.AllActiveInputKeys.GetPtr(i);
                    var activeFlags = k->PropagationSettings.HasFlag(KeyPropagationSettings.IgnorePropagation) ?
                        activeKey->OriginalFlags : activeKey->CurrentFlags;
                    if (activeKey->Key == k->Key && (activeFlags & k->Type) != 0)
                    {
                        // If this is the case, we keep track of that request in our serve key input linked list.
                        // Since we need to also keep track of other states we are not handling here like propagation
                        // settings, we do not write to the key input data directly. We make a copy of the request key
                        // input.
                        var serveKey = e->InteractableSystem->ServeKeyInteractionAllocator.PushStructZero<KeyInput>();
                        serveKey->Key = activeKey->Key;
                        serveKey->Type = activeKey->OriginalFlags;
                        serveKey->Previous = e->ServeKeyInputs;
                        e->ServeKeyInputs = serveKey;
                        break;
                    }
                }
            }
            // Finally, we apply propagation settings at this point.
            k = e->RequestKeyInputs;
            for (; (nint)k != 0; k = k->Previous)
            {
                if (!k->PropagationSettings.HasFlag(KeyPropagationSettings.PassThrough))
                {
                    for (int i = 0; i < context.AllActiveInputKeys.Count; i++)
                    {
                        var activeKey = context.AllActiveInputKeys.GetPtr(i);
                        if (activeKey->Key == k->Key)
                        {
                            activeKey->CurrentFlags &= ~(KeyInteractionType)k->PropagationSettings;
                        }
                    }
                }
            }
        }
    }

    private void HandleFocus(InteractableData* e, ref InteractionContext context)
    {
        // Query if there is no set focused element in this pass and if the element is flagged as having the focus.
        if ((nint)context.CurrentFocusedElement == 0 && e->PresentFlags.HasFlag(Interactions.HasFocus))
        {
            context.CurrentFocusedElement = e;
            context.CurrentFocusedElementNeedsFocusRemoved = e->RequestFlags.HasFlag(Interactions.RequestRemoveFocus);
            context.CurrentFocusedElementWantsTextInput = e->RequestFlags.HasFlag(Interactions.TextInput);
        }
        // Query if the element has requested the focus for the next pass.
        if ((nint)context.RequestFocusedElement == 0 && e->RequestFlags.HasFlag(Interactions.RequestTakeFocus))
        {
            context.RequestFocusedElement = e;
        }
        AddPresentFlagToInteractable(
            ref context, e, (Interactions.EnableFocusNavigation | Interactions.CaptureKeyboardNavigation) & e->RequestFlags);
        e->PresentFlags &= Interactions.CaptureKeyboardNavigation | Interactions.PresentClearFlags;
    }

    private void AddPresentFlagToInteractable(
        ref InteractionContext context,
        InteractableData* e,
        Interactions flag)
    {
        if ((Gui.Config.AutoRequestPassEvents & flag) != 0)
        {
            Drawing.RequestPass(Gui, $"Auto request pass triggered by {flag} interaction.");
        }
        context.AllConsumedInteractionFlags |= flag;
        e->PresentFlags |= flag;
    }

    /// <summary>
    /// Checks to see if a mouse down event has happened outside any element in the last frame, in which case the
    /// currently focused element loses focus.
    /// </summary>
    private void HandleGlobalFocusClear(ref InteractionContext context)
    {
        var prevMouseButton = context.Gui.Input.Devices.Mouse.HeldButtonsLastFrame;
        var mouseButton = context.Gui.Input.Devices.Mouse.HeldButtons;
        Interactions focusFreeingInteractions = Interactions.Click | Interactions.ContextClick | Interactions.Pan |
            Interactions.PointerDown | Interactions.PointerUp | Interactions.Hold | Interactions.Drag |
            Interactions.DragEnd;
        if (context.CurrentFocusedElement is not null && context.RequestFocusedElement is null &&
            (~prevMouseButton & mouseButton) != 0 &&
            (context.AllConsumedInteractionFlags & focusFreeingInteractions) == 0)
        {
            loseFocusOnNextPointerUp = true;
        }
        if ((~mouseButton & prevMouseButton) != 0 && loseFocusOnNextPointerUp)
        {
            context.CurrentFocusedElementNeedsFocusRemoved = true;
            loseFocusOnNextPointerUp = false;
        }
    }

    private void HandleFocus_EndOfPass(ref InteractionContext context)
    {
        // We look at all requested focuses performed this frame.
        if ((nint)context.RequestFocusedElement != 0)
        {
            if (context.RequestFocusedElement != context.CurrentFocusedElement)
            {
                context.SomethingNewWasFocusedThisFrame = true;
                // However, if the requested focus element is different from the current one, we notify that the
                // current focus element has just lost its focus.
                if ((nint)context.CurrentFocusedElement != 0)
                {
                    AddPresentFlagToInteractable(
                        ref context, context.CurrentFocusedElement, Interactions.LostFocus);
                    HandleNotifications(context.CurrentFocusedElement, Interactions.LostFocus);
                }
                // Now, we notify that the requested focus element has gained focus.
                AddPresentFlagToInteractable(
                    ref context, context.RequestFocusedElement, Interactions.GainedFocus);
                context.RequestFocusedElement->FocusNavigationScope.Activate();
                // We also receive the need to grab the focus element the next time it gains it.
                context.CurrentFocusedElementNeedsFocusRemoved =
                    context.RequestFocusedElement->RequestFlags.HasFlag(Interactions.RequestRemoveFocus);
            }
            // Now, a request of the current element to go over the request one will have to be performed next pass.
            // This gets set every frame a request element is set.
            context.CurrentFocusedElement = context.RequestFocusedElement;
        }
        // If we have a current focus element, we then set the hasFocus flag.
        if ((nint)context.CurrentFocusedElement != 0)
        {
            if (context.CurrentFocusedElementNeedsFocusRemoved)
            {
                AddPresentFlagToInteractable(
                    ref context, context.CurrentFocusedElement, Interactions.LostFocus);
            }
            else
            {
                AddPresentFlagToInteractable(
                    ref context, context.CurrentFocusedElement, Interactions.HasFocus);
                ref var downs = ref context.Gui.Input.Devices.Keyboard.PhysicalKeyDownsReceived;
                if ((downs.Data[0] | downs.Data[1] | downs.Data[2]) != 0)
                    AddPresentFlagToInteractable(ref context, context.CurrentFocusedElement, Interactions.KeyDown);
                context.CurrentFocusedElement->FocusNavigationScope.DataPtr->CurrentFocusedElement.DataPtr =
                    context.CurrentFocusedElement;
            }
            HandleNotifications(
                context.CurrentFocusedElement,
                Interactions.HasFocus | Interactions.GainedFocus | Interactions.LostFocus );
        }
    }

    private void HandleTextInput(ref InteractionContext context)
    {
        // The passes of this frame read whether the focused element takes text (shortcuts without modifiers don't fire).
        context.Gui.State.TextInputActive = (nint)context.CurrentFocusedElement != 0 && context.CurrentFocusedElementWantsTextInput;
        // No text input if some focus has happened.
        if (context.SomethingNewWasFocusedThisFrame)
        {
            return;
        }
        if ((nint)context.CurrentFocusedElement != 0 && context.CurrentFocusedElementWantsTextInput)
        {
            var str = context.Gui.Input.Devices.TextInput.InputString;
            bool needsForwarding = str.Valid() && str.Bytes.Count > 0;
            // The user can send tabs to the element.
            if (context.CurrentFocusedElement->PresentFlags.HasFlag(Interactions.CaptureKeyboardNavigation))
            {
                if (!(context.Gui.Input.OnKeyHold(Key.LeftControl) || context.Gui.Input.OnKeyHold(Key.RightControl)))
                {
                    if (context.Gui.Input.OnKeyDown(Key.Tab))
                    {
                        // Push a tab into the existing string.
                        // If the current string was not empty, we append the tab at the end. Otherwise, we clear the
                        // buffer from any preexisting tabs we supplied.
                        var buffer = context.Gui.Input.Devices.TextInput;
                        if (!needsForwarding)
                        {
                            buffer.InputBytes.Count = 0;
                        }
                        buffer.InputBytes.Add(9);
                        str = new(buffer.InputBytes.AsView(), needsForwarding ? str.Encoding : TextEncoding.Utf8);
                        needsForwarding = true;
                    }
                }
            }
            // We clear the last frame's text input first.
            context.CurrentFocusedElement->Args.TextInput = default;
            if (needsForwarding)
            {
                AddPresentFlagToInteractable(
                    ref context, context.CurrentFocusedElement, Interactions.TextInput);
                context.CurrentFocusedElement->Args.TextInput = str;
            }
        }
    }

    private void HandleVisibility(InteractableData* e, ref InteractionContext context)
    {
        // Notify that the visibility has changed for the current frame.
        if (context.IsVisible != e->State.WasVisible)
        {
            AddPresentFlagToInteractable(ref context, e, context.IsVisible ? Interactions.BecomeVisible : Interactions.BecomeInvisible);
            e->State.WasVisible = context.IsVisible;
            context.VisibilityWasToggled = true;
        }
    }

    private void HandleNotifications(InteractableData* e, Interactions filter)
    {
        // Add to any group we are the member of as well as descendants of said groups. We can do this using the group
        // index.
        if (e->NotificationGroupIndexPlusOne > 0)
        {
            // The index was valid, add it.
            var groupIndex = e->NotificationGroupIndexPlusOne - 1;
            if (groupIndex >= RequestNotifications.Count)
            {
                return;
            }
            ref var msgArray = ref ServeNotifications[groupIndex];
            var triggers = msgArray.Request.NotifyAboutFlags & e->PresentFlags & filter;
            if (triggers != Interactions.None)
            {
                msgArray.Messages.Add(new()
                {
                    Triggers = triggers,
                    Element = new()
                    {
                        DataPtr = e
                    },
                });
            }
            while (msgArray.Request.ParentGroupIndexPlusOne > 0)
            {
                groupIndex = msgArray.Request.ParentGroupIndexPlusOne - 1;
                if (groupIndex >= RequestNotifications.Count)
                {
                    return;
                }
                msgArray = ref ServeNotifications[groupIndex];
                triggers = msgArray.Request.NotifyAboutFlags & e->PresentFlags & filter;
                if (triggers != Interactions.None)
                {
                    msgArray.Messages.Add(new()
                    {
                        Triggers = triggers,
                        Element = new()
                        {
                            DataPtr = e
                        },
                    });
                }
            }
        }
    }

    private void HandleMouseCursor(InteractableData* e, ref InteractionContext context, bool rawIsMouseOverAndVisible)
    {
        bool requestsCaptureMouse = (e->RequestFlags & (Interactions.Click | Interactions.ContextClick | Interactions.Hover | Interactions.PointerExit |
            Interactions.PointerEnter | Interactions.PointerDown | Interactions.PointerUp | Interactions.Hold |
            Interactions.Drag | Interactions.DragStart | Interactions.DragEnd)) != 0;
        bool ignoresPropagation = e->PropagationSettings.HasFlag(PropagationSettings.IgnorePropagation);
        bool mustConsumeMouse = !e->PropagationSettings.HasFlag(PropagationSettings.PassThroughPropagation);
        bool isMouseOverAndVisible = false;
        // Some events can only be registered if the mouse is over the element, which is the case here.
        if (requestsCaptureMouse)
        {
            isMouseOverAndVisible = rawIsMouseOverAndVisible && (ignoresPropagation || !context.MouseOverHasBeenUsed);
            if (isMouseOverAndVisible && mustConsumeMouse)
            {
                // Consume the match.
                context.MouseOverHasBeenUsed = true;
            }
        }
        // Check if the mouse is over this element, and also if it hasn't been used by an element above it.
        if (e->RequestFlags.HasFlag(Interactions.Hover) && isMouseOverAndVisible)
        {
            AddPresentFlagToInteractable(ref context, e, Interactions.Hover);
            // Report current position of the hover to the user.
            e->Args.HoverArgs.Position = context.MousePos;
        }
        // Check if a mouse pointer entered this element and it hasn't been set as entered yet. 
        if (isMouseOverAndVisible && !e->State.MouseOver)
        {
            e->State.MouseOver = true;
            if (e->RequestFlags.HasFlag(Interactions.PointerEnter))
            {
                AddPresentFlagToInteractable(ref context, e, Interactions.PointerEnter);
            }
        }
        // Do the same if the mouse exited the element.
        if (!isMouseOverAndVisible && e->State.MouseOver)
        {
            e->State.MouseOver = false;
            if (e->RequestFlags.HasFlag(Interactions.PointerExit))
            {
                AddPresentFlagToInteractable(ref context, e, Interactions.PointerExit);
            }
        }
        MouseButtons allHeldButtons = 
            context.Gui.Input.Devices.Mouse.HeldButtons | context.Gui.Input.Devices.Mouse.HeldButtonsLastFrame |
            e->State.MouseHold;
        while (allHeldButtons != MouseButtons.None)
        {
            int buttonShift = BitOperations.TrailingZeroCount((uint)allHeldButtons);
            MouseButtons mouseButton = (MouseButtons)(1 << buttonShift);
            bool onMouseDown = context.Gui.Input.OnMouseDown(mouseButton);
            bool onMouseUp = context.Gui.Input.OnMouseUp(mouseButton);
            allHeldButtons &= ~(MouseButtons)(1 << buttonShift);
            // Set the mouse down handle event if the mouse button was just pressed.
            if (isMouseOverAndVisible && onMouseDown)
            {
                e->Args.HoldArgs.HoldStartTime = context.Gui.Time.Elapsed;
                e->Args.HoldArgs.HoldStartPosition = context.MousePos;
                e->Args.HoldArgs.TotalMouseDeltaDistance = 0;
                e->Args.HoldArgs.MouseButton = mouseButton;
                e->State.MouseHold |= mouseButton;
                // Additionally, reset drag arguments.
                e->Args.DragArgs.DragStartTime = context.Gui.Time.Elapsed;
                e->Args.DragArgs.DragStartPosition = context.MousePos;
                e->Args.DragArgs.DragDelta = Vector2.Zero;
                e->Args.DragArgs.AccumulatedDragDelta = Vector2.Zero;
                e->Args.DragArgs.CurrentDragPosition = context.MousePos;
                e->Args.DragArgs.TotalDragDistance = 0f;
                e->Args.DragArgs.MouseButton = mouseButton;
                e->State.IsDragging = false;
                if (e->RequestFlags.HasFlag(Interactions.PointerDown))
                {
                    // Set the last mouse button held.
                    e->Args.ClickArgs.MouseButton = mouseButton;
                    AddPresentFlagToInteractable(ref context, e, Interactions.PointerDown);
                }
            }
            // Set the click event if the mouse has been released while being held.
            if (isMouseOverAndVisible && onMouseUp &&
                (e->State.MouseHold & mouseButton) != 0 && !onMouseDown)
            {
                if (e->RequestFlags.HasFlag(Interactions.Click))
                {
                    AddPresentFlagToInteractable(ref context, e, Interactions.Click);
                    e->Args.ClickArgs.Position = context.MousePos;
                    e->Args.ClickArgs.MouseButton = mouseButton;
                    // Report that we clicked the element at this frame.
                    float maxInterval = e->Args.ClickArgs.OverrideMaxMultiClickInterval;
                    float currentTime = context.Gui.Time.Elapsed;
                    if (maxInterval == 0)
                    {
                        maxInterval = context.Gui.InternalData.InteractableSystem.DefaultMaxMultiClickInterval;
                    }
                    if (currentTime - e->Args.ClickArgs.LastClickTime <= maxInterval)
                    {
                        e->Args.ClickArgs.Count++;
                    }
                    else
                    {
                        e->Args.ClickArgs.Count = 1;
                    }
                    e->Args.ClickArgs.LastClickTime = currentTime;
                }
            }
            // The same, but for the right mouse button.
            if (isMouseOverAndVisible && onMouseUp &&
                (e->State.MouseHold & mouseButton) != 0 && mouseButton == MouseButtons.Right &&
                e->RequestFlags.HasFlag(Interactions.ContextClick))
            {
                AddPresentFlagToInteractable(ref context, e, Interactions.ContextClick);
            }
            // Check to see if we need to clear the mouse button state.
            if (onMouseUp)
            {
                if (isMouseOverAndVisible && e->RequestFlags.HasFlag(Interactions.PointerUp))
                {
                    AddPresentFlagToInteractable(ref context, e, Interactions.PointerUp);
                    e->Args.ClickArgs.MouseButton = mouseButton;
                }
                // If we were dragging and the drag ended, we report that.
                if (e->State.IsDragging && e->RequestFlags.HasFlag(Interactions.DragEnd))
                {
                    AddPresentFlagToInteractable(ref context, e, Interactions.DragEnd);
                    e->Args.DragArgs.MouseButton = mouseButton;
                }
                e->State.IsDragging = false;
                e->State.MouseHold &= ~mouseButton;
            }
            // If the mouse is hold, we report that as well.
            if (e->RequestFlags.HasFlag(Interactions.Hold) && (e->State.MouseHold & mouseButton) != 0)
            {
                AddPresentFlagToInteractable(ref context, e, Interactions.Hold);
                e->Args.HoldArgs.HoldMouseDelta = context.MousePos - e->Args.HoldArgs.HoldStartPosition;
                e->Args.HoldArgs.TotalMouseDeltaDistance += e->Args.HoldArgs.HoldMouseDelta.Length();
                e->Args.HoldArgs.MouseButton = mouseButton;
            }
            // If the mouse is being dragged, there are two distinct state transitions:
            // - If the mouse is being dragged for the first time, the drag start is set.
            // - If the mouse is being dragged, the drag event is set.
            // Upon release of the mouse, the drag end event is set.
            if ((e->RequestFlags.HasFlag(Interactions.Drag) || e->RequestFlags.HasFlag(Interactions.DragStart) ||
                e->RequestFlags.HasFlag(Interactions.DragEnd)) && (e->State.MouseHold & mouseButton) != 0)
            {
                var mouseDelta = context.MouseDelta;
                bool prevFlag = e->State.IsDragging;
                // If this is the first pass of this frame, we update the arguments.
                if (context.Gui.State.CompletedPassesThisFrame == 0)
                {
                    e->Args.DragArgs.CurrentDragPosition = context.MousePos;
                    e->Args.DragArgs.DragDelta = mouseDelta;
                    e->Args.DragArgs.AccumulatedDragDelta += mouseDelta;
                    e->Args.DragArgs.TotalDragDistance += mouseDelta.Length();
                    e->Args.DragArgs.MouseButton = mouseButton;
                    // If we did not drag, we check the drag threshold to see if we must dispatch the drag start event.
                    float dragThreshold = context.Gui.Config.DragThreshold;
                    if (!e->State.IsDragging && e->Args.DragArgs.TotalDragDistance >= dragThreshold)
                    {
                        // Set the drag threshold test to true.
                        e->State.IsDragging = true;
                    }
                }
                // We notify the delta if we are already dragging.
                if (e->State.IsDragging)
                {
                    // We set the drag delta next.
                    if (context.Gui.State.CompletedPassesThisFrame == 0 && e->RequestFlags.HasFlag(Interactions.Drag))
                    {
                        AddPresentFlagToInteractable(ref context, e, Interactions.Drag);
                    }
                    // At the first frame of drag, signal the drag start event.
                    if (!prevFlag && e->RequestFlags.HasFlag(Interactions.DragStart))
                    {
                        AddPresentFlagToInteractable(ref context, e, Interactions.DragStart);
                    }
                }
            }
        }
    }

    private void HandleMouseScroll(InteractableData* e, ref InteractionContext context, bool rawIsMouseOverAndVisible)
    {
        // We cannot have multiple elements at the same position receive a scroll event at the same time.
        if (!e->PropagationSettings.HasFlag(PropagationSettings.IgnorePropagation) && context.ScrollHasBeenUsed)
        {
            return;
        }
        // Handle scroll event.
        if (rawIsMouseOverAndVisible && e->RequestFlags.HasFlag(Interactions.Scroll))
        {
            var v = context.Gui.Input.Devices.Mouse.ScrollDelta;
            if (v != default)
            {
                AddPresentFlagToInteractable(ref context, e, Interactions.Scroll);
                e->Args.ScrollArgs = v;
                if (!e->PropagationSettings.HasFlag(PropagationSettings.PassThroughPropagation))
                {
                    context.ScrollHasBeenUsed = true;
                }
            }
        }
    }

    /// <summary>
    /// This method looks at the input from the perspective of an element.
    /// If the element is hit, it populates the present and event fields of the element.
    /// Also, if the event requests the focus (both drag or click), its captured flag is set.
    /// </summary>
    private void HandleMouseInput(InteractableData* e, ref InteractionContext context)
    {
        var screenPos = context.MousePos;
        // Hit-test element rectangle first, afterwards optionally hit test the shape of the rectangle.
        // First, see the visibility state.

        bool rawIsMouseOverAndVisible = context.IsVisible && context.Rect.Contains(screenPos);
        if (rawIsMouseOverAndVisible)
        {
            // After we hit test with an elements rectangle, we can also hit test with its SDF.
            if (context.CurrentClipRect.ClipShape is not null)
            {
                if (context.CurrentClipRect.ClipShape->ComputeSd(context.Gui.Input.Devices.Mouse.Position) > 0)
                {
                    rawIsMouseOverAndVisible = false;
                }
            }
            else if (!context.CurrentClipRect.ClipRect.Contains(context.Gui.Input.Devices.Mouse.Position))
            {
                rawIsMouseOverAndVisible = false;
            }
        }
        if (rawIsMouseOverAndVisible && e->Shape is not null)
        {
            // Since the shape was defined in local space, its center must be placed at the interactable's center in
            // local space.
            Vector2 localPos = screenPos - context.Rect.Center;
            // After we hit test with an elements rectangle, we can also hit test with its SDF.
            if (e->Shape->ComputeSd(localPos) > 0)
            {
                rawIsMouseOverAndVisible = false;
            }
        }
        HandleMouseCursor(e, ref context, rawIsMouseOverAndVisible);
        HandleMouseScroll(e, ref context, rawIsMouseOverAndVisible);
    }

    /// <summary>
    /// Helper method that returns a pointer to the next interactable element.
    /// </summary>
    public InteractableData* GetNextElement(Region* region)
    {
        return (InteractableData*)RegionAllocator.GetNextBytes(region, sizeof(InteractableData));
    }

    public Region* GetNewRegion()
    {
        return RegionAllocator.GetNewRegion();
    }

    public void FreeRegion(Region* region)
    {
        RegionAllocator.FreeRegion(region);
    }

    private static void CopyAndClearPointers(byte* src, byte* dst, long byteCount)
    {
        // This conversion check is safe, since Gui.Init checks that AllocSizeIsAligned against InteractableData.
        // Which only is fine if it has a runtime size that is a multiple of 4.
        UnsafeUtils.CopyData(src, dst, checked((int)byteCount));
    }

    public partial struct InteractionContext
    {
        public Vector2 MousePos => CurrentTransform.Input.MousePosition;
        public Vector2 MouseDelta => CurrentTransform.Input.MouseDelta;
    }
}
