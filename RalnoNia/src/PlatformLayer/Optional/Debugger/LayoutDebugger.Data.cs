/*
 * The Layout tab's state, its tree rows and the table's cells. Each column of the table shows one
 * property of the row's node, in the order the columns are added in Create; pressing a row selects
 * its node, and pressing the selected row again opens or closes it.
 */
using RalnoNia.Internal;
using RalnoNia.Text;

namespace RalnoNia.PlatformLayer.Optional.Debugger
{
	/// <summary>
	/// One row of the flattened layout tree. IsExpanded is the flag's value when the row was built,
	/// and IsExpandedPtr points at the stored flag. OnRowPressed writes the negation of IsExpanded
	/// through the pointer, so the pointer must stay valid for as long as the row list is in use.
	/// </summary>
	public unsafe struct LayoutTreeRow {
		public LayoutNodeData* Node;
		public int Depth;
		public bool HasChildren;
		public bool HasNextSibling;
		public ulong AncestorContinuationMask;
		public bool IsExpanded;
		public bool* IsExpandedPtr;
	}

	public unsafe partial struct LayoutDebugger {
		public const float RowHeight = 22f;
		public const float IndentWidth = 12f;
		public const float TreeMinWidth = 260f;
		public const float DetailsMinWidth = 260f;
		public const float DetailsMaxWidth = 720f;
		public const float DetailsSectionHeaderHeight = 26f;

		const int MaxScopeBreadcrumbDisplayChars = 160;
		public const int MaxTagIdDisplayChars = 64;
		/// <summary>
		/// Named column indices. DrawCell uses bare numbers for the other columns. Inserting a
		/// column therefore means shifting these constants and every literal case after the
		/// insertion point: ColumnComputedW = 12 sits between the literal cases 11 and 13.
		/// </summary>
		const int ColumnComputedW = 12;
		const int ColumnComputedH = 13;
		const int ColumnRectX = 14;
		const int ColumnRectY = 15;
		const int ColumnFlow = 16;
		const int ColumnWrap = 18;
		const int ColumnChildren = 42;

		public Table Table;
		public nint SelectedNodePtr;
		public float DetailsPanelWidth;
		public Gui InspectedGui;


		/// <summary>
		/// Passed to the table callbacks as an nint and cast back. Rows is a raw pointer, and
		/// OnRowPressed and DrawCell index it without checking RowCount. The table must never
		/// report more than RowCount rows.
		/// </summary>
		struct DrawContext {
			public LayoutDebugger* Debugger;
			public LayoutTreeRow* Rows;
			public long RowCount;
			public Gui Gui;
			public Gui Inspected;
		}

		/// <summary>
		/// The first press on a row only selects its node. A second press on the already selected
		/// node toggles expansion, but only if it has children. The comparison must run before
		/// SelectedNodePtr is overwritten; otherwise every press would look like a repeat press and
		/// toggle.
		/// </summary>
		static void OnRowPressed(nint userData, int rowIndex) {
			DrawContext* context = (DrawContext*)userData;
			ref LayoutTreeRow row = ref context->Rows[rowIndex];
			if (context->Debugger->SelectedNodePtr == (nint)row.Node && row.HasChildren)
				*row.IsExpandedPtr = !row.IsExpanded;
			context->Debugger->SelectedNodePtr = (nint)row.Node;
		}

