/*
 * Interactable is a per-frame query handle over InteractableData. Most On* queries OR the asked
 * interactions into RequestFlags, registering interest with the interactable system, and then
 * answer from PresentFlags masked by AllowedEvents. Event details are read from the Args block the
 * system fills in. Key queries push KeyInput records onto a request list and search the list of
 * inputs the system has served. Focus requests set request flags and a reason, while focus state
 * is read back from the present flags.
 */
using System.Numerics;
using RalnoNia.Internal;

namespace RalnoNia;

public unsafe partial struct Interactable
{
    public GuiMode Mode => DataPtr->Mode;

    public FocusNavigationScope FocusNavigationScope => DataPtr->FocusNavigationScope;

    /// <summary>
    /// Each mode check is an exact match against a single GuiMode value.
    /// </summary>
    public bool IsEnabled()
    {
        return DataPtr->Mode == GuiMode.Enabled;
    }

    public bool IsDisabled()
    {
        return DataPtr->Mode == GuiMode.Disabled;
    }

    public bool IsReadonly()
    {
        return DataPtr->Mode == GuiMode.Readonly;
    }

    /// <summary>
    /// Asking also requests Drag, which keeps drag tracking registered. The answer comes from
    /// State.IsDragging rather than from PresentFlags.
    /// </summary>
    public bool IsDragging()
    {
        DataPtr->RequestFlags |= Interactions.Drag;

        return DataPtr->State.IsDragging;
    }

    /// <summary>
    /// Neighbours come from the focus chain pointers. A null neighbour yields false and a default
    /// handle.
    /// </summary>
    public bool TryGetNextFocusableElement(out Interactable e)
    {
        if (DataPtr->NextFocusableElement != null)
        {
            e = new Interactable { DataPtr = DataPtr->NextFocusableElement };
            return true;
        }

        e = default;

        return false;
    }

    public bool TryGetPreviousFocusableElement(out Interactable e)
    {
        if (DataPtr->PreviousFocusableElement != null)
        {
            e = new Interactable { DataPtr = DataPtr->PreviousFocusableElement };
            return true;
        }

        e = default;

        return false;
    }

    /// <summary>
    /// The request is registered before the test, so even a false answer keeps the interactions
    /// requested. A present event that is not in AllowedEvents still reads as false, and any one
    /// matching bit is enough.
    /// </summary>
    public bool OnAny(Interactions interactions)
    {
        DataPtr->RequestFlags |= interactions;
        return (DataPtr->PresentFlags & interactions & DataPtr->AllowedEvents) != Interactions.None;
    }

    /// <summary>
    /// Nothing is requested here; this only reports flags that children produced.
    /// </summary>
    public bool OnChildAny(Interactions interactions)
    {
        return (DataPtr->ChildPresentFlags & interactions & DataPtr->AllowedEvents) != Interactions.None;
    }

    public bool OnClick(MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnClick(mouseButton, 0, out _);
    }

    /// <summary>
    /// Requires an exact count, so a query for 2 clicks is false when the click count reaches 3.
    /// </summary>
    public bool OnClick(int clickCount, MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnClick(mouseButton, 0, out var args) && args.Count == clickCount;
    }

	public bool OnClick(int clickCount, float maxMultiClickInterval, MouseButtons mouseButton = MouseButtons.Left)
	{
		return OnClick(mouseButton, maxMultiClickInterval, out var args) && args.Count == clickCount;
	}

	public bool OnClick(int clickCount, out ClickArgs args, MouseButtons mouseButton = MouseButtons.Left)
	{
		return OnClick(mouseButton, 0, out args) && args.Count == clickCount;
	}

	public bool OnClick(out ClickArgs args, MouseButtons mouseButton = MouseButtons.Left)
	{
		return OnClick(mouseButton, 0, out args);
	}

	/// <summary>
	/// The interval override is stored before the test so the system can read it. Buttons are
	/// compared as a bitmask, so a combined MouseButtons value matches any of its buttons.
	/// </summary>
	public bool OnClick(MouseButtons mouseButton, float maxMultiClickInterval, out ClickArgs args)
    {
        DataPtr->Args.ClickArgs.OverrideMaxMultiClickInterval = maxMultiClickInterval;

        if (OnAny(Interactions.Click))
        {
            args = DataPtr->Args.ClickArgs;

            return (args.MouseButton & mouseButton) != MouseButtons.None;
        }

        args = default;

        return false;
    }

