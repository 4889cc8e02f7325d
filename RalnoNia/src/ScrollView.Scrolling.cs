/*
 * Computes and stores scroll targets for a scroll view whose state lives behind DataPtr. The
 * ScrollTo and Scroll methods write TargetScrollPosition, record LastScrollSource and set or clear
 * the stick-to-end flags. They never move CurrentScrollPosition, which only IsScrolling and
 * IsFullyVisible read. Offsets are negative as content moves up or left, so a fully scrolled view
 * sits at -overflow. Scrollbar geometry comes from TryGet…ScrollBarArgs, and the resulting args
 * must be passed to Handle…ScrollBarInput, which reads their track rect and overflow.
 */
using System.Numerics;

namespace RalnoNia;

public partial struct ScrollView
{
    public unsafe bool IsValid() => DataPtr != null;
    /// <summary>
    /// Wraps the parent's state pointer in a new ScrollView value, so the parent compares equal to
    /// any other view that shares that pointer.
    /// </summary>
    public bool TryGetParent(out ScrollView parent)
    {
        unsafe
        {
            if ((*DataPtr).Parent != null)
            {
                parent = new ScrollView() { DataPtr = (*DataPtr).Parent };
                return true;
            }
        }
        parent = default;
        return false;
    }

    public void ScrollToPosition(Vector2 layoutNodePosition, float alignmentX = .5f, float alignmentY = .5f, float paddingX = 20f, float paddingY = 20f)
    {
        unsafe
        {
            // The target is the container rect shrunk by the padding, and layoutNodePosition is
            // placed at the alignment fraction of it. For example, with a padded rect at (20,20)
            // of size (360,260), a node at (0,500) and alignment 0.5, the result is (20,-480) +
            // (180,130) = (200,-350).
            PgRect rect = ContainerNode.Rect.Padding(paddingX, paddingY);
            Vector2 viewportOffset =
                rect.Position
                -
                layoutNodePosition;
            Vector2 scrollAlignmentOffset =
                rect.Size * new Vector2(alignmentX, alignmentY);
            DataPtr->TargetScrollPosition = viewportOffset + scrollAlignmentOffset;
            DataPtr->LastScrollSource = ScrollSource.ScrollToPositionApi;
            // An explicit jump ends stick-to-end on both axes, so that following new content does
            // not pull the view away again.
            DataPtr->Flags &= ~(ScrollViewStateFlags.StickToEndY
                              | ScrollViewStateFlags.StickToEndX);
        }
    }

    unsafe public bool IsFullyVisible(PgRect rect) => IsFullyVisible(rect, DataPtr->CurrentScrollPosition);

    /// <summary>
    /// Moves the container rect into content coordinates by subtracting the scroll offset, then
    /// requires all four edges to fit within a 0.001 tolerance. The padding is not applied here.
    /// </summary>
    private bool IsFullyVisible(PgRect rect, Vector2 scrollPosition)
    {
        PgRect containerRect = ContainerNode.Rect;
        float tolerance = 0.001f;

        containerRect.Position -= scrollPosition;

        return
           rect.X >= containerRect.X - tolerance &&
           rect.Right <= containerRect.Right + tolerance &&
           rect.Y >= containerRect.Y - tolerance &&
           rect.Bottom <= containerRect.Bottom + tolerance;
    }

    unsafe public void ScrollLeastAmountToMakeRectVisible(PgRect rect, float paddingX = 20f, float paddingY = 20f)
    {
        if (IsFullyVisible(rect)) return;

        // Each axis picks its alignment separately: 0 if the rect starts before the padded area, 1
        // if it ends past it, and otherwise 0.5, which centres it. That way the rect lands on the
        // nearest padded edge.
        var targetRect = ContainerNode.Rect.Padding(paddingX, paddingY);
        targetRect.Position -= DataPtr->CurrentScrollPosition;

        float alignmentX = rect.Left < targetRect.Left ? 0 : rect.Right > targetRect.Right ? 1 : .5f;
        float alignmentY = rect.Top < targetRect.Top ? 0 : rect.Bottom > targetRect.Bottom ? 1 : .5f;

        ScrollToRect(rect, alignmentX, alignmentY, paddingX, paddingY);

        DataPtr->LastScrollSource = ScrollSource.ScrollLeastAmountToMakeRectVisibleApi;
    }


