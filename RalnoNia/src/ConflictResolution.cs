/*
 * Wraps raw encoded text, answers visibility questions against the current clip area, and builds
 * pan-and-zoom canvases, culled lists, table column widths and legacy scrollbars for the
 * immediate-mode toolkit. StringView holds a byte view plus its encoding and never owns or copies
 * memory unless CopyFromString or a transcode places bytes in a scratch arena. The canvas, list,
 * table, culling and scrollbar helpers all keep their state in gui.Storage under the current data
 * scope, so each call must run in the same scope on every pass to find the same values. They read
 * the current node and clip state, so they must be called after the node they act on is created or
 * entered.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using RalnoNia.Internal;

using St = System.Runtime.CompilerServices.Unsafe;

namespace RalnoNia
{
    /// <summary>
    /// Two views are equal in content only when encoding and byte length match, so the same text in
    /// two encodings never compares equal.
    /// </summary>
    public struct StringView
    {
        /// <summary>
        /// Length is counted in bytes, not characters or codepoints.
        /// </summary>
        public View<byte> Bytes;
        public TextEncoding Encoding;
        /// <summary>
        /// A view with a pointer but zero length counts as empty, yet Valid still reports it as
        /// valid.
        /// </summary>
        public readonly unsafe bool IsEmpty => Bytes.Ptr == null || Bytes.Count == 0;


        public StringView(View<byte> bytes, TextEncoding encoding)
        {
            Bytes = bytes;
            Encoding = encoding;
        }

        /// <summary>
        /// Builds the same value as the constructor; the bytes are referenced, not copied.
        /// </summary>
        public static unsafe StringView FromUnmanaged(View<byte> bytes, TextEncoding encoding)
        {
            return new StringView
            {
                Bytes = bytes,
                Encoding = encoding
            };
        }

        /// <summary>
        /// Each UTF-16 char is two bytes, so a view of 5 chars becomes a 10-byte UTF-16 view over
        /// the same memory.
        /// </summary>
        public static unsafe implicit operator StringView(View<char> chars)
        {
            return new StringView(new View<byte>((byte*)chars.Ptr, chars.Count * 2), TextEncoding.Utf16);
        }

        /// <summary>
        /// The view points at the span's memory rather than copying it.
        /// </summary>
        public static unsafe StringView FromUtf8(ReadOnlySpan<byte> utf8)
            => new StringView(new View<byte>((byte*)St.AsPointer(ref MemoryMarshal.GetReference(utf8)), (long)utf8.Length), TextEncoding.Utf8);

        public static unsafe StringView From(ReadOnlySpan<byte> bytes, TextEncoding encoding)
            => new StringView(new View<byte>((byte*)St.AsPointer(ref MemoryMarshal.GetReference(bytes)), (long)bytes.Length), encoding);

        /// <summary>
        /// Gets a view of this string in the specified encoding.
        /// If the current encoding doesn't match, it transcodes to scratch memory.
        /// </summary>
        public View<byte> GetViewAsEncoding(TextEncoding encoding, Memory.ScratchArena scratch)
        {
            if (Encoding == encoding)
                return Bytes;

            return PlatformLayer.EncodingTranscoder.Transcode(Bytes, Encoding, encoding, scratch);
        }

        /// <summary>
        /// Checks only the pointer, so a zero-length view with a pointer is valid while IsEmpty is
        /// also true.
        /// </summary>
        public readonly unsafe bool Valid()
        {
            return Bytes.Ptr != null;
        }

        /// <summary>
        /// Start and length are byte offsets, so for variable-width encodings convert codepoint
        /// positions with ByteIndexForCodepoint first; no bounds check is made.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly unsafe StringView Slice(long start, long length)
                => new() { Bytes = new View<byte>((byte*)Bytes.Ptr + start, length), Encoding = Encoding };

        /// <summary>
        /// Returns the empty string for both a null pointer and zero length instead of calling the
        /// platform converter.
        /// </summary>
        public override readonly unsafe string ToString()
        {
            if (Bytes.Ptr == null || Bytes.Count == 0) return "";
            return PlatformLayer.PlatformEncoding.ToManagedString(Bytes, Encoding);
        }

        /// <summary>
        /// Counts a surrogate pair as one codepoint: for "a😀" the length is 3, the high surrogate
        /// at index 1 lowers it to 2 and the low surrogate is skipped.
        /// </summary>
        public static int CountCodepointsManaged(string s)
        {
            int len = s.Length;
            for (int i = 0; i < s.Length - 1; i++)
            {
                if (char.IsHighSurrogate(s[i])) { len--; i++; }
            }

            return len;
        }
        /// <summary>
        /// Fixed-width encodings are counted by division, other encodings by stepping the codepoint
        /// iterator until it returns zero.
        /// </summary>
        public static unsafe int CountCodepoints(View<byte> bytes, TextEncoding encoding)
        {
            if (bytes.Ptr == null || bytes.Count == 0) return 0;

            int fixedWidth = PlatformLayer.PlatformEncoding.GetFixedWidthBytes(encoding);
            if (fixedWidth > 0)
                return (int)(bytes.Count / fixedWidth);

            int count = 0;
            var it = new PlatformLayer.CodepointIterator(bytes, encoding);
            while (it.Next() != 0) count++;
            return count;
        }

        /// <summary>
        /// With a fixed width of 4 bytes, codepoint 3 starts at byte 12; otherwise the iterator
        /// advances codepointIndex times and its current byte index is returned.
        /// </summary>
        public readonly long ByteIndexForCodepoint(long codepointIndex)
        {
            int fixedWidth = PlatformLayer.PlatformEncoding.GetFixedWidthBytes(Encoding);
            if (fixedWidth > 0)
                return codepointIndex * fixedWidth;

            var it = new PlatformLayer.CodepointIterator(Bytes, Encoding);
            // The loop also stops when Next returns zero, so an index past the end yields the
            // iterator's byte index at that point.
            for (long i = 0; i < codepointIndex && it.Next() != 0; i++) ;
            return it.Current_ByteIndex;
        }

        public readonly unsafe bool ContentEquals(in StringView other)
        {
            // Same pointer, length and encoding is accepted without comparing the bytes.
            if (Encoding == other.Encoding && Bytes.Ptr == other.Bytes.Ptr && Bytes.Count == other.Bytes.Count)
                return true;

            if (Encoding != other.Encoding) return false;
            // Two empty views compare equal even if one has a null pointer and the other a pointer
            // with zero length.
            if (IsEmpty && other.IsEmpty) return true;
            if (Bytes.Count != other.Bytes.Count) return false;

            if (Bytes.Ptr != null && other.Bytes.Ptr != null)
            {
                return Bytes.SequenceEqual(other.Bytes);
            }
            return false;
        }

        /// <summary>
        /// Only resets the view to default, after which Valid returns false and IsEmpty returns
        /// true.
        /// </summary>
        public unsafe void Free()
        {
            Bytes = default;
        }
        public static explicit operator string(StringView r) => r.ToString();
        /// <summary>
        /// Copies the string's UTF-16 bytes into the scratch arena, so the result lives only as
        /// long as that arena's contents; null or empty input returns a default view.
        /// </summary>
        public static unsafe StringView CopyFromString(Memory.ScratchArena scratch, string s)
        {
            if (string.IsNullOrEmpty(s)) return default;
            // Byte length is twice the char count because UTF-16 stores each char in two bytes.
            var utf16Len = s.Length * sizeof(char);
            var utf16 = scratch.PushArray<byte>(utf16Len);
            fixed (char* src = s)
                UnsafeUtils.CopyData((byte*)src, utf16.Ptr, utf16Len);
            return new StringView() { Bytes = utf16, Encoding = TextEncoding.Utf16 };
        }
    }


    public static class Experimental
    {
        /// <summary>
        /// A node built under another GUI state is tested against that state's clip area, since the
        /// current clip area may belong to a different scope.
        /// </summary>
        public static bool IsVisible(this Gui gui, LayoutNode node)
        {
            unsafe
            {
                // If node state does not equal gui state, get the node state to check visibility:
                if (node.DataPtr->StateAtCreation != gui.State.GetState())
                {
                    var state = new GuiStateReference(node.DataPtr->StateAtCreation);
                    return state.GetClipArea(gui).InverseClipRect.Overlaps(node.Rect);
                }
                else
                    return gui.State.ClipArea.InverseClipRect.Overlaps(node.Rect);
            }
        }

        /// <summary>
        /// Also true when only the content rectangle overlaps, which covers scrolled or overflowing
        /// content lying outside the node's own rectangle.
        /// </summary>
        public static bool IsNodeOrContentVisible(this Gui gui, LayoutNode node)
        {
            unsafe
            {
                // If node state does not equal gui state, get the node state to check visibility:
                if (node.DataPtr->StateAtCreation != gui.State.GetState())
                {
                    var state = new GuiStateReference(node.DataPtr->StateAtCreation);
                    ref readonly var stateStack = ref state.GetClipArea(gui);
                    return stateStack.InverseClipRect.Overlaps(node.Rect) || stateStack.InverseClipRect.Overlaps(node.ContentRect);
                }
                else
                    return gui.State.ClipArea.InverseClipRect.Overlaps(node.Rect) || gui.State.ClipArea.InverseClipRect.Overlaps(node.ContentRect);
            }
        }

        /// <summary>
        /// Both overloads use only the current state's clip area.
        /// </summary>
        public static bool IsVisible(this Gui gui, PgRect rect)
            => gui.State.ClipArea.InverseClipRect.Overlaps(rect);
        public static bool IsVisible(this Gui gui, Vector2 position)
            => gui.State.ClipArea.InverseClipRect.Contains(position);

        /// <summary>
        /// The transform persists in storage across passes; vertical scroll over the current node
        /// zooms around the mouse and holding the left button pans by the mouse delta.
        /// </summary>
        public static unsafe ref CanvasTransform MakeCanvas(this Gui gui)
        {
            ref var canvas = ref gui.Storage.GetStruct<CanvasTransform>();

            var interactable = InteractableElementUtils.GetInteractable(gui, gui.CurrentNode);
            float scrollDelta = interactable.OnScrollY(out var v1) ? v1 : 0f;
            Vector2 mouseDelta = interactable.OnHold(MouseButtons.Left) ? gui.Input.MouseDelta : default;

            // Zoom is applied before pan inside UpdateMtx, so the pivot is the mouse position in
            // the frame before this pass's pan.
            canvas.UpdateMtx(scrollDelta, gui.Input.MousePosition, mouseDelta);
            ApplyCanvas(gui, ref canvas);

            return ref canvas;
        }

        /// <summary>
        /// Lets the caller supply zoom and pan input; the zoom pivot is still the mouse position.
        /// </summary>
        public static ref CanvasTransform MakeCanvas(this Gui gui,
            float scrollDelta,
            Vector2 mouseDelta
            )
        {
            ref var canvas = ref gui.Storage.GetStruct<CanvasTransform>();

            canvas.UpdateMtx(scrollDelta, gui.Input.MousePosition, mouseDelta);
            ApplyCanvas(gui, ref canvas);

            return ref canvas;
        }


        /// <summary>
        /// Clips to the current node rectangle first, then sets the canvas matrix, so later drawing
        /// is both transformed and limited to the node.
        /// </summary>
        public static ref CanvasTransform ApplyCanvas(this Gui gui, ref CanvasTransform canvas)
        {
            gui.SetClipRect(gui.CurrentNode.Rect, false);
            gui.SetTransform(canvas.Mtx, true);

            return ref canvas;
        }

        /// <summary>
        /// Gridlines sit at origin plus multiples of size, and the line range is widened half a
        /// cell on each side so partly visible cells get lines.
        /// </summary>
        public static void DrawCanvasGrid(this Gui gui, PgRect rect, int size, PgColor col, Vector2 origin)
        {
            // Transform both corners into canvas space:
            Vector2 localTL = PgMath.TransformPoint(rect.TopLeft, gui.State.Transform.TransformInverse);
            Vector2 localBR = PgMath.TransformPoint(rect.BottomRight, gui.State.Transform.TransformInverse);

            // New canvasRect in canvas-space
            var canvasRect = new PgRect(localTL, localBR - localTL);

            // Convert from canvas-space to grid-space:
            int left = (int)PgMath.Round((canvasRect.X - origin.X) / size - 0.5f);
            int top = (int)PgMath.Round((canvasRect.Y - origin.Y) / size - 0.5f);
            // With size 10, origin 0 and a visible span from 23 to 57, left is Round(1.8) = 2 and
            // right is Round(6.2) = 6, so vertical lines are drawn at 20, 30, 40 and 50 while
            // horizontal lines run from 20 to 60.
            int right = (int)PgMath.Round((canvasRect.Right - origin.X) / size + 0.5f);
            int bottom = (int)PgMath.Round((canvasRect.Bottom - origin.Y) / size + 0.5f);

            // Draw in canvas space:
            Vector2 pixelSize = gui.CurrentTransform.ComputePixelSizeAt(canvasRect.Center);
            // Line thickness comes from the pixel size at the rect centre, so lines keep a
            // constant screen width as the canvas zooms.
            for (int yi = top; yi < bottom; yi++)
            {
                float y = origin.Y + yi * size;
                Vector2 p1 = new Vector2(origin.X + left * size, y);
                Vector2 p2 = new Vector2(origin.X + right * size, y);
                Drawing.DrawLine(gui, p1, p2, col, pixelSize.Y);
            }

            for (int xi = left; xi < right; xi++)
            {
                float x = origin.X + xi * size;
                Vector2 p1 = new Vector2(x, origin.Y + top * size);
                Vector2 p2 = new Vector2(x, origin.Y + bottom * size);
                Drawing.DrawLine(gui, p1, p2, col, pixelSize.X);
            }
        }

        // Will draw assuming the origin is at zero
        public static void DrawCanvasGrid(this Gui gui, PgRect rect, int size, PgColor col)
        {
            // Transform both corners into canvas space:
            Vector2 localTL = PgMath.TransformPoint(rect.TopLeft, gui.State.Transform.TransformInverse);
            // Same steps as the overload with an origin, using grid indices times size directly.
            Vector2 localBR = PgMath.TransformPoint(rect.BottomRight, gui.State.Transform.TransformInverse);

            // New canvasRect in canvas-space
            var canvasRect = new PgRect(localTL, localBR - localTL);

            // Convert from canvas-space to grid-space:
            int left = (int)PgMath.Round(canvasRect.X / size - 0.5f);
            int top = (int)PgMath.Round(canvasRect.Y / size - 0.5f);
            int right = (int)PgMath.Round(canvasRect.Right / size + 0.5f);
            int bottom = (int)PgMath.Round(canvasRect.Bottom / size + 0.5f);

            // Draw in canvas space:
            Vector2 pixelSize = gui.CurrentTransform.ComputePixelSizeAt(canvasRect.Center);
            for (int yi = top; yi < bottom; yi++)
            {
                Vector2 p1 = new Vector2(left * size, yi * size);
                Vector2 p2 = p1; p2.X = right * size;
                Drawing.DrawLine(gui, p1, p2, col, pixelSize.Y);
            }

            for (int xi = left; xi < right; xi++)
            {
                Vector2 p1 = new Vector2(xi * size, top * size);
                Vector2 p2 = p1; p2.Y = bottom * size;
                Drawing.DrawLine(gui, p1, p2, col, pixelSize.X);
            }
        }

        /// <summary>
        /// Retrieve the clipped list slice operation. The caller must apply the result to get a ClippedListSlider, which can then slice the content of the higher-order item.
        /// </summary>
        public static ClippedListSlice GetClippedListSlice(this Gui gui, int numElements, float elementHeight)
        {
            // The container is sized to the full list height so scrolling and layout see the whole
            // list while only a slice of rows is built.
            var op = new ClippedListSlice();

            // Create a node for this list.
            op.ContainerNode = gui.Node(Size.Expand(), (Size)(numElements * elementHeight));
            var rect = op.ContainerNode.Rect;

            // Find visible area:
            var visibilityRect = rect.ClipTo(in gui.State.ClipArea.InverseClipRect);

            // Compute the index:
            int startIndex = (int)((visibilityRect.Y - rect.Y) / elementHeight);
            // Example: rows of 20, 100 rows, view starting 95 below the list top and 200 tall
            // gives startIndex 4 and endIndex 14.
            int endIndex = startIndex + (int)(visibilityRect.Height / elementHeight);

            // The slice keeps one row before and three after the visible range, so the example
            // yields rows 3 to 17; with zero rows both indices become 0.
            op.StartIndex = PgMath.Max(0, PgMath.Min(startIndex - 1, numElements - 1));
            op.EndIndex = PgMath.Min(PgMath.Max(startIndex, endIndex + 3), numElements);
            op.ElementHeight = elementHeight;

            return op;
        }

        public static unsafe ClippedListIterator GetClippedListIterator(this Gui gui, int numElements)
        {
            var iter = new ClippedListIterator();

            // Create a node for this list.
            iter.Container = gui.Node(Size.Expand(), Size.Fit);
            // ScopeToResetTo records the data scope active now so the iterator can return to it
            // after per-element scopes.
            iter.Internal = new()
            {
                Gui = gui,
                NumElements = numElements,
                ScopeToResetTo = gui.InternalData.DataScopeSystem.CurrentScope
            };

            // Specify a cleanup strategy to enfore cleanup of unused elements.
            iter.ScopeCleanupStrategy.Flags = ScopeCleanupFlags.TimeBounded;
            // Element scopes unused for one second are cleaned up, so data of rows that scroll
            // away is eventually released.
            iter.ScopeCleanupStrategy.CleanupAfterSecondsUnused = 1f;

            // Return 
            return iter;
        }

        public static unsafe TableLayouter GetTableLayouter(this Gui gui, long numRows, params ReadOnlySpan<Size> columnSizes)
        {
            // Copies the caller's sizes into scratch memory so the span need not outlive the call.
            var columns = gui.Storage.Scratch.PushArray<Size>(columnSizes);
            return gui.GetTableLayouter(numRows, columns);
        }
        public static unsafe TableLayouter GetTableLayouter(this Gui gui, long numRows, int numColumns)
        {
            // Assume all the column sizes are flex
            var columns = gui.Storage.Scratch.PushArray<Size>(numColumns);
            return gui.GetTableLayouter(numRows, columns);
        }

        /// <summary>
        /// Column widths for fit-content columns come from cell widths retained from the previous
        /// pass, since the current pass has not measured them yet.
        /// </summary>
        public static unsafe TableLayouter GetTableLayouter(this Gui gui, long numRows, View<Size> columnSizes)
        {
            // The data scope keys the retained width array, so every call for the same table must
            // use the same scope path and sizes.
            using var _ = gui.EnterDataScope("table layout");

            // The grid layouter finds exact widths, but must know the *previous* width before actual layout begins
            var t = new TableLayouter();
            t.Gui = gui;
            t.NumColumns = columnSizes.Count;
            t.NumRows = numRows;
            // Cells are stored row-major: with 3 columns, row 2 column 1 is at index 2 * 3 + 1 =
            // 7.
            t.RetainedCellContentWidth = gui.Storage.GetArray<float>(t.NumColumns * t.NumRows);
            t.ComputedWidthFromRetainedCellsContentWidth = gui.Storage.Scratch.PushArrayZeroed<float>(columnSizes.Count);
            t.ColumnSizes = columnSizes;

            // For all fit columns, find previously known widths
            for (int i = 0; i < columnSizes.Count; i++)
            {
                if (columnSizes[i].Type == SizeMode.FitContent)
                {
                    var width = 0.0f;
                    // A fit-content column gets the widest retained cell in it; other columns keep
                    // the zero from the zeroed scratch array.
                    for (long j = 0; j < numRows; j++)
                        width = PgMath.Max(width, t.RetainedCellContentWidth[(int)(j * t.NumColumns + i)]);
                    t.ComputedWidthFromRetainedCellsContentWidth[i] = width;
                }
            }

            return t;
        }
    }

    public static class VirtualCullExtensions
    {
        /// <summary>
        /// Culled content keeps its data scope and node, and when off-screen the node takes the
        /// last measured size, so layout around it stays stable without building the content.
        /// </summary>
        public static VirtualCullScope EnterVirtualCulledScopeNode(this Gui gui, string id, Size width, Size height, out bool isVisible)
        {
            // The scope is keyed by id, so each culled region needs an id that is unique within
            // its parent scope.
            var dataScope = gui.EnterDataScope((TagId)id, new ScopeCleanup() { Flags = ScopeCleanupFlags.None });
            var nodeScope = gui.Node(width, height).Enter();

            ref bool hasPreviousLayout = ref gui.Storage.GetBool(false);
            ref var lastSize = ref gui.Storage.GetStruct<Vector2>();
            // Until a non-zero size has been measured the node is treated as visible, so the first
            // passes always lay out the real content.
            isVisible = !hasPreviousLayout || gui.IsVisible(nodeScope.Node);
            if (isVisible)
            {
                lastSize = nodeScope.Node.Rect.Size;
                // A zero size is not stored as a valid layout, so a region that has not yet been
                // measured keeps being treated as visible.
                if (lastSize != default)
                    hasPreviousLayout = true;
            }
            else
                nodeScope.Node.Width((Size)lastSize.X).Height((Size)lastSize.Y);

            // The returned scope holds both the entered node and the data scope; the caller builds
            // content only when isVisible is true.
            return new VirtualCullScope() { Node = nodeScope, DataScope = dataScope };
        }
    }

    public static class OldControls
    {
        /// <summary>
        /// Static fields, so changing them affects every caller of these controls.
        /// </summary>
        public static PgColor MainColor = (PgColor)0x0A84FFFF;
        public static float ScrollBarWidth = 15;


        /// <summary>
        /// The scroll position is kept in storage under the current data scope, starting at 0.
        /// </summary>
        public static void ScrollY(this Gui gui) => gui.ScrollY(ref gui.Storage.GetFloat(0));
        public static void ScrollY(this Gui gui,
            PgColor handleBgColor,
            PgColor handleFgColor) => gui.ScrollY(ref gui.Storage.GetFloat(0), handleBgColor, handleFgColor);

        /// <summary>
        /// Default handle colors are a transparent track and a white thumb at 20% alpha.
        /// </summary>
        public static void ScrollY(this Gui gui, ref float scrollPos)
            => gui.ScrollY(ref scrollPos,
                    new PgColor(0, 0, 0, 0),
                    new PgColor(1, 1, 1, 0.2f)
                );
        /// <summary>
        /// scrollPos ranges from minus the scrollable distance to 0 and is applied as the content
        /// offset of the current node.
        /// </summary>
        public static unsafe void ScrollY(this Gui gui, ref float scrollPos,
            PgColor handleBgColor,
            PgColor handleFgColor)
        {
            var element = gui.CurrentNode;
            // An invisible node gets a degenerate clip rectangle and no scrollbar state is
            // updated.
            if (!gui.IsVisible(element))
            {
                gui.SetClipRect(new PgRect(-1, -1, -1, -1), true);
                return;
            }

            float scrollableDistance = element.ContentRect.Height - element.Rect.Height;
            float sx = element.ContentRect.Width - element.Rect.Width;
            // Clipping is enabled when content overflows on either axis, even if only
            // horizontally.
            if (scrollableDistance > 0.01f || sx > 0.01f)
                gui.SetClipRect(element.Rect, false);

            // Without vertical overflow nothing below runs, so no data scope or z-index is pushed.
            if (scrollableDistance <= 0.01f)
                return;

            using var scope = gui.EnterDataScope("scrollbar-y");

            var initialPos = scrollPos;

            // The scrollbar draws one z level above the node's content; the push is matched by the
            // pop at the end.
            gui.State.PushZIndex(gui.State.ZIndex + 1);

            // Scroll:
            if (InteractableElementUtils.GetInteractable(gui, element).OnScrollY(out var scrollDelta))
            {
                // Each wheel unit moves the content 60 units.
                scrollPos += scrollDelta * 60f;
                scrollPos = PgMath.Clamp(scrollPos, -scrollableDistance, 0);
            }

            var scrollbarBgRect = element.Rect.AlignRight(ScrollBarWidth);
            // Thumb height is the view fraction of the track: a 200-tall view over 800 of content
            // gives 50, never below twice ScrollBarWidth.
            var scrollbarFgRectHeight = PgMath.Max(element.Rect.Height * (element.Rect.Height / element.ContentRect.Height), ScrollBarWidth * 2);
            var scrollbarTravelDistance = element.Rect.Height - scrollbarFgRectHeight;
            // With 600 scrollable and scrollPos -300, scrollFraction is 0.5 and the thumb sits 75 down its
            // 150 travel.
            var scrollFraction = -scrollPos / scrollableDistance;
            var scrollbarFgRect = scrollbarBgRect.AlignTop(scrollbarFgRectHeight).AddPosition(0, scrollbarTravelDistance * scrollFraction);

            var scrollbarBgI = InteractableElementUtils.GetInteractable(gui, scrollbarBgRect);
            var scrollbarFgI = InteractableElementUtils.GetInteractable(gui, scrollbarFgRect);

            // Pressing on the track centres the thumb on the mouse: with thumb height 50 and the
            // mouse 100 below the track top, scrollFraction is (100 - 25) / 150 = 0.5.
            if (scrollbarBgI.OnAny(Interactions.PointerDown))
            {
                var h = scrollbarFgRectHeight * 0.5f;
                scrollFraction = (gui.Input.MousePosition.Y - (scrollbarBgRect.Top + h)) / (scrollbarBgRect.Height - h * 2);
                scrollPos = -scrollFraction * scrollableDistance;

                // Marks the thumb as pressed, hovered and held, so a press on the track can turn
                // straight into a drag of the thumb.
                scrollbarFgI.DataPtr->PresentFlags |= Interactions.PointerDown;
                scrollbarFgI.DataPtr->PresentFlags |= Interactions.Hover;
                scrollbarFgI.DataPtr->PresentFlags |= Interactions.Hold;
            }

            if (scrollbarFgI.OnHold(MouseButtons.Left) && gui.Input.MouseDelta.Y != 0.0f)
            {
                var delta = -gui.Input.MouseDelta.Y;
                // Mouse movement is scaled by content over view height, so dragging down 10 over a
                // 200 view of 800 content changes scrollPos by -40.
                scrollPos += delta / element.Rect.Height * element.ContentRect.Height;
            }

            // The final clamp also covers track clicks and drags that go past either end.
            scrollPos = PgMath.Clamp(scrollPos, -scrollableDistance, 0);
            // A changed position requests another pass so layout uses the new offset in the same
            // frame.
            if (scrollPos != initialPos)
                gui.RequestPass("Scroll Y position changed.");

            if (InteractableElementUtils.IgnorePropagation(
                    InteractableElementUtils.PassThroughPropagation(InteractableElementUtils.GetInteractable(gui, element.Rect))
                ).OnHover())
            {
                // Hovering anywhere over the scrolled node doubles the thumb's alpha.
                handleFgColor.A *= 2;
            }

            gui.DrawSdRect(
                    scrollbarBgRect, scrollbarFgRect.MinDimension * 0.5f - 2)
                    .SolidColor(handleBgColor);

            gui.DrawSdRect(scrollbarFgRect
                    .Padding(2, 2, 4, 4),
                    scrollbarFgRect.MinDimension * 0.5f - 2)
                    .SolidColor(handleFgColor);
            element.ContentOffsetY((Offset)scrollPos);

            gui.State.PopZIndex();
        }

        public static void ScrollX(this Gui gui)
            => gui.ScrollX(ref gui.Storage.GetFloat(0));
        /// <summary>
        /// Keeps the same range rule as ScrollY, with a 0.001 overflow threshold; the vertical
        /// wheel delta drives this horizontal position.
        /// </summary>
        public static void ScrollX(this Gui gui, ref float scrollPos)
        {
            var element = gui.CurrentNode;
            if (!gui.IsVisible(element))
            {
                gui.SetClipRect(new PgRect(-1, -1, -1, -1), true);
                return;
            }

            float scrollableDistance = element.ContentRect.Width - element.Rect.Width;
            if (scrollableDistance > 0.001)
                gui.SetClipRect(element.Rect, false);

            if (scrollableDistance <= 0.001)
                return;

            using var scope = gui.EnterDataScope("scrollbar-x");

            var interactable = InteractableElementUtils.GetInteractable(gui, element);

            // Draws 1000 z levels above the content, matched by the pop at the end.
            gui.State.PushZIndex(gui.State.ZIndex + 1000);
            if (interactable.OnScrollY(out var scrollDelta))
            {
                scrollPos += scrollDelta * 60f;
                scrollPos = PgMath.Clamp(scrollPos, -scrollableDistance, 0);
            }

            var scrollbarBgRect = element.Rect.AlignBottom(ScrollBarWidth);
            // Thumb width follows the same view-fraction rule as ScrollY, with the same minimum of
            // twice ScrollBarWidth.
            var scrollbarFgRectWidth = PgMath.Max(element.Rect.Width * (element.Rect.Width / element.ContentRect.Width), ScrollBarWidth * 2f);
            var scrollbarTravelDistance = element.Rect.Width - scrollbarFgRectWidth;
            var scrollFraction = -scrollPos / scrollableDistance;
            var scrollbarFgRect = scrollbarBgRect.AlignLeft(scrollbarFgRectWidth).AddPosition(scrollbarTravelDistance * scrollFraction, 0);

            var scrollbarBgI = InteractableElementUtils.GetInteractable(gui, scrollbarBgRect);
            var scrollbarFgI = InteractableElementUtils.GetInteractable(gui, scrollbarFgRect);

            // A press on the track centres the thumb on the mouse, but the thumb is not marked as
            // held.
            if (scrollbarBgI.OnAny(Interactions.PointerDown))
            {
                var h = scrollbarFgRectWidth * 0.5f;
                scrollFraction = (gui.Input.MousePosition.X - (scrollbarBgRect.Left + h)) / (scrollbarBgRect.Width - h * 2);
                scrollPos = -scrollFraction * scrollableDistance;
            }

            if (scrollbarFgI.OnHold(MouseButtons.Left))
            {
                var delta = -gui.Input.MouseDelta.X;
                scrollPos += delta / element.Rect.Width * element.ContentRect.Width;
            }

            // No pass is requested here when the position changes.
            scrollPos = PgMath.Clamp(scrollPos, -scrollableDistance, 0);

            gui.DrawSdRect(
                    scrollbarFgRect
                    .Padding(4, 0, 0, 4),
                    scrollbarFgRect.MinDimension * 0.5f - 2)
                    .SolidColor(new PgColor(1, 1, 1, 0.1f));
            element.ContentOffsetX((Offset)scrollPos);

            gui.State.PopZIndex();
        }

    }
}