    /// <summary>
    /// Activation is a left pointer down, or Enter or Space with key repeat while the element has
    /// focus.
    /// </summary>
    public bool OnInteract()
    {
        bool result = OnPointerDown(MouseButtons.Left);

        if (HasFocus())
        {
            // Using |= instead of || means both key requests are registered every frame, even when
            // an earlier check already succeeded.
            result |= OnKeyDownWithRepeat(Key.Enter, KeyPropagationSettings.EatAll);
            result |= OnKeyDownWithRepeat(Key.Space, KeyPropagationSettings.EatAll);
        }

        return result;
    }

    public bool OnPointerDown(MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnAny(Interactions.PointerDown) && 
                (DataPtr->Args.ClickArgs.MouseButton & mouseButton) != 0;
    }

    public bool OnPointerUp(MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnAny(Interactions.PointerUp) && 
                (DataPtr->Args.ClickArgs.MouseButton & mouseButton) != 0;
    }

    public bool OnContextClick()
    {
        return OnAny(Interactions.ContextClick);
    }

    public bool OnPinch(out PinchArgs args)
    {
        if (OnAny(Interactions.Pinch))
        {
            args = DataPtr->Args.PinchArgs;
            return true;
        }

        args = default;
        return false;
    }

    public bool OnPan(out PanArgs args)
    {
        if (OnAny(Interactions.Pan))
        {
            args = DataPtr->Args.PanArgs;
            return true;
        }

        args = default;
        return false;
    }

    public bool OnHover()
    {
        return OnAny(Interactions.Hover);
    }

    public bool OnHover(out HoverArgs args)
    {
        if (OnAny(Interactions.Hover))
        {
            args = DataPtr->Args.HoverArgs;
            return true;
        }

        args = default;
        return false;
    }

    /// <summary>
    /// Drag, drag start, drag end and hold compare the button for equality, unlike the bitmask test
    /// used by click and pointer queries.
    /// </summary>
    public bool OnDrag(MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnAny(Interactions.Drag) && DataPtr->Args.DragArgs.MouseButton == mouseButton;
    }

    public bool OnDrag(out DragArgs args, MouseButtons mouseButton = MouseButtons.Left)
    {
        if (OnAny(Interactions.Drag))
        {
            args = DataPtr->Args.DragArgs;
            return args.MouseButton == mouseButton;
        }

        args = default;
        return false;
    }

    public bool OnDragStart(MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnAny(Interactions.DragStart) && DataPtr->Args.DragArgs.MouseButton == mouseButton;
    }

    public bool OnDragEnd(MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnAny(Interactions.DragEnd) && DataPtr->Args.DragArgs.MouseButton == mouseButton;
    }

    public bool OnScrollXY(out Vector2 xy)
    {
        if (OnAny(Interactions.Scroll))
        {
            xy = DataPtr->Args.ScrollArgs;
            return true;
        }

        xy = default;
        return false;
    }

    public bool OnScrollX(out float x)
    {
        if (OnAny(Interactions.Scroll))
        {
            x = DataPtr->Args.ScrollArgs.X;
            return true;
        }

        x = 0;
        return false;
    }

    public bool OnScrollY(out float y)
    {
        if (OnAny(Interactions.Scroll))
        {
            y = DataPtr->Args.ScrollArgs.Y;
            return true;
        }

        y = 0;
        return false;
    }

    /// <summary>
    /// Returns true only when the hold is present and its button matches exactly; otherwise hold is
    /// reset to default.
    /// </summary>
    public bool OnHold(out HoldArgs hold, MouseButtons mouseButton = MouseButtons.Left)
    {
        if (OnAny(Interactions.Hold))
        {
            hold = DataPtr->Args.HoldArgs;
            if (hold.MouseButton == mouseButton)
            {
                // Holds are in local coordinates, so transform it back to screen space.
                ref GuiTransform t = ref DataPtr->InteractableSystem->Gui.CurrentTransform;

                // The end position is computed from the untransformed values before
                // HoldStartPosition is overwritten; changing this order would use an already
                // transformed start.
                Vector2 holdEndPos = hold.HoldStartPosition + hold.HoldMouseDelta;

                hold.HoldMouseDelta = PgMath.TransformDelta(hold.HoldMouseDelta, holdEndPos, in t.TransformInverse);
                hold.HoldStartPosition = PgMath.TransformPoint(hold.HoldStartPosition, in t.TransformInverse);
                return true;
            }
        }

        hold = default;
        return false;
    }

