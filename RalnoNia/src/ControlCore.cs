/*
 * Immediate-mode control helpers for a Gui. Editable text runs a text editor only while its
 * interactable has focus, and it returns the edited string. Popups and scroll views wrap pointers
 * into gui storage, so their state lasts between calls. SetupScrollView reads its stored
 * ScrollViewData and turns space, wheel and drag input into a negative target offset. It then
 * clamps that offset, eases the current offset toward it, and sets the clip rect and translation
 * for content drawn after it. It also records the previous current scroll view as its parent and
 * makes itself current, so nested views can pass their scroll overshoot upward.
 */
using System;
using System.Globalization;
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Text;

namespace RalnoNia
{
    public static partial class ControlCore
    {
        /// <summary>
        /// Creates a fresh layout node and makes it focusable with the configured default focus
        /// interaction, then hands both to the full overload below.
        /// </summary>
        public static string DrawEditableText(this Gui gui, string text)
        {
            var node = gui.Node();
            var focusable = gui.GetInteractable(node).MakeFocusable(gui.Config.DefaultRequestFocusInteraction, FocusReason.Interact);
            return DrawEditableText(gui, text, node, focusable);
        }

        /// <summary>
        /// The caller must store the returned string, because it holds this frame's edits; while
        /// unfocused, the input string comes back unchanged. takeFocusInteractions picks which
        /// interaction on interactable gives it focus.
        /// </summary>
        public static string DrawEditableText(this Gui gui, string text, LayoutNode node, Interactable interactable, Interactions takeFocusInteractions = Interactions.PointerDown)
        {
            interactable.MakeFocusable(takeFocusInteractions, FocusReason.Interact);
            TextLayoutDataLayouted textData;

            // Only the focused control runs the editor; unfocused text just gets laid out and
            // drawn.
            if (interactable.HasFocus())
            {
                unsafe
                {
                    // The string is pinned because layout takes a raw char pointer, which is valid
                    // only inside this fixed block.
                    fixed (char* p = text)
                    {
                        textData = gui.PrepareTextLayouted(p, text.Length, text, gui.Node().SetParent(node));
                        var textEditor = gui.GetTextEditor(interactable, ref textData);
                        // Editing is multi-line unless line breaking is off and line feeds are
                        // inline at the same time.
                        textEditor.Multiline = gui.State.TextProperties.LineBreakMode != LineBreakMode.Never ||
                                               gui.State.TextProperties.LineFeedMode != LineFeedMode.Inline; // shorthand for !SingleLine

                        var editResult = textEditor.HandleTextEditing();
                        // The result may be a different string object from the one passed in.
                        text = textEditor.ApplyTextEditToString(editResult, text, out bool textChanged);
                        if (textChanged)
                        {
                            // A change requests another pass and rebuilds the layout from the new
                            // string, which needs its own pin because it is a different object.
                            gui.RequestPass("Editable text changed", true);
                            fixed (char* p2 = text)
                                gui.RebuildTextLayouted(ref textData, p2, text.Length, text);
                        }
                    }
                }
            }
            else
            {
                textData = gui.PrepareTextLayouted(text, gui.Node().SetParent(node));
            }

            // Both branches reach here with textData describing the string that is returned.
            gui.DrawText(ref textData);
            return text;
        }

        /// <summary>
        /// Writes through the popup go to the stored PopupData rather than to a copy.
        /// </summary>
        public unsafe static Popup GetPopup(this Gui gui)
        {
            var dataPtr = gui.Storage.GetTPtr<PopupData>();
            // A ScopeId of zero means unassigned, so only the first call takes a value from the
            // static counter and later calls keep it. Example: with NextScopeId at 5, ScopeId
            // becomes 5 and the counter moves to 6.
            if (dataPtr->ScopeId == 0) dataPtr->ScopeId = Popup.NextScopeId++;
            var popup = new Popup
            {
                Gui = gui,
                DataPtr = dataPtr,
            };
            return popup;
        }

        public static T ComputeNumberScrubDelta<T>(T currentValue, T deltaDragDist, T multiplier, T minStepSize)
        where T : unmanaged, System.Numerics.INumber<T>
        {
            // The step grows with the value's size but never falls below minStepSize, so dragging
            // still moves a value sitting at zero. Example: currentValue 250, drag 3, multiplier
            // 0.01 and minStepSize 1 give magnitude 250 and delta 7.5, which is trimmed to 7.
            return ComputeNumberScrubDelta(currentValue, deltaDragDist, multiplier, PgMath.Max(PgMath.Abs(currentValue), minStepSize), minStepSize);
        }

