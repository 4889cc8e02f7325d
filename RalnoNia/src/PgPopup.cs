using System.Numerics;
using RalnoNia.PlatformLayer;
using RalnoNia.PlatformLayer.Optional.Debugger;

namespace RalnoNia;

public partial struct Popup
{
    public bool IsValid()
    {
        unsafe { return DataPtr != null; }
    }

    public bool IsOpen()
    {
        unsafe
        {
            var data = DataPtr;
            if (data->IsOpenValue &&
                data->LastEnteredFrame != 0 &&
                Gui.State.CompletedFrameCount > data->LastEnteredFrame + 1 &&
                data->OpenedFrame <= data->LastEnteredFrame)
            {
                data->IsOpenValue = false;
            }

            return data->IsOpenValue;
        }
    }

    public void Open()
    {
        OpenAt(Gui.InputSystem.UntransformedMousePosition);
    }

    public void OpenAt(Vector2 rootSpacePosition)
    {
        unsafe
        {
            var data = DataPtr;
            if (data->IsOpenValue)
            {
                data->OpenPointerPosition = rootSpacePosition;
                return;
            }

            data->IsOpenValue = true;
            data->OpenedFrame = Gui.State.CompletedFrameCount;
            data->OpenPointerPosition = rootSpacePosition;
            data->HasOpener = Gui.TryGetFocusedElement(out data->Opener);
            Gui.RequestPass("Popup opened");
        }
    }

    public void Toggle()
    {
        if (IsOpen())
            Close();
        else
            Open();
    }

    public void Close()
    {
        Close(restoreFocusToOpener: true);
    }

    public void Close(bool restoreFocusToOpener)
    {
        unsafe
        {
            var data = DataPtr;
            if (!data->IsOpenValue)
                return;

            data->IsOpenValue = false;

            // Restore keyboard focus to whatever held it before the popup opened, but only when our
            // popup was the one holding it or nothing holds it. If focus has moved elsewhere (the
            // user clicked on another widget, tabbed away, etc.), yanking it back to the opener is
            // surprising.
            if (restoreFocusToOpener && data->HasOpener && data->Opener.DataPtr != null)
            {
                bool hasFocus = Gui.TryGetFocusedElement(out var currentlyFocused);
                bool focusWasInside = hasFocus &&
                                      data->Self.DataPtr != null &&
                                      data->Self.Contains(currentlyFocused);
                if (focusWasInside || !hasFocus)
                {
                    data->Opener.RequestFocus(FocusReason.Navigation);
                }
            }

            Gui.RequestPass("Popup closed");
        }
    }

    public PopupScope Enter(PopupPlacement placement)
        => Enter(placement, Size.Fit, Size.Fit, PopupBehavior.Default);

    public PopupScope Enter(PopupPlacement placement, PopupBehavior behavior)
        => Enter(placement, Size.Fit, Size.Fit, behavior);