    public void ScrollToRect(PgRect rect, float alignmentX = .5f, float alignmentY = .5f, float paddingX = 20f, float paddingY = 20f)
    {
        unsafe
        {
            PgRect target = ContainerNode.Rect.Padding(paddingX, paddingY);
            // Sets TargetScrollPosition so that the rect's left and top edges land at the
            // alignment fraction of the free space (target size minus rect size). For example, a
            // padded target at (20,20) of size (360,260) and a rect at (50,600) of size (100,40)
            // give reference (70,40), offset (130,110) and viewport (-30,-580), so the target is
            // (100,-470). The rect's left edge then sits at 150 and its top at 130.
            Vector2 referencePoint = target.Position + rect.Size * .5f;

            Vector2 scrollAlignmentOffset = (target.Size - rect.Size) * new Vector2(alignmentX, alignmentY);

            Vector2 viewportOffset = referencePoint - rect.Center;

            DataPtr->TargetScrollPosition = viewportOffset + scrollAlignmentOffset;
            DataPtr->LastScrollSource = ScrollSource.ScrollToRectApi;
            DataPtr->Flags &= ~(ScrollViewStateFlags.StickToEndY
                              | ScrollViewStateFlags.StickToEndX);

            // Passes the padded target rect up to the parent and tests it against the parent's
            // target rather than its current position. A parent that is still animating toward
            // showing the area is therefore not scrolled again. The recursion continues up the
            // chain of ancestors.
            if (TryGetParent(out var parent) && !parent.IsFullyVisible(target, (*parent.DataPtr).TargetScrollPosition))
            {
                parent.ScrollToRect(target, alignmentX, alignmentY, paddingX, paddingY);
            }
        }
    }

    public void ScrollToEndAndStick()
    {
        unsafe
        {
            // The offset is viewport size minus content size, so the bottom-right of the content
            // meets the bottom-right of the container. With content 1000 high in a 400 high view,
            // Y becomes -600. Both stick flags are then set.
            DataPtr->TargetScrollPosition = -ContainerNode.ContentRect.Size + ContainerNode.Rect.Size;
            DataPtr->LastScrollSource = ScrollSource.ScrollToEndAndStickApi;
            DataPtr->Flags |= ScrollViewStateFlags.StickToEndY | ScrollViewStateFlags.StickToEndX;
        }
    }

    /// <summary>
    /// Identity is the state pointer, so two values are equal only when they point at the same
    /// scroll data.
    /// </summary>
    unsafe public bool Equals(ScrollView other) =>
        DataPtr == other.DataPtr;
    public override bool Equals(object? obj) =>
        obj is ScrollView other && Equals(other);

    unsafe public override int GetHashCode() =>
        (int)(nint)DataPtr;

    public bool IsScrolling()
    {
        unsafe
        {
            // Reports true while either axis is more than 0.005 away from its target.
            float tolerance = 0.005f;
            Vector2 delta = Vector2.Abs(DataPtr->TargetScrollPosition - DataPtr->CurrentScrollPosition);
            return (delta.X > tolerance || delta.Y > tolerance);
        }
    }

    /// <summary>
    /// Compares heights only, without the padding that the scrollbar methods add.
    /// </summary>
    public bool IsContentOverflowing()
    {
        return ContainerNode.ContentRect.Height > ContainerNode.Rect.Height;
    }

    public bool TryGetVerticalScrollBarArgs(float thickness, out ControlCore.ScrollBarArgs info, ScrollBarVisibility visibility = ScrollBarVisibility.Auto)
    {
        float contentHeight = ControlCore.GetContentHeightWithPadding(ContainerNode);

        float overflow = contentHeight - ContainerNode.Rect.Height;
        bool hasOverflow = overflow > 0.01f;

        if (!ShouldDrawScrollbar(visibility, hasOverflow))
        {
            info = default;
            return false; // skip drawing entirely
        }

        // The fraction runs from 0 at the top to 1 at full scroll. When there is no overflow but
        // the bar is still drawn (Always), it is 0.
        float scrollT = hasOverflow
            ? -CurrentScrollPosition.Y / overflow
            : 0f;

        var rect = new PgRect(
            ContainerNode.Rect.Right - thickness,
            ContainerNode.Rect.Top,
            thickness,
            ContainerNode.Rect.Height
        );

        // The handle's share of the track equals the visible fraction of the content, capped at 1.
        // For example, content 1000 and view 400 give overflow 600 and a handle 160 high. At
        // scroll -300, t is 0.5 and handleY is top + (400-160)*0.5 = top + 120.
        float handleHeight = rect.Height * PgMath.Clamp(ContainerNode.Rect.Height / ControlCore.GetContentHeightWithPadding(ContainerNode), 0, 1);
        float handleY = rect.Top + (rect.Height - handleHeight) * scrollT;

        info = new ControlCore.ScrollBarArgs
        {
            TrackRect = rect,
            HandleRect = new PgRect(rect.Left, handleY, thickness, handleHeight),
            Overflow = overflow,
            ScrollT = scrollT
        };

        return true;
    }