        /// <summary>
        /// The change a drag of deltaDragDist makes to a number whose size is magnitude: the drag
        /// times multiplier times magnitude, cut down to a whole number of minStepSize steps.
        /// </summary>
        public static T ComputeNumberScrubDelta<T>(T currentValue, T deltaDragDist, T multiplier, T magnitude, T minStepSize)
        where T : unmanaged, System.Numerics.INumber<T>
        {
            var delta = deltaDragDist * multiplier * magnitude;
            // The remainder keeps the sign of delta, so trimming goes toward zero either way: 7.3
            // with step 2 gives 6, and -7.3 gives -6. A step of zero or less returns the raw
            // delta.
            return minStepSize > T.Zero ? delta - delta % minStepSize : delta;
        }

        /// <summary>
        /// The content extent plus the computed Y begin and end padding; scroll views compare this
        /// against their own height.
        /// </summary>
        public static unsafe float GetContentHeightWithPadding(LayoutNode node)
        {
            return node.ContentRect.Height + node.DataPtr->Y.Computed.PaddingBegin + node.DataPtr->Y.Computed.PaddingEnd;
        }

        public static unsafe float GetContentWidthWithPadding(LayoutNode node)
        {
            return node.ContentRect.Width + node.DataPtr->X.Computed.PaddingBegin + node.DataPtr->X.Computed.PaddingEnd;
        }

        public struct ScrollBarArgs
        {
            public PgRect TrackRect;
            public PgRect HandleRect;
            public float Overflow;
            public float ScrollT;
        }

        /// <summary>
        /// Time for a gap that shrinks by a factor of e every 1/speed to fall to 0.001; gaps
        /// already at or under that count as reached. Example: gap 100 at speed 14 gives
        /// ln(100000)/14, about 0.82.
        /// </summary>
        internal static float ComputeTimeToReachTarget(float current, float target, float speed)
        {
            float distance = PgMath.Abs(current - target);
            const float threshold = 0.001f;
            if (distance <= threshold) return 0f;
            return PgMath.Log(distance / threshold) / speed;
        }