    public PopupScope Enter(PopupPlacement placement, Size width, Size height, PopupBehavior behavior = PopupBehavior.Default)
    {
        unsafe
        {
            var gui = Gui;
            var data = DataPtr;
            var outerPopup = gui.State.CurrentPopup;

            PgRect anchorInSurface = placement.ResolveAnchorRect(gui, data->OpenPointerPosition);
            PgRect constraintInSurface = placement.HasConstraint ? placement.ConstraintRect : gui.Rect;

            int zOrder = gui.State.ZIndex + ZIndex.AppOverlay;
            ulong currentFrame = gui.State.CompletedFrameCount;
            data->LastEnteredFrame = currentFrame;

            var dataScope = gui.EnterDataAndStateScope(data->ScopeId, gui.State.BaseState);
            gui.EnterFocusNavigationScope();

            Matrix4x4 inverseTransform = gui.CurrentTransform.TransformInverse;
            PgRect anchorRect = PgRect.Transform(anchorInSurface, inverseTransform);
            PgRect constraintRect = PgRect.Transform(constraintInSurface, inverseTransform);
            PgRect guiBoundary = PgRect.Transform(gui.Rect, inverseTransform);

            gui.State.CurrentPopup = this;
            gui.State.DirtySnapshotFlags |= GuiState.StateProp.Popup;

            // Activate the popup's focus-navigation scope on its first frames so keyboard
            // navigation starts inside it.
            if (currentFrame <= data->OpenedFrame + 1 &&
                data->LastActivatedFrame != currentFrame &&
                !gui.State.CurrentFocusNavigationScope.IsActive())
            {
                gui.State.CurrentFocusNavigationScope.SetActive();
                data->LastActivatedFrame = currentFrame;
            }

            // Capture the opener before our content can steal focus. On the first frame after
            // Open() the focus is still on the opener; record it so close-restoration has a target.
            if (currentFrame == data->OpenedFrame + 1 &&
                gui.TryGetFocusedElement(out var focusedBeforePopup))
            {
                bool focusInsidePopup = data->Self.DataPtr != null && data->Self.Contains(focusedBeforePopup);
                if (!focusInsidePopup)
                {
                    data->Opener = focusedBeforePopup;
                    data->HasOpener = true;
                }
            }

            gui.SetZIndex(zOrder);

            // The backdrop covers the whole surface and swallows input meant for what lies behind.
            if ((behavior & PopupBehavior.Backdrop) != 0)
            {
                var backgroundInteractable = gui.GetInteractable(guiBoundary);
                backgroundInteractable.PreventInputPropagation();
                gui.DrawSdRect(guiBoundary).SolidColor(BackdropColor);
            }

            var node = gui.Node(width, height);
            bool pushable = (behavior & PopupBehavior.Pushable) != 0;
            if (pushable) placement.PixelOffset += data->DragOffset;
            placement.Position(node, constraintRect, anchorRect, pushable ? default : data->DragOffset);

            var interactable = gui.GetInteractable(node);
            if ((behavior & PopupBehavior.Draggable) != 0 && interactable.OnDrag())
                data->DragOffset += gui.Input.MouseDelta;
            // Capture the popup's own interactable so Close() can later test "is focus inside me?"
            // via Contains() (including descendants).
            data->Self = interactable;

            // Wire up the popup-chain parent link so nested popups form a hierarchy.
            if (outerPopup.IsValid() && outerPopup.DataPtr->Self.DataPtr != null)
                interactable.SetParent(outerPopup.DataPtr->Self);

            interactable.PreventInputPropagation();
            interactable.IgnorePropagation();

            // Clicks inside the popup shouldn't fall through to anything behind it.
            bool clickedInside =
                interactable.OnPointerDown(MouseButtons.Left) |
                interactable.OnChildAny(Interactions.PointerDown);

            // Skip the frame the popup was opened in so the opening click doesn't close it again.
            bool canClose = currentFrame > data->OpenedFrame;
            if (canClose && (behavior & PopupBehavior.CloseOnClickOutside) != 0)
            {
                if ((gui.Input.OnMouseDown(MouseButtons.Left) || gui.Input.OnMouseDown(MouseButtons.Right) || gui.Input.OnMouseDown(MouseButtons.Middle)) &&
                    !clickedInside)
                {
                    Close(restoreFocusToOpener: false);
                }
            }

            // Close on Escape only when the keystroke would actually reach our handler. If focus has
            // moved to some other tab scope (i.e. another popup opened on top of us), Escape belongs
            // to that scope's top-most popup, not to us.
            if (canClose && (behavior & PopupBehavior.CloseOnEscape) != 0 &&
                gui.State.CurrentFocusNavigationScope.IsActive() &&
                gui.Input.OnKeyDown(Key.Escape))
            {
                Close();
            }

            var nodeScope = node.Enter();
            return new PopupScope
            {
                Gui = gui,
                Node = node,
                Interactable = interactable,
                DataAndStateScope = dataScope,
                NodeScope = nodeScope,
            };
        }
    }

    static Popup()
    {
        NextScopeId = 1;
    }
}

public partial struct PopupScope : IDisposable
{
    public void Dispose()
    {
        NodeScope.Dispose();
        DataAndStateScope.Dispose();
    }
}

public partial struct PopupPlacement
{
    public static PopupPlacement Below(LayoutNode anchor) => Anchored(anchor, 0f, 1f, 0f, 0f);
    public static PopupPlacement Above(LayoutNode anchor) => Anchored(anchor, 0f, 0f, 0f, 1f);
    public static PopupPlacement RightOf(LayoutNode anchor) => Anchored(anchor, 1f, 0f, 0f, 0f);
    public static PopupPlacement LeftOf(LayoutNode anchor) => Anchored(anchor, 0f, 0f, 1f, 0f);

    public static PopupPlacement Anchored(LayoutNode anchor, float anchorPctX, float anchorPctY, float pivotPctX, float pivotPctY) =>
        new()
        {
            Kind = AnchorKind.Node,
            AnchorNode = anchor,
            AnchorPct = new(anchorPctX, anchorPctY),
            PivotPct = new(pivotPctX, pivotPctY),
            FlipMask = 0xFF,
        };

    public static PopupPlacement AtRect(PgRect anchor, float anchorPctX = 0f, float anchorPctY = 1f, float pivotPctX = 0f, float pivotPctY = 0f) =>
        new()
        {
            Kind = AnchorKind.Rect,
            AnchorRect = anchor,
            AnchorPct = new(anchorPctX, anchorPctY),
            PivotPct = new(pivotPctX, pivotPctY),
            FlipMask = 0xFF,
        };

