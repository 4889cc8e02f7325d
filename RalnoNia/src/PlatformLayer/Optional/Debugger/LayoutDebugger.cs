/*
 * Builds and draws a layout inspector for a second Gui. The view has a table of the inspected
 * layout tree, one row per visible node, next to a resizable details pane for the selected node.
 * Create sets up the table columns once. Draw runs each frame: it flattens the tree into rows with
 * BuildRows, hands them to the table through a stack DrawContext that the static row callbacks
 * cast back from UserData, then draws the splitter and the details sections. The struct's fields
 * (selected node pointer, inspected Gui, details width, table) persist between frames, and the
 * selection is cleared when the inspected Gui changes or the selected node is not among the built
 * rows. Tree expansion flags and section open flags live in the drawing Gui's storage, read inside
 * data scopes entered per node or per section.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.Text;
using RalnoNia.PlatformLayer.Optional.Debugger;

namespace RalnoNia.PlatformLayer.Optional.Debugger
{
	public unsafe partial struct LayoutDebugger {
		/// <summary>
		/// Creates the table through the context and registers every column in a fixed order. A
		/// column's position in this sequence is its index, and ApplyDefaultColumnVisibility and
		/// ShowColumn address columns by that index, so reordering or inserting AddColumn calls
		/// changes which columns start visible.
		/// </summary>
		public static LayoutDebugger Create(ref DebuggerCreateContext context)
		{
			// The table is owned by this struct and is released in Dispose.
			LayoutDebugger debugger = new LayoutDebugger { Table = context.CreateTable() };

			// Index 0. The tree column that shows the indented node name, pinned below.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "name" },
				Title = "Nodes",
				Width = 320f,
				MinWidth = 180f
			});

			// Index 1. Indices then continue: 2 interactable, 3 issue, 4 and 5 the two state
			// indices, 6 width, 7 height.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "text" },
				Title = "Text",
				Width = 220f,
				MinWidth = 120f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "interactable.id" },
				Title = "Interactable",
				Width = 140f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "issue.id" },
				Title = "Issue ID",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "state.restore" },
				Title = "State Restore",
				Width = 120f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "state.creation" },
				Title = "State Creation",
				Width = 120f,
				MinWidth = 90f
			});

			// Index 6, one of the columns ApplyDefaultColumnVisibility shows by number.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "size.width" },
				Title = "Width",
				Width = 120f,
				MinWidth = 90f
			});

			// Index 7, the other size column shown by number in ApplyDefaultColumnVisibility.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "size.height" },
				Title = "Height",
				Width = 120f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "size.minw" },
				Title = "Min W",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "size.maxw" },
				Title = "Max W",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "size.minh" },
				Title = "Min H",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "size.maxh" },
				Title = "Max H",
				Width = 100f,
				MinWidth = 80f
			});

			// Computed width and height follow the four min/max columns.
			// ApplyDefaultColumnVisibility refers to them through the ColumnComputedW and
			// ColumnComputedH constants, not literal indices.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "computed.w" },
				Title = "Computed W",
				Width = 110f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "computed.h" },
				Title = "Computed H",
				Width = 110f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "rect.x" },
				Title = "Rect X",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "rect.y" },
				Title = "Rect Y",
				Width = 90f,
				MinWidth = 70f
			});

			// Flow, reverse, wrap and child order are the layout-direction columns. Flow and wrap
			// are among the defaults made visible.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "layout.flow" },
				Title = "Flow",
				Width = 100f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "layout.reverse" },
				Title = "Reverse",
				Width = 70f,
				MinWidth = 60f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "layout.wrap" },
				Title = "Wrap",
				Width = 70f,
				MinWidth = 60f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "layout.childorder" },
				Title = "Child Order",
				Width = 90f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "layout.gapx" },
				Title = "Gap X",
				Width = 70f,
				MinWidth = 60f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "layout.gapy" },
				Title = "Gap Y",
				Width = 70f,
				MinWidth = 60f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "padding.left" },
				Title = "Pad Left",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "padding.top" },
				Title = "Pad Top",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "padding.right" },
				Title = "Pad Right",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "padding.bottom" },
				Title = "Pad Bottom",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "margin.left" },
				Title = "Margin Left",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "margin.top" },
				Title = "Margin Top",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "margin.right" },
				Title = "Margin Right",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "margin.bottom" },
				Title = "Margin Bottom",
				Width = 110f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "align.x" },
				Title = "Align X",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "align.y" },
				Title = "Align Y",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "content.size" },
				Title = "Content Size",
				Width = 140f,
				MinWidth = 100f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.anchor" },
				Title = "Anchor",
				Width = 80f,
				MinWidth = 60f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.target" },
				Title = "Target",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.relx.parent" },
				Title = "Rel X Parent",
				Width = 110f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.relx.pivot" },
				Title = "Rel X Pivot",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.rely.parent" },
				Title = "Rel Y Parent",
				Width = 110f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.rely.pivot" },
				Title = "Rel Y Pivot",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.offsetx" },
				Title = "Offset X",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.offsety" },
				Title = "Offset Y",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "pos.resolved" },
				Title = "Pos Resolved",
				Width = 100f,
				MinWidth = 80f
			});

			// Hierarchy columns. Children is made visible by default through ColumnChildren.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "hier.children" },
				Title = "Children",
				Width = 80f,
				MinWidth = 60f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "hier.layoutchildren" },
				Title = "Layout Children",
				Width = 110f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "hier.hasparent" },
				Title = "Has Parent",
				Width = 90f,
				MinWidth = 70f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "hier.nextsibling" },
				Title = "Next Sibling",
				Width = 90f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "hier.prevsibling" },
				Title = "Prev Sibling",
				Width = 90f,
				MinWidth = 80f
			});

			// Flag columns mirror the NodePropertyFlags checks that DrawFlagsSection shows in the
			// details pane.
			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.flowx" },
				Title = "FlowX",
				Width = 70f,
				MinWidth = 60f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.flowreverse" },
				Title = "FlowReverse",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.wrapresolving" },
				Title = "WrapResolving",
				Width = 110f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.wrapresolved" },
				Title = "WrapResolved",
				Width = 110f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.posresolving" },
				Title = "PosResolving",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.requiresctxh" },
				Title = "RequiresCtxH",
				Width = 110f,
				MinWidth = 90f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.textmaxdefaultx" },
				Title = "TextMaxDefX",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.textmaxdefaulty" },
				Title = "TextMaxDefY",
				Width = 100f,
				MinWidth = 80f
			});

			debugger.Table.AddColumn(new Table.ColumnArgs {
				Id = new Table.ColumnId { Value = "flags.shallowcontent" },
				Title = "ShallowContent",
				Width = 120f,
				MinWidth = 100f
			});

			// Pinned by id rather than index, so this works whatever position the name column has.
			debugger.Table.SetColumnPinned(new Table.ColumnId { Value = "name" }, true);
			// Runs after every AddColumn call, so all indices it touches already exist.
			ApplyDefaultColumnVisibility(ref debugger.Table);

			// Starting width of the details pane. ResolveDetailsPanelWidth clamps it each frame to
			// fit the available space.
			debugger.DetailsPanelWidth = 390f;
			return debugger;
		}

		/// <summary>
		/// Hides every column first, then re-enables a fixed subset by index. Any column not listed
		/// stays hidden until the user turns it on.
		/// </summary>
		static void ApplyDefaultColumnVisibility(ref Table table) {
			// Start with a small, readable set of columns and let users enable the rest.
			for (long i = 0; i < table.Columns.Count; i++)
				table.Columns[i].IsVisible = false;

			// Indices 0 to 3 are name, text, interactable and issue. Indices 6 and 7 are width and
			// height, per the AddColumn order in Create.
			ShowColumn(ref table, 0);
			ShowColumn(ref table, 1);
			ShowColumn(ref table, 2);
			ShowColumn(ref table, 3);
			ShowColumn(ref table, 6);
			ShowColumn(ref table, 7);
			ShowColumn(ref table, ColumnComputedW);
			ShowColumn(ref table, ColumnComputedH);
			ShowColumn(ref table, ColumnRectX);
			ShowColumn(ref table, ColumnRectY);
			ShowColumn(ref table, ColumnFlow);
			ShowColumn(ref table, ColumnWrap);
			ShowColumn(ref table, ColumnChildren);
		}

		/// <summary>
		/// An index outside the current column range is ignored without error, so a shorter table
		/// just shows fewer defaults.
		/// </summary>
		static void ShowColumn(ref Table table, int columnIndex) {
			// Columns are defined in index order; guard in case the table's schema changes.
			if (columnIndex >= 0 && columnIndex < table.Columns.Count)
				table.Columns[columnIndex].IsVisible = true;
		}

		/// <summary>
		/// Passes straight through to the shared overlay resolver and returns its success flag and
		/// matrix unchanged.
		/// </summary>
		public static bool TryResolveStateTransformForOverlayForTests(
			Gui inspected,
			int state,
			out System.Numerics.Matrix4x4 transform)
		{
			return DebuggerViewShared.TryResolveStateTransformForOverlay(inspected, state, out transform);
		}

		/// <summary>
		/// Disposes the table, then resets every field. DetailsPanelWidth becomes 0, which
		/// ResolveDetailsPanelWidth later replaces with 390.
		/// </summary>
		public void Dispose() {
			Table.Dispose();
			this = default;
		}

		/// <summary>
		/// Per-frame entry point. It fixes the selection, lays out the split view, draws the table
		/// from freshly built rows, then the splitter, then the details of the selected node.
		/// </summary>
		public static void Draw(ref LayoutDebugger debugger, Gui gui, Gui inspected) {
			// Runs before anything reads SelectedNodePtr, so a pointer into a previously inspected
			// Gui's tree is never carried over.
			NormalizeInspectedGui(ref debugger, inspected);

			using (gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter()) {
				DrawHeader(gui, debugger.SelectedNodePtr != 0);

				// With no allocated Gui there is no tree to point into, so the selection is
				// dropped. The returns inside the using block still close the outer node.
				if (!inspected.IsAllocated) {
					debugger.SelectedNodePtr = 0;
					DebuggerViewUi.DrawEmptyState(gui, "No selected GUI is available.");
					return;
				}

				// The tree is walked from the inspected Gui's layout root each frame. Nothing from
				// the previous frame's tree is kept except the selected pointer.
				LayoutNodeData* root = inspected.InternalData.LayoutSystem.RootNode;
				if (root == null) {
					debugger.SelectedNodePtr = 0;
					DebuggerViewUi.DrawEmptyState(gui, "No layout tree available.");
					return;
				}

				// The row list comes from the drawing Gui's storage and is reused between frames.
				// Reset empties it before rows are appended.
				var rows = gui.Storage.GetStorageList<LayoutTreeRow>(256);
				rows.Reset();

				bool selectionPresent = false;
				// Starts the walk at depth 0 with no next sibling and an empty continuation mask.
				// Collapsed subtrees are not visited, so a selected node inside a collapsed branch
				// counts as absent and is deselected.
				BuildRows(gui, root, 0, false, 0, rows, debugger.SelectedNodePtr, ref selectionPresent);
				if (debugger.SelectedNodePtr != 0 && !selectionPresent)
					debugger.SelectedNodePtr = 0;

				// Pins the debugger so its address can sit in DrawContext while the table
				// callbacks run. Both the pin and the stack context are valid only inside this
				// block, which covers the Table.Draw call.
				fixed (LayoutDebugger* debuggerPtr = &debugger) {
					DrawContext context = new DrawContext {
						Debugger = debuggerPtr,
						Rows = rows.GetContentPtr(),
						RowCount = rows.Count,
						Gui = gui,
						Inspected = inspected
					};

					// Horizontal split: the tree expands, the splitter takes its own node, and the
					// details pane gets a fixed pixel width.
					LayoutNode splitRow = gui.Node(Size.Expand(), Size.Expand()).FlowX();
					using (splitRow.Enter()) {
						// A negative width from layout is treated as zero so the width math below
						// stays non-negative.
						float availableWidth = PgMath.Max(0f, splitRow.Rect.Width);
						// Resolved before the details node is created, so the clamped width is the
						// one used this frame.
						float detailsWidth = ResolveDetailsPanelWidth(ref debugger, availableWidth);
						var treeNode = gui.Node(Size.Expand(), Size.Expand());
						var splitterNode = DebuggerVerticalSplitter.Node(gui);
						var detailsNode = gui.Node(Size.Pixels(detailsWidth), Size.Expand());

						using (treeNode.Enter()) {
							// Clips table drawing to the tree pane so rows and wide columns do not
							// spill into the details pane.
							gui.SetClipRect(treeNode.Rect, true);
							// UserData carries the DrawContext address. The static callbacks cast
							// it back to reach the debugger, the row array and both Guis.
							debugger.Table.Draw(gui, new Table.DrawArgs {
								UserData = (nint)Unsafe.AsPointer(ref context),
								RowCount = rows.Count,
								RowHeight = LayoutDebugger.RowHeight,
								IsRowSelected = &IsRowSelected,
								OnRowPressed = &OnRowPressed,
								DrawCell = &DrawCell
							});
						}

						// Drawn after the table. Any width it writes lands in DetailsPanelWidth,
						// and the details node below was already sized earlier this frame.
						DrawDetailsSplitter(gui, splitterNode, ref debugger, availableWidth);

						using (detailsNode.Enter()) {
							gui.SetClipRect(detailsNode.Rect, true);
							// A stored pointer of 0 means no selection and becomes null, which
							// makes the panel show its empty state.
							DrawDetailsPanel(gui, inspected, debugger.SelectedNodePtr == 0 ? null : (LayoutNodeData*)debugger.SelectedNodePtr);
						}
					}
				}
			}
		}

		/// <summary>
		/// Compares Gui values. Only a change of inspected Gui resets the selection; the same Gui
		/// across frames keeps it.
		/// </summary>
		static void NormalizeInspectedGui(ref LayoutDebugger debugger, Gui inspected) {
			if (debugger.InspectedGui == inspected)
				return;

			debugger.InspectedGui = inspected;
			debugger.SelectedNodePtr = 0;
		}

		/// <summary>
		/// Computes the details width from the available width. The maximum leaves TreeMinWidth
		/// plus 8 for the splitter to the tree, capped at DetailsMaxWidth.
		/// </summary>
		static float ResolveDetailsPanelWidth(ref LayoutDebugger debugger, float availableWidth) {
			float maxDetailsWidth = PgMath.Max(0f, availableWidth - LayoutDebugger.TreeMinWidth - 8f);
			float effectiveMax = PgMath.Min(LayoutDebugger.DetailsMaxWidth, maxDetailsWidth);

			// On very small panels, keep the details pane usable without letting it dominate the tree.
			float allowedMinWidth = PgMath.Min(LayoutDebugger.DetailsMinWidth, PgMath.Max(0f, availableWidth - 8f) * 0.7f);
			// Raising the maximum to the minimum keeps Clamp's bounds ordered when the tree
			// minimum would push the details pane under its minimum. In that case the tree gets
			// less than TreeMinWidth.
			if (effectiveMax < allowedMinWidth)
				effectiveMax = allowedMinWidth;

			// A zero or negative stored width, as after default construction or Dispose, falls
			// back to the same 390 that Create uses.
			if (debugger.DetailsPanelWidth <= 0f)
				debugger.DetailsPanelWidth = 390f;

			// The clamped value is written back, so a window shrink also shrinks the stored
			// preference.
			debugger.DetailsPanelWidth = PgMath.Clamp(debugger.DetailsPanelWidth, allowedMinWidth, effectiveMax);
			return debugger.DetailsPanelWidth;
		}

		/// <summary>
		/// Lets the user drag the divider. The splitter reports a tree width, and the details width
		/// is what remains after the 8-pixel splitter allowance.
		/// </summary>
		static void DrawDetailsSplitter(Gui gui, LayoutNode splitter, ref LayoutDebugger debugger, float availableWidth) {
			float currentDetailsWidth = debugger.DetailsPanelWidth;
			// Example: with 1000 available and details at 390, this is 1000 − 8 − 390 = 602, the
			// current tree width.
			float minDetailsWidthRelativeToRoot = PgMath.Max(0f, availableWidth - 8f - currentDetailsWidth);
			// The second bound is the tree width left when the details pane is at DetailsMaxWidth,
			// but never less than TreeMinWidth.
			float maxDetailsWidthRelativeToRoot = PgMath.Max(LayoutDebugger.TreeMinWidth, availableWidth - 8f - LayoutDebugger.DetailsMaxWidth);

			if (DebuggerVerticalSplitter.Draw(
				gui,
				splitter,
				"LayoutDebuggerSplitter",
				gui.CurrentNode.Rect,
				minDetailsWidthRelativeToRoot,
				maxDetailsWidthRelativeToRoot,
				LayoutDebugger.DetailsMinWidth,
				out float measuredTreeWidth)) {
				// Example: with 1000 available and a measured tree width of 600, the details width
				// becomes 392.
				debugger.DetailsPanelWidth = availableWidth - 8f - measuredTreeWidth;
			}
		}

		static void DrawHeader(Gui gui, bool hasSelection) {
		}

		/// <summary>
		/// Draws the background and header, then an empty state when nothing is selected. Otherwise
		/// it draws a vertical scroll view holding the sections in a fixed order. Issue, text and
		/// interactable appear only when the node has them; the scope and focus sections may return
		/// early on their own.
		/// </summary>
		static void DrawDetailsPanel(Gui gui, Gui inspected, LayoutNodeData* node) {
			gui.DrawRect(gui.CurrentNode.Rect, gui.GetDebuggerColors().background);
			DrawDetailsHeader(gui, node);

			if (node == null) {
				DebuggerViewUi.DrawEmptyState(gui, "Select a layout node to inspect.");
				return;
			}

			var content = gui.Node(Size.Expand(), Size.Expand());
			var interactable = content.GetInteractable();
			using (content.Enter()) {
				// The scroll view is set up on the content node before any section is added, so
				// every section below is drawn inside it.
				ControlCore.SetupScrollView(gui, content, interactable, ScrollViewArgs.Vertical());

				DrawOverviewSection(gui, node);
				DrawMetricsSection(gui, node);
				DrawLayoutSection(gui, node);
				DrawHierarchySection(gui, inspected, node);

				// An issue id of 0 means no issue; any other value has an Issue section, which
				// DrawIssueSection resolves by id.
				if (node->IssueId != 0)
					DrawIssueSection(gui, inspected, node);

				// The text section needs a live text layout, so TryGetTextLayout both gates it and
				// supplies the pointer.
				if (TryGetTextLayout(node, out CrossPassTextLayout* textLayout))
					DrawTextSection(gui, inspected, node, textLayout);

				if (node->InteractableElement.DataPtr != null)
					DrawInteractableSection(gui, node, node->InteractableElement.DataPtr);

				DrawFlagsSection(gui, node);
				DrawStateSnapshotSection(gui, inspected, node);
				DrawDataScopeSection(gui, inspected, node);
				DrawFocusKeyboardSection(gui, inspected, node);
				DrawZIndexMeshSection(gui, inspected, node);
				DrawFramePassSection(gui, node);
				DrawMemorySection(gui, inspected, node);
			}
		}

		/// <summary>
		/// Builds one row comparing a state property in two snapshots. A missing snapshot reads as
		/// "-". Equal strings print once in the secondary colour; different strings print both in
		/// the warning colour.
		/// </summary>
		static void DrawSnapshotRow(Gui gui, Gui inspected, string label, GuiState.StateProp prop, GuiStateSnapShot* createSnap, GuiStateSnapShot* restoreSnap) {
			string createValue = createSnap != null ? ReadSnapshotProp(inspected, createSnap, prop) : "-";
			string restoreValue = restoreSnap != null ? ReadSnapshotProp(inspected, restoreSnap, prop) : "-";
			bool differs = createValue != restoreValue;
			PgColor color = differs ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary;
			string display = differs ? $"{createValue}  ?  {restoreValue}" : createValue;
			DrawDetailRow(gui, label, display, color, wrap: true);
		}

		/// <summary>
		/// The three text-effect properties print their raw stored index. Every other property goes
		/// through SafeReadProp, which prints "(unavailable)" when the read fails.
		/// </summary>
		static string ReadSnapshotProp(Gui inspected, GuiStateSnapShot* snap, GuiState.StateProp prop) {
			return prop switch {
				GuiState.StateProp.TextDropShadow => $"raw idx {snap->TextDropShadow}",
				GuiState.StateProp.TextInnerShadow => $"raw idx {snap->TextInnerShadow}",
				GuiState.StateProp.TextStroke => $"raw idx {snap->TextStroke}",
				_ => SafeReadProp(inspected, snap, prop),
			};
		}

		/// <summary>
		/// Resolves the transform for the snapshot's list index. It shows the 2D part (M11, M12,
		/// M21, M22), the translation in M41/M42 (the translation row in System.Numerics matrices),
		/// the inverse, and the mouse input in that transform.
		/// </summary>
		static void DrawTransformExpanded(Gui gui, Gui inspected, GuiStateSnapShot* snap, string label) {
			if (snap == null || !DebuggerViewShared.TryResolveStateTransformForOverlay(inspected, GetSnapshotIndex(inspected, snap), out GuiTransform transform)) {
				DrawDetailRow(gui, label, "(unreadable)", gui.GetDebuggerColors().textMuted);
				return;
			}

			System.Numerics.Matrix4x4 m = transform.Transform;
			System.Numerics.Matrix4x4 inv = transform.TransformInverse;
			DrawDetailRow(gui, label, $"M [{m.M11:F3} {m.M12:F3} | {m.M21:F3} {m.M22:F3}] T ({m.M41:F1}, {m.M42:F1})", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Inverse", $"M [{inv.M11:F3} {inv.M12:F3} | {inv.M21:F3} {inv.M22:F3}] T ({inv.M41:F1}, {inv.M42:F1})", gui.GetDebuggerColors().textMuted, wrap: true);
			DrawDetailRow(gui, "Mouse (transformed)", $"pos {FormatVector(transform.Input.MousePosition)} delta {FormatVector(transform.Input.MouseDelta)}", gui.GetDebuggerColors().textMuted, wrap: true);
		}

		/// <summary>
		/// Turns a snapshot pointer into its list index by pointer subtraction. Example: first + 3
		/// gives 3. Null, no list, or a pointer outside [0, Count) gives -1.
		/// </summary>
		static int GetSnapshotIndex(Gui inspected, GuiStateSnapShot* snap) {
			if (snap == null)
				return -1;

			GuiStateSnapShot* first = inspected.State.Snapshots.Ptr;
			if (first == null)
				return -1;

			long index = snap - first;
			if (index < 0 || index >= inspected.State.Snapshots.Count)
				return -1;
			return (int)index;
		}

		/// <summary>
		/// Same flow as DrawTransformExpanded, but for the clip rect stored with the snapshot.
		/// </summary>
		static void DrawClipAreaExpanded(Gui gui, Gui inspected, GuiStateSnapShot* snap, string label) {
			if (snap == null || !DebuggerViewShared.TryResolveStateClipForOverlay(inspected, GetSnapshotIndex(inspected, snap), out PgRect clip)) {
				DrawDetailRow(gui, label, "(unreadable)", gui.GetDebuggerColors().textMuted);
				return;
			}

			DrawDetailRow(gui, label, FormatRect(clip), gui.GetDebuggerColors().textSecondary, wrap: true);
		}

		/// <summary>
		/// Starts the owner search at the inspected Gui's root data scope. A null node
		/// short-circuits to null.
		/// </summary>
		static DataScope* TryFindOwningScope(Gui inspected, LayoutNodeData* node) {
			if (node == null)
				return null;
			return SearchScopeForNode(inspected.InternalData.DataScopeSystem.RootScope, node);
		}

		// Scopes do not store back-pointers, so resolving the owner of a raw
		// LayoutNodeData is a walk of the hierarchy.
		static DataScope* SearchScopeForNode(DataScope* scope, LayoutNodeData* node) {
			if (scope == null)
				return null;

			// A node belongs to a scope when its address falls in the used bytes [MemoryPtr,
			// MemoryPtr + Position) of any region in that scope's chain. Unused capacity past
			// Position does not count.
			for (var region = scope->LayoutNodeRegion; region != null; region = region->NextRegion) {
				byte* regionStart = region->MemoryPtr;
				byte* regionEnd = regionStart + region->Position;
				byte* nodePtr = (byte*)node;
				if (nodePtr >= regionStart && nodePtr < regionEnd)
					return scope;
			}

			// Depth-first over the child scopes held in the lookup tree. The first match is
			// returned, so in the worst case every scope is visited each frame.
			var iterator = scope->RB_ChildLookupTree->GetEnumerator();
			while (iterator.MoveNext()) {
				DataScope* found = SearchScopeForNode((DataScope*)iterator.Current, node);
				if (found != null)
					return found;
			}

			return null;
		}

		/// <summary>
		/// When no scope owns the node the section is skipped entirely, header included.
		/// </summary>
		static void DrawDataScopeSection(Gui gui, Gui inspected, LayoutNodeData* node) {
			DataScope* scope = TryFindOwningScope(inspected, node);
			if (scope == null)
				return;

			// A named data scope keeps this section's open flag apart from the other sections'
			// flags.
			using var _scopeScope = gui.EnterDataScope("details.scope");

			// Returns without drawing content when the section is fully collapsed. The entered
			// content scope is only disposed once it was entered.
			if (!BeginDetailsSection(gui, "Scope", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;
			DrawDetailRow(gui, "Pointer", DescribePointer(scope), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Id", FormatTagIdDisplay(scope->Id.ToString()), gui.GetDebuggerColors().accent);
			DrawDetailRow(gui, "SlotHandle", $"chunk {scope->SlotHandle.SlotChunk} slot {scope->SlotHandle.SlotIndex}", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Parent Chain", BuildScopeBreadcrumb(scope), gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Flags", scope->Flags.ToString(), gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Cleanup", $"{scope->Cleanup.Flags} | after {scope->Cleanup.CleanupAfterSecondsUnused:0.00}s", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Last Entered", $"{scope->LastEnteredTime:0.00}s", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Notif Group Counter", scope->InteractableNotificationGroupCounter.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Focus Nav Id Counter", scope->FocusNavigationIdCounter.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Storage Faulty", BoolLabel(scope->StorageIsFaulty), scope->StorageIsFaulty ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary);
			// Shows the current text-data index against the list count, using 0 for the count when
			// the list is not allocated.
			DrawDetailRow(gui, "Text Datas", $"{scope->CurrentTextDatasIndex} / {(scope->TextDatas.IsAllocated ? scope->TextDatas.Count : 0)}", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Layout Region", DescribeRegion(scope->LayoutNodeRegion), gui.GetDebuggerColors().textMuted, wrap: true);
			DrawDetailRow(gui, "Interactable Region", DescribeRegion(scope->InteractableNodeRegion), gui.GetDebuggerColors().textMuted, wrap: true);
			DrawDetailRow(gui, "Storage Region", DescribeRegion(scope->StorageAllocatorRegion), gui.GetDebuggerColors().textMuted, wrap: true);
		}

		/// <summary>
		/// Lists the scope ids from the root down to the given scope, joined with " &gt; ".
		/// </summary>
		static string BuildScopeBreadcrumb(DataScope* scope) {
			if (scope == null)
				return "(none)";

			// Walk the hierarchy bottom-up, then flip. Bounded so a hierarchy
			// that somehow loops cannot hang the debugger draw.
			Span<TagId> ids = stackalloc TagId[ColumnFlow];
			int count = 0;
			// Collects ids leaf-first. If the bound stops the walk, the nearest ancestors are kept
			// and the farthest are dropped.
			for (DataScope* current = scope; current != null && count < ColumnFlow; current = current->HierarchyParent)
				ids[count++] = current->Id;

			StringBuilder builder = new StringBuilder();
			// Reads the ids backwards so the root comes first. Example: leaf → mid → root
			// collected gives "root > mid > leaf".
			for (int i = count - 1; i >= 0; i--) {
				if (builder.Length > 0)
					builder.Append(" > ");
				builder.Append(ids[i].ToString());
			}
			// The joined text is escaped to one line and cut to MaxScopeBreadcrumbDisplayChars.
			return DebuggerViewShared.EscapeForSingleLine(builder.ToString(), LayoutDebugger.MaxScopeBreadcrumbDisplayChars);
		}

		/// <summary>
		/// Formats a region as address, used/capacity bytes and the number of chained regions after
		/// it. Example: "0x1A00 2048/4096B (+2 ext)".
		/// </summary>
		static string DescribeRegion(RegionAllocator.Region* region) {
			if (region == null)
				return "(null)";

			long length = region->Position;
			long capacity = region->MemorySize;
			int chained = 0;
			for (var next = region->NextRegion; next != null; next = next->NextRegion)
				chained++;
			return $"0x{(nint)region:X} {length}/{capacity}B" + (chained > 0 ? $" (+{chained} ext)" : "");
		}

		/// <summary>
		/// Shows focus and key-input data for the node's interactable and the focus scope stored in
		/// its creation snapshot. Index 0 is treated here as no creation snapshot.
		/// </summary>
		static void DrawFocusKeyboardSection(Gui gui, Gui inspected, LayoutNodeData* node) {
			InteractableData* id = node->InteractableElement.DataPtr;
			bool hasId = id != null;
			bool hasCreationSnapshot = node->StateAtCreation > 0 && node->StateAtCreation < inspected.State.Snapshots.Count;

			// With neither source available the section is not drawn at all.
			if (!hasId && !hasCreationSnapshot)
				return;

			using var _scopeScope = gui.EnterDataScope("details.focuskey");

			if (!BeginDetailsSection(gui, "Focus & Keyboard", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			if (hasId) {
				// Focus is decided by comparing data pointers, so the row turns green only when
				// this exact interactable is the focused element.
				bool isFocused = InteractableElementUtils.TryGetFocusedElement(inspected, out Interactable focused) && focused.DataPtr == id;

				DrawDetailRow(gui, "Focus Role", isFocused ? "CurrentFocusedElement" : "(not focused)", isFocused ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted);
				DrawDetailRow(gui, "Focus Reason", id->FocusReason.ToString(), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Prev Focusable", DescribePointer(id->PreviousFocusableElement), id->PreviousFocusableElement != null ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
				DrawDetailRow(gui, "Next Focusable", DescribePointer(id->NextFocusableElement), id->NextFocusableElement != null ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);

				FocusNavigationScopeData* scopeData = id->FocusNavigationScope.DataPtr;
				if (scopeData != null) {
					// The focus scope recorded on the interactable, with its id, active state and
					// active id.
					DrawDetailRow(gui, "Scope (interactable)", $"id {scopeData->Id.Id} | active {BoolLabel(id->FocusNavigationScope.IsActive())} | activeId {scopeData->ActiveId}", gui.GetDebuggerColors().textSecondary, wrap: true);
				} else {
					DrawDetailRow(gui, "Scope (interactable)", "(none)", gui.GetDebuggerColors().textMuted);
				}

				// The request and serve key-input chains are listed separately, each through
				// DrawKeyInputChain.
				DrawKeyInputChain(gui, "Request Keys", id->RequestKeyInputs);
				DrawKeyInputChain(gui, "Serve Keys", id->ServeKeyInputs);
			} else {
				DrawDetailRow(gui, "Interactable", "(none)", gui.GetDebuggerColors().textMuted);
			}

			if (hasCreationSnapshot) {
				FocusNavigationScope scope;
				// The focus scope recorded in the creation snapshot, which may differ from the one
				// on the interactable. It prints "(null)" or "(unreadable)" when missing.
				if (DebuggerViewShared.TryResolveStateFocusNavigationScopeForOverlay(inspected, node->StateAtCreation, out scope)) {
					if (scope.DataPtr != null) {
						DrawDetailRow(gui, "Scope (creation snap)", $"id {scope.DataPtr->Id.Id} | active {BoolLabel(scope.IsActive())} | activeId {scope.DataPtr->ActiveId}", gui.GetDebuggerColors().textSecondary, wrap: true);
					} else {
						DrawDetailRow(gui, "Scope (creation snap)", "(null)", gui.GetDebuggerColors().textMuted);
					}
				} else {
					DrawDetailRow(gui, "Scope (creation snap)", "(unreadable)", gui.GetDebuggerColors().textMuted);
				}
			}
		}

		/// <summary>
		/// Lists up to 8 key inputs from the head, following Previous. The first row carries the
		/// label and later rows are "+1", "+2" and so on.
		/// </summary>
		static void DrawKeyInputChain(Gui gui, string label, KeyInput* head) {
			if (head == null) {
				DrawDetailRow(gui, label, "(none)", gui.GetDebuggerColors().textMuted);
				return;
			}

			int limit = 8;
			int count = 0;
			for (KeyInput* cur = head; cur != null && count < limit; cur = cur->Previous, count++) {
				string value = $"{cur->Key} | {cur->Type} | prop {cur->PropagationSettings}";
				DrawDetailRow(gui, count == 0 ? label : $"  +{count}", value, gui.GetDebuggerColors().textSecondary, wrap: true);
			}

			// Only when the limit was hit is the whole chain counted again to report the
			// remainder. Example: 11 entries give 8 rows and "+3 more".
			if (count == limit && head != null) {
				int extra = 0;
				for (KeyInput* cur = head; cur != null; cur = cur->Previous)
					extra++;
				if (extra > limit)
					DrawDetailRow(gui, "  ?", $"+{extra - limit} more", gui.GetDebuggerColors().textMuted);
			}
		}

		/// <summary>
		/// Finds the z-index node through the node's creation state index. It returns null for a
		/// null node or when the resolver fails.
		/// </summary>
		static ZIndexNode* TryGetZIndexNode(Gui inspected, LayoutNodeData* node) {
			ZIndexNode* zNode = null;
			if (node == null || !DebuggerViewShared.TryResolveStateZIndexNodeForOverlay(inspected, node->StateAtCreation, out zNode))
				return null;

			return zNode;
		}

		/// <summary>
		/// Estimates the node's memory and locates it inside its scope's layout regions. Each node
		/// is counted as a fixed 520 bytes.
		/// </summary>
		static void DrawMemorySection(Gui gui, Gui inspected, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.memory");

			// Looked up before the collapse check, so the scope search runs every frame even while
			// this section is closed.
			DataScope* scope = TryFindOwningScope(inspected, node);

			if (!BeginDetailsSection(gui, "Memory", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			DrawDetailRow(gui, "Node Size", $"{520} B", gui.GetDebuggerColors().textSecondary);

			long attributable = 520;
			// A wrap result adds its header plus one WrapLine per line. Example: 3 lines give
			// sizeof(WrapResult) + 3 × sizeof(WrapLine), added to the 520.
			WrapResult* wrap = node->ComputedWrapResult;
			if (wrap != null) {
				int lines = wrap->LineCount;
				long wrapBytes = sizeof(WrapResult) + (long)lines * sizeof(WrapLine);
				DrawDetailRow(gui, "WrapResult", $"{sizeof(WrapResult)}B + {lines} × {sizeof(WrapLine)}B = {wrapBytes}B", gui.GetDebuggerColors().textSecondary, wrap: true);
				attributable += wrapBytes;
			} else {
				DrawDetailRow(gui, "WrapResult", "(none)", gui.GetDebuggerColors().textMuted);
			}
			DrawDetailRow(gui, "Attributable", $"{attributable} B", gui.GetDebuggerColors().textPrimary);

			if (scope == null) {
				DrawDetailRow(gui, "Owning Region", "(scope not found)", gui.GetDebuggerColors().warning);
				return;
			}

			RegionAllocator.Region* match = null;
			long matchOffset = 0;
			int matchIndex = 0;
			int i = 0;
			// Repeats the containment test from SearchScopeForNode, but also records which region
			// matched (counted from 0 at the chain head) and the node's byte offset in it.
			for (var region = scope->LayoutNodeRegion; region != null; region = region->NextRegion) {
				byte* regionStart = region->MemoryPtr;
				byte* regionEnd = regionStart + region->Position;
				byte* nodePtr = (byte*)node;
				if (nodePtr >= regionStart && nodePtr < regionEnd) {
					match = region;
					matchOffset = nodePtr - regionStart;
					matchIndex = i;
					break;
				}
				i++;
			}

			if (match == null) {
				DrawDetailRow(gui, "Owning Region", "(not found in scope chain)", gui.GetDebuggerColors().warning);
				return;
			}

			const long nodeSize = 520;
			// Node counts divide by the 520-byte node size. Example: Position 5200 gives 10 live
			// nodes, and offset 1560 gives node index 3.
			long nodesLive = match->Position / nodeSize;
			long nodesCapacity = match->MemorySize / nodeSize;
			long nodeIndex = matchOffset / nodeSize;

			DrawDetailRow(gui, "Region", $"#{matchIndex} 0x{(nint)match:X}", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Region Bytes", $"{match->Position} / {match->MemorySize} B", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Region Nodes", $"{nodesLive} live / {nodesCapacity} cap", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Node Index", $"#{nodeIndex} (offset {matchOffset}B)", gui.GetDebuggerColors().textSecondary);
		}

		/// <summary>
		/// Compares the node's pass version with the layout system's current pass and shows the
		/// system's dirty flag.
		/// </summary>
		static void DrawFramePassSection(Gui gui, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.framepass");

			if (!BeginDetailsSection(gui, "Frame / Pass", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			// The section header is already drawn, so a missing system gives one error row instead
			// of an empty section.
			LayoutSystem* system = node->System;
			if (system == null) {
				DrawDetailRow(gui, "System", "(null)", gui.GetDebuggerColors().error);
				return;
			}

			// Only the version bits are compared. The raw row below shows the full value,
			// including bits outside VersionMask.
			NodeVersionBit nodeVer = node->NodeVersionBit & NodeVersionBit.VersionMask;
			NodeVersionBit curVer = system->CurrentPassVersion;
			// Fresh means defined and equal to the current pass. Undefined and mismatched versions
			// both get the warning colour.
			bool fresh = nodeVer != NodeVersionBit.Undefined && nodeVer == curVer;
			bool uninit = nodeVer == NodeVersionBit.Undefined;

			DrawDetailRow(
				gui,
				"Pass Version",
				uninit ? $"Uninitialized (current pass: {DescribeVersionBit(curVer)})" : fresh ? $"{DescribeVersionBit(nodeVer)} (fresh)" : $"{DescribeVersionBit(nodeVer)} (stale, current: {DescribeVersionBit(curVer)})",
				uninit || !fresh ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().success);
			DrawDetailRow(gui, "Raw Version Bits", $"0x{(uint)node->NodeVersionBit:X}", gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "System IsDirty", BoolLabel(system->IsDirty), system->IsDirty ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary);

			DrawDetailRow(gui, "Churn Counters", "(DEBUG only)", gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Creation Pass", "(not tracked)", gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Last Touch Pass", "(not tracked)", gui.GetDebuggerColors().textMuted);
		}

		/// <summary>
		/// Draws the fixed "Details" title bar. For a selected node it adds badges for a position
		/// parent, a live text layout, an interactable and an issue, in that order.
		/// </summary>
		static void DrawDetailsHeader(Gui gui, LayoutNodeData* node) {
			LayoutNode header = gui.Node(Size.Expand(), LayoutDebugger.DetailsSectionHeaderHeight)
				.PaddingX(10f)
				.ContentAlign(0.5f);
			using var col = header.Enter();

			gui.DrawRect(header.Rect, gui.GetDebuggerColors().surfaceElevated);
			gui.DrawRect(header.Rect.AlignBottom(1f), gui.GetDebuggerColors().borderStrong);

			using var rowContents = gui.Node(Size.Expand(), Size.Fit)
				.FlowX()
				.Gap(6f)
				.ContentAlignY(0.5f)
				.Enter();

			gui.SetTextSize(12f);
			gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
			DebuggerText.DrawSelectableText(gui, "Details");

			if (node == null)
				return;

			if (node->Props.PosParent != null)
				DrawInlineBadge(gui, "Pos", (PgColor)0xCC88FFFFu);
			if (TryGetTextLayout(node, out var _))
				DrawInlineBadge(gui, "Text", gui.GetDebuggerColors().success);
			if (node->InteractableElement.DataPtr != null)
				DrawInlineBadge(gui, "Input", gui.GetDebuggerColors().accent);
			if (node->IssueId != 0)
				DrawInlineBadge(gui, "Issue", gui.GetDebuggerColors().error);
		}

		/// <summary>
		/// Open by default. It shows the node pointer summary, depth, pass version, anchor kind,
		/// both state indices and the issue id.
		/// </summary>
		static void DrawOverviewSection(Gui gui, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.overview");

			if (!BeginDetailsSection(gui, "Overview", defaultOpen: true, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;
			DrawDetailRow(gui, "Pointer", DescribePointer(node), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Depth", ComputeHierarchyDepth(node).ToString(), gui.GetDebuggerColors().textSecondary);
			DrawVersionRow(gui, node);
			DrawDetailRow(gui, "Anchor", GetPosAnchorLabel(node), node->Props.PosParent != null ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "State Restore", node->StateToRestoreTo.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "State Creation", node->StateAtCreation.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Issue", node->IssueId == 0 ? "None" : $"#{node->IssueId}", node->IssueId == 0 ? gui.GetDebuggerColors().textMuted : gui.GetDebuggerColors().error);
		}

		/// <summary>
		/// Open by default. Two card rows show outer rect versus rect and content rect versus child
		/// count. Margins and padding then appear both as authored values and as resolved pixels.
		/// </summary>
		static void DrawMetricsSection(Gui gui, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.metrics");

			if (!BeginDetailsSection(gui, "Box Model", defaultOpen: true, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			// Wraps the raw node so the outer rect is computed by LayoutNode rather than
			// recomputed here.
			LayoutNode layoutNode = new LayoutNode(node);
			DrawMetricPairRow(
				gui,
				("Outer", FormatRect(layoutNode.ComputeOuterRect()), gui.GetDebuggerColors().textSecondary),
				("Rect", FormatRect(node->Rect), gui.GetDebuggerColors().accent)
			);
			DrawMetricPairRow(
				gui,
				("Content", FormatRect(node->ContentRect), gui.GetDebuggerColors().success),
				("Children", node->ComputedHierarchy.ChildCount.ToString(), gui.GetDebuggerColors().textSecondary)
			);

			DrawDetailRow(gui, "Margin (raw)", $"L {FormatMargin(node->X.Properties.MarginBegin)} | T {FormatMargin(node->Y.Properties.MarginBegin)} | R {FormatMargin(node->X.Properties.MarginEnd)} | B {FormatMargin(node->Y.Properties.MarginEnd)}", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Margin (px)", FormatBoxSides(node->X.Computed.MarginBegin, node->Y.Computed.MarginBegin, node->X.Computed.MarginEnd, node->Y.Computed.MarginEnd), gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Padding (raw)", $"L {FormatPadding(node->X.Properties.PaddingBegin)} | T {FormatPadding(node->Y.Properties.PaddingBegin)} | R {FormatPadding(node->X.Properties.PaddingEnd)} | B {FormatPadding(node->Y.Properties.PaddingEnd)}", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Padding (px)", FormatBoxSides(node->X.Computed.PaddingBegin, node->Y.Computed.PaddingBegin, node->X.Computed.PaddingEnd, node->Y.Computed.PaddingEnd), gui.GetDebuggerColors().textSecondary, wrap: true);
			// The fit-content cache per axis: last content size, the context size it was measured
			// at, and whether percentages could use that context.
			DrawDetailRow(gui, "Fit Cache X", FormatFitContentCache(node->X.Computed), gui.GetDebuggerColors().textMuted, wrap: true);
			DrawDetailRow(gui, "Fit Cache Y", FormatFitContentCache(node->Y.Computed), gui.GetDebuggerColors().textMuted, wrap: true);
		}

		/// <summary>
		/// Open by default. Shows each authored size next to its resolved pixel value, along with
		/// flow, wrap, gaps, alignment, offsets, child order and the content-size delegate.
		/// </summary>
		static void DrawLayoutSection(Gui gui, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.layout");

			if (!BeginDetailsSection(gui, "Layout", defaultOpen: true, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			bool flowX = (node->Props.Flags & NodePropertyFlags.FlowX) != 0;
			bool reverse = (node->Props.Flags & NodePropertyFlags.FlowReverse) != 0;

			DrawDetailRow(gui, "Width", $"{FormatSize(node->X.Properties.Size)} → {node->X.Computed.Size:F1}px", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Height", $"{FormatSize(node->Y.Properties.Size)} → {node->Y.Computed.Size:F1}px", gui.GetDebuggerColors().textSecondary);
			// Min and max print "(undefined)" unless the matching IsDefined flag is set, which
			// keeps unused fields from showing zeros.
			DrawDetailRow(gui, "Min W", FormatRawToResolvedSize(node->X.Properties.Min, node->X.Computed.Min, (node->X.Properties.Flags & DimensionPropertyFlags.MinIsDefined) != 0), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Max W", FormatRawToResolvedSize(node->X.Properties.Max, node->X.Computed.Max, (node->X.Properties.Flags & DimensionPropertyFlags.MaxIsDefined) != 0), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Min H", FormatRawToResolvedSize(node->Y.Properties.Min, node->Y.Computed.Min, (node->Y.Properties.Flags & DimensionPropertyFlags.MinIsDefined) != 0), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Max H", FormatRawToResolvedSize(node->Y.Properties.Max, node->Y.Computed.Max, (node->Y.Properties.Flags & DimensionPropertyFlags.MaxIsDefined) != 0), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Flow", flowX ? "Horizontal" : "Vertical", flowX ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().accent);
			// Reverse comes from the node flags; wrap and its count come from the wrap data.
			DrawDetailRow(gui, "Reverse / Wrap", $"{BoolLabel(reverse)} / {BoolLabel(node->Props.WrapData.IsWrap())} (count {node->Props.WrapData.GetCount()})", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Gap X", $"{FormatGap(node->X.Properties.Gap)} → {node->X.Computed.Gap:F1}px", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Gap Y", $"{FormatGap(node->Y.Properties.Gap)} → {node->Y.Computed.Gap:F1}px", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Spacing", $"{node->X.Properties.Spacing}, {node->Y.Properties.Spacing}", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Align", $"{node->X.Properties.ContentAlign:F2}, {node->Y.Properties.ContentAlign:F2}", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Content Offset", $"{FormatOffset(node->X.Properties.ContentOffset)}, {FormatOffset(node->Y.Properties.ContentOffset)}", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Self Offset", $"{FormatOffset(node->X.Properties.SelfOffset)}, {FormatOffset(node->Y.Properties.SelfOffset)}", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Rel X (parent/pivot)", $"{node->X.Properties.RelativePos.ParentPercentageOffset:F2} / {node->X.Properties.RelativePos.PivotPercentageOffset:F2}", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Rel Y (parent/pivot)", $"{node->Y.Properties.RelativePos.ParentPercentageOffset:F2} / {node->Y.Properties.RelativePos.PivotPercentageOffset:F2}", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Child Order", $"{node->Props.ChildOrder} (counter {node->ChildOrderCounter})", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(
				gui,
				"Text Delegate",
				DescribeContentSizeDelegate(node),
				TryGetTextLayout(node, out _) ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted,
				wrap: true
			);
			// Only nodes with a delegate show its function and user-data addresses in hex.
			if (node->Props.ContentSizeDelegate != null) {
				DrawDetailRow(gui, "Delegate Fn", $"0x{(nint)node->Props.ContentSizeDelegate:X}", gui.GetDebuggerColors().textSecondary, wrap: true);
				DrawDetailRow(gui, "Delegate UserData", $"0x{node->Props.ContentSizeDelegateUserData:X}", gui.GetDebuggerColors().textSecondary, wrap: true);
			}

			DrawWrapResultRows(gui, node);
		}

		/// <summary>
		/// Collapsed by default. Shows child counts, the node's place among its siblings, how deep
		/// its owning data scope is, and the generic and layout-only links.
		/// </summary>
		static void DrawHierarchySection(Gui gui, Gui inspected, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.hierarchy");

			if (!BeginDetailsSection(gui, "Hierarchy", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			ref Hierarchy hierarchy = ref node->ComputedHierarchy;
			ComputeSiblingPosition(node, out int siblingIndex, out int siblingCount);
			DrawDetailRow(gui, "Children", hierarchy.ChildCount.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Layout Children", hierarchy.LayoutChildCount.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Sibling Index", siblingCount > 0 ? $"{siblingIndex} of {siblingCount}" : "(root)", gui.GetDebuggerColors().textSecondary);
			DataScope* ownerScope = TryFindOwningScope(inspected, node);
			if (ownerScope != null) {
				// Counts ancestors above the owning scope, so a node owned by the root scope shows
				// 0.
				int scopeDepth = 0;
				for (DataScope* cur = ownerScope->HierarchyParent; cur != null; cur = cur->HierarchyParent)
					scopeDepth++;
				DrawDetailRow(gui, "Scope Depth", scopeDepth.ToString(), gui.GetDebuggerColors().textSecondary);
			}
			DrawDetailRow(gui, "Parent", DescribePointer(node->Props.HierarchyParent), node->Props.HierarchyParent != null ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Position Parent", DescribePointer(node->Props.PosParent), node->Props.PosParent != null ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "First Child", DescribePointer(hierarchy.FirstChild), hierarchy.FirstChild != null ? gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Last Child", DescribePointer(hierarchy.LastChild), hierarchy.LastChild != null ? gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Next Sibling", DescribePointer(hierarchy.NextSibling), hierarchy.NextSibling != null ? gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Prev Sibling", DescribePointer(hierarchy.PrevSibling), hierarchy.PrevSibling != null ? gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textMuted);
			// Layout-only links are compared with their generic counterparts and flagged when they
			// point elsewhere.
			DrawHierarchyPointerDiff(gui, "First Layout Child", hierarchy.FirstLayoutChild, hierarchy.FirstChild);
			DrawHierarchyPointerDiff(gui, "Last Layout Child", hierarchy.LastLayoutChild, hierarchy.LastChild);
			DrawHierarchyPointerDiff(gui, "Next Layout Sibling", hierarchy.NextLayoutSibling, hierarchy.NextSibling);
			DrawHierarchyPointerDiff(gui, "Prev Layout Sibling", hierarchy.PrevLayoutSibling, hierarchy.PrevSibling);
		}

		/// <summary>
		/// Open by default. Resolves the node's issue from its layout system with the inspected
		/// Gui's scratch arena, shows its text and location, then the pass totals and related
		/// issues.
		/// </summary>
		static void DrawIssueSection(Gui gui, Gui inspected, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.issue");

			if (!BeginDetailsSection(gui, "Issue", defaultOpen: true, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;
			Memory.ScratchArena arena = inspected.InternalData.ScratchArena;
			// A failed lookup leaves one error row and skips the rest, since there is no issue
			// data to show.
			if (!node->System->IssueContext.TryGetIssueById(node->IssueId, arena, out Debugging.Issue issue)) {
				DrawDetailRow(gui, "Issue", $"Issue #{node->IssueId} could not be resolved", gui.GetDebuggerColors().error, wrap: true);
				return;
			}

			DrawDetailRow(gui, "Kind", issue.Kind.ToString(), issue.Kind == Debugging.IssueKind.Error ? gui.GetDebuggerColors().error : gui.GetDebuggerColors().warning);
			DrawDetailRow(gui, "Issue ID", issue.IssueId.ToString(), gui.GetDebuggerColors().error);
			DrawDetailRow(gui, "Title", issue.MessageTitle.AsSpan().ToString(), gui.GetDebuggerColors().textPrimary, wrap: true);
			// Optional text fields are shown only when non-empty.
			if (issue.MessageDetails.Count > 0)
				DrawDetailRow(gui, "Details", issue.MessageDetails.AsSpan().ToString(), gui.GetDebuggerColors().textSecondary, wrap: true);
			if (issue.FileName.Count > 0)
				DrawDetailRow(gui, "File", issue.FileName.AsSpan().ToString(), gui.GetDebuggerColors().accent, wrap: true);
			DrawDetailRow(gui, "Location", issue.FileLocation.ToString(), gui.GetDebuggerColors().textMuted, wrap: true);
			if (issue.SourceSnippet.Count > 0)
				DrawDetailRow(gui, "Snippet", issue.SourceSnippet.AsSpan().ToString(), gui.GetDebuggerColors().textSecondary, wrap: true);

			Debugging.IssueContext ctx = node->System->IssueContext;
			long passTotal = ctx.GetIssueCount();
			long passErrors = ctx.GetErrorCount();
			long passWarnings = ctx.GetWarningCount();
			DrawDetailRow(gui, "Pass Totals", $"{passTotal} total ({passErrors} err, {passWarnings} warn)", gui.GetDebuggerColors().textSecondary);

			// Heuristic "related issues": other issues at the same file+line.
			int related = CountRelatedIssues(ctx, issue, node->IssueId);
			DrawDetailRow(gui, "Same Source", related > 0 ? $"{related} other(s) at {issue.FileLocation}" : "No siblings at this location", related > 0 ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textMuted, wrap: true);
		}

		/// <summary>
		/// Counts other issues on the same start line of the same file. The lock is held for the
		/// scan and released in finally even if reading throws. Example: three issues on one line
		/// give 2 for each.
		/// </summary>
		static int CountRelatedIssues(Debugging.IssueContext ctx, Debugging.Issue self, int selfId) {
			int count = 0;
			ctx.Ptr->Lock.Claim();
			try {
				for (int i = 0; i < ctx.Ptr->Issues.Count; i++) {
					ref var other = ref ctx.Ptr->Issues[i];
					// The issue's own id is skipped. File names are compared byte by byte with
					// SequenceEqual.
					if (other.IssueId != selfId
						&& other.FileLocation.StartLine == self.FileLocation.StartLine
						&& other.FileName.AsSpan().SequenceEqual(self.FileName.AsSpan()))
						count++;
				}
			} finally {
				ctx.Ptr->Lock.Release();
			}
			return count;
		}

		/// <summary>
		/// Collapsed by default. Shows the text layout's string, sizes, counts and status flags,
		/// the version skew against the current pass, and text-related properties read from the
		/// node's creation snapshot.
		/// </summary>
		static void DrawTextSection(Gui gui, Gui inspected, LayoutNodeData* node, CrossPassTextLayout* layout) {
			using var _scopeScope = gui.EnterDataScope("details.text");

			if (!BeginDetailsSection(gui, "Text", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			string text = layout->ReadString();
			DrawDetailRow(gui, "Preview", text, gui.GetDebuggerColors().success, wrap: true);
			DrawDetailRow(gui, "Encoding", layout->NativeString.Encoding.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Byte Length", layout->NativeString.Bytes.Count.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Codepoints", layout->ContentCodepointCount.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Sections", layout->Runs.Count.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Outputs", layout->Outputs.Count.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Dirty / Allocated", $"{BoolLabel(layout->IsDirty)} / {BoolLabel(layout->IsAllocated)}", gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Disposed / Building", $"{BoolLabel(layout->IsDisposed)} / {BoolLabel(layout->Building)}", gui.GetDebuggerColors().textSecondary);

			bool maxDefaultX = (node->Props.Flags & NodePropertyFlags.SetTextLayoutMaxSizeDefaultX) != 0;
			bool maxDefaultY = (node->Props.Flags & NodePropertyFlags.SetTextLayoutMaxSizeDefaultY) != 0;
			DrawDetailRow(gui, "Max Size Default", $"X: {BoolLabel(maxDefaultX)}, Y: {BoolLabel(maxDefaultY)}", (maxDefaultX || maxDefaultY) ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);

			NodeVersionBit nodeVersion = (node->NodeVersionBit & NodeVersionBit.VersionMask);
			// Without a system the current version is treated as Undefined.
			NodeVersionBit currentVer = node->System != null ? node->System->CurrentPassVersion : NodeVersionBit.Undefined;
			// Any difference is stale here, including an undefined node version when the system
			// has a defined one.
			bool versionStale = nodeVersion != currentVer;
			DrawDetailRow(
				gui,
				"Version Skew",
				$"layout {layout->Version} | string {layout->NativeStringVersionId} | node {DescribeVersionBit(nodeVersion)} (current {DescribeVersionBit(currentVer)})",
				versionStale ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary,
				wrap: true
			);

			// The property rows are skipped when the node's creation index is outside the snapshot
			// list. Each read that fails shows "(unavailable)".
			GuiStateSnapShot* creationSnap = TryGetCreationSnapshot(inspected, node);
			if (creationSnap != null) {
				DrawDetailRow(gui, "Font", SafeReadProp(inspected, creationSnap, GuiState.StateProp.TextFont), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Text Size", SafeReadProp(inspected, creationSnap, GuiState.StateProp.TextFontSize), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Text Color", SafeReadProp(inspected, creationSnap, GuiState.StateProp.TextColor), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Advance Align", SafeReadProp(inspected, creationSnap, GuiState.StateProp.ParagraphAdvanceAlign), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Cross Align", SafeReadProp(inspected, creationSnap, GuiState.StateProp.ParagraphCrossAlign), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Advance Offset", SafeReadProp(inspected, creationSnap, GuiState.StateProp.TextAdvanceOffset), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Cross Offset", SafeReadProp(inspected, creationSnap, GuiState.StateProp.TextCrossOffset), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Glyph Advance Offset", SafeReadProp(inspected, creationSnap, GuiState.StateProp.GlyphAdvanceOffset), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Whitespace Advance Offset", SafeReadProp(inspected, creationSnap, GuiState.StateProp.WhitespaceAdvanceOffset), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Baseline Cross Offset", SafeReadProp(inspected, creationSnap, GuiState.StateProp.BaselineCrossOffset), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Para First-Line Indent", SafeReadProp(inspected, creationSnap, GuiState.StateProp.ParagraphFirstLineAdvanceOffset), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Para Body Indent", SafeReadProp(inspected, creationSnap, GuiState.StateProp.ParagraphBodyLineAdvanceOffset), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Tab Advance Size", SafeReadProp(inspected, creationSnap, GuiState.StateProp.TabAdvanceSize), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Para Cross Gap", SafeReadProp(inspected, creationSnap, GuiState.StateProp.ParagraphCrossGap), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Para Justify", SafeReadProp(inspected, creationSnap, GuiState.StateProp.ParagraphJustifyMode), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Line Cross Size", SafeReadProp(inspected, creationSnap, GuiState.StateProp.LineCrossSize), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Leading Trim", SafeReadProp(inspected, creationSnap, GuiState.StateProp.LineLeadingTrimMode), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Line Truncation", SafeReadProp(inspected, creationSnap, GuiState.StateProp.LineTruncation), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Line Overflow", SafeReadProp(inspected, creationSnap, GuiState.StateProp.LineOverflowMode), gui.GetDebuggerColors().textSecondary);
				DrawDetailRow(gui, "Line Break Mode", SafeReadProp(inspected, creationSnap, GuiState.StateProp.TextLineBreakMode), gui.GetDebuggerColors().textSecondary);
			}

			// Run and output previews list only indices, not contents.
			if (layout->Runs.Count > 0)
				DrawDetailRow(gui, "Sections (preview)", DescribeFirstSections(layout, maxItems: 4), gui.GetDebuggerColors().textSecondary, wrap: true);
			if (layout->Outputs.Count > 0)
				DrawDetailRow(gui, "Outputs (preview)", DescribeFirstOutputs(layout, maxItems: 4), gui.GetDebuggerColors().textSecondary, wrap: true);
		}

		/// <summary>
		/// Accepts creation index 0 up to Count − 1 and returns a pointer into the snapshot list;
		/// any other index returns null.
		/// </summary>
		static GuiStateSnapShot* TryGetCreationSnapshot(Gui inspected, LayoutNodeData* node) {
			ArenaList<GuiStateSnapShot> snapshots = inspected.State.Snapshots;
			int index = node->StateAtCreation;
			if (index < 0 || index >= snapshots.Count)
				return null;
			return snapshots.GetPtr(index);
		}

		static string SafeReadProp(Gui inspected, GuiStateSnapShot* snap, GuiState.StateProp prop) {
			if (!DebuggerViewShared.TryReadSnapshotPropertyValue(inspected, snap, prop, out string value))
				return "(unavailable)";

			return value;
		}

		/// <summary>
		/// Lists up to maxItems run indices plus a remainder. Example: 6 runs with maxItems 4 give
		/// "#0, #1, #2, #3, +2 more"; 0 runs give "(none)".
		/// </summary>
		static string DescribeFirstSections(CrossPassTextLayout* layout, int maxItems) {
			long count = layout->Runs.Count;
			long limit = count < maxItems ? count : maxItems;
			string result = string.Empty;
			for (long i = 0; i < limit; i++)
				AppendListPart(ref result, $"#{i}");
			if (count > limit)
				AppendListPart(ref result, $"+{count - limit} more");
			return result.Length == 0 ? "(none)" : result;
		}

		/// <summary>
		/// The same listing as DescribeFirstSections, applied to the layout's outputs.
		/// </summary>
		static string DescribeFirstOutputs(CrossPassTextLayout* layout, int maxItems) {
			long count = layout->Outputs.Count;
			long limit = count < maxItems ? count : maxItems;
			string result = string.Empty;
			for (long i = 0; i < limit; i++)
				AppendListPart(ref result, $"#{i}");
			if (count > limit)
				AppendListPart(ref result, $"+{count - limit} more");
			return result.Length == 0 ? "(none)" : result;
		}

		/// <summary>
		/// Collapsed by default. Shows the interactable's identity, mode, rect, links and mouse
		/// state, then flag grids and the argument data of each interaction present this frame.
		/// </summary>
		static void DrawInteractableSection(Gui gui, LayoutNodeData* node, InteractableData* data) {
			using var _scopeScope = gui.EnterDataScope("details.interactable");

			if (!BeginDetailsSection(gui, "Interactable", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			// The default id means no explicit id, shown as "(anonymous)".
			bool hasIdDisplay = data->Id != default;
			DrawDetailRow(gui, "ID", hasIdDisplay ? FormatTagIdDisplay(data->Id.ToString()) : "(anonymous)", hasIdDisplay ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Mode", data->Mode.ToString(), GetGuiModeColor(gui, data->Mode));
			DrawDetailRow(gui, "Rect", FormatRect(data->Rect), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "State Index", data->StateIndex.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Focus Reason", data->FocusReason.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Propagation", data->PropagationSettings.ToString(), gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Parent", DescribePointer(data->Parent), data->Parent != null ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
			// "Direct" when the interactable has its own layout node, "Fallback (parent)" when
			// only a parent node is set, otherwise "(none)".
			DrawDetailRow(gui, "Layout Source", data->LayoutNodePtr != null ? "Direct" : (data->ParentLayoutNodePtr != null ? "Fallback (parent)" : "(none)"), data->LayoutNodePtr != null ? gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textMuted);
			DrawDetailRow(gui, "Focus Nav", $"Prev: {DescribePointer(data->PreviousFocusableElement)}, Next: {DescribePointer(data->NextFocusableElement)}", gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Mouse", $"Over: {BoolLabel(data->State.MouseOver)}, Hold: {data->State.MouseHold}", data->State.MouseOver ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Visibility / Drag", $"Visible: {BoolLabel(data->State.WasVisible)}, Dragging: {BoolLabel(data->State.IsDragging)}", data->State.IsDragging ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary);
			// Green when the interactable's state index matches the node's creation state, warning
			// otherwise.
			DrawDetailRow(gui, "State Cross-Ref", $"interactable {data->StateIndex} | node creation {node->StateAtCreation} | node restore {node->StateToRestoreTo}", data->StateIndex == node->StateAtCreation ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().warning, wrap: true);

			// The second argument decides highlighting. For Requested, that marks which requested
			// interactions are also present.
			DrawInteractionsFlagGrid(gui, "Requested", (ulong)data->RequestFlags, (ulong)data->PresentFlags);
			DrawInteractionsFlagGrid(gui, "Present", (ulong)data->PresentFlags, (ulong)data->PresentFlags);
			DrawInteractionsFlagGrid(gui, "Allowed", (ulong)data->AllowedEvents, (ulong)data->PresentFlags);
			DrawInteractionsFlagGrid(gui, "Child Present", (ulong)data->ChildPresentFlags, (ulong)data->ChildPresentFlags);

			{
				// Requested but not allowed. Example: requested Click|Hover with Click allowed
				// leaves Hover. The grid is drawn only when this is non-zero.
				var dropMask = (Interactions)((int)data->RequestFlags & ~(int)data->AllowedEvents);
				if ((int)dropMask != 0)
					DrawInteractionsFlagGrid(gui, "Silently Dropped", (ulong)dropMask, (ulong)dropMask);
			}

			// Each argument row is drawn only when its interaction flag is present, so stale
			// argument data is not shown.
			if ((data->PresentFlags & (Interactions.Click | Interactions.ContextClick)) != 0) {
				ref ClickArgs args = ref data->Args.ClickArgs;
				DrawDetailRow(gui, "Click", $"pos {FormatVector(args.Position)} btn {args.MouseButton} count {args.Count} t {args.LastClickTime:0.00}", gui.GetDebuggerColors().textSecondary, wrap: true);
			}

			if ((data->PresentFlags & Interactions.Hold) != 0) {
				ref HoldArgs args = ref data->Args.HoldArgs;
				DrawDetailRow(gui, "Hold", $"start {FormatVector(args.HoldStartPosition)} delta {FormatVector(args.HoldMouseDelta)} dist {args.TotalMouseDeltaDistance:0.0} t {args.HoldStartTime:0.00} btn {args.MouseButton}", gui.GetDebuggerColors().textSecondary, wrap: true);
			}

			if ((data->PresentFlags & (Interactions.Drag | Interactions.DragStart | Interactions.DragEnd)) != 0) {
				ref DragArgs args = ref data->Args.DragArgs;
				DrawDetailRow(gui, "Drag", $"start {FormatVector(args.DragStartPosition)} delta {FormatVector(args.DragDelta)} accum {FormatVector(args.AccumulatedDragDelta)} dist {args.TotalDragDistance:0.0} t {args.DragStartTime:0.00} btn {args.MouseButton}", gui.GetDebuggerColors().textSecondary, wrap: true);
			}

			if ((data->PresentFlags & Interactions.Pan) != 0) {
				ref PanArgs args = ref data->Args.PanArgs;
				DrawDetailRow(gui, "Pan", $"start {FormatVector(args.PanStartPosition)} t {args.PanStartTime:0.00} axes ({args.XAxis:0.00}, {args.YAxis:0.00})", gui.GetDebuggerColors().textSecondary, wrap: true);
			}

			if ((data->PresentFlags & Interactions.Hover) != 0) {
				ref HoverArgs args = ref data->Args.HoverArgs;
				DrawDetailRow(gui, "Hover", $"pos {FormatVector(args.Position)}", gui.GetDebuggerColors().textSecondary);
			}

			if ((data->PresentFlags & Interactions.Scroll) != 0) {
				DrawDetailRow(gui, "Scroll", FormatVector(data->Args.ScrollArgs), gui.GetDebuggerColors().textSecondary);
			}
		}

		static string FormatVector(System.Numerics.Vector2 v) {
			return $"({v.X:0.0}, {v.Y:0.0})";
		}

		/// <summary>
		/// Collapsed by default. One indicator row per node property flag, then both axes'
		/// dimension flags in compact form.
		/// </summary>
		static void DrawFlagsSection(Gui gui, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.flags");

			if (!BeginDetailsSection(gui, "Flags", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			DrawFlagSummaryRow(gui, "FlowX", (node->Props.Flags & NodePropertyFlags.FlowX) != 0);
			DrawFlagSummaryRow(gui, "FlowReverse", (node->Props.Flags & NodePropertyFlags.FlowReverse) != 0);
			DrawFlagSummaryRow(gui, "WrapResolving", (node->Props.Flags & NodePropertyFlags.WrapResolving) != 0);
			DrawFlagSummaryRow(gui, "WrapResolved", (node->Props.Flags & NodePropertyFlags.WrapResolved) != 0);
			DrawFlagSummaryRow(gui, "PositionResolving", (node->Props.Flags & NodePropertyFlags.PositionResolving) != 0);
			DrawFlagSummaryRow(gui, "PositionResolved", (node->Props.Flags & NodePropertyFlags.PositionResolved) != 0);
			DrawFlagSummaryRow(gui, "RequiresCtxHeight", (node->Props.Flags & NodePropertyFlags.ContentSizeDelegateRequiresContextHeightInsteadOfWidth) != 0);
			DrawFlagSummaryRow(gui, "TextMaxDefaultX", (node->Props.Flags & NodePropertyFlags.SetTextLayoutMaxSizeDefaultX) != 0);
			DrawFlagSummaryRow(gui, "TextMaxDefaultY", (node->Props.Flags & NodePropertyFlags.SetTextLayoutMaxSizeDefaultY) != 0);
			DrawFlagSummaryRow(gui, "ShallowContent", (node->Props.Flags & NodePropertyFlags.ComputeShallowContentRect) != 0);

			DrawDetailRow(gui, "Dim Flags X", FormatDimensionFlags(node->X.Properties.Flags), gui.GetDebuggerColors().textSecondary, wrap: true);
			DrawDetailRow(gui, "Dim Flags Y", FormatDimensionFlags(node->Y.Properties.Flags), gui.GetDebuggerColors().textSecondary, wrap: true);
		}

		/// <summary>
		/// Builds a compact list of dimension flags. Each property gets a [Defined, resolving,
		/// Resolved] triple. Example: MinIsDefined and MinResolved give "Min[D-R]". No flags gives
		/// "(none)".
		/// </summary>
		static string FormatDimensionFlags(DimensionPropertyFlags flags) {
			string result = string.Empty;

			AppendFlag(ref result, flags, DimensionPropertyFlags.IsYDimension, "IsY");

			AppendTriple(ref result, flags, "Min",
				DimensionPropertyFlags.MinIsDefined, DimensionPropertyFlags.MinResolving, DimensionPropertyFlags.MinResolved);
			AppendTriple(ref result, flags, "Max",
				DimensionPropertyFlags.MaxIsDefined, DimensionPropertyFlags.MaxResolving, DimensionPropertyFlags.MaxResolved);
			AppendTriple(ref result, flags, "Gap",
				DimensionPropertyFlags.GapIsDefined, DimensionPropertyFlags.GapResolving, DimensionPropertyFlags.GapResolved);
			AppendTriple(ref result, flags, "MarBegin",
				DimensionPropertyFlags.MarginBeginIsDefined, DimensionPropertyFlags.MarginBeginResolving, DimensionPropertyFlags.MarginBeginResolved);
			AppendTriple(ref result, flags, "MarEnd",
				DimensionPropertyFlags.MarginEndIsDefined, DimensionPropertyFlags.MarginEndResolving, DimensionPropertyFlags.MarginEndResolved);
			AppendTriple(ref result, flags, "PadBegin",
				DimensionPropertyFlags.PaddingBeginIsDefined, DimensionPropertyFlags.PaddingBeginResolving, DimensionPropertyFlags.PaddingBeginResolved);
			AppendTriple(ref result, flags, "PadEnd",
				DimensionPropertyFlags.PaddingEndIsDefined, DimensionPropertyFlags.PaddingEndResolving, DimensionPropertyFlags.PaddingEndResolved);

			AppendFlag(ref result, flags, DimensionPropertyFlags.SizeResolving, "SizeResolving");
			AppendFlag(ref result, flags, DimensionPropertyFlags.SizeResolved, "SizeResolved");
			AppendFlag(ref result, flags, DimensionPropertyFlags.ChildFlowDirExpandResolving, "ChildExpResolving");
			AppendFlag(ref result, flags, DimensionPropertyFlags.ChildFlowDirExpandResolved, "ChildExpResolved");
			AppendFlag(ref result, flags, DimensionPropertyFlags.HasAnyExpand, "HasAnyExpand");

			return result.Length == 0 ? "(none)" : result;
		}

		static void AppendFlag(ref string result, DimensionPropertyFlags flags, DimensionPropertyFlags bit, string name) {
			if ((flags & bit) != 0)
				AppendListPart(ref result, name);
		}

		/// <summary>
		/// Adds "prefix[...]" only when at least one of the three bits is set. A '-' marks each
		/// clear position.
		/// </summary>
		static void AppendTriple(
			ref string result,
			DimensionPropertyFlags flags,
			string prefix,
			DimensionPropertyFlags def, DimensionPropertyFlags rsv, DimensionPropertyFlags rsd) {
			char defc = (flags & def) != 0 ? 'D' : '-';
			char rsvc = (flags & rsv) != 0 ? 'r' : '-';
			char rsdc = (flags & rsd) != 0 ? 'R' : '-';
			if (defc != '-' || rsvc != '-' || rsdc != '-')
				AppendListPart(ref result, $"{prefix}[{defc}{rsvc}{rsdc}]");
		}

		/// <summary>
		/// Joins parts with ", ", with no separator before the first part.
		/// </summary>
		static void AppendListPart(ref string result, string part)
			=> result = result.Length == 0 ? part : $"{result}, {part}";

		/// <summary>
		/// Draws a clickable header and, while open or animating, enters a content node for the
		/// caller. On true the caller owns contentScope and must dispose it to close the content
		/// node.
		/// </summary>
		static bool BeginDetailsSection(Gui gui, string title, bool defaultOpen, out EnteredLayoutNodeScope contentScope) {
			contentScope = default;
			// The open flag comes from storage in the caller's current data scope. defaultOpen
			// applies only the first time that flag is created.
			ref bool isOpen = ref gui.Storage.GetBool(defaultOpen);
			// Smoothed toward 1 when open and 0 when closed, so content keeps drawing through the
			// closing animation.
			float openAmount = Animations.SmoothLerp(gui, isOpen ? 1f : 0f, IndentWidth);

			LayoutNode header = gui.Node(Size.Expand(), LayoutDebugger.DetailsSectionHeaderHeight)
				.FlowX()
				.PaddingX(10f)
				.Gap(6f)
				.ContentAlignY(0.5f);

			using (header.Enter()) {
				Interactable interactable = header.GetInteractable();
				gui.DrawRect(header.Rect, gui.GetDebuggerColors().surfaceElevated);
				gui.DrawRect(header.Rect.AlignBottom(1f), gui.GetDebuggerColors().divider);

				if (interactable.OnHover())
					gui.DrawRect(header.Rect, gui.GetDebuggerColors().surfaceHover);

				// A left click toggles the stored flag. The animation follows from the next
				// SmoothLerp call.
				if (interactable.OnClick(MouseButtons.Left))
					isOpen = !isOpen;

				// The arrow turns a quarter turn from 3π/4 (closed) to 5π/4 (open). The move
				// offsets shift with openAmount to keep it visually centred.
				SdShape arrow = SdShape.RightTriangle(8f, 8f)
					.Move(-1.2f * openAmount, -2.8f * openAmount)
					.Rotate((Angle)(3f * MathF.PI / 4f + MathF.PI / 2f * openAmount));
				gui.DrawSdShape(gui.Node(12f, Size.Expand()).Rect.Center, arrow)
					.SolidColor(gui.GetDebuggerColors().accent.WithAlpha(0.45f + 0.35f * openAmount));

				gui.SetTextSize(11f);
				gui.SetTextColor(PgColor.Lerp(gui.GetDebuggerColors().textMuted, gui.GetDebuggerColors().textPrimary, openAmount));
				gui.DrawText(title);
			}

			// Only a fully closed section skips its content. Any openAmount above 0 still draws.
			if (openAmount <= 0f)
				return false;

			LayoutNode content = gui.Node(Size.Expand(), Size.Fit);
			contentScope = content.Enter();
			// A negative bottom margin removes the hidden part of the content's height. Example:
			// openAmount 0.25 and height 200 give −150, so the section takes 50 pixels.
			content.MarginBottom((1f - openAmount) * -content.Rect.Height);
			// Scales vertically about the top edge so the content unfolds downward, and fades it
			// by the same amount.
			gui.SetScale(new System.Numerics.Vector2(1f, openAmount), content.Rect.TopCenter, true);
			gui.SetOpacity(openAmount);
			return true;
		}

		/// <summary>
		/// Places two metric cards side by side. Both expand, so they share the row width equally.
		/// </summary>
		static void DrawMetricPairRow(
			Gui gui,
			(string Label, string Value, PgColor Color) left,
			(string Label, string Value, PgColor Color) right
		) {
			using var row = gui.Node(Size.Expand(), Size.Fit)
				.FlowX()
				.Gap(8f)
				.Padding(10f, 8f)
				.Enter();

			DrawMetricCard(gui, left.Label, left.Value, left.Color);
			DrawMetricCard(gui, right.Label, right.Value, right.Color);
		}

		/// <summary>
		/// A rounded card with a small muted label above a word-wrapped value.
		/// </summary>
		static void DrawMetricCard(Gui gui, string label, string value, PgColor color) {
			using var card = gui.Node(Size.Expand(), Size.Fit)
				.Padding(8f)
				.Gap(3f)
				.Enter();

			gui.DrawSdBackgroundRect(4f)
				.SolidColor(gui.GetDebuggerColors().surface)
				.Stroke(gui.GetDebuggerColors().borderStrong, 1f);

			gui.SetTextSize(10f);
			gui.SetTextColor(gui.GetDebuggerColors().textMuted);
			DebuggerText.DrawSelectableText(gui, label);

			gui.SetTextSize(11f);
			gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
			gui.SetWordWrap(WordWrap.Word);
			DebuggerText.DrawSelectableText(gui, value);
		}

		/// <summary>
		/// Every detail row shares a 116-pixel label column. The flag grid below uses the same
		/// width so its labels line up.
		/// </summary>
		static void DrawDetailRow(Gui gui, string label, string value, PgColor valueColor, bool wrap = false)
			=> DebuggerViewUi.DrawKeyValueRow(gui, label, value, valueColor, wrap, 116f);

		/// <summary>
		/// A 20-pixel row with the shared bool indicator and a label that dims when the flag is
		/// off.
		/// </summary>
		static void DrawFlagSummaryRow(Gui gui, string label, bool value) {
			using var row = gui.Node(Size.Expand(), 20f)
				.FlowX()
				.PaddingX(10f)
				.Gap(8f)
				.ContentAlignY(0.5f)
				.Enter();

			DrawBoolIndicatorCell(gui, value, gui.GetDebuggerColors().accent);
			gui.SetTextSize(11f);
			gui.SetTextColor(value ? gui.GetDebuggerColors().textSecondary : gui.GetDebuggerColors().textDisabled);
			DebuggerText.DrawSelectableText(gui, label);
		}

		/// <summary>
		/// Draws one badge per set bit of flags, lowest bit first. Bits also set in activeFlags get
		/// the accent colour, the rest are muted. Only the low 24 bits are considered.
		/// </summary>
		static void DrawInteractionsFlagGrid(Gui gui, string label, ulong flags, ulong activeFlags) {
			flags &= 0xFFFFFFUL;
			activeFlags &= 0xFFFFFFUL;

			using var row = gui.Node(Size.Expand(), Size.Fit)
				.FlowX()
				.PaddingX(10f)
				.PaddingY(5f)
				.Gap(8f)
				.Enter();

			gui.DrawRect(gui.CurrentNode.Rect.AlignBottom(1f), gui.GetDebuggerColors().dividerSubtle);

			using (gui.Node(116f, Size.Fit).Enter()) {
				gui.SetTextSize(11f);
				gui.SetTextColor(gui.GetDebuggerColors().textMuted);
				DebuggerText.DrawSelectableText(gui, label);
			}

			using var valueColumn = gui.Node(Size.Expand(), Size.Fit)
				.FlowX()
				.Wrap()
				.Gap(4f)
				.Enter();

			if (flags == 0) {
				gui.SetTextSize(10f);
				gui.SetTextColor(gui.GetDebuggerColors().textDisabled);
				DebuggerText.DrawSelectableText(gui, "None");
				return;
			}

			ulong remaining = flags;
			while (remaining != 0) {
				// Two's complement isolates the lowest set bit. Example: remaining 0b1100 gives
				// bitMask 0b0100, and clearing it leaves 0b1000 for the next pass.
				ulong bitMask = remaining & (~remaining + 1UL);
				// Each badge holds a single bit, so its label is that one Interactions member's
				// name.
				var flag = (Interactions)bitMask;
				bool active = (activeFlags & bitMask) != 0;

				PgColor borderColor = active ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted;
				using (var badge = gui.Node(Size.Fit, 16f)
					.PaddingX(5f)
					.ContentAlignY(0.5f)
					.Enter()) {
					gui.DrawSdBackgroundRect(3f)
						.SolidColor(borderColor.WithAlpha(active ? 0.18f : 0.07f))
						.Stroke(borderColor.WithAlpha(active ? 0.35f : 0.15f), 1f);

					gui.SetTextSize(10f);
					gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
					DebuggerText.DrawSelectableText(gui, flag.ToString());
				}

				remaining &= ~bitMask;
			}
		}

		/// <summary>
		/// A small filled pill with a tinted border, used in the details header.
		/// </summary>
		static void DrawInlineBadge(Gui gui, string text, PgColor color) {
			using var badge = gui.Node(Size.Fit, 15f)
				.PaddingX(5f)
				.ContentAlign(0.5f)
				.Enter();

			gui.DrawSdBackgroundRect(3f)
				.SolidColor(color.WithAlpha(0.16f))
				.Stroke(color.WithAlpha(0.30f), 1f);

			gui.SetTextSize(9f);
			gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
			gui.DrawText(text);
		}

		/// <summary>
		/// One-line summary of a node: address, interactable id, size, flow direction, wrap and
		/// issue. Example: "0x1F40 [anonymous 120x32 FlowY]". Sizes use "0.#", so 120.25 prints as
		/// 120.3.
		/// </summary>
		static string DescribePointer(LayoutNodeData* node) {
			if (node == null)
				return "None";

			string nodeId = DescribeNodeInteractableId(node);
			string flow = (node->Props.Flags & NodePropertyFlags.FlowX) != 0 ? "FlowX" : "FlowY";
			string wrap = node->Props.WrapData.IsWrap() ? " Wrap" : string.Empty;
			string issue = node->IssueId != 0 ? $" issue#{node->IssueId}" : string.Empty;
			return $"0x{(nint)node:X} [{nodeId} {node->Rect.Width:0.#}x{node->Rect.Height:0.#} {flow}{wrap}{issue}]";
		}

		/// <summary>
		/// Nodes with no interactable, or with an interactable that has the default id, are called
		/// "anonymous".
		/// </summary>
		static string DescribeNodeInteractableId(LayoutNodeData* node) {
			if (node == null || node->InteractableElement.DataPtr == null)
				return "anonymous";

			var id = node->InteractableElement.DataPtr->Id;
			if (id == default)
				return "anonymous";
			return FormatTagIdDisplay(id.ToString());
		}

		/// <summary>
		/// Address plus id (or "anonymous") and the interactable's mode.
		/// </summary>
		static string DescribePointer(InteractableData* data) {
			if (data == null)
				return "None";

			string id = data->Id != default ? FormatTagIdDisplay(data->Id.ToString()) : "anonymous";
			return $"0x{(nint)data:X} [{id} {data->Mode}]";
		}

		/// <summary>
		/// Address plus the scope id, or "anonymous" for the default id.
		/// </summary>
		static string DescribePointer(DataScope* scope) {
			if (scope == null)
				return "None";

			string id = scope->Id != default ? FormatTagIdDisplay(scope->Id.ToString()) : "anonymous";
			return $"0x{(nint)scope:X} [{id}]";
		}

		/// <summary>
		/// Null or empty ids give an empty string. Other ids are escaped to one line and cut to
		/// MaxTagIdDisplayChars.
		/// </summary>
		static string FormatTagIdDisplay(string id) {
			if (string.IsNullOrEmpty(id))
				return "";
			return DebuggerViewShared.EscapeForSingleLine(id, LayoutDebugger.MaxTagIdDisplayChars);
		}

		/// <summary>
		/// Address plus the z-index value.
		/// </summary>
		static string DescribePointer(ZIndexNode* node) {
			if (node == null)
				return "None";
			return $"0x{(nint)node:X} [z={node->ZIndex}]";
		}

		/// <summary>
		/// Fallback for plain pointers: hex address, or "None".
		/// </summary>
		static string DescribePointer(void* ptr) {
			return ptr == null ? "None" : $"0x{(nint)ptr:X}";
		}

		/// <summary>
		/// Selected wins over hovered, and both win over the even/odd striping by row index.
		/// </summary>
		static PgColor GetRowColor(Gui gui, int rowIndex, bool isHovered, bool isSelected) {
			if (isSelected)
				return gui.GetDebuggerColors().rowSelected;
			if (isHovered)
				return gui.GetDebuggerColors().rowHover;

			return (rowIndex & 1) == 0
				? gui.GetDebuggerColors().rowEven
				: gui.GetDebuggerColors().rowOdd;
		}

		/// <summary>
		/// Counts hierarchy parents up to the root, so the root is depth 0 and its children are
		/// depth 1.
		/// </summary>
		static int ComputeHierarchyDepth(LayoutNodeData* node) {
			int depth = 0;
			LayoutNodeData* parent = node->Props.HierarchyParent;
			while (parent != null) {
				depth++;
				parent = parent->Props.HierarchyParent;
			}
			return depth;
		}

		/// <summary>
		/// The same three-way version check as the frame/pass section: uninitialized, stale or
		/// fresh. A node without a system shows "No system".
		/// </summary>
		static void DrawVersionRow(Gui gui, LayoutNodeData* node) {
			if (node->System == null) {
				DrawDetailRow(gui, "Version", "No system", gui.GetDebuggerColors().textMuted);
				return;
			}

			NodeVersionBit nodeVersion = (node->NodeVersionBit & NodeVersionBit.VersionMask);
			NodeVersionBit currentVersion = node->System->CurrentPassVersion;

			string versionText;
			PgColor color;
			if (nodeVersion == NodeVersionBit.Undefined) {
				versionText = $"Uninitialized (current: {DescribeVersionBit(currentVersion)})";
				color = gui.GetDebuggerColors().warning;
			} else if (nodeVersion != currentVersion) {
				versionText = $"{DescribeVersionBit(nodeVersion)} (stale, current: {DescribeVersionBit(currentVersion)})";
				color = gui.GetDebuggerColors().warning;
			} else {
				versionText = $"{DescribeVersionBit(nodeVersion)} (fresh)";
				color = gui.GetDebuggerColors().success;
			}

			DrawDetailRow(gui, "Version", versionText, color);
		}

		/// <summary>
		/// Lists the wrap lines in order, stopping at the ColumnFlow bound or the end of the chain.
		/// Any lines not listed are summed into a final "+n more line(s)" row.
		/// </summary>
		static void DrawWrapResultRows(Gui gui, LayoutNodeData* node) {
			WrapResult* wrapResult = node->ComputedWrapResult;
			if (wrapResult == null) {
				DrawDetailRow(gui, "Wrap Result", "(none)", gui.GetDebuggerColors().textMuted);
				return;
			}

			DrawDetailRow(gui, "Wrap Lines", wrapResult->LineCount.ToString(), gui.GetDebuggerColors().textSecondary);
			int idx = 0;
			for (WrapLine* line = wrapResult->FirstLine; line != null && idx < ColumnFlow; line = line->NextLine, idx++) {
				DrawDetailRow(
					gui,
					$"  L{idx}",
					$"nodes {line->NodeCount}, sizeNoExp {line->SizeWithoutExpand:F1}, perp {line->FinalPerpendicularSize:F1}, hasExp {BoolLabel(line->HasExpander)}, hasPerpExp {BoolLabel(line->HasPerpendicularExpander)}",
					gui.GetDebuggerColors().textMuted,
					wrap: true
				);
			}
			if (idx < wrapResult->LineCount)
				DrawDetailRow(gui, "  ...", $"+{wrapResult->LineCount - idx} more line(s)", gui.GetDebuggerColors().textMuted);
		}

		/// <summary>
		/// Walks the parent's full child list for the node's zero-based position and the sibling
		/// total. Example: third of five gives index 2, total 5. A root gives 0 and 0, which the
		/// hierarchy section shows as "(root)".
		/// </summary>
		static void ComputeSiblingPosition(LayoutNodeData* node, out int index, out int total) {
			index = 0;
			total = 0;

			LayoutNodeData* parent = node->Props.HierarchyParent;
			if (parent == null)
				return;

			LayoutNodeData* child = parent->ComputedHierarchy.FirstChild;
			while (child != null) {
				if (child == node)
					index = total;
				total++;
				child = child->ComputedHierarchy.NextSibling;
			}
		}

		/// <summary>
		/// Shows a layout-only link and flags it in the warning colour when it differs from the
		/// generic link. A null layout link is muted and never flagged.
		/// </summary>
		static void DrawHierarchyPointerDiff(Gui gui, string label, LayoutNodeData* layoutPtr, LayoutNodeData* genericPtr) {
			bool hasLayout = layoutPtr != null;
			bool isDifferent = layoutPtr != genericPtr;
			PgColor color = !hasLayout
				? gui.GetDebuggerColors().textMuted
				: (isDifferent ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary);

			string display = DescribePointer(layoutPtr) + (hasLayout && isDifferent ? " (differs from generic)" : "");
			DrawDetailRow(gui, label, display, color);
		}

		/// <summary>
		/// Shows the fit-content cache for one axis: the last measured content size and the context
		/// size it was measured against.
		/// </summary>
		static string FormatFitContentCache(ComputedDimData c) {
			return $"last {c.LastContentSize:F1}px @ ctx {c.ContextSizeForLastContentSize:F1} (allowCtx %: {(c.AllowUseContextSizeForPercentageForLastContentSize ? "yes" : "no")})";
		}

		/// <summary>
		/// "(undefined)" when the IsDefined flag is clear, otherwise the authored size, an arrow,
		/// and the resolved pixels.
		/// </summary>
		static string FormatRawToResolvedSize(Size raw, float resolved, bool isDefined) {
			if (!isDefined)
				return "(undefined)";
			return $"{FormatSize(raw)} → {resolved:F1}px";
		}

		/// <summary>
		/// Percentages are stored as fractions and scaled for display. Example: 0.5 prints as
		/// "50%". Expand with value 1 is plain "Expand"; other weights print the value, such as
		/// "Expand 2". Blend and PercentOf show their proportion index.
		/// </summary>
		static string FormatSize(Size s) {
			return s.Type switch {
				SizeMode.Pixels => $"{s.Value:0.##}px",
				SizeMode.Percentage => $"{s.Value * 100f:0.##}%",
				SizeMode.Expand => s.Value == 1f ? "Expand" : $"Expand {s.Value:0.##}",
				SizeMode.FitContent => "Fit",
				SizeMode.FitLargestContentElement => $"FitLargest {s.Value:0.##}",
				SizeMode.Ratio => $"Ratio {s.Value:0.##}",
				SizeMode.Blend => $"Blend [bidx {s.IndexOfProportions}]",
				SizeMode.PercentOf => $"%of [#{s.IndexOfProportions}]",
				_ => s.Type.ToString(),
			};
		}

		/// <summary>
		/// Pixels and percentages print as in FormatSize. Blend shows its proportion index. Other
		/// modes fall back to the mode name and raw value.
		/// </summary>
		static string FormatMargin(Margin m) {
			return m.Type switch {
				MarginMode.Pixels => $"{m.Value:0.##}px",
				MarginMode.Percentage => $"{m.Value * 100f:0.##}%",
				MarginMode.Blend => $"Blend [bidx {m.IndexOfProportions}]",
				_ => $"{m.Type} {m.Value}",
			};
		}

		/// <summary>
		/// The same formatting rules as FormatMargin, applied to padding.
		/// </summary>
		static string FormatPadding(Padding p) {
			return p.Type switch {
				PaddingMode.Pixels => $"{p.Value:0.##}px",
				PaddingMode.Percentage => $"{p.Value * 100f:0.##}%",
				PaddingMode.Blend => $"Blend [bidx {p.IndexOfProportions}]",
				_ => $"{p.Type} {p.Value}",
			};
		}

		/// <summary>
		/// The same formatting rules as FormatMargin, applied to gaps.
		/// </summary>
		static string FormatGap(Gap g) {
			return g.Type switch {
				GapMode.Pixels => $"{g.Value:0.##}px",
				GapMode.Percentage => $"{g.Value * 100f:0.##}%",
				GapMode.Blend => $"Blend [bidx {g.IndexOfProportions}]",
				_ => $"{g.Type} {g.Value}",
			};
		}

		/// <summary>
		/// The same formatting rules as FormatMargin, applied to content and self offsets.
		/// </summary>
		static string FormatOffset(Offset o) {
			return o.Type switch {
				OffsetMode.Pixels => $"{o.Value:0.##}px",
				OffsetMode.Percentage => $"{o.Value * 100f:0.##}%",
				OffsetMode.Blend => $"Blend [bidx {o.IndexOfProportions}]",
				_ => $"{o.Type} {o.Value}",
			};
		}

		/// <summary>
		/// The two version bits print as v1 and v2 and Undefined as v0. Any other combination
		/// prints its raw bits in hex.
		/// </summary>
		static string DescribeVersionBit(NodeVersionBit bit) {
			return bit switch {
				NodeVersionBit.VersionBit0 => "v1",
				NodeVersionBit.VersionBit1 => "v2",
				NodeVersionBit.Undefined => "v0",
				_ => $"0x{(uint)bit:X}",
			};
		}

		/// <summary>
		/// Rounds to whole pixels. Example: X 10.4, Y 20.6, 99.5 × 40 prints roughly as "(10, 21) ·
		/// 100x40".
		/// </summary>
		static string FormatRect(PgRect rect) {
			return $"({rect.X:0}, {rect.Y:0}) · {rect.Width:0}x{rect.Height:0}";
		}

		/// <summary>
		/// One fixed-width line in left, top, right, bottom order.
		/// </summary>
		static string FormatBoxSides(float left, float top, float right, float bottom) {
			return $"L {left:F1}  T {top:F1}  R {right:F1}  B {bottom:F1}";
		}

		static string BoolLabel(bool value) {
			return value ? "Yes" : "No";
		}

		/// <summary>
		/// "None" without a delegate, "Text Layout" when TryGetTextLayout recognizes it, otherwise
		/// "Custom" with the function address.
		/// </summary>
		static string DescribeContentSizeDelegate(LayoutNodeData* node) {
			if (node->Props.ContentSizeDelegate == null)
				return "None";
			if (TryGetTextLayout(node, out CrossPassTextLayout* _))
				return "Text Layout";
			return $"Custom (0x{(nint)node->Props.ContentSizeDelegate:X})";
		}

		/// <summary>
		/// Enabled is green, Readonly warning, Disabled greyed. Any other mode uses the secondary
		/// text colour.
		/// </summary>
		static PgColor GetGuiModeColor(Gui gui, GuiMode mode) {
			return mode switch {
				GuiMode.Enabled => gui.GetDebuggerColors().success,
				GuiMode.Readonly => gui.GetDebuggerColors().warning,
				GuiMode.Disabled => gui.GetDebuggerColors().textDisabled,
				_ => gui.GetDebuggerColors().textSecondary,
			};
		}

		/// <summary>
		/// Appends rows in pre-order: a node first, then its children in sibling order, and only
		/// for expanded nodes. Each row carries what the tree column needs to draw indentation,
		/// guide lines and the toggle.
		/// </summary>
		static void BuildRows(
			Gui gui,
			LayoutNodeData* node,
			int depth,
			bool hasNextSibling,
			ulong ancestorContinuationMask,
			StorageList<LayoutTreeRow> rows,
			nint selectedNodePtr,
			ref bool selectionPresent
			)
		{
			if (node == null)
				return;

			// The storage scope is tagged with the node address cast to int. A node's expansion
			// flag therefore persists across frames as long as its address does.
			using var nodeScopeScope = gui.EnterDataScope((TagId)(int)node);

			bool hasChildren = node->ComputedHierarchy.FirstChild != null;
			// Nodes at depth 0 and 1 start expanded, so the root's grandchildren are visible on
			// first view. Deeper nodes start collapsed.
			bool* isExpandedPtr = GetExpansionStatePtr(ref gui, defaultExpanded: depth < 2);
			bool isExpanded = *isExpandedPtr;
			// The row keeps a pointer to the stored flag as well as its current value, so the flag
			// can be flipped later without rebuilding the rows.
			rows.Add(new LayoutTreeRow {
				Node = node,
				Depth = depth,
				HasChildren = hasChildren,
				HasNextSibling = hasNextSibling,
				AncestorContinuationMask = ancestorContinuationMask,
				IsExpanded = isExpanded,
				IsExpandedPtr = isExpandedPtr
			});

			if (node == (LayoutNodeData*)selectedNodePtr)
				selectionPresent = true;

			// Collapsed or leaf nodes contribute only their own row.
			if (!hasChildren || !isExpanded)
				return;

			LayoutNodeData* child = node->ComputedHierarchy.FirstChild;
			while (child != null) {
				bool childHasNextSibling = child->ComputedHierarchy.NextSibling != null;
				// The shared helper derives the child's continuation mask from the parent's mask,
				// depth and whether the child has a later sibling. DrawTreeGuides reads this mask
				// to decide which vertical guides to draw.
				ulong childAncestorContinuationMask = DebuggerViewShared.GetChildAncestorContinuationMask(
					ancestorContinuationMask,
					depth,
					childHasNextSibling);
				BuildRows(gui, child, depth + 1, childHasNextSibling, childAncestorContinuationMask, rows, selectedNodePtr, ref selectionPresent);
				child = child->ComputedHierarchy.NextSibling;
			}
		}

		/// <summary>
		/// Table callback. The row is selected when its node address equals the stored selection.
		/// It relies on UserData pointing at the live DrawContext during Table.Draw.
		/// </summary>
		static bool IsRowSelected(nint userData, int rowIndex) {
			DrawContext* context = (DrawContext*)userData;
			return context->Debugger->SelectedNodePtr == (nint)context->Rows[rowIndex].Node;
		}

		/// <summary>
		/// Sets the stored expansion flag of a node and every descendant, including descendants
		/// under collapsed nodes. It enters the same per-node scope as BuildRows, so the writes
		/// reach the same flags.
		/// </summary>
		static void SetExpandedRecursive(Gui gui, LayoutNodeData* node, bool expanded) {
			if (node == null)
				return;

			using var nodeScopeScope = gui.EnterDataScope((TagId)(int)node);
			*GetExpansionStatePtr(ref gui, defaultExpanded: false) = expanded;

			LayoutNodeData* child = node->ComputedHierarchy.FirstChild;
			while (child != null) {
				SetExpandedRecursive(gui, child, expanded);
				child = child->ComputedHierarchy.NextSibling;
			}
		}

		/// <summary>
		/// Returns a raw pointer to the storage bool so callers can read and write it after the
		/// data scope has been left.
		/// </summary>
		static bool* GetExpansionStatePtr(ref Gui gui, bool defaultExpanded) {
			ref bool expanded = ref gui.Storage.GetBool(defaultExpanded);
			return (bool*)Unsafe.AsPointer(ref expanded);
		}

		/// <summary>
		/// Leaves the cell empty when the value is not defined, instead of printing a placeholder.
		/// </summary>
		static void DrawOptionalSizeRawCell(Gui gui, Size propertySize, bool isDefined, Interactable rowInteractable) {
			if (!isDefined)
				return;
			DebuggerText.DrawSelectableCellText(gui, SizeToString(propertySize), rowInteractable);
		}

		/// <summary>
		/// The shared indicator in the success colour.
		/// </summary>
		static void DrawBoolTextCell(Gui gui, bool value) {
			DrawBoolIndicatorCell(gui, value, gui.GetDebuggerColors().success);
		}

		/// <summary>
		/// The shared indicator in the accent colour, matching DrawFlagSummaryRow.
		/// </summary>
		static void DrawFlagCell(Gui gui, bool value) {
			DrawBoolIndicatorCell(gui, value, gui.GetDebuggerColors().accent);
		}

		/// <summary>
		/// A 12-pixel ring with a centre dot. When true the dot uses the active colour; when false
		/// the ring and dot use the faded disabled colour.
		/// </summary>
		static void DrawBoolIndicatorCell(Gui gui, bool value, PgColor activeColor) {
			var holder = gui.Node(12f, 12f).ContentAlign(0.5f);
			using var contents = holder.Enter();

			PgColor color = value ? activeColor : gui.GetDebuggerColors().textDisabled.WithAlpha(0.6f);
			gui.DrawSdCircle(holder.Rect.Center, 4.5f)
				.SolidColor(color.WithAlpha(0.1f))
				.Stroke(color.WithAlpha(0.35f), 1f);

			if (value) {
				gui.DrawSdCircle(holder.Rect.Center, 2.5f).SolidColor(activeColor);
			} else {
				gui.DrawSdCircle(holder.Rect.Center, 2.5f).SolidColor(color);
			}
		}

		/// <summary>
		/// Draws the tree column: ancestor guide lines, an indent of Depth × IndentWidth, an expand
		/// triangle or a same-sized spacer, a "pos" badge when a position parent is set, and a
		/// label. A hovered row also outlines its node over the inspected Gui.
		/// </summary>
		static void DrawNameCell(Gui gui, DrawContext* context, ref LayoutTreeRow row, bool rowHovered, Interactable rowInteractable) {
			LayoutNodeData* node = row.Node;

			using var nodeScopeScope = gui.EnterDataScope((TagId)(int)node);

			using var cell = gui.Node(Size.Expand(), Size.Expand())
				.FlowX()
				.Gap(4f)
				.ContentAlignY(0.5f)
				.Enter();

			DrawTreeGuides(gui, ref row);
			// The spacer shifts everything after it by depth, so child rows line up under their
			// parent's toggle.
			gui.Node(row.Depth * LayoutDebugger.IndentWidth, Size.Expand());
			if (row.HasChildren) {
				LayoutNode toggleCell = gui.Node(8f, 8f);
				using (toggleCell.Enter()) {
					// The triangle turns from 3π/4 when collapsed to 5π/4 when expanded, with a
					// slightly different vertical nudge for each.
					SdShape shape = SdShape.RightTriangle(5.5f, 5.5f)
						.Move(-1.2f, row.IsExpanded ? -1.9f : -1.5f)
						.Rotate((Angle)(row.IsExpanded ? 5f * MathF.PI / 4f : 3f * MathF.PI / 4f));
					gui.DrawSdShape(toggleCell.Rect.Center, shape)
						.SolidColor(gui.GetDebuggerColors().textMuted.WithAlpha(0.65f));
				}
			} else {
				// Leaf rows reserve the same 8 × 8 space, so labels stay aligned with rows that
				// have a toggle.
				gui.Node(8f, 8f);
			}
			if (node->Props.PosParent != null) {
				DrawBadge(gui, "pos", (PgColor)0xCC88FFFFu);
			}
			_ = *node;
			gui.SetTextSize(11f);
			gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
			gui.DrawText("Node");

			if (rowHovered)
				DrawNodeOverlay(gui, context->Inspected, node);
		}

		/// <summary>
		/// Draws a one-pixel vertical line for each ancestor depth whose bit is set in the
		/// continuation mask. Example: depth 2 sits at left + 2 × IndentWidth + 7.
		/// </summary>
		static void DrawTreeGuides(Gui gui, ref LayoutTreeRow row) {
			PgRect cellRect = gui.CurrentNode.Rect;
			PgColor guideColor = gui.GetDebuggerColors().textMuted.WithAlpha(0.28f);

			for (int depth = 0; depth < row.Depth; depth++) {
				if ((row.AncestorContinuationMask & (1UL << depth)) == 0)
					continue;

				float x = GetTreeGuideX(cellRect.Left, depth);
				gui.DrawRect(new PgRect(x, cellRect.Top, 1f, cellRect.Height), guideColor);
			}
		}

		/// <summary>
		/// Offsets each guide by 7 pixels inside its indent step.
		/// </summary>
		static float GetTreeGuideX(float left, int depth) {
			return left + depth * LayoutDebugger.IndentWidth + 7f;
		}

		/// <summary>
		/// A slightly smaller variant of DrawInlineBadge for table cells, with selectable text.
		/// </summary>
		static void DrawBadge(Gui gui, string text, PgColor color) {
			using var badge = gui.Node(Size.Fit, 14f)
				.PaddingX(4f)
				.ContentAlign(0.5f)
				.Enter();

			gui.DrawSdBackgroundRect(3f)
				.SolidColor(color.WithAlpha(0.16f))
				.Stroke(color.WithAlpha(0.35f), 1f);

			gui.SetTextSize(9f);
			gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
			DebuggerText.DrawSelectableText(gui, text);
		}

		/// <summary>
		/// Short labels for table cells, rounded to whole numbers. Example: 0.333 as a percentage
		/// prints "33%". Modes without a case print "Undefined".
		/// </summary>
		static string SizeToString(Size size) {
			return size.Type switch {
				SizeMode.Expand => "Expand",
				SizeMode.Ratio => $"Ratio {size.Value}",
				SizeMode.Pixels => $"{size.Value:0}px",
				SizeMode.Percentage => $"{size.Value * 100f:0}%",
				SizeMode.Expand | SizeMode.Pixels => "Undefined",
				SizeMode.FitContent => "Fit",
				_ => "Undefined",
			};
		}

		/// <summary>
		/// A node counts as text only when its content-size delegate is the text drawing delegate.
		/// Its user data is then read as a CrossPassTextLayout pointer and must be allocated and
		/// not disposed; otherwise the out pointer is null.
		/// </summary>
		static bool TryGetTextLayout(LayoutNodeData* node, out CrossPassTextLayout* layout) {
			layout = null;
			if (node->Props.ContentSizeDelegate == null)
				return false;

			var expectedDelegate = TextDrawingExtensions.LayoutNodeContentSizeDelegatePtr;
			if ((nint)node->Props.ContentSizeDelegate != (nint)expectedDelegate)
				return false;

			layout = (CrossPassTextLayout*)node->Props.ContentSizeDelegateUserData;
			if (!IsTextLayoutAvailable(layout)) {
				layout = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Classifies the position parent: the hierarchy parent gives "Parent", the layout root
		/// gives "Root", and anything else, including no position parent, gives "Custom".
		/// </summary>
		static string GetPosAnchorLabel(LayoutNodeData* node) {
			LayoutNodeData* target = node->Props.PosParent;
			if (target == null)
				return "Custom";
			if (target == node->Props.HierarchyParent)
				return "Parent";
			if (target == node->System->RootNode)
				return "Root";
			return "Custom";
		}

		/// <summary>
		/// Returns the text of a recognized text layout and treats null or empty text as failure.
		/// </summary>
		static bool TryGetNodeText(LayoutNodeData* node, out string text) {
			text = null;
			if (node->Props.ContentSizeDelegate == null)
				return false;

			var expectedDelegate = TextDrawingExtensions.LayoutNodeContentSizeDelegatePtr;
			if ((nint)node->Props.ContentSizeDelegate != (nint)expectedDelegate)
				return false;

			if (!TryGetTextLayout(node, out CrossPassTextLayout* layout))
				return false;

			text = layout->ReadString();
			return !string.IsNullOrEmpty(text);
		}

		/// <summary>
		/// Non-null, allocated and not disposed: the conditions for reading any field of the
		/// layout.
		/// </summary>
		static bool IsTextLayoutAvailable(CrossPassTextLayout* layout) {
			return layout != null
				&& layout->IsAllocated
				&& !layout->IsDisposed;
		}

		/// <summary>
		/// Outlines the node on top of the inspected Gui. Drawing starts from the debugger's base
		/// state, is clipped to the target Gui's rect, and uses z-index 1000 so it sits above
		/// normal content.
		/// </summary>
		static void DrawNodeOverlay(Gui gui, Gui target, LayoutNodeData* node) {
			using (gui.EnterStateScope(gui.State.BaseState)) {
				gui.SetClipRect(target.Rect, true);
				gui.SetZIndex(1000);

				// Uses the transform recorded for the node's creation state when it resolves, so
				// the rects line up with the node as it was drawn. Otherwise it draws
				// untransformed.
				if (DebuggerViewShared.TryResolveStateTransformForOverlay(target, node->StateAtCreation, out System.Numerics.Matrix4x4 transform)) {
					gui.SetTransform(transform, true);
				}

				var layoutNode = new LayoutNode(node);

				// Red marks the outer rect computed by LayoutNode; green marks the node's own rect
				// inside it.
				gui.DrawRect(layoutNode.ComputeOuterRect(), PgColor.Red.WithAlpha(0.16f));
				gui.DrawBorders(layoutNode.ComputeOuterRect(), PgColor.Red.WithAlpha(0.8f), 2);

				gui.DrawRect(layoutNode.Rect, PgColor.Green.WithAlpha(0.14f));
				gui.DrawBorders(layoutNode.Rect, PgColor.Green.WithAlpha(0.8f), 1);
			}
		}
	}
}