        /// <summary>
        /// Changes gui state that content drawn after this call picks up: the current scroll view,
        /// the clip rect and the translation by the current offset.
        /// </summary>
        public unsafe static ScrollView SetupScrollView(this Gui gui, LayoutNode container, Interactable interactable, ScrollViewArgs args)
        {
            // Same formula as ComputeTimeToReachTarget; it is used below to fade text baseline
            // snapping.
            float TimeToReachTarget(float current, float target, float speed)
            {
                float distance = PgMath.Abs(current - target);
                const float threshold = 0.001f;
                if (distance <= threshold) return 0f;
                return PgMath.Log(distance / threshold) / speed;
            }

            // Offsets, flags and the parent link live in storage between calls, and the ScrollView
            // handle only wraps the pointer.
            var dataPtr = gui.Storage.GetTPtr<ScrollViewData>();
            var scrollView = new ScrollView
            {
                DataPtr = dataPtr,
            };

            var containerContent = container.SetComputeShallowContentRect();
            // The old current scroll view is saved as parent before this one replaces it; child
            // propagation later uses that link to find the enclosing view.
            dataPtr->Parent = gui.State.CurrentScrollView.DataPtr;
            dataPtr->Args = args;
            dataPtr->ContainerNode = containerContent;

            gui.State.CurrentScrollView = scrollView; // set as current scroll view for children
            gui.State.DirtySnapshotFlags |= GuiState.StateProp.ScrollView;

            // The 0.01 margin stops float rounding in layout from making content that just fits
            // count as scrollable.
            bool canScrollY = GetContentHeightWithPadding(containerContent) - 0.01f > containerContent.Rect.Height;
            bool canScrollX = GetContentWidthWithPadding(containerContent) - 0.01f > containerContent.Rect.Width;

            // Offsets are negative: scrolling down moves the target from 0 toward
            // -maxScrollAmount. Example: padded content 500 high in a view 200 high gives 300, so
            // Y ranges from -300 to 0.
            Vector2 maxScrollAmount = new Vector2(canScrollX ? GetContentWidthWithPadding(containerContent) - containerContent.Rect.Width : 0f, canScrollY ? GetContentHeightWithPadding(containerContent) - containerContent.Rect.Height : 0f);

            // updates

            if ((dataPtr->Flags).HasFlag(ScrollViewStateFlags.StickToEndY) && canScrollY) // maintain 'stick to end' behavior
                dataPtr->TargetScrollPosition.Y = -(GetContentHeightWithPadding(containerContent) - containerContent.Rect.Height);
            // Each active stick-to-end flag resets its target to the far end on every call, so
            // growing content keeps its end in view; this runs before input, so scrolling this
            // frame can still clear the flag.
            if ((dataPtr->Flags).HasFlag(ScrollViewStateFlags.StickToEndX) && canScrollX)
                dataPtr->TargetScrollPosition.X = -(GetContentWidthWithPadding(containerContent) - containerContent.Rect.Width);

            // An axis gets a bar only when args enables it and its content overflows; input and
            // clamping below act only on axes that have a bar.
            bool hasVerticalScrollBar = (args.Flags).HasFlag(ScrollViewFlags.Vertical) && canScrollY;
            bool hasHorizontalScrollBar = (args.Flags).HasFlag(ScrollViewFlags.Horizontal) && canScrollX;

            // space key, wheel and drag input

            if (hasVerticalScrollBar && !gui.State.TextInputActive &&
                (interactable.OnHover() | interactable.OnChildAny(Interactions.Hover | Interactions.HasFocus)) &&
                interactable.OnKeyDownWithRepeat(Key.Space)) // make space key a way to scroll hovered scroll views
            {
                // Shift plus space pages up by one view height, and space alone pages down; the
                // result is rounded to whole units.
                if (gui.Input.OnKeyHold(Key.LeftShift) || gui.Input.OnKeyHold(Key.RightShift))
                {
                    scrollView.TargetScrollPosition.Y += containerContent.Rect.Height;
                }
                else
                {
                    scrollView.TargetScrollPosition.Y -= containerContent.Rect.Height;
                }
                scrollView.TargetScrollPosition.Y = PgMath.Round(scrollView.TargetScrollPosition.Y);
                scrollView.DataPtr->LastScrollSource = ScrollSource.SpaceKey;
                gui.RequestPass("Scroll view scrolled to end on space key", false);
            }

            if ((hasVerticalScrollBar || hasHorizontalScrollBar) && interactable.OnScrollXY(out Vector2 scrollDelta)) // handle scroll input
            {
                bool changedScroll = false;
                // With shift held, vertical wheel movement is moved onto X when a horizontal bar
                // exists.
                if ((gui.Input.OnKeyHold(Key.LeftShift) || gui.Input.OnKeyHold(Key.RightShift)) && hasHorizontalScrollBar && scrollDelta.Y != 0) // shift + scroll = horizontal scroll
                {
                    scrollDelta.X += scrollDelta.Y;
                    scrollDelta.Y = 0f;
                }

                if (hasVerticalScrollBar && scrollDelta.Y != 0)
                {
                    // Each wheel unit moves 60 units. A positive delta heads toward the top and
                    // drops stick-to-end; with AutoStickToEnd, a negative one that lands within 1
                    // unit of the end sets it.
                    scrollView.TargetScrollPosition.Y += scrollDelta.Y * 60f;
                    scrollView.TargetScrollPosition.Y = PgMath.Round(scrollView.TargetScrollPosition.Y);
                    changedScroll = true;
                    if (scrollDelta.Y > 0f)
                    {
                        dataPtr->Flags &= ~ScrollViewStateFlags.StickToEndY; // remove stick to end flag if scrolling up
                    }
                    else if ((args.Flags).HasFlag(ScrollViewFlags.AutoStickToEnd) && dataPtr->TargetScrollPosition.Y <= -maxScrollAmount.Y + 1f)
                    {
                        dataPtr->Flags |= ScrollViewStateFlags.StickToEndY; // add stick to end flag if scrolling down
                    }
                }
                if (hasHorizontalScrollBar)
                {
                    if (scrollDelta.X != 0)
                    {
                        scrollView.TargetScrollPosition.X += scrollDelta.X * 60f;
                        scrollView.TargetScrollPosition.X = PgMath.Round(scrollView.TargetScrollPosition.X);
                        changedScroll = true;
                        if (scrollDelta.X > 0f)
                        {
                            dataPtr->Flags &= ~ScrollViewStateFlags.StickToEndX;
                        }
                        else if ((args.Flags).HasFlag(ScrollViewFlags.AutoStickToEnd) && dataPtr->TargetScrollPosition.X <= -maxScrollAmount.X + 1f)
                        {
                            dataPtr->Flags |= ScrollViewStateFlags.StickToEndX;
                        }
                    }
                    // Without a vertical bar, plain vertical wheel input scrolls horizontally,
                    // under the same sticking rules.
                    if (!hasVerticalScrollBar && scrollDelta.Y != 0) // if no vertical scroll bar, use vertical scroll to scroll horizontally
                    {
                        scrollView.TargetScrollPosition.X += scrollDelta.Y * 60f;
                        scrollView.TargetScrollPosition.X = PgMath.Round(scrollView.TargetScrollPosition.X);
                        changedScroll = true;
                        if (scrollDelta.Y > 0f)
                        {
                            dataPtr->Flags &= ~ScrollViewStateFlags.StickToEndX;
                        }
                        else if ((args.Flags).HasFlag(ScrollViewFlags.AutoStickToEnd) && dataPtr->TargetScrollPosition.X <= -maxScrollAmount.X + 1f)
                        {
                            dataPtr->Flags |= ScrollViewStateFlags.StickToEndX;
                        }
                    }
                }
                if (changedScroll)
                {
                    dataPtr->LastScrollSource = ScrollSource.WheelScroll;
                }

                // This runs before the clamp further down, so the target can still lie outside its
                // range, and the overshoot goes to the parent. Example: with maxScrollAmount.Y at
                // 200, a target of -230 moves the parent's target down by 30, and a target of 40
                // moves it up by 40.
                if ((args.Flags).HasFlag(ScrollViewFlags.PropagateScrollThroughParents) && scrollView.TryGetParent(out var parentScrollView))
                {
                    if (-dataPtr->TargetScrollPosition.Y < 0f) // scroll parent up if child top
                    {
                        parentScrollView.DataPtr->Flags &= ~ScrollViewStateFlags.StickToEndY; // remove stick to end flag if scrolling up
                        parentScrollView.DataPtr->TargetScrollPosition.Y -= (-dataPtr->TargetScrollPosition.Y);
                        parentScrollView.DataPtr->LastScrollSource = ScrollSource.ChildScrollPropagation;
                    }
                    else if (-dataPtr->TargetScrollPosition.Y > maxScrollAmount.Y) // scroll parent down if child bottom
                    {
                        parentScrollView.DataPtr->Flags &= ~ScrollViewStateFlags.StickToEndY;
                        parentScrollView.DataPtr->TargetScrollPosition.Y -= ((-dataPtr->TargetScrollPosition.Y) - maxScrollAmount.Y);
                        parentScrollView.DataPtr->LastScrollSource = ScrollSource.ChildScrollPropagation;
                    }
                }

                gui.RequestPass("Scroll view scrolled", false);
            }

            // Dragging needs only the PointerDrag flag to start, but each axis moves only when it
            // has a bar. Pointer movement is added straight to the target, so the content follows
            // the pointer.
            if ((args.Flags).HasFlag(ScrollViewFlags.PointerDrag) && interactable.OnDrag(MouseButtons.Left)) // handle dragging content to scroll
            {
                bool changedScroll = false;
                if (hasVerticalScrollBar && gui.Input.MouseDelta.Y != 0f)
                {
                    dataPtr->TargetScrollPosition.Y += gui.Input.MouseDelta.Y;
                    dataPtr->TargetScrollPosition.Y = PgMath.Round(dataPtr->TargetScrollPosition.Y);
                    changedScroll = true;
                    if (gui.Input.MouseDelta.Y > 0f)
                    {
                        dataPtr->Flags &= ~ScrollViewStateFlags.StickToEndY;
                    }
                    else if ((args.Flags).HasFlag(ScrollViewFlags.AutoStickToEnd) && dataPtr->TargetScrollPosition.Y <= -maxScrollAmount.Y + 1f)
                    {
                        dataPtr->Flags |= ScrollViewStateFlags.StickToEndY;
                    }
                }
                if (hasHorizontalScrollBar && gui.Input.MouseDelta.X != 0f)
                {
                    dataPtr->TargetScrollPosition.X += gui.Input.MouseDelta.X;
                    dataPtr->TargetScrollPosition.X = PgMath.Round(dataPtr->TargetScrollPosition.X);
                    changedScroll = true;
                    if (gui.Input.MouseDelta.X > 0f)
                    {
                        dataPtr->Flags &= ~ScrollViewStateFlags.StickToEndX;
                    }
                    else if ((args.Flags).HasFlag(ScrollViewFlags.AutoStickToEnd) && dataPtr->TargetScrollPosition.X <= -maxScrollAmount.X + 1f)
                    {
                        dataPtr->Flags |= ScrollViewStateFlags.StickToEndX;
                    }
                }
                if (changedScroll)
                {
                    dataPtr->LastScrollSource = ScrollSource.PointerDrag;
                }
                gui.RequestPass("Scroll view dragged", false);
            }

            // clamp scroll positions

            dataPtr->TargetScrollPosition = Vector2.Clamp(dataPtr->TargetScrollPosition, new Vector2(hasHorizontalScrollBar ? -maxScrollAmount.X : 0f, hasVerticalScrollBar ? -maxScrollAmount.Y : 0f), Vector2.Zero);


            // smooth scrolling

            if (args.SmoothScrollSpeed > 0f && (args.SmoothScrollFor & dataPtr->LastScrollSource) != 0)
            {
                // The comparison below uses only the vertical offsets. Snapping is faded in only
                // when under 0.5 of estimated time remains, rising toward full as the gap closes.
                // Example: scrollT 0.1 becomes 0.2 and sets snapping to 0.8.
                if (gui.State.TextFontHintingConfig.SnapBaselineT > 0f)
                {
                    // glyphs snap back when scrolling stops, cause the text to shift when scrolling
                    // try to ignore the snap if the scroll is not completed (so its barely visible)
                    float scrollT = TimeToReachTarget(dataPtr->CurrentScrollPosition.Y, dataPtr->TargetScrollPosition.Y, args.SmoothScrollSpeed);
                    if (scrollT < 0.5f && scrollT > 0f)
                    {
                        scrollT /= 0.5f;
                        gui.SetSnapTextBaseline(1f - scrollT);
                    }
                }
                // The target was just clamped to -maxScrollAmount..0 on axes with a bar and to 0
                // on other axes, so easing never heads past the content.
                gui.SmoothLerp(ref dataPtr->CurrentScrollPosition, dataPtr->TargetScrollPosition, args.SmoothScrollSpeed);
            }
            else
            {
                // With no smoothing for the last source, the offset jumps to the target; with
                // default args this happens for pointer drags, which SmoothScrollFor leaves out.
                dataPtr->CurrentScrollPosition = dataPtr->TargetScrollPosition;
            }

            // Clipping is set only when content overflows, but the translation is applied on every
            // call, even when it is zero.
            if (canScrollX || canScrollY)
            {
                gui.SetClipRect(containerContent.Rect);
            }
            gui.SetTranslation(dataPtr->CurrentScrollPosition);

            return scrollView;
        }