		/// <summary>
		/// Every cell starts with 11pt secondary-colour text that does not wrap. The first switch
		/// handles the columns that draw something other than one string (name, text, size, raw
		/// min/max, flags) and returns. The other columns build a string in the switch expression
		/// and draw it. An unknown column index draws an empty string.
		/// </summary>
		static void DrawCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered, bool rowSelected, Interactable rowInteractable) {
			DrawContext* context = (DrawContext*)userData;
			ref LayoutTreeRow row = ref context->Rows[rowIndex];
			LayoutNodeData* node = row.Node;
			// x and y alias the node's horizontal and vertical data. Several column pairs read the
			// same property from each axis: 6/7 are the sizes, 8/9 the X min and max, 10/11 the Y
			// min and max, and 20 to 29 alternate X and Y.
			ref var x = ref node->X;
			ref var y = ref node->Y;
			NodePropertyFlags flags = node->Props.Flags;
			gui.SetTextSize(11f);
			gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
			gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
			switch (columnIndex) {
				case 0: DrawNameCell(gui, context, ref row, rowHovered, rowInteractable); return;
				// When TryGetNodeText fails, the cell is left empty rather than drawing an empty
				// string.
				case 1: if (TryGetNodeText(node, out string text)) DebuggerText.DrawSelectableCellText(gui, text, rowInteractable); return;
				case 6: DrawText(SizeToString(x.Properties.Size)); return;
				case 7: DrawText(SizeToString(y.Properties.Size)); return;
				// Min and max are drawn together with their defined flags, so the raw cell can
				// tell an unset bound from a bound whose value happens to be set.
				case 8: DrawOptionalSizeRawCell(gui, x.Properties.Min, (x.Properties.Flags & DimensionPropertyFlags.MinIsDefined) != 0, rowInteractable); return;
				case 9: DrawOptionalSizeRawCell(gui, x.Properties.Max, (x.Properties.Flags & DimensionPropertyFlags.MaxIsDefined) != 0, rowInteractable); return;
				case 10: DrawOptionalSizeRawCell(gui, y.Properties.Min, (y.Properties.Flags & DimensionPropertyFlags.MinIsDefined) != 0, rowInteractable); return;
				case 11: DrawOptionalSizeRawCell(gui, y.Properties.Max, (y.Properties.Flags & DimensionPropertyFlags.MaxIsDefined) != 0, rowInteractable); return;
				// FlowReverse appears twice: here as a text cell, and at column 48 as a flag cell.
				case 17: DrawBoolTextCell(gui, (flags & NodePropertyFlags.FlowReverse) != 0); return;
				case ColumnWrap: DrawBoolTextCell(gui, node->Props.WrapData.IsWrap()); return;
				case 41: DrawFlagCell(gui, (flags & NodePropertyFlags.PositionResolved) != 0); return;
				case 44: DrawBoolTextCell(gui, node->Props.HierarchyParent != null); return;
				case 45: DrawBoolTextCell(gui, node->ComputedHierarchy.NextSibling != null); return;
				case 46: DrawBoolTextCell(gui, node->ComputedHierarchy.PrevSibling != null); return;
				case 47: DrawFlagCell(gui, (flags & NodePropertyFlags.FlowX) != 0); return;
				case 48: DrawFlagCell(gui, (flags & NodePropertyFlags.FlowReverse) != 0); return;
				case 49: DrawFlagCell(gui, (flags & NodePropertyFlags.WrapResolving) != 0); return;
				case 50: DrawFlagCell(gui, (flags & NodePropertyFlags.WrapResolved) != 0); return;
				case 51: DrawFlagCell(gui, (flags & NodePropertyFlags.PositionResolving) != 0); return;
				case 52: DrawFlagCell(gui, (flags & NodePropertyFlags.ContentSizeDelegateRequiresContextHeightInsteadOfWidth) != 0); return;
				case 53: DrawFlagCell(gui, (flags & NodePropertyFlags.SetTextLayoutMaxSizeDefaultX) != 0); return;
				case 54: DrawFlagCell(gui, (flags & NodePropertyFlags.SetTextLayoutMaxSizeDefaultY) != 0); return;
				case 55: DrawFlagCell(gui, (flags & NodePropertyFlags.ComputeShallowContentRect) != 0); return;
			}

			// Formatting examples: issue id 0 gives an empty cell, and 7 gives "#7". A computed
			// size of 12.345 gives "12.3" (F1). A content align of 0.5 gives "0.50" (F2). Column
			// 16 reads "X" when FlowX is set and "Y" otherwise.
			DrawText(columnIndex switch {
				2 => DescribeNodeInteractableId(node),
				3 => node->IssueId == 0 ? "" : $"#{node->IssueId}",
				4 => node->StateToRestoreTo.ToString(),
				5 => node->StateAtCreation.ToString(),
				ColumnComputedW => $"{x.Computed.Size:F1}",
				ColumnComputedH => $"{y.Computed.Size:F1}",
				ColumnRectX => $"{node->Rect.X:F1}",
				ColumnRectY => $"{node->Rect.Y:F1}",
				ColumnFlow => (flags & NodePropertyFlags.FlowX) != 0 ? "X" : "Y",
				19 => node->Props.ChildOrder.ToString(),
				20 => FormatGap(x.Properties.Gap),
				21 => FormatGap(y.Properties.Gap),
				22 => FormatPadding(x.Properties.PaddingBegin),
				23 => FormatPadding(y.Properties.PaddingBegin),
				24 => FormatPadding(x.Properties.PaddingEnd),
				25 => FormatPadding(y.Properties.PaddingEnd),
				26 => FormatMargin(x.Properties.MarginBegin),
				27 => FormatMargin(y.Properties.MarginBegin),
				28 => FormatMargin(x.Properties.MarginEnd),
				29 => FormatMargin(y.Properties.MarginEnd),
				30 => $"{x.Properties.ContentAlign:F2}",
				31 => $"{y.Properties.ContentAlign:F2}",
				32 => DescribeContentSizeDelegate(node),
				33 => GetPosAnchorLabel(node),
				34 => DescribePointer(node->Props.PosParent),
				35 => $"{x.Properties.RelativePos.ParentPercentageOffset:F2}",
				36 => $"{x.Properties.RelativePos.PivotPercentageOffset:F2}",
				37 => $"{y.Properties.RelativePos.ParentPercentageOffset:F2}",
				38 => $"{y.Properties.RelativePos.PivotPercentageOffset:F2}",
				39 => FormatOffset(x.Properties.SelfOffset),
				40 => FormatOffset(y.Properties.SelfOffset),
				ColumnChildren => node->ComputedHierarchy.ChildCount.ToString(),
				43 => node->ComputedHierarchy.LayoutChildCount.ToString(),
				_ => "",
			});

			// Captures gui and rowInteractable, so every string cell is drawn as selectable text
			// tied to its row.
			void DrawText(string value) => DebuggerText.DrawSelectableCellText(gui, value, rowInteractable);
		}