    public bool TryGetHorizontalScrollBarArgs(float thickness, out ControlCore.ScrollBarArgs info, ScrollBarVisibility visibility = ScrollBarVisibility.Auto)
    {
        float contentWidth = ControlCore.GetContentWidthWithPadding(ContainerNode);
        float overflow = contentWidth - ContainerNode.Rect.Width;
        bool hasOverflow = overflow > 0.01f;

        if (!ShouldDrawScrollbar(visibility, hasOverflow))
        {
            info = default;
            return false;
        }

        float scrollT = hasOverflow ? -CurrentScrollPosition.X / overflow : 0f;

        var rect = new PgRect(
            ContainerNode.Rect.Left,
            ContainerNode.Rect.Bottom - thickness,
            ContainerNode.Rect.Width,
            thickness
        );

        // Same proportion as the vertical bar, along the bottom edge and using width.
        float handleWidth = rect.Width * PgMath.Clamp(ContainerNode.Rect.Width / contentWidth, 0, 1);
        float handleX = rect.Left + (rect.Width - handleWidth) * scrollT;

        info = new ControlCore.ScrollBarArgs
        {
            TrackRect = rect,
            HandleRect = new PgRect(handleX, rect.Top, handleWidth, thickness),
            Overflow = overflow,
            ScrollT = scrollT
        };

        return true;
    }

    unsafe public void HandleVerticalScrollBarInput(Gui gui, in ControlCore.ScrollBarArgs info, Interactable trackInteractable, Interactable handleInteractable)
    {
        // Does nothing when there is no overflow, which covers args returned for the Always
        // setting.
        if (info.Overflow <= 0) return;

        // Track click → jump
        if (trackInteractable.OnAny(Interactions.PointerDown | Interactions.Drag))
        {
            float handleHeight = handleInteractable.Rect.Height;
            float mouseY = gui.Input.MousePosition.Y;

            // Places the handle's centre under the pointer and maps that to the 0…1 range of the
            // track. For example, a track 400 high at top 0 with a 160 handle and the pointer at
            // 200 gives (200-80)/240 = 0.5, so the target is -0.5 * overflow.
            float t = PgMath.Clamp(
                (mouseY - (info.TrackRect.Top + handleHeight * 0.5f)) /
                (info.TrackRect.Height - handleHeight),
                0f, 1f
            );

            DataPtr->TargetScrollPosition.Y = -t * info.Overflow;
            DataPtr->LastScrollSource = ScrollSource.VerticalScrollbarTrack;

            // Within 1 pixel of the end, AutoStickToEnd turns sticking on; any other track jump
            // turns it off.
            if (Args.Flags.HasFlag(ScrollViewFlags.AutoStickToEnd) &&
                DataPtr->TargetScrollPosition.Y <= -info.Overflow + 1f)
                DataPtr->Flags |= ScrollViewStateFlags.StickToEndY;
            else
                DataPtr->Flags &= ~ScrollViewStateFlags.StickToEndY;

            Drawing.RequestPass(gui, "Scrollbar click to jump", false);
        }

        // Handle drag → continuous scroll
        if (handleInteractable.OnDrag(MouseButtons.Left))
        {
            // A drag with no movement returns early, so no redraw is requested.
            if (gui.Input.MouseDelta.Y == 0) return;

            float delta = -gui.Input.MouseDelta.Y;
            // Pointer motion is scaled by the content-to-viewport ratio so the handle follows the
            // pointer. For example, with content 1000 in a 400 view, a 10 px downward drag moves
            // the target by -25, and the result is then clamped to [-overflow, 0].
            DataPtr->TargetScrollPosition.Y +=
                (delta / ContainerNode.Rect.Height) *
                ControlCore.GetContentHeightWithPadding(ContainerNode);

            DataPtr->TargetScrollPosition.Y =
                PgMath.Clamp(
                    DataPtr->TargetScrollPosition.Y,
                    -info.Overflow,
                    0
                );

            DataPtr->LastScrollSource = ScrollSource.VerticalScrollbarHandleDrag;

            // Dragging up always releases sticking. Dragging down can set it near the end, but
            // never clears it.
            if (gui.Input.MouseDelta.Y < 0)
            {
                DataPtr->Flags &= ~ScrollViewStateFlags.StickToEndY;
            }
            else
            {
                if (Args.Flags.HasFlag(ScrollViewFlags.AutoStickToEnd) &&
                    DataPtr->TargetScrollPosition.Y <= -info.Overflow + 1f)
                    DataPtr->Flags |= ScrollViewStateFlags.StickToEndY;
            }

            Drawing.RequestPass(gui, "Scrollbar handle drag", false);
        }
    }

