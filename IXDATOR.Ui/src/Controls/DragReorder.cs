using System.Numerics;
using RalnoNia;

namespace IXDATOR.Ui.Controls;

internal struct DragReorder<TKey> where TKey : struct, IEquatable<TKey>
{
    private TKey? _dragged;
    private float _grabOffset;
    private float _pos;
    private float _settleUntil;
    public bool Vertical;
    private Vector2 _size;

    public TKey? Dragged => _dragged;

    public PgRect Rect
    {
        get;
        private set;
    }

    /// <summary>
    /// Set on the frame this drag just ended; the caller clears it once it has applied the result.
    /// </summary>
    public bool Dropped
    {
        get;
        set;
    }

    public bool IsDragging(TKey key) => _dragged is { } d && d.Equals(key);

    /// <summary>Whether a lifted row is on screen — its drag is in progress or has just released and is still easing into place.</summary>
    public bool IsAnimating(Gui gui) => _dragged is not null || gui.Time.Elapsed < _settleUntil;

    /// <summary>
    /// Drives the drag of <paramref name="key"/> from the pointer input on <paramref name="actable"/>;
    /// returns whether <paramref name="key"/> was being dragged when this frame began.
    /// </summary>
    public bool Handle(Gui gui, Interactable actable, LayoutNode itemNode, TKey key, PgRect barRect)
    {
        var dragging = IsDragging(key);
        if (dragging)
        {
            var zIndex = gui.State.ZIndex + 10;
            gui.SetZIndex(ref zIndex);
        }

        if (actable.OnDrag(out var drag))
        {
            if (!IsDragging(key))
            {
                // Small movements along the axis don't start a drag, so a click stays a click.
                var travelAlongAxis = Vertical ? drag.AccumulatedDragDelta.Y : drag.AccumulatedDragDelta.X;
                if (MathF.Abs(travelAlongAxis) < 4f)
                    return false;

                _dragged = key;
                _grabOffset = Vertical
                    ? drag.DragStartPosition.Y - itemNode.Rect.Top
                    : drag.DragStartPosition.X - itemNode.Rect.Left;
                _size = itemNode.Rect.Size;
            }

            // The pointer keeps its original grip position along the row, and the row stays
            // within the bar.
            _pos = Vertical
                ? Math.Clamp(drag.CurrentDragPosition.Y - _grabOffset, barRect.Top,
                    MathF.Max(barRect.Top, barRect.Bottom - _size.Y))
                : Math.Clamp(drag.CurrentDragPosition.X - _grabOffset, barRect.Left,
                    MathF.Max(barRect.Left, barRect.Right - _size.X));

            Rect = itemNode.Rect;
        }
        else if (dragging && !gui.Input.OnMouseHold(MouseButtons.Left))
        {
            _dragged = null;
            Dropped = true;
            _settleUntil = gui.Time.Elapsed + 0.5f;
        }

        return dragging;
    }

    /// <summary>
    /// Lifts a dragged row out of its own layout slot — it is sized as when grabbed and positioned
    /// relative to the root at the drag position computed in <see cref="Handle"/>.
    /// Does nothing unless <paramref name="key"/> is the row actually being dragged.
    /// </summary>
    public PgRect LiftOut(Gui gui, LayoutNode itemNode, TKey key)
    {
        if (!IsDragging(key))
            return itemNode.Rect;

        using var _ = gui.Node((Size)_size.X, (Size)_size.Y).Enter();
        itemNode.Width((Size)_size.X).Height((Size)_size.Y).PositionRelativeToRoot();

        if (Vertical)
            itemNode.SelfOffset(gui.CurrentNode.Rect.X, _pos);
        else
            itemNode.SelfOffset(_pos, gui.CurrentNode.Rect.Y);

        return gui.CurrentNode.Rect;
    }
}

internal static class DragReorder
{
    /// <summary>
    /// Swaps the item at <paramref name="from"/> with its neighbour in the drag direction once the
    /// dragged rect has crossed that neighbour's center; <paramref name="to"/> is the neighbour's index.
    /// </summary>
    public static bool TrySwap<T>(List<T> items, int from, PgRect draggedRect, ReadOnlySpan<PgRect> rects,
        out int to, bool vertical = false)
    {
        to = -1;
        if (from < 0 || from >= rects.Length)
            return false;

        var forward = vertical
            ? draggedRect.Center.Y > rects[from].Center.Y
            : draggedRect.Center.X > rects[from].Center.X;
        to = forward ? from + 1 : from - 1;
        if (to < 0 || to >= items.Count || to >= rects.Length)
            return false;

        var neighbourCenter = vertical ? rects[to].Center.Y : rects[to].Center.X;
        bool crossed;
        if (vertical)
            crossed = forward ? draggedRect.Bottom > neighbourCenter : draggedRect.Top < neighbourCenter;
        else
            crossed = forward ? draggedRect.Right > neighbourCenter : draggedRect.Left < neighbourCenter;
        if (!crossed)
            return false;

        (items[from], items[to]) = (items[to], items[from]);
        return true;
    }
}