    public bool OnHold(MouseButtons mouseButton = MouseButtons.Left)
    {
        return OnAny(Interactions.Hold) && DataPtr->Args.HoldArgs.MouseButton == mouseButton;
    }

    public bool OnPointerExit()
    {
        return OnAny(Interactions.PointerExit);
    }

    public bool OnPointerEnter()
    {
        return OnAny(Interactions.PointerEnter);
    }

    public bool OnBecomeVisible()
    {
        return OnAny(Interactions.BecomeVisible);
    }

    public bool OnBecomeInvisible()
    {
        return OnAny(Interactions.BecomeInvisible);
    }

    public bool OnScroll()
    {
        return OnAny(Interactions.Scroll);
    }

    /// <summary>
    /// This both requests focus navigation and reports whether it is present.
    /// </summary>
    public bool EnableFocusNavigation()
    {
        return OnAny(Interactions.EnableFocusNavigation);
    }

    /// <summary>
    /// Returns a copy of the handle sharing the same DataPtr, so calls can be chained.
    /// </summary>
    public Interactable RequestTextInput()
    {
        DataPtr->RequestFlags |= Interactions.TextInput;

        return this;
    }

    /// <summary>
    /// With the default takeFocusInteractions of None, OnAny masks to zero and returns false, so no
    /// focus is requested.
    /// </summary>
    public Interactable MakeFocusable(Interactions takeFocusInteractions = default,
                                    FocusReason focusReason = FocusReason.Interact)
    {
        DataPtr->RequestFlags |= Interactions.EnableFocusNavigation;

        if (OnAny(takeFocusInteractions))
        {
            RequestFocus(focusReason);
        }

        // If the item is focussed via a navigation event, ensure the parent viewport scrolls to the rect.
        if (OnGainedFocus() && FocusReason == FocusReason.Navigation)
        {
            ScrollView viewport = DataPtr->InteractableSystem->Gui.State.CurrentScrollView;

            if (viewport.IsValid())
            {
                // Prefers the layout node's rect when one is attached, and falls back to this
                // element's own Rect.
                PgRect posRect = DataPtr->LayoutNodePtr != null ? DataPtr->LayoutNodePtr->Rect : Rect;

                // The view scrolls only when the rect is not already fully visible, so navigating
                // to a visible element leaves the view still.
                if (!viewport.IsFullyVisible(posRect))
                {
                    viewport.ScrollToRect(posRect);
                }
            }
        }

        return this;
    }

    // is focused by any means
    public bool HasFocus()
    {
        return (DataPtr->PresentFlags & Interactions.HasFocus & DataPtr->AllowedEvents) != Interactions.None;
    }

    // is focused by given means
    public bool HasFocus(FocusReason reason)
    {
        // FocusReason is treated as flags, so passing several reasons matches any one of them.
        return ((DataPtr->PresentFlags & Interactions.HasFocus & DataPtr->AllowedEvents) != Interactions.None)
        && (FocusReason & reason) != 0;
    }

    public bool OnLostFocus()
    {
        return (DataPtr->PresentFlags & Interactions.LostFocus & DataPtr->AllowedEvents) != Interactions.None;
    }

    public bool OnGainedFocus()
    {
        return (DataPtr->PresentFlags & Interactions.GainedFocus & DataPtr->AllowedEvents) != Interactions.None;
    }

    /// <summary>
    /// The reason is stored at once, before the system grants focus.
    /// </summary>
    public void RequestFocus(FocusReason reason)
    {
        DataPtr->RequestFlags |= Interactions.RequestTakeFocus;

        DataPtr->FocusReason = reason;
    }

    public void RemoveFocus()
    {
        DataPtr->RequestFlags |= Interactions.RequestRemoveFocus;
    }

