/*
 * Manages the editor area as a binary tree of SplitItems whose leaves hold tab panels and whose
 * inner nodes hold resizable splits. Draw walks the tree each frame, records each item's rect,
 * tracks focus and applies split requests from the panels. Tab drags start after the frame, are
 * updated by UpdateTabDrag, drawn by DrawTabDragOverlay and applied on release. Structural edits
 * go through SplitWith, LastTabClosed and ReplaceChild, which keep the Parent and Leaf links in
 * step and set Dirty; PollChanges folds Dirty, panel state flags and settled resizes into one
 * flag. Directional focus moves use the rects recorded during the last draw.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Client.Ui.Shared;
using RalnoNia;
using System.Numerics;

namespace IXDATOR.Client.Ui.Chrome
{
	/// <summary>
	/// Exactly one of TabPanel or Split is expected to be set, and the code branches on TabPanel
	/// being null.
	/// </summary>
	internal class SplitItem
	{
		private static int _nextId;

		/// <summary>
		/// Taken from a static counter, so each item in the process gets its own value;
		/// DrawSplitItem uses it as the leaf's data scope and passes it to TabPanel.Draw.
		/// </summary>
		public readonly int Id = ++_nextId;

		public TabPanel? TabPanel;
		public Split? Split;

		/// <summary>
		/// Null for the root; set by ForSplit and ReplaceChild.
		/// </summary>
		public SplitItem? Parent;

		/// <summary>
		/// Written by DrawSplitItem, so it reflects the last frame drawn.
		/// </summary>
		public PgRect Rect;

		public static SplitItem ForTabPanel(TabPanel tabPanel)
		{
			var splitItem = new SplitItem { TabPanel = tabPanel };
			// This back link lets LastTabClosed and SplitWith find the panel's place in the tree.
			tabPanel.Leaf = splitItem;
			return splitItem;
		}

		public static SplitItem ForSplit(Split split)
		{
			var splitItem = new SplitItem { Split = split };
			// The new item's own Parent is left for ReplaceChild to set.
			split.First.Parent = splitItem;
			split.Second.Parent = splitItem;
			return splitItem;
		}
	}

	// Two split items side by side along the axis; the ratio last seen and the one last saved
	// tell a finished resize from one still moving.
	internal class Split
	{
		public required SplitItem First;
		public required SplitItem Second;
		public Axis Axis;
		public ResizableSplitState SplitState;
		/// <summary>
		/// SavedRatio is updated when UiStateFile captures the layout; PreviousRatio holds the
		/// ratio seen at the previous PollChanges.
		/// </summary>
		public float SavedRatio;
		public float PreviousRatio;
	}

	internal enum FocusDirection
	{
		Left,
		Right,
		Up,
		Down,
	}

	internal sealed class TabDrag
	{
		public required TabContent Tab;
		public required TabPanel OriginPanel;
		public required int OriginIndex;
		public required Vector2 GrabOffset;
		/// <summary>
		/// The panel whose tab bar the pointer is over; null while the tab floats free.
		/// </summary>
		public TabPanel? AttachedPanel;
		public int InsertIndex;
		/// <summary>
		/// UpdateTabDrag clears this on every held frame; if it is set at release, the tab goes to
		/// DropZone of this panel instead of to AttachedPanel.
		/// </summary>
		public TabPanel? DropPanel;
		public TabPanel.DropZone DropZone;
	}

	internal sealed class Workspace
	{
		public const float DefaultSplitRatio = 0.5f;

		private const Interactions ActivateTabPanelInteractions = Interactions.PointerDown;

		private readonly ClientState _clientState;

		public SplitItem Root;

		public TabPanel Focused;

		/// <summary>
		/// Persists across directional moves so that a chain of moves keeps to one line when it
		/// can.
		/// </summary>
		private Vector2 _focusAnchor;

		public TabDrag? TabDrag;

		/// <summary>
		/// Set by structural edits and cleared when PollChanges reads it.
		/// </summary>
		public bool Dirty;

		public Workspace(ClientState clientState, SplitItem root)
		{
			_clientState = clientState;
			Root = root;
			Focused = FirstTabPanel(root);
		}

		public bool PollChanges()
		{
			var result = PollChanges(Root) | Dirty;
			Dirty = false;
			return result;
		}

		private static bool PollChanges(SplitItem splitItem)
		{
			if (splitItem.TabPanel != null)
			{
				var stateChanged = splitItem.TabPanel.StateChanged;
				splitItem.TabPanel.StateChanged = false;
				return stateChanged;
			}

			var ratio = splitItem.Split!.SplitState.Ratio;
			// A resize counts once the ratio has held still for two polls and differs from the
			// saved one. Example: saved 0.5 and dragged to 0.6: the first poll seeing 0.6
			// (previous 0.5) gives false, the next (previous 0.6) gives true, and it keeps giving
			// true until SavedRatio is updated.
			var ratioJustChanged = ratio == splitItem.Split.PreviousRatio && ratio != splitItem.Split.SavedRatio;
			splitItem.Split.PreviousRatio = ratio;

			// The non-short-circuit | polls every panel and split, so all flags are cleared and
			// all PreviousRatio values advance even when an earlier branch already reported a
			// change.
			return PollChanges(splitItem.Split.First) | PollChanges(splitItem.Split.Second) | ratioJustChanged;
		}

		public void RemoveEmptyTabPanels()
		{
			// Searches again from the root after each removal, since LastTabClosed reshapes the
			// tree.
			while (FindTabPanel(Root, x => x.TabCount == 0) is { } deadTabPanel)
			{
				LastTabClosed(deadTabPanel);
			}
		}

		public void Draw(Gui gui, bool hasFocus)
		{
			DrawSplitItem(gui, Root, hasFocus);
		}

		private void DrawSplitItem(Gui gui, SplitItem splitItem, bool hasFocus)
		{
			using var drawSplitItemScope = gui.Node().FlowX().Width(Size.Expand()).Height(Size.Expand()).Enter();

			// FindNeighbour uses this rect in later frames to pick directional focus targets.
			splitItem.Rect = gui.CurrentNode.Rect;

			if (splitItem.TabPanel == null)
			{
				// Each side keeps at least 100 units, and the state is passed by ref so that
				// dragging the handle updates the Split's ratio.
				var split = ResizableSplit.Create(gui, splitItem.Split!.Axis, ref splitItem.Split.SplitState, true, new ResizableSplitOptions
				{
					HandleWidth = 10,
					MinPrimaryWidth = 100,
					MinSecondaryWidth = 100,
					ControlledSide = ResizableSplitSide.Primary,
					HandleColor = PgColor.TransparentWhite,
					HandleHoverColor = Colors.Gray12,
				});

				using (split.Primary.Enter())
				{
					DrawSplitItem(gui, splitItem.Split.First, hasFocus);
				}

				if (split.ShouldDrawHandle)
				{
					split.DrawHandle(gui, ref splitItem.Split.SplitState);
				}

				using (split.Secondary.Enter())
				{
					DrawSplitItem(gui, splitItem.Split.Second, hasFocus);
				}

				return;
			}

			var tabPanel = splitItem.TabPanel;
			using (gui.EnterDataScope(splitItem.Id))
			{
				var interactable = gui.CurrentNode.GetInteractable().PassThroughPropagation();
				// A pointer down on the panel or on any of its children focuses the panel.
				if (interactable.OnPointerDown() || interactable.OnChildAny(ActivateTabPanelInteractions))
				{
					Focused = tabPanel;
				}
			}

			// Unfocused panels are drawn with a slight grey blend.
			if (tabPanel != Focused)
			{
				gui.SetBlendColor(new PgColor(0.98f, 0.98f, 0.98f, 1f));
			}
			// A panel is told it has focus only when it is the focused one and the workspace
			// itself has focus.
			var result = tabPanel.Draw(gui, splitItem.Id, TabDrag, hasFocus && tabPanel == Focused);
			if (result.Split is { } axis)
			{
				// The split is applied at once and the new panel takes focus.
				Split(tabPanel, axis);
			}

			if (result.DragTab is { } dragTab)
			{
				var grabOffset = result.DragGrabOffset;
				// Deferred to after the frame; BeginTabDrag then checks again that the tab is
				// still in the panel.
				_clientState.ManagedGui.RunAfterFrame(() => BeginTabDrag(tabPanel, dragTab, grabOffset));
			}
		}

		private void BeginTabDrag(TabPanel tabPanel, TabContent tab, Vector2 grabOffset)
		{
			var index = tabPanel.IndexOfTab(tab);
			// A drag request while one is already active, or for a tab no longer in this panel, is
			// ignored.
			if (TabDrag != null || index < 0)
			{
				return;
			}

			TabDrag = new TabDrag
			{
				Tab = tab,
				OriginPanel = tabPanel,
				OriginIndex = index,
				GrabOffset = grabOffset,
				AttachedPanel = tabPanel,
			};
		}

		public void UpdateTabDrag(Gui gui)
		{
			var drag = TabDrag;
			if (drag == null)
			{
				return;
			}

			// Releasing the left button ends the drag and applies it.
			if (!gui.Input.OnMouseHold(MouseButtons.Left))
			{
				EndTabDrag(drag);
				return;
			}

			drag.DropPanel = null;
			var mouse = gui.Input.MousePosition;
			// Hit-tests the tab bar rows; null means the pointer is over no tab bar.
			var target = FindTabPanel(Root, x => x.TabBarRowRect.Contains(mouse));
			// Nothing changes while the pointer stays over the same bar, or stays off all bars.
			if (target == drag.AttachedPanel)
			{
				return;
			}

			drag.AttachedPanel = target;
			if (target != null && target != drag.OriginPanel)
			{
				// The insert index is computed only for other panels; returning to the origin
				// panel leaves it as it was.
				drag.InsertIndex = target.InsertIndexAt(mouse.X);
			}
		}

		private void EndTabDrag(TabDrag drag)
		{
			TabDrag = null;

			// A drop zone takes precedence over the tab bar the tab is attached to.
			if (drag.DropPanel is { } dropPanel)
			{
				drag.OriginPanel.DetachTab(drag.Tab);
				if (drag.DropZone == TabPanel.DropZone.Center)
				{
					dropPanel.AttachTab(drag.Tab, dropPanel.TabCount);
					Focused = dropPanel;
				}
				else
				{
					// Left and right drops split along X, top and bottom along Y, and Left or Top
					// put the new panel first. Example: a Right drop on panel P gives Split(P,
					// new) with the two side by side.
					var axis = drag.DropZone is TabPanel.DropZone.Left or TabPanel.DropZone.Right ? Axis.X : Axis.Y;
					var newPanelFirst = drag.DropZone is TabPanel.DropZone.Left or TabPanel.DropZone.Top;
					SplitWith(dropPanel, new TabPanel(_clientState, drag.Tab), axis, newPanelFirst);
				}

				return;
			}

			if (drag.AttachedPanel == drag.OriginPanel)
			{
				// Dropped back on its own panel: nothing moves and the tab keeps whatever selection it had.
				return;
			}

			drag.OriginPanel.DetachTab(drag.Tab);
			// Released away from every tab bar, the tab goes back to its original index,
			// cancelling the move; over another panel's bar it is inserted at InsertIndex and that
			// panel gets focus.
			if (drag.AttachedPanel == null)
			{
				drag.OriginPanel.AttachTab(drag.Tab, drag.OriginIndex);
			}
			else
			{
				drag.AttachedPanel.AttachTab(drag.Tab, drag.InsertIndex);
				Focused = drag.AttachedPanel;
			}
		}

		public void DrawTabDragOverlay(Gui gui)
		{
			var drag = TabDrag;
			if (drag == null)
			{
				return;
			}

			// While a drag is active, a full-size node just under the menu layer swallows input to
			// everything beneath it.
			using (gui.EnterDataAndStateScope("tab drag input blocker", gui.State.BaseState))
			{
				gui.SetZIndex(ZIndexes.Menu - 2);

				using (gui.Node().Width(Size.Expand()).Height(Size.Expand()).PositionRelativeToRoot().Enter())
				{
					gui.CurrentNode.GetInteractable().PreventInputPropagation();
				}
			}

			// While a panel is attached the drag is a shuffle rather than a tear-off: the tab stays in its
			// strip and the strip stretching with it is the whole feedback.
			if (drag.AttachedPanel != null)
			{
				return;
			}

			using (gui.EnterDataAndStateScope("detached tab", gui.State.BaseState))
			{
				gui.SetZIndex(ZIndexes.Menu);

				// Drawn at the pointer minus the grab offset, so the tab stays under the cursor at
				// the spot where it was grabbed.
				using var _ = gui.Node().Height(30).PaddingLeft(10).PaddingRight(3).FlowX().Gap(10).ContentAlignY(0.5f).PositionRelativeToRoot().SelfOffset(gui.Input.MousePosition - drag.GrabOffset).Enter();

				TabPanel.DrawFloatingTabBackground(gui);
				TabPanel.DrawTabLabel(gui, drag.Tab.Panel, true);

				using (gui.Node(20, 20).Enter())
				{
					Icons.DrawCross(gui, gui.CurrentNode.Rect.Center, 8, 0.5f, gui.State.TextColor);
				}
			}
		}

		/// <summary>
		/// Depth-first, visiting First before Second, and returns the first panel that matches, or
		/// null.
		/// </summary>
		public static TabPanel? FindTabPanel(SplitItem splitItem, Func<TabPanel, bool> predicate)
		{
			if (splitItem.TabPanel != null)
			{
				return predicate(splitItem.TabPanel) ? splitItem.TabPanel : null;
			}

			return FindTabPanel(splitItem.Split!.First, predicate) ?? FindTabPanel(splitItem.Split.Second, predicate);
		}

		public static TabPanel FirstTabPanel(SplitItem splitItem)
		{
			// Follows First links down, giving the first leaf in the order FindTabPanel visits.
			return splitItem.TabPanel ?? FirstTabPanel(splitItem.Split!.First);
		}

		private void ReplaceChild(SplitItem? parent, SplitItem child, SplitItem replacement)
		{
			// A null parent means child was the root, so the replacement becomes the new root.
			replacement.Parent = parent;
			if (parent == null)
			{
				Root = replacement;
			}
			else if (parent.Split!.First == child)
			{
				parent.Split.First = replacement;
			}
			else
			{
				parent.Split.Second = replacement;
			}
		}

		private void LastTabClosed(TabPanel tabPanel)
		{
			var splitItem = tabPanel.Leaf!;
			// The root panel is never removed; it gets a new-tab page instead.
			if (splitItem.Parent == null)
			{
				tabPanel.OpenPanelInNewTab(new NewTabPanel(), switchToTab: true);
				return;
			}

			var parent = splitItem.Parent!;
			// Example: with Root = Split(A, Split(B, C)), closing A lets Split(B, C) take the
			// root's place, and B adopts A's closed tabs.
			var sibling = parent.Split!.First == splitItem ? parent.Split.Second : parent.Split.First;

			FirstTabPanel(sibling).AdoptClosedTabs(tabPanel);

			ReplaceChild(parent.Parent, parent, sibling);
			if (Focused == tabPanel)
			{
				// Focus moves only if the removed panel had it.
				Focused = FirstTabPanel(sibling);
			}

			Dirty = true;
		}

		public void Split(TabPanel tabPanel, Axis axis)
		{
			SplitWith(tabPanel, new TabPanel(_clientState, [new NewTabPanel()]), axis, newPanelFirst: false);
		}

		private void SplitWith(TabPanel tabPanel, TabPanel newTabPanel, Axis axis, bool newPanelFirst)
		{
			var splitItem = tabPanel.Leaf!;
			var parent = splitItem.Parent;
			var newSplitItem = SplitItem.ForTabPanel(newTabPanel);
			// The old leaf and the new panel become the two halves of a fresh split, which takes
			// the leaf's place in its parent.
			var newParent = SplitItem.ForSplit(new Split
			{
				First = newPanelFirst ? newSplitItem : splitItem,
				Second = newPanelFirst ? splitItem : newSplitItem,
				Axis = axis,
				SplitState = new ResizableSplitState(DefaultSplitRatio, true),
				SavedRatio = DefaultSplitRatio,
				PreviousRatio = DefaultSplitRatio,
			});

			ReplaceChild(parent, splitItem, newParent);
			Focused = newTabPanel;
			// Dirty reports the new structure, and the three equal ratios keep PollChanges from
			// also treating the split as a resize.
			Dirty = true;
		}

		public void FocusTabPanelInDirection(FocusDirection direction)
		{
			var source = Focused.Leaf!;

			// Keep the anchor within the focused panel so repeated moves stay on the same line.
			if (direction is FocusDirection.Left or FocusDirection.Right)
			{
				// Example: when moving right from a panel spanning y 0 to 300 while the anchor
				// sits at y 500 from an earlier move, the anchor resets to y 150.
				if (_focusAnchor.Y < source.Rect.Top || _focusAnchor.Y > source.Rect.Bottom)
				{
					_focusAnchor.Y = source.Rect.Center.Y;
				}
			}
			else if (_focusAnchor.X < source.Rect.Left || _focusAnchor.X > source.Rect.Right)
			{
				_focusAnchor.X = source.Rect.Center.X;
			}

			SplitItem? best = null;
			var bestGap = 0f;
			var bestOffset = 0f;
			// best stays null when no panel lies in that direction, and focus is then left
			// unchanged.
			FindNeighbour(Root, source, direction, _focusAnchor, ref best, ref bestGap, ref bestOffset);

			if (best?.TabPanel != null)
			{
				Focused = best.TabPanel;
			}
		}

		private static void FindNeighbour(SplitItem splitItem, SplitItem source, FocusDirection direction, Vector2 anchor, ref SplitItem? best, ref float bestGap, ref float bestOffset)
		{
			// Neighbouring rects may overlap slightly, so a small negative gap still counts as adjacent.
			const float epsilon = 0.5f;
			const float maxOverlap = 1f;

			// Every leaf is checked; inner nodes only recurse.
			if (splitItem.TabPanel == null)
			{
				FindNeighbour(splitItem.Split!.First, source, direction, anchor, ref best, ref bestGap, ref bestOffset);
				FindNeighbour(splitItem.Split.Second, source, direction, anchor, ref best, ref bestGap, ref bestOffset);
				return;
			}

			if (splitItem == source)
			{
				return;
			}

			var fromRect = source.Rect;
			var toRect = splitItem.Rect;

			float gap;
			float overlap;
			float offset;
			switch (direction)
			{
				case FocusDirection.Left:
					// gap is the distance across the edge being crossed, overlap is the span the
					// two rects share on the other axis, and offset is how far the anchor falls
					// outside the candidate's span.
					gap = fromRect.Left - toRect.Right;
					overlap = MathF.Min(fromRect.Bottom, toRect.Bottom) - MathF.Max(fromRect.Top, toRect.Top);
					offset = DistanceToSpan(anchor.Y, toRect.Top, toRect.Bottom);
					break;
				case FocusDirection.Right:
					gap = toRect.Left - fromRect.Right;
					overlap = MathF.Min(fromRect.Bottom, toRect.Bottom) - MathF.Max(fromRect.Top, toRect.Top);
					offset = DistanceToSpan(anchor.Y, toRect.Top, toRect.Bottom);
					break;
				case FocusDirection.Up:
					gap = fromRect.Top - toRect.Bottom;
					overlap = MathF.Min(fromRect.Right, toRect.Right) - MathF.Max(fromRect.Left, toRect.Left);
					offset = DistanceToSpan(anchor.X, toRect.Left, toRect.Right);
					break;
				default:
					gap = toRect.Top - fromRect.Bottom;
					overlap = MathF.Min(fromRect.Right, toRect.Right) - MathF.Max(fromRect.Left, toRect.Left);
					offset = DistanceToSpan(anchor.X, toRect.Left, toRect.Right);
					break;
			}

			// Candidates on the wrong side, or sharing no span with the source, are skipped.
			if (gap < -maxOverlap || overlap <= 0)
			{
				return;
			}

			// Prefer a panel next to the edge being crossed; among those, the one closest to the anchor.
			if (best == null || gap < bestGap - epsilon || (gap < bestGap + epsilon && offset < bestOffset))
			{
				// Example: moving right from x 0 to 400, panels starting at x 400 and x 800 give
				// gaps 0 and 400, so the first wins; two candidates at gap 0 are decided by their
				// offset from the anchor.
				best = splitItem;
				bestGap = gap;
				bestOffset = offset;
			}
		}

		/// <summary>
		/// Zero when value lies within min and max; for example, 50 against the span 100 to 200
		/// gives 50.
		/// </summary>
		private static float DistanceToSpan(float value, float min, float max)
		{
			if (value < min)
			{
				return min - value;
			}
			return value > max ? value - max : 0;
		}

		public void Open(RootEntity obj, OpenOptions options = default)
		{
			// Default mode reuses a panel that can already show the object: the focused one first,
			// then the others in tree order, calling TryShowObject on each until one returns true.
			if (options.Mode == OpenMode.Default)
			{
				if (Focused.TryShowObject(obj.ObjId, options.FocusField))
				{
					return;
				}

				if (FindTabPanel(Root, x => x != Focused && x.TryShowObject(obj.ObjId, options.FocusField)) is { } existing)
				{
					Focused = existing;
					return;
				}
			}

			// In other modes, or when no panel can show the object, it opens in a new tab of the
			// focused panel.
			Focused.OpenObjectInTab(obj, options);
		}
	}
}