    unsafe public void HandleHorizontalScrollBarInput(
    Gui gui,
    in ControlCore.ScrollBarArgs info,
    Interactable trackInteractable,
    Interactable handleInteractable)
    {
        if (info.Overflow <= 0) return;

        if (trackInteractable.OnAny(Interactions.PointerDown | Interactions.Drag))
        {
            float handleWidth = handleInteractable.Rect.Width;
            float mouseX = gui.Input.MousePosition.X;

            // Horizontal counterpart of the track jump: the handle's centre goes under the pointer
            // X and is mapped into 0…1 over the free track width.
            float t = PgMath.Clamp(
                (mouseX - (info.TrackRect.Left + handleWidth * 0.5f)) /
                (info.TrackRect.Width - handleWidth),
                0f, 1f);

            DataPtr->TargetScrollPosition.X = -t * info.Overflow;
            DataPtr->LastScrollSource = ScrollSource.HorizontalScrollbarTrack;

            if (Args.Flags.HasFlag(ScrollViewFlags.AutoStickToEnd) &&
                DataPtr->TargetScrollPosition.X <= -info.Overflow + 1f)
                DataPtr->Flags |= ScrollViewStateFlags.StickToEndX;
            else
                DataPtr->Flags &= ~ScrollViewStateFlags.StickToEndX;

            Drawing.RequestPass(gui, "Scrollbar click to jump", false);
        }

        if (handleInteractable.OnDrag(MouseButtons.Left))
        {
            if (gui.Input.MouseDelta.X == 0) return;

            float delta = -gui.Input.MouseDelta.X;
            // Pointer motion is scaled by content width over viewport width, then clamped to
            // [-overflow, 0].
            DataPtr->TargetScrollPosition.X +=
                (delta / ContainerNode.Rect.Width) *
                ControlCore.GetContentWidthWithPadding(ContainerNode);

            DataPtr->TargetScrollPosition.X =
                PgMath.Clamp(
                    DataPtr->TargetScrollPosition.X,
                    -info.Overflow,
                    0);

            DataPtr->LastScrollSource = ScrollSource.HorizontalScrollbarHandleDrag;

            // Dragging left releases horizontal sticking; dragging right may set it within 1 pixel
            // of the end.
            if (gui.Input.MouseDelta.X < 0)
            {
                DataPtr->Flags &= ~ScrollViewStateFlags.StickToEndX;
            }
            else
            {
                if (Args.Flags.HasFlag(ScrollViewFlags.AutoStickToEnd) &&
                    DataPtr->TargetScrollPosition.X <= -info.Overflow + 1f)
                    DataPtr->Flags |= ScrollViewStateFlags.StickToEndX;
            }


            Drawing.RequestPass(gui, "Scrollbar handle drag", false);
        }
    }


    /// <summary>
    /// Any value other than Always or Never behaves like Auto.
    /// </summary>
    private static bool ShouldDrawScrollbar(ScrollBarVisibility visibility, bool hasOverflow) => visibility switch
    {
        ScrollBarVisibility.Auto => hasOverflow,
        ScrollBarVisibility.Always => true,
        ScrollBarVisibility.Never => false,
        _ => hasOverflow
    };

    public static bool operator ==(ScrollView left, ScrollView right) => left.Equals(right);
    public static bool operator !=(ScrollView left, ScrollView right) => !left.Equals(right);
}