        public static class Internal
        {
            /// <summary>
            /// Accepts an optional '#' and whitespace around the digits; more than eight hex digits
            /// overflow uint and fail. Example: '#FF8000' leaves six digits, which parse to
            /// 0xFF8000 and become 0xFF8000FF with full alpha, while 'FF800080' keeps its own
            /// alpha.
            /// </summary>
            public static bool TryParseHexColor(StringView text, bool showAlpha, out PgColor color)
            {
                color = default;

                if (text.IsEmpty) return false;

                ReadOnlySpan<char> span = StringViewToSpan(text);

                // Check for optional '#' prefix
                if (span.Length > 0 && span[0] == '#')
                    span = span.Slice(1);

                if (span.Length == 0)
                    return false;

                // Try to parse hex value as uint
                if (!uint.TryParse(span, NumberStyles.HexNumber | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out uint hexValue))
                    return false;

                // Expand compact forms: RRGGBB -> RRGGBBFF
                if (span.Length <= 6)
                {
                    hexValue = (hexValue << 8) | 0xFFu;
                }

                color = PgColor.FromRGBAHex(hexValue);
                return true;
            }

            static ReadOnlySpan<char> StringViewToSpan(StringView view)
            {
                // UTF-16 views are read in place as chars, with the byte count halved, so the span
                // stays valid only as long as the view's memory; UTF-8 views are converted to a
                // new string.
                if (view.Encoding == TextEncoding.Utf16)
                {
                    unsafe
                    {
                        return new ReadOnlySpan<char>((void*)view.Bytes.Ptr, (int)(view.Bytes.Count / 2));
                    }
                }
                else // utf8
                {
                    return view.ToString().AsSpan();
                }
            }
        }
    }
}