    /// <summary>
    /// Walks up from other through Parent links until null. An element therefore contains itself,
    /// and a null other is never contained.
    /// </summary>
    public bool Contains(Interactable other)
    {
        if (other.DataPtr == null)
        {
            return false;
        }

        InteractableData* currentElement = other.DataPtr;

        while (currentElement != null)
        {
            if (currentElement == DataPtr)
            {
                return true;
            }

            currentElement = currentElement->Parent;
        }

        return false;
    }

    public bool OnTextInput(out StringView chars)
    {
        if (OnAny(Interactions.TextInput))
        {
            var content = DataPtr->Args.TextInput;

            chars = content;

            return true;
        }

        chars = default;

        return false;
    }

    /// <summary>
    /// The single key is wrapped in a one-element span over the parameter.
    /// </summary>
    public bool OnKeyDown(Key key, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
    {
        return OnKeyInteraction(new Span<Key>(ref key), KeyInteractionType.Down, settings);
    }

    public bool OnKeyDownWithRepeat(Key key, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
    {
        return OnKeyInteraction(new Span<Key>(ref key), KeyInteractionType.DownWithRepeat, settings);
    }

    public bool OnKeyHold(Key key, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
    {
        return OnKeyInteraction(new Span<Key>(ref key), KeyInteractionType.Hold, settings);
    }

    public bool OnKeyUp(Key key, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
    {
        return OnKeyInteraction(new Span<Key>(ref key), KeyInteractionType.Up, settings);
    }

	public bool OnKeyDown(Span<Key> keys, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
	{
		return OnKeyInteraction(keys, KeyInteractionType.Down, settings);
	}

	public bool OnKeyDownWithRepeat(Span<Key> keys, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
	{
		return OnKeyInteraction(keys, KeyInteractionType.DownWithRepeat, settings);
	}

	public bool OnKeyHold(Span<Key> keys, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
	{
		return OnKeyInteraction(keys, KeyInteractionType.Hold, settings);
	}

	public bool OnKeyUp(Span<Key> keys, KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
	{
		return OnKeyInteraction(keys, KeyInteractionType.Up, settings);
	}

	/// <summary>
	/// Every key is always pushed as a request, even after a match, so all keys stay registered.
	/// The search for a served input stops once one key has succeeded, and the result is true if
	/// any key was served.
	/// </summary>
	public bool OnKeyInteraction(Span<Key> keys, KeyInteractionType keyInteractionType,
                                KeyPropagationSettings settings = KeyPropagationSettings.EatAll)
    {
        bool hasSuccess = false;

        for (int i = 0; i < keys.Length; i++)
        {
            var key = keys[i];

            // The record is zeroed, so Previous starts null before it is linked in.
            var keyInput = DataPtr->InteractableSystem->RequestKeyInteractionAllocator.PushStructZero<KeyInput>();

            keyInput->Key = key;
            keyInput->PropagationSettings = settings;
            keyInput->Type = keyInteractionType;

            if (DataPtr->RequestKeyInputs == null)
            {
                DataPtr->RequestKeyInputs = keyInput;
            }
            else
            {
                // New requests are pushed onto the head, so the list runs from newest to oldest
                // through Previous.
                keyInput->Previous = DataPtr->RequestKeyInputs;
                DataPtr->RequestKeyInputs = keyInput;
            }

            // if it was not served it remains null
            KeyInput* servedInput = null;

            if (!hasSuccess)
            {
                KeyInput* servedInputCandidate = DataPtr->ServeKeyInputs;
                while (servedInputCandidate != null)
                {
                    // A served input matches when its key is equal and its interaction type shares
                    // at least one bit with the requested type.
                    if (servedInputCandidate->Key == key && (servedInputCandidate->Type & keyInteractionType) != 0)
                    {
                        servedInput = servedInputCandidate;
                    }

                    servedInputCandidate = servedInputCandidate->Previous;
                }

                if (servedInput != null)
                {
                    hasSuccess = true;
                }
            }
        }

        return hasSuccess;
    }

    public override string ToString()
    {
        return "Interactable(Id=" + Id + ", Rect=" + Rect + ")";
    }

    /// <summary>
    /// This is the most recently set reason, whether it came from RequestFocus or from the system.
    /// </summary>
    public FocusReason FocusReason => DataPtr->FocusReason;
}