    public static PopupPlacement AtPointer() =>
        new() { Kind = AnchorKind.Pointer, FlipMask = 3 };

    public static PopupPlacement AtPoint(Vector2 point) =>
        new() { Kind = AnchorKind.Rect, AnchorRect = new(point.X, point.Y, 0f, 0f), FlipMask = 3 };

    public static PopupPlacement Center() => OnScreen(0.5f, 0.5f, 0.5f, 0.5f);

    public static PopupPlacement OnScreen(float anchorPctX, float anchorPctY, float pivotPctX, float pivotPctY) =>
        new()
        {
            Kind = AnchorKind.Screen,
            AnchorPct = new(anchorPctX, anchorPctY),
            PivotPct = new(pivotPctX, pivotPctY),
            FlipMask = 0,
        };

    public PopupPlacement Offset(float x, float y)
    {
        PixelOffset += new Vector2(x, y);
        return this;
    }

    public PopupPlacement ConstrainTo(PgRect rect)
    {
        HasConstraint = true;
        ConstraintRect = rect;
        return this;
    }

    public PopupPlacement NoFlip()
    {
        FlipMask = 0;
        return this;
    }

    public PgRect ResolveAnchorRect(Gui gui, Vector2 pointerPosition)
    {
        switch (Kind)
        {
            case AnchorKind.Node:
                return PgRect.Transform(AnchorNode.Rect, gui.State.Transform.Transform);
            case AnchorKind.Rect:
                return PgRect.Transform(AnchorRect, gui.State.Transform.Transform);
            case AnchorKind.Pointer:
                return new PgRect(pointerPosition.X, pointerPosition.Y, 0f, 0f);
            default:
                return gui.Rect;
        }
    }

    public LayoutNode Position(LayoutNode node, PgRect constraintRect, PgRect anchorRect, Vector2 unclampedOffset = default)
    {
        var size = node.ComputeOuterRect().Size;

        // With the default mask (0xFF) flip an axis only when the popup attaches edge to opposite
        // edge on it (anchor pct and pivot pct sum to 1 and differ). Otherwise bit 0 of FlipMask
        // allows flipping on X and bit 1 on Y; NoFlip() clears both.
        bool flipX, flipY;
        if (FlipMask == 0xFF)
        {
            flipX = IsSideAttachment(AnchorPct.X, PivotPct.X);
            flipY = IsSideAttachment(AnchorPct.Y, PivotPct.Y);
        }
        else
        {
            flipX = (FlipMask & 1) != 0;
            flipY = (FlipMask & 2) != 0;
        }

        float x = ResolveAxis(anchorRect.X, anchorRect.Width, size.X, AnchorPct.X, PivotPct.X, PixelOffset.X,
                              constraintRect.Left, constraintRect.Right, flipX);
        float y = ResolveAxis(anchorRect.Y, anchorRect.Height, size.Y, AnchorPct.Y, PivotPct.Y, PixelOffset.Y,
                              constraintRect.Top, constraintRect.Bottom, flipY);
        return node.PositionRelativeToRoot().SetParentToRoot().SelfOffset(new Vector2(x, y) + unclampedOffset);
    }

    static bool IsSideAttachment(float anchorPct, float pivotPct)
        => MathF.Abs(anchorPct + pivotPct - 1f) < 0.001f && MathF.Abs(anchorPct - pivotPct) > 0.001f;

    // Opposite-edge alignment: keep natural attachment when it fits inside the constraint, mirror
    // across the anchor when it doesn't and the mirror has less total overflow, then clamp to keep the
    // popup within the constraint.
    static float ResolveAxis(float anchorMin, float anchorSize, float size,
                             float anchorPct, float pivotPct, float offset,
                             float cMin, float cMax, bool allowFlip)
    {
        float naturalMin = anchorMin + anchorSize * anchorPct - size * pivotPct + offset;

        if (allowFlip)
        {
            bool natMinOut = naturalMin < cMin;
            bool natMaxOut = naturalMin + size > cMax;
            if (natMinOut || natMaxOut)
            {
                float flippedMin = anchorMin + anchorSize * (1f - anchorPct) - size * (1f - pivotPct) - offset;
                float natOverflow = MathF.Max(0f, cMin - naturalMin) + MathF.Max(0f, naturalMin + size - cMax);
                float flipOverflow = MathF.Max(0f, cMin - flippedMin) + MathF.Max(0f, flippedMin + size - cMax);
                if (flipOverflow < natOverflow)
                    naturalMin = flippedMin;
            }
        }

        float max = MathF.Min(naturalMin, cMax - size);
        return MathF.Max(max, cMin);
    }
}