		/// <summary>
		/// The section is collapsed by default. When it is closed, nothing is looked up or drawn.
		/// The creation snapshot and the restore snapshot are found separately. "(none)" is shown
		/// only when both are missing.
		/// </summary>
		static void DrawStateSnapshotSection(Gui gui, Gui inspected, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.state");

			if (!BeginDetailsSection(gui, "State Snapshots", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			// Disposes the content scope when the method ends, including the early return after
			// "(none)".
			using var section = contentScope;

			GuiStateSnapShot* createSnap = TryGetCreationSnapshot(inspected, node);
			int restoreIndex = node->StateToRestoreTo;
			// The index is range-checked before GetPtr. With 5 snapshots, an index of -1 or 5
			// yields null, while 0 to 4 yield a pointer.
			GuiStateSnapShot* restoreSnap = restoreIndex >= 0 && restoreIndex < inspected.State.Snapshots.Count
				? inspected.State.Snapshots.GetPtr(restoreIndex)
				: null;
			if (createSnap == null && restoreSnap == null) {
				DrawDetailRow(gui, "Snapshots", "(none)", gui.GetDebuggerColors().textMuted);
				return;
			}

			// Each property row receives both snapshots, so creation and restore values for the
			// same property appear side by side.
			DrawSnapshotRow(gui, inspected, "Z-Index", GuiState.StateProp.ZIndex, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Gui Mode", GuiState.StateProp.GuiMode, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Blend Color", GuiState.StateProp.BlendColor, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Text Font", GuiState.StateProp.TextFont, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Text Size", GuiState.StateProp.TextFontSize, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Text Color", GuiState.StateProp.TextColor, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Line Truncation", GuiState.StateProp.LineTruncation, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Text Drop Shadow", GuiState.StateProp.TextDropShadow, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Text Inner Shadow", GuiState.StateProp.TextInnerShadow, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Text Stroke", GuiState.StateProp.TextStroke, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Scroll View", GuiState.StateProp.ScrollView, createSnap, restoreSnap);
			DrawSnapshotRow(gui, inspected, "Popup", GuiState.StateProp.Popup, createSnap, restoreSnap);
			// Transform and clip area take only the creation snapshot. That snapshot can be null
			// here when only the restore snapshot was found.
			DrawTransformExpanded(gui, inspected, createSnap, "Transform");
			DrawClipAreaExpanded(gui, inspected, createSnap, "Clip Area");
		}

		/// <summary>
		/// Also collapsed by default. The Z Node row is accent-coloured when a z-index node is
		/// found and muted when it is not. The method stops after that row when zNode is null,
		/// because the remaining rows dereference it.
		/// </summary>
		static void DrawZIndexMeshSection(Gui gui, Gui inspected, LayoutNodeData* node) {
			using var _scopeScope = gui.EnterDataScope("details.zindex");

			if (!BeginDetailsSection(gui, "Z-Index & Mesh", defaultOpen: false, out EnteredLayoutNodeScope contentScope))
				return;
			using var section = contentScope;

			ZIndexNode* zNode = TryGetZIndexNode(inspected, node);
			DrawDetailRow(gui, "Z Node", DescribePointer(zNode), zNode != null ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
			if (zNode == null)
				return;
			DrawDetailRow(gui, "Parent", DescribePointer(zNode->Parent), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Interactables", zNode->Interactables.Count.ToString(), gui.GetDebuggerColors().textSecondary);
			DrawDetailRow(gui, "Last Seen Pass", zNode->LastSeenPassCount.ToString(), gui.GetDebuggerColors().textSecondary);
		}
	}
}
