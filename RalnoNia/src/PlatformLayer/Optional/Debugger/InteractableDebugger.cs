/*
 * Shows how pointer input would pass through a user GUI's interactables, drawn inside a debugger
 * GUI either live or as a frozen snapshot. Each Draw first simulates mouse-over across the Z-index
 * tree into the capture buffer's dictionary. Blocker search, row status, selection checks and the
 * overlay all read that table, so the simulation must run first. Trees are walked in processing
 * order: child nodes from last to first, recursively, then a node's interactables from the highest
 * index down. A capture copies rows and freezes the buffer, and the views then read only those
 * rows until Resume or arming a trigger clears them.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct InteractableDebugger {
    // ── Internal capture structures ───────────────────────────────────────────
    public partial struct CaptureBuffer {
        /// <summary>
        /// Both blocker indices start at -1, meaning no blocker row is recorded. Rows starts empty
        /// and the mouse-over table is created with a size argument of 16, both from the given
        /// allocator.
        /// </summary>
        public static CaptureBuffer Create(AllocationContext allocator) {
            return new CaptureBuffer {
                BlockerRowIndex = -1,
                BlockerProcessingIndex = -1,
                Rows = ArenaList<CapturedRow>.Create(allocator, 0),
                LiveMouseOverSim = ArenaDictionary<long, bool>.Create(allocator, 16)
            };
        }

        /// <summary>
        /// Each collection is disposed only when IsAllocated reports it, so a buffer whose
        /// collections were never created is handled.
        /// </summary>
        public void Dispose() {
            if (Rows.IsAllocated) {
                Rows.Dispose();
            }

            if (LiveMouseOverSim.IsAllocated) {
                LiveMouseOverSim.Dispose();
            }
        }

        /// <summary>
        /// Returns the buffer to the live, unfrozen state by clearing the collections rather than
        /// disposing them. FrameCount is not touched, so snapshot numbers keep rising across
        /// resumes.
        /// </summary>
        public void Reset() {
            IsFrozen = false;
            TriggerEvents = Interactions.None;
            CursorPos = default;
            BlockerRowIndex = -1;
            BlockerProcessingIndex = -1;
            LiveBlockerPtr = IntPtr.Zero;
            Rows.Reset();
            LiveMouseOverSim.Clear();
        }
    }

    // ── Colors ─────────────────────────────────────────────────────────────────
    private static PgColor ActiveFill() => new(new PgColor(0x4CAF50FF), 0.18f);
    /// <summary>
    /// Each fill variant passes a status's base color through the two-argument constructor with a
    /// small factor, so the fill and the text color of one status stay paired.
    /// </summary>
    private static PgColor ActiveText() => new PgColor(0x4CAF50FF);
    private static PgColor PassFill() => new(new PgColor(0x2196F3FF), 0.18f);
    private static PgColor PassText() => new PgColor(0x2196F3FF);
    private static PgColor IgnoredFill() => new(new PgColor(0x9C27B0FF), 0.18f);
    private static PgColor IgnoredText() => new PgColor(0x9C27B0FF);
    private static PgColor BlockedFill() => new(new PgColor(0xF44336FF), 0.18f);
    private static PgColor BlockedText() => new PgColor(0xF44336FF); // red text (also ghost-blocked tint)
    private static PgColor BlockerRowBg() => new(new PgColor(0xFF9800FF), 0.09f);
    private static PgColor BlockerBadgeFill() => new(new PgColor(0xFF9800FF), 0.28f);
    private static PgColor BlockerBadgeText() => new PgColor(0xFF9800FF);
    private static PgColor BlockerStripe() => new(new PgColor(0xFF9800FF), 0.6f);
    private static PgColor BlockedStripe() => new(new PgColor(0xF44336FF), 0.45f);
    /// <summary>
    /// The overlay colors are used only by DrawOverlayRect, which derives its faint fills from them
    /// again through the two-argument constructor.
    /// </summary>
    private static PgColor OverlayBlocker() => new PgColor(0xFF9800CC);
    private static PgColor OverlayActive() => new PgColor(0x4CAF5088);
    private static PgColor OverlayPass() => new PgColor(0x2196F388);
    private static PgColor OverlayIgnored() => new PgColor(0x9C27B088);
    private static PgColor OverlayBlocked() => new PgColor(0xF4433655);
    private static PgColor OverlayGhost() => new PgColor(0xFFFFFF14);
    private static PgColor OverlaySelected() => new PgColor(0x8FAADCFF);

    // ── Factory ───────────────────────────────────────────────────────────────

    public static InteractableDebugger Create(ref DebuggerCreateContext context) {
        // SelectedFrozenIndex starts at -1, meaning nothing is selected, and DetailWidth starts at
        // the default, which Draw later clamps to the pane limits.
        InteractableDebugger view = new() {
            Allocator = context.Allocator,
            Capture = CaptureBuffer.Create(context.Allocator),
            SelectedFrozenIndex = -1,
            DetailWidth = DefaultDetailW
        };
        // These six columns must keep the same order and ids as in EnsureRowTable, because
        // DrawInteractableTableCell chooses what to draw by column index 0 to 5.
        view.RowTable = context.CreateTable();
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.status" }, Title = "Status", Width = 90f, MinWidth = 70f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.index" }, Title = "#", Width = 54f, MinWidth = 42f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.z" }, Title = "Z", Width = 58f, MinWidth = 44f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.cause" }, Title = "Cause", Width = 150f, MinWidth = 90f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.events" }, Title = "Events", Width = 280f, MinWidth = 130f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.rect" }, Title = "Rect", Width = 170f, MinWidth = CauseWidth
        });
        return view;
    }

    /// <summary>
    /// The table is disposed only when its column storage exists; EnsureRowTable uses the same null
    /// check to decide whether to rebuild it.
    /// </summary>
    public void Dispose() {
        Capture.Dispose();
        if (RowTable.Columns.Ptr != null) {
            RowTable.Dispose();
        }
    }

    // ── Draw ──────────────────────────────────────────────────────────────────

    public static void Draw(ref InteractableDebugger view, Gui debuggerGui, Gui userGui) {
        // EnsureRowTable rebuilds the table when its columns are not allocated and an allocator is
        // available.
        EnsureRowTable(ref view);
        // Switching to a different user GUI drops the selection, the armed triggers and any
        // snapshot, because these hold pointers and rows from the previous GUI's tree.
        NormalizeInspectedGui(ref view, userGui);
        // A width under 10 is treated as unset, for example the 0 of a zeroed view, and is
        // replaced by the default before the clamp further down.
        if (view.DetailWidth < 10f) {
            view.DetailWidth = DefaultDetailW;
        }

        if (!userGui.IsAllocated) {
            ClearUnavailableGuiState(ref view);
            DebuggerViewUi.DrawEmptyState(debuggerGui, "No selected GUI is available.");
            return;
        }

        ZIndexNode* root = userGui.InternalData.ZIndexNodeSystem.Root;
        if (root == null) {
            ClearUnavailableGuiState(ref view);
            DebuggerViewUi.DrawEmptyState(debuggerGui, "No interactable tree is available.");
            return;
        }

        // This untransformed mouse position is compared against the screen rects from
        // TryComputeScreenRect, which apply each interactable's state transform and clip.
        Vector2 cursor = userGui.InternalData.InputSystem.UntransformedMousePosition;
        // Order matters: the mouse-over table filled here is read by FindBlockerPtr,
        // NormalizeSelection, CaptureFrame and all later status logic in this frame.
        SimulateMouseOver(root, cursor, userGui, ref view.Capture.LiveMouseOverSim);
        // The blocker is stored so that the live table, the overlay and the details pane agree on
        // one blocker for this frame.
        view.Capture.LiveBlockerPtr = FindBlockerPtr(ref view.Capture, root, cursor, userGui);
        // Drops a frozen selection that is out of range or on a header, and a live selection that
        // is no longer relevant under the current cursor.
        NormalizeSelection(ref view, root, userGui, cursor);

        // Space-key trigger
        if (!view.Capture.IsFrozen && userGui.Input.OnKeyDown(Key.Space)) {
            CaptureFrame(ref view.Capture, root, cursor, Interactions.None, userGui, manual: true);
        }
        else if (!view.Capture.IsFrozen && view.WatchingMask != Interactions.None) {
            // Combines the PresentFlags of every interactable in the tree, wherever the cursor is.
            // For example, watching Click while any entity has Click present captures with
            // TriggerEvents set to Click.
            Interactions trigger = ScanPresentFlags(root);
            if ((trigger & view.WatchingMask) != 0) {
                // Only the watched bits are recorded as the trigger: present Hover|Click with a
                // mask of Click records Click.
                CaptureFrame(ref view.Capture, root, cursor, trigger & view.WatchingMask, userGui);
            }
        }

        // The overlay sets its own base-state scope, clip and Z index, so it is drawn ahead of the
        // panel layout without affecting it.
        DrawOverlay(ref view, debuggerGui, userGui, root, cursor);

        Gui gui = debuggerGui;
        using (gui.Node(Size.Expand(), Size.Expand()).Enter()) {
            using (gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter()) {
                // The width of this horizontal row bounds both the details width clamp and the
                // splitter range.
                PgRect contentRect = gui.CurrentNode.Rect;
                DrawTree(ref view, gui, userGui, root, cursor);
                // The details pane appears only when the current mode has a valid selection: a
                // frozen row index in range, or a non-zero live pointer.
                bool hasDetails = view.Capture.IsFrozen
                    ? view.SelectedFrozenIndex >= 0 && view.SelectedFrozenIndex < view.Capture.Rows.Count
                    : view.SelectedPtr != IntPtr.Zero;
                if (hasDetails) {
                    // The upper bound leaves TreeMinWidth, plus the 8 units that DrawSplitter also
                    // subtracts, for the tree. With a content width of 900 it is 892 minus
                    // TreeMinWidth, never below DetailsMinWidth, and DetailsMaxWidth caps it
                    // again.
                    float maxDetailWidth = PgMath.Max(
                        DetailsMinWidth,
                        contentRect.Width - TreeMinWidth - 8f);
                    view.DetailWidth = PgMath.Clamp(
                        view.DetailWidth,
                        DetailsMinWidth,
                        PgMath.Min(DetailsMaxWidth, maxDetailWidth));
                    // The splitter is placed after the tree and before the details pane in the
                    // horizontal flow, so it sits between them.
                    DrawSplitter(ref view, gui, contentRect);
                    DrawDetails(ref view, gui);
                }
            }
        }
    }

    /// <summary>
    /// Besides the selection and the snapshot, this also disarms every trigger, unlike
    /// ClearFrozenCaptureState, which keeps the mask.
    /// </summary>
    private static void ClearUnavailableGuiState(ref InteractableDebugger view) {
        view.SelectedPtr = IntPtr.Zero;
        view.SelectedFrozenIndex = -1;
        view.WatchingMask = Interactions.None;
        view.Capture.Reset();
    }

    private static void NormalizeInspectedGui(ref InteractableDebugger view, Gui userGui) {
        // When the GUI is unchanged nothing is reset, so the selection and the snapshot survive
        // across frames.
        if (view.InspectedGui == userGui) {
            return;
        }

        view.InspectedGui = userGui;
        ClearUnavailableGuiState(ref view);
    }

    /// <summary>
    /// Keeps WatchingMask and the live selection pointer, so resuming returns to live mode with the
    /// same triggers armed.
    /// </summary>
    private static void ClearFrozenCaptureState(ref InteractableDebugger view) {
        view.SelectedFrozenIndex = -1;
        view.Capture.Reset();
    }

    // ── Toolbar ───────────────────────────────────────────────────────────────

    public static void DrawToolbar(ref InteractableDebugger view, Gui gui, Gui userGui) {
        // Runs the same GUI-change check as Draw, so the toolbar never shows triggers or snapshot
        // details from a previously inspected GUI.
        NormalizeInspectedGui(ref view, userGui);
        // With no GUI or no Z tree, the whole state is cleared and the toolbar shows only a LIVE
        // label and a note, with no arm buttons.
        if (!userGui.IsAllocated || userGui.InternalData.ZIndexNodeSystem.Root == null) {
            ClearUnavailableGuiState(ref view);
            DrawStatusLabel(gui, frozen: false);
            gui.SetTextSize(11f);
            gui.SetTextColor(gui.GetDebuggerColors().textDisabled);
            gui.DrawText("No selected GUI");
            return;
        }

        Vector2 cursor = userGui.InternalData.InputSystem.UntransformedMousePosition;

        DrawStatusLabel(gui, view.Capture.IsFrozen);

        gui.SetTextSize(11f);
        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
        gui.DrawText("Arm:");

        // Each button tests for any bit of its mask, so Drag and Focus, which each cover two
        // flags, show as armed when either flag is set.
        DrawArmButton(ref view, gui, "Hover", Interactions.Hover);
        DrawArmButton(ref view, gui, "Press", Interactions.PointerDown);
        DrawArmButton(ref view, gui, "Click", Interactions.Click);
        DrawArmButton(ref view, gui, "Hold", Interactions.Hold);
        DrawArmButton(ref view, gui, "Drag", Interactions.Drag | Interactions.DragStart);
        DrawArmButton(ref view, gui, "Scroll", Interactions.Scroll);
        DrawArmButton(ref view, gui, "Text", Interactions.TextInput);
        DrawArmButton(ref view, gui, "Focus", Interactions.GainedFocus | Interactions.LostFocus);

        gui.Node(Size.Expand(), Size.Expand()); // spacer

        // FrameCount is the value after CaptureFrame's increment and CursorPos is the cursor at
        // capture time; the third capture since creation shows frame 3.
        if (view.Capture.IsFrozen) {
            gui.SetTextSize(11f);
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            // A manual Space capture stores Interactions.None as its trigger, which is what makes
            // this label read manual.
            string reason = view.Capture.TriggerEvents == Interactions.None
                ? "manual"
                : FormatFlags(view.Capture.TriggerEvents);
            gui.DrawText(
                $"frame {view.Capture.FrameCount}  ·  {reason}  ·  @ ({(int)view.Capture.CursorPos.X}, {(int)view.Capture.CursorPos.Y})");

            DrawActionButton(gui, "Resume", out bool resumeClicked);
            if (resumeClicked) {
                ClearFrozenCaptureState(ref view);
            }
        }
        else {
            gui.SetTextSize(11f);
            gui.SetTextColor(gui.GetDebuggerColors().textDisabled);
            gui.DrawText("[Space] snapshot");
            gui.SetTextSize(11f);
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.DrawText($"cursor  {(int)cursor.X}, {(int)cursor.Y}");
        }
    }

    private static void DrawStatusLabel(Gui gui, bool frozen) {
        using (gui.Node(Size.Fit, 22f).PaddingX(10f).ContentAlignX().ContentAlignY().Enter()) {
            PgColor pillBg = frozen
                ? new PgColor(new PgColor(0xFF9800FF), 0.2f) // orange tint when frozen
                : new PgColor(new PgColor(0x4CAF50FF), 0.15f); // green tint when live
            gui.DrawSdBackgroundRect(3f).SolidColor(pillBg);
            gui.SetTextSize(11f);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText(frozen ? "FROZEN" : "LIVE");
        }
    }

    private static void DrawArmButton(ref InteractableDebugger view, Gui gui, string label, Interactions mask) {
        // A button counts as armed when any bit of its mask is set in WatchingMask.
        bool isArmed = (view.WatchingMask & mask) != 0;
        LayoutNode node = gui.Node(Size.Fit, 22f).PaddingX(8f).ContentAlignX().ContentAlignY();
        using (node.Enter()) {
            Interactable button = gui.GetInteractable(node);
            // The click is read after isArmed was computed, so this frame still draws the old
            // state and the toggle shows on the next frame.
            if (button.OnClick()) {
                ToggleArm(ref view, mask);
            }

            bool isHovered = button.OnHover();
            PgColor bg = isArmed
                ? gui.GetDebuggerColors().accentSubtle
                : isHovered
                    ? gui.GetDebuggerColors().rowHover
                    : default;
            PgColor textCol = isArmed || isHovered
                ? gui.GetDebuggerColors().textPrimary
                : gui.GetDebuggerColors().textDisabled;
            // The default color of an idle button fails this alpha test, so no background is drawn
            // for it.
            if (bg.A > 0.01f) {
                gui.DrawSdBackgroundRect(3f).SolidColor(bg);
            }

            gui.SetTextSize(11f);
            gui.SetTextColor(textCol);
            gui.DrawText(label);
        }
    }

    private static void ToggleArm(ref InteractableDebugger view, Interactions mask) {
        // Toggling acts on the whole mask: if any bit is set, all of its bits are cleared;
        // otherwise all are set. Arming also clears a frozen snapshot so the new trigger can fire,
        // while disarming leaves a snapshot in place.
        if ((view.WatchingMask & mask) != 0) {
            view.WatchingMask &= ~mask;
        }
        else {
            view.WatchingMask |= mask;
            ClearFrozenCaptureState(ref view);
        }
    }

    /// <summary>
    /// Reports the click through clicked so the caller acts on it after the button has finished
    /// drawing.
    /// </summary>
    private static void DrawActionButton(Gui gui, string label, out bool clicked) {
        LayoutNode node = gui.Node(Size.Fit, 22f).PaddingX(10f).ContentAlignX().ContentAlignY();
        using (node.Enter()) {
            Interactable button = gui.GetInteractable(node);
            clicked = button.OnClick();
            bool isHovered = button.OnHover();
            gui.DrawSdBackgroundRect(4f)
                .SolidColor(isHovered ? gui.GetDebuggerColors().rowHover : gui.GetDebuggerColors().surfaceElevated);
            gui.SetTextSize(11f);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText(label);
        }
    }

    // ── Tree (dispatch) ───────────────────────────────────────────────────────

    private static void DrawTree(ref InteractableDebugger view, Gui gui, Gui userGui, ZIndexNode* root, Vector2 cursor) {
        using ScratchArena scratch = ScratchArena.Get();
        // The scratch arena spans the whole tree draw, because the frozen report pushes its row
        // array from it and the table reads that array before this scope ends.
        using (gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter()) {
            if (view.Capture.IsFrozen) {
                DrawFrozenReport(ref view, gui, scratch);
            }
            else {
                DrawLiveReport(ref view, gui, userGui, root, cursor);
            }
        }
    }

    // ── Live report ───────────────────────────────────────────────────────────

    private static void DrawLiveReport(ref InteractableDebugger view, Gui gui, Gui userGui, ZIndexNode* root,
        Vector2 cursor) {
        // The list is fetched from the debugger GUI's storage and reset each frame, so rows are
        // rebuilt from the live tree on every Draw; 256 is the size argument of the lookup.
        StorageList<InteractableTableRow> rows = gui.Storage.GetStorageList<InteractableTableRow>(256);
        rows.Reset();
        int index = 0;
        int blockerIndex = -1;
        // index counts the shown rows in processing order and becomes the # displayed;
        // blockerIndex stays -1 until the blocker row is reached.
        BuildLiveRows(ref view.Capture, userGui, root, cursor, view.Capture.LiveBlockerPtr, rows, ref index,
            ref blockerIndex);
        if (rows.Count == 0) {
            DrawEmptyMessage(gui, "No relevant interactables - move cursor over UI or trigger a keyboard event");
            return;
        }

        DrawInteractableTable(ref view, gui, rows.AsView());
    }

    /// <summary>
    /// Builds the rows in the same order used by SimulateMouseOverNode, FindBlockerInNode and
    /// CaptureNodeRecursive, so the # numbers match the order in which hover is claimed.
    /// </summary>
    private static void BuildLiveRows(ref CaptureBuffer capture, Gui userGui, ZIndexNode* zNode, Vector2 cursor,
        IntPtr blockerPtr, StorageList<InteractableTableRow> rows, ref int index, ref int blockerIndex) {
        // Children are visited from LastChild backwards and before this node's own interactables,
        // because the simulation treats children as higher Z.
        for (ZIndexNode* child = zNode->LastChild; child != null; child = child->Previous) {
            BuildLiveRows(ref capture, userGui, child, cursor, blockerPtr, rows, ref index, ref blockerIndex);
        }

        if (!zNode->Interactables.IsAllocated) {
            return;
        }

        // Interactables are scanned from the highest index down, so later entries in the list come
        // earlier in processing.
        for (int i = (int)zNode->Interactables.Count - 1; i >= 0; i--) {
            InteractableData* e = zNode->Interactables[i].DataPtr;
            // Entries with no data, or whose state transform cannot be resolved, are skipped and
            // get no row number.
            if (e == null || !TryComputeScreenRect(e, userGui, out PgRect screenRect)) {
                continue;
            }

            bool rawUnder = screenRect.Contains(cursor);
            // Filtered entries do not advance index, so the # numbers count only shown rows.
            if (!IsLiveRowRelevant(ref capture, e, screenRect, cursor)) {
                continue;
            }

            RowStatus status = ComputeStatus(ref capture, e, rawUnder);
            bool isBlocker = blockerPtr == (IntPtr)e;
            if (isBlocker) {
                // Rows after the blocker carry its number, so BLOCKED rows can name the row that
                // blocked them; rows before it keep -1 and show no cause.
                blockerIndex = index;
            }

            bool simulatedMouseOver = GetSimulatedMouseOver(ref capture, (IntPtr)e);
            // IsDim marks rows with Normal status and no present flags; they are drawn muted and
            // without event chips.
            rows.Add(new InteractableTableRow {
                Kind = InteractableTableRowKind.Live, LivePtr = e, ScreenRect = screenRect,
                ZValue = zNode->ZIndex, Status = status, IsBlocker = isBlocker,
                ProcessingIndex = index, BlockerIndex = blockerIndex,
                MouseOver = simulatedMouseOver, HasFocus = (e->PresentFlags & Interactions.HasFocus) != 0,
                PresentFlags = e->PresentFlags, IsDim = status == RowStatus.Normal && e->PresentFlags == Interactions.None
            });
            index++;
        }
    }

    /// <summary>
    /// Draws rows directly, without the table, walking the tree in the same processing order and
    /// with the same filtering and numbering as BuildLiveRows.
    /// </summary>
    private static void DrawLiveNode(ref CaptureBuffer capture, ref InteractableDebugger view, Gui gui, Gui userGui,
        ZIndexNode* zNode, Vector2 cursor,
        IntPtr blockerPtr, ref int index, ref int blockerIndex, bool isRoot) {
        for (ZIndexNode* child = zNode->LastChild; child != null; child = child->Previous) {
            DrawLiveNode(ref capture, ref view, gui, userGui, child, cursor, blockerPtr, ref index, ref blockerIndex,
                false);
        }

        if (!zNode->Interactables.IsAllocated) {
            return;
        }

        for (int i = (int)zNode->Interactables.Count - 1; i >= 0; i--) {
            InteractableData* e = zNode->Interactables[i].DataPtr;
            if (e == null || !TryComputeScreenRect(e, userGui, out PgRect screenRect)) {
                continue;
            }

            bool rawUnder = screenRect.Contains(cursor);
            if (!IsLiveRowRelevant(ref capture, e, screenRect, cursor)) {
                continue;
            }

            RowStatus status = ComputeStatus(ref capture, e, rawUnder);
            bool isBlocker = blockerPtr == (IntPtr)e;
            if (isBlocker) {
                blockerIndex = index;
            }

            bool simulatedMouseOver = GetSimulatedMouseOver(ref capture, (IntPtr)e);
            DrawLiveRow(ref view, gui, e, screenRect, zNode->ZIndex, status, isBlocker, index, blockerIndex,
                simulatedMouseOver);
            index++;
        }
    }

    private static void DrawLiveRow(ref InteractableDebugger view, Gui gui, InteractableData* e, PgRect screenRect,
        int zValue,
        RowStatus status, bool isBlocker, int index, int blockerIndex, bool simulatedMouseOver) {
        IntPtr ptr = (IntPtr)e;
        bool isSelected = view.SelectedPtr == ptr;
        // Uses the same rule as the IsDim field of table rows.
        bool isDim = status == RowStatus.Normal && e->PresentFlags == Interactions.None;

        LayoutNode rowNode = gui.Node(Size.Expand(), Size.Pixels(RowHeight)).FlowX()
            .ContentAlignY()
            .PaddingX(6f)
            .Gap(4f);
        using (rowNode.Enter()) {
            Interactable rowInteractable = gui.GetInteractable(rowNode);
            if (rowInteractable.OnClick()) {
                view.SelectedPtr = ptr;
            }

            bool rowHovered = rowInteractable.OnHover();
            // Background precedence is: selected, then blocker, then hovered, then alternating by
            // the parity of the index.
            PgColor rowBg = isSelected
                ? gui.GetDebuggerColors().rowSelected
                : isBlocker
                    ? BlockerRowBg()
                    : rowHovered
                        ? gui.GetDebuggerColors().rowHover
                        : index % 2 == 0
                            ? gui.GetDebuggerColors().rowEven
                            : gui.GetDebuggerColors().rowOdd;
            // Debugger chrome: solid rect so text on top stays legible.
            Drawing.DrawRect(gui, rowNode.Rect, rowBg);

            // Left-side stripe for blocker and blocked rows
            DrawLeftStripe(gui, rowNode.Rect, status, isBlocker);

            // Z-value at far left
            using (gui.Node(32f, Size.Expand()).ContentAlignY().Enter()) {
                gui.SetTextColor(gui.GetDebuggerColors().textDisabled);
                gui.SetTextSize(9f);
                gui.DrawText($"z={zValue}");
            }

            // Dim rows keep the badge and cause slots as empty nodes of the same widths, so the
            // index and rect columns line up with normal rows.
            if (isDim) {
                gui.Node(BadgeWidth, Size.Expand());
                gui.Node(CauseWidth, Size.Expand());
                DrawIndexLabel(gui, index, gui.GetDebuggerColors().textDisabled);
                DrawRectLabel(gui, screenRect, gui.GetDebuggerColors().textDisabled);
            }
            else {
                DrawStatusBadge(gui, status, isBlocker, (e->PresentFlags & Interactions.HasFocus) != 0);
                DrawCauseAnnotation(gui, status, isBlocker, blockerIndex, index);
                DrawIndexLabel(gui, index, gui.GetDebuggerColors().textMuted);
                DrawEventFlags(gui, e->PresentFlags, simulatedMouseOver);
                DrawRectLabel(gui, screenRect, gui.GetDebuggerColors().textMuted);
            }
        }
    }

    // ── Frozen report ─────────────────────────────────────────────────────────

    private static void DrawFrozenReport(ref InteractableDebugger view, Gui gui, ScratchArena scratch) {
        // Header rows are left out of the count, so the summary and the empty check consider only
        // captured interactables.
        int consideredCount = 0;
        int blockedCount = 0;
        for (int i = 0; i < view.Capture.Rows.Count; i++) {
            CapturedRow row = view.Capture.Rows[i];
            if (row.IsNodeHeader) {
                continue;
            }

            consideredCount++;
            if (row.Status == RowStatus.Blocked) {
                blockedCount++;
            }
        }

        DrawFrozenSummaryCard(gui, ref view.Capture, consideredCount);

        if (consideredCount == 0) {
            DrawEmptyMessage(gui, "No interactables were under the cursor when the event fired");
            return;
        }

        // Max with 1 keeps the requested size positive. Count is then set to 0 and grows by one
        // entry per captured row, headers included.
        View<InteractableTableRow> rows = scratch.PushArray<InteractableTableRow>(PgMath.Max(1L, view.Capture.Rows.Count));
        rows.Count = 0;
        for (int i = 0; i < view.Capture.Rows.Count; i++) {
            CapturedRow row = view.Capture.Rows[i];
            // FrozenIndex is the position in Capture.Rows, which SelectedFrozenIndex and the
            // frozen overlay compare against; every row shares the capture's
            // BlockerProcessingIndex.
            rows[rows.Count++] = new InteractableTableRow {
                Kind = row.IsNodeHeader ? InteractableTableRowKind.FrozenHeader : InteractableTableRowKind.FrozenData,
                FrozenIndex = i,
                FrozenRow = row,
                ScreenRect = row.ScreenRect,
                ZValue = row.ZValue,
                Status = row.Status,
                IsBlocker = row.IsBlocker,
                ProcessingIndex = row.ProcessingIndex,
                BlockerIndex = view.Capture.BlockerProcessingIndex,
                MouseOver = row.MouseOver,
                HasFocus = row.HasFocus,
                PresentFlags = row.PresentFlags,
                HeaderDepth = row.ZNodeDepth,
                IsDim = row.Status == RowStatus.Normal && row.PresentFlags == Interactions.None
            };
        }

        DrawInteractableTable(ref view, gui, rows);
    }

    private static void DrawFrozenSummaryCard(Gui gui, ref CaptureBuffer capture, int consideredCount) {
        using (gui.Node(Size.Expand(), Size.Fit).FlowY().Padding(10f).Gap(3f).Enter()) {
            Drawing.DrawRect(gui, gui.CurrentNode.Rect, gui.GetDebuggerColors().surfaceElevated);
            Drawing.DrawRect(gui, gui.CurrentNode.Rect.AlignBottom(1f),
                gui.GetDebuggerColors().dividerSubtle);

            using (gui.Node(Size.Expand(), Size.Fit).Enter()) {
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                gui.SetTextSize(12f);
                // The noun takes an s unless the count is 1: 1 interactable, but 3 interactables.
                gui.DrawText($"{consideredCount} interactable{(consideredCount != 1 ? "s" : "")} considered");
            }

            using (gui.Node(Size.Expand(), Size.Fit).Enter()) {
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                gui.SetTextSize(11f);
                string triggerReason = capture.TriggerEvents == Interactions.None
                    ? "Manual"
                    : FormatFlags(capture.TriggerEvents);
                gui.DrawText(
                    $"Triggered: {triggerReason}  ·  frame {capture.FrameCount}  ·  cursor ({(int)capture.CursorPos.X}, {(int)capture.CursorPos.Y})");
            }
        }
    }

    private static void DrawInteractableTable(ref InteractableDebugger view, Gui gui,
        View<InteractableTableRow> rows) {
        if (rows.Count == 0) {
            return;
        }

        // fixed pins the view so its address can be placed in the context. The context lives on
        // this stack frame, so UserData is valid only while RowTable.Draw runs, and callbacks must
        // not keep it.
        fixed (InteractableDebugger* debugger = &view) {
            InteractableTableDrawContext context = new() {
                Debugger = debugger,
                Rows = rows
            };
            // The table calls back through these static function pointers with UserData and a row
            // index; RowCount bounds the indices they receive.
            view.RowTable.Draw(gui, new Table.DrawArgs {
                UserData = (IntPtr)Unsafe.AsPointer(ref context),
                RowCount = (int)rows.Count,
                RowHeight = RowHeight,
                AlternatingRows = true,
                IsRowSelected = &IsInteractableRowSelected,
                OnRowPressed = &OnInteractableRowPressed,
                DrawCell = &DrawInteractableTableCell,
                OnKeyDown = &OnInteractableTableKeyDown
            });
        }
    }

    private static bool TryGetInteractableRow(InteractableTableDrawContext* context, int rowIndex,
        out InteractableTableRow row) {
        row = default;
        // Rejects a null context and any index outside the row view, so callbacks accept the -1
        // that keyboard navigation can produce.
        if (context == null || rowIndex < 0 || rowIndex >= context->Rows.Count) {
            return false;
        }

        row = context->Rows[rowIndex];
        return true;
    }

    private static bool IsInteractableRowSelected(IntPtr userData, int rowIndex) {
        InteractableTableDrawContext* context = (InteractableTableDrawContext*)userData;
        if (!TryGetInteractableRow(context, rowIndex, out InteractableTableRow row) ||
            row.Kind == InteractableTableRowKind.FrozenHeader) {
            return false;
        }

        // Live rows match by interactable pointer and frozen data rows by their index in
        // Capture.Rows; header rows are never selected.
        return row.Kind == InteractableTableRowKind.Live
            ? context->Debugger->SelectedPtr == (IntPtr)row.LivePtr
            : context->Debugger->SelectedFrozenIndex == row.FrozenIndex;
    }

    private static void OnInteractableRowPressed(IntPtr userData, int rowIndex) {
        InteractableTableDrawContext* context = (InteractableTableDrawContext*)userData;
        if (!TryGetInteractableRow(context, rowIndex, out InteractableTableRow row) ||
            row.Kind == InteractableTableRowKind.FrozenHeader) {
            return;
        }

        // Selecting a live row clears the frozen index and the reverse, so only one kind of
        // selection is held at a time.
        if (row.Kind == InteractableTableRowKind.Live) {
            context->Debugger->SelectedPtr = (IntPtr)row.LivePtr;
            context->Debugger->SelectedFrozenIndex = -1;
            return;
        }

        context->Debugger->SelectedFrozenIndex = row.FrozenIndex;
        context->Debugger->SelectedPtr = IntPtr.Zero;
    }

    private static void OnInteractableTableKeyDown(IntPtr userData, Key key, bool altHeld) {
        if (key is not (Key.ArrowUp or Key.ArrowDown)) {
            return;
        }

        InteractableTableDrawContext* context = (InteractableTableDrawContext*)userData;
        int selectedRow = FindSelectedInteractableRow(context);
        int direction = key == Key.ArrowUp ? -1 : 1;
        // Alt, or having no selection, jumps to an end: ArrowUp starts just past the last row and
        // ArrowDown just before the first, so the first step lands on the last or first row. With
        // 10 rows, ArrowUp with Alt starts at 10 and tries 9 first.
        int startIndex = altHeld || selectedRow < 0 ? key == Key.ArrowUp ? (int)context->Rows.Count : -1 : selectedRow;
        int nextRow = FindNextSelectableInteractableRow(context, startIndex, direction);
        // At either end the current selection is kept. With no selection and no selectable row,
        // nextRow stays -1 and the bounds check in the press handler ignores it.
        if (nextRow < 0 && selectedRow >= 0) {
            nextRow = selectedRow;
        }

        OnInteractableRowPressed(userData, nextRow);
    }

    private static int FindSelectedInteractableRow(InteractableTableDrawContext* context) {
        for (int rowIndex = 0; rowIndex < context->Rows.Count; rowIndex++) {
            // Passes the context pointer as user data to the selection callback, so the same rule
            // decides which row is selected.
            if (IsInteractableRowSelected((IntPtr)context, rowIndex)) {
                return rowIndex;
            }
        }

        return -1;
    }

    private static int FindNextSelectableInteractableRow(InteractableTableDrawContext* context, int startIndex,
        int direction) {
        // Steps from startIndex in the given direction and skips header rows; -1 means no data row
        // remains in that direction.
        for (int rowIndex = startIndex + direction;
             rowIndex >= 0 && rowIndex < context->Rows.Count;
             rowIndex += direction) {
            if (context->Rows[rowIndex].Kind != InteractableTableRowKind.FrozenHeader) {
                return rowIndex;
            }
        }

        return -1;
    }

    private static void DrawInteractableTableCell(Gui gui, IntPtr userData, int rowIndex, int columnIndex,
        bool rowHovered, bool rowSelected, Interactable rowInteractable) {
        InteractableTableDrawContext* context = (InteractableTableDrawContext*)userData;
        if (!TryGetInteractableRow(context, rowIndex, out InteractableTableRow row)) {
            return;
        }

        // Header rows get their own cells and no status stripe.
        if (row.Kind == InteractableTableRowKind.FrozenHeader) {
            DrawInteractableHeaderCell(gui, row, columnIndex, rowInteractable);
            return;
        }

        // The status stripe is drawn only in the first column, at its left edge.
        if (columnIndex == 0) {
            DrawLeftStripe(gui, gui.CurrentNode.Rect, row.Status, row.IsBlocker);
        }

        // Column indices follow the order in which the columns are added: status, index, Z, cause,
        // events, rect.
        switch (columnIndex) {
            case 0:
                DrawInteractableCellText(gui, rowInteractable, FormatStatus(row),
                    row.IsBlocker ? BlockerBadgeText() : GetStatusTextColor(gui, row), row.IsDim);
                break;
            case 1:
                DrawInteractableCellText(gui, rowInteractable, $"#{row.ProcessingIndex}",
                    gui.GetDebuggerColors().textMuted, row.IsDim);
                break;
            case 2:
                DrawInteractableCellText(gui, rowInteractable, row.ZValue.ToString(),
                    gui.GetDebuggerColors().textMuted, row.IsDim);
                break;
            case 3:
                DrawInteractableCellText(gui, rowInteractable, FormatCause(row),
                    gui.GetDebuggerColors().textSecondary, row.IsDim);
                break;
            case 4:
                // Dim rows show the word None instead of flag chips.
                if (row.IsDim) {
                    DrawInteractableCellText(gui, rowInteractable, "None", gui.GetDebuggerColors().textDisabled,
                        true);
                }
                else {
                    DrawEventFlags(gui, row.PresentFlags, row.MouseOver);
                }

                break;
            case 5:
                DrawInteractableCellText(gui, rowInteractable, FormatRect(row.ScreenRect),
                    gui.GetDebuggerColors().textMuted, row.IsDim);
                break;
        }
    }

    private static void DrawInteractableHeaderCell(Gui gui, InteractableTableRow row, int columnIndex,
        Interactable rowInteractable) {
        Drawing.DrawRect(gui, gui.CurrentNode.Rect, gui.GetDebuggerColors().surfaceElevated);
        // In a header row only the status, Z and events columns get text; the other cells show
        // just the background.
        switch (columnIndex) {
            case 0:
                DrawInteractableCellText(gui, rowInteractable, "Z node", gui.GetDebuggerColors().textMuted, false);
                break;
            case 2:
                DrawInteractableCellText(gui, rowInteractable, row.ZValue.ToString(),
                    gui.GetDebuggerColors().textMuted, false);
                break;
            case 4:
                DrawInteractableCellText(gui, rowInteractable, $"depth {row.HeaderDepth}",
                    gui.GetDebuggerColors().textMuted, false);
                break;
        }
    }

    private static void DrawInteractableCellText(Gui gui, Interactable rowInteractable, string text, PgColor color,
        bool dim) {
        gui.SetTextSize(10f);
        // dim overrides the color passed in.
        gui.SetTextColor(dim ? gui.GetDebuggerColors().textDisabled : color);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        // Null text becomes an empty string, so the selectable cell always receives a string.
        DebuggerText.DrawSelectableCellText(gui, text ?? string.Empty, rowInteractable);
    }

    private static string FormatStatus(InteractableTableRow row) {
        // A blocker is labelled BLOCKER whatever its status, and Normal rows read FOCUS when they
        // hold focus.
        return row.IsBlocker
            ? "BLOCKER"
            : row.Status switch {
                RowStatus.Active => "ACTIVE",
                RowStatus.PassThru => "PASS",
                RowStatus.Ignored => "IGNORE",
                RowStatus.Blocked => "BLOCKED",
                _ => row.HasFocus ? "FOCUS" : "NORMAL"
            };
    }

    private static PgColor GetStatusTextColor(Gui gui, InteractableTableRow row) {
        return row.Status switch {
            RowStatus.Active => ActiveText(),
            RowStatus.PassThru => PassText(),
            RowStatus.Ignored => IgnoredText(),
            RowStatus.Blocked => BlockedText(),
            _ => row.HasFocus ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted
        };
    }

    /// <summary>
    /// The blocked-by text uses BlockerIndex, which in live rows is set only once the blocker has
    /// been reached and in frozen rows is the capture's processing number of the blocker.
    /// </summary>
    private static string FormatCause(InteractableTableRow row) {
        if (row.IsBlocker) {
            return "blocks below";
        }

        if (row.Status == RowStatus.Blocked && row.BlockerIndex >= 0) {
            return $"blocked by #{row.BlockerIndex}";
        }

        if (row.Status == RowStatus.PassThru) {
            return "passes through";
        }

        if (row.Status == RowStatus.Ignored) {
            return "ignores block";
        }

        return string.Empty;
    }

    private static string FormatRect(PgRect rect) {
        // Every part is truncated to int: x 10.7, y 4 and size 120.5 by 30 print as 10,4 120x30.
        return $"{(int)rect.X},{(int)rect.Y} {(int)rect.Width}x{(int)rect.Height}";
    }

    // ── Row draw helpers ──────────────────────────────────────────────────────

    /// <summary>
    ///     Paints a 2px vertical stripe on the left edge of a row to visually bridge
    ///     adjacent blocked/blocker rows that are separated by row boundaries.
    /// </summary>
    private static void DrawLeftStripe(Gui gui, PgRect rowRect, RowStatus status, bool isBlocker) {
        if (isBlocker) {
            Drawing.DrawRect(gui, new PgRect(rowRect.X, rowRect.Y, 2f, rowRect.Height), BlockerStripe());
        }
        else if (status == RowStatus.Blocked) {
            Drawing.DrawRect(gui, new PgRect(rowRect.X, rowRect.Y, 2f, rowRect.Height), BlockedStripe());
        }
    }

    /// <summary>
    /// Normal rows return before the pill is drawn and show only a small accent dot when focused.
    /// </summary>
    private static void DrawStatusBadge(Gui gui, RowStatus status, bool isBlocker, bool focused) {
        using (gui.Node(BadgeWidth, HeaderHeight).ContentAlignX().ContentAlignY().Enter()) {
            PgColor pillBg;
            PgColor pillText;
            string label;

            if (isBlocker) {
                pillBg = BlockerBadgeFill();
                pillText = BlockerBadgeText();
                label = "BLOCKER";
            }
            else {
                switch (status) {
                    case RowStatus.Active:
                        pillBg = ActiveFill();
                        pillText = ActiveText();
                        label = "ACTIVE";
                        break;
                    case RowStatus.PassThru:
                        pillBg = PassFill();
                        pillText = PassText();
                        label = "PASS";
                        break;
                    case RowStatus.Ignored:
                        pillBg = IgnoredFill();
                        pillText = IgnoredText();
                        label = "IGNORE";
                        break;
                    case RowStatus.Blocked:
                        pillBg = BlockedFill();
                        pillText = BlockedText();
                        label = "BLOCKED";
                        break;
                    default:
                        if (focused) {
                            gui.DrawSdCircle(gui.CurrentNode.Rect.Center, 2.5f)
                                .SolidColor(gui.GetDebuggerColors().accent);
                        }

                        return;
                }
            }

            gui.DrawSdBackgroundRect(3f).SolidColor(pillBg).Stroke(new PgColor(pillText, 0.35f));
            gui.SetTextSize(9f);
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText(label);
        }
    }

    private static void DrawCauseAnnotation(Gui gui, RowStatus status, bool isBlocker, int blockerIndex,
        int selfIndex) {
        // The annotation slot is always created at CauseWidth, even when empty for Normal rows, so
        // the columns stay aligned.
        using (gui.Node(CauseWidth, Size.Expand()).ContentAlignY().Enter()) {
            if (isBlocker) {
                gui.SetTextSize(10f);
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                gui.DrawText("▼ blocks below");
            }
            else if (status == RowStatus.Blocked && blockerIndex >= 0) {
                gui.SetTextSize(10f);
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                gui.DrawText($"← blocked by #{blockerIndex}");
            }
            else if (status == RowStatus.PassThru) {
                gui.SetTextSize(10f);
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                gui.DrawText("passes through");
            }
            else if (status == RowStatus.Ignored) {
                gui.SetTextSize(10f);
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                gui.DrawText("ignores block");
            }
        }
    }

    private static void DrawIndexLabel(Gui gui, int index, PgColor color) {
        using (gui.Node(22f, Size.Expand()).ContentAlignX(1f).ContentAlignY().Enter()) {
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            gui.SetTextSize(10f);
            gui.DrawText($"#{index}");
        }
    }

    /// <summary>
    /// The Mouse chip reflects the simulated mouse-over, not the interactable's own state. Flags
    /// without a chip here, such as DragStart, are not shown.
    /// </summary>
    private static void DrawEventFlags(Gui gui, Interactions present, bool mouseOver) {
        using (gui.Node(Size.Expand(), Size.Expand()).FlowX().Gap(3f).ContentAlignY().Enter()) {
            DrawFlag(gui, mouseOver, "Mouse", new PgColor(0x4FC3F7FF));
            DrawFlag(gui, (present & Interactions.HasFocus) != 0, "Focus", new PgColor(0xFFD54FFF));
            DrawFlag(gui, (present & Interactions.Hover) != 0, "Hover", new PgColor(0x80CBC4FF));
            DrawFlag(gui, (present & Interactions.PointerDown) != 0, "PointerDown", new PgColor(0xEF9A9AFF));
            DrawFlag(gui, (present & Interactions.Click) != 0, "Click", new PgColor(0xA5D6A7FF));
            DrawFlag(gui, (present & Interactions.Hold) != 0, "Hold", new PgColor(0xFFCC80FF));
            DrawFlag(gui, (present & Interactions.Drag) != 0, "Drag", new PgColor(0xCE93D8FF));
            DrawFlag(gui, (present & Interactions.TextInput) != 0, "TextInput", new PgColor(0xF48FB1FF));
            DrawFlag(gui, (present & Interactions.Scroll) != 0, "Scroll", new PgColor(0x90CAF9FF));
        }
    }

    /// <summary>
    /// Inactive flags create no node, so the chips that are shown pack together with the gap.
    /// </summary>
    private static void DrawFlag(Gui gui, bool active, string label, PgColor color) {
        if (!active) {
            return;
        }

        using (gui.Node(Size.Fit, 14f).PaddingX(4f).ContentAlignX().ContentAlignY().Enter()) {
            gui.DrawSdBackgroundRect(3f).SolidColor(new PgColor(color, 0.18f)).Stroke(new PgColor(color, 0.5f));
            gui.SetTextSize(9f);
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            gui.DrawText(label);
        }
    }

    private static void DrawRectLabel(Gui gui, PgRect rect, PgColor color) {
        using (gui.Node(Size.Expand(), Size.Expand()).ContentAlignY().Enter()) {
            gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
            gui.SetTextSize(10f);
            gui.DrawText($"{(int)rect.X},{(int)rect.Y}  {(int)rect.Width}×{(int)rect.Height}");
        }
    }

    private static void DrawEmptyMessage(Gui gui, string message) {
        using (gui.Node(Size.Expand(), Size.Expand()).ContentAlignX().ContentAlignY().Enter()) {
            gui.SetTextColor(gui.GetDebuggerColors().textDisabled);
            gui.SetTextSize(11f);
            gui.DrawText(message);
        }
    }

    private static void DrawSplitter(ref InteractableDebugger view, Gui gui, PgRect contentRect) {
        LayoutNode splitter = DebuggerVerticalSplitter.Node(gui);
        // The divider bounds come from the content width, the 8 units of splitter room and the
        // detail width; Draw returns a new divider x while the splitter is dragged.
        float minDivider = PgMath.Max(0f, contentRect.Width - 8f - view.DetailWidth);
        float maxDivider = PgMath.Max(
            TreeMinWidth,
            contentRect.Width - 8f - DetailsMaxWidth);
        if (DebuggerVerticalSplitter.Draw(gui, splitter, "InteractableDebuggerSplitter", contentRect,
                minDivider, maxDivider, DetailsMinWidth, out float dividerX)) {
            // This is the inverse of the divider position: a content width of 1000 and a divider
            // at 600 give a detail width of 392.
            view.DetailWidth = contentRect.Width - 8f - dividerX;
        }
    }

    // ── Details pane ───────────────────────────────────────────────────────────

    private static void DrawDetails(ref InteractableDebugger view, Gui gui) {
        using (gui.Node(Size.Pixels(view.DetailWidth), Size.Expand()).Enter()) {
            Drawing.DrawRect(gui, gui.CurrentNode.Rect, gui.GetDebuggerColors().surface);
            using (DebuggerScrollView.EnterVertical(gui, gui.GetDebuggerColors().surface)) {
                using (gui.Node(Size.Expand(), Size.Fit).FlowY().Padding(12f).Gap(4f).Enter()) {
                    // The frozen branch needs an in-range index on a data row, and header rows
                    // draw nothing. The live branch reads through the selected pointer, which
                    // NormalizeSelection checked against the current tree earlier in Draw.
                    if (view.Capture.IsFrozen && view.SelectedFrozenIndex >= 0 &&
                        view.SelectedFrozenIndex < view.Capture.Rows.Count) {
                        CapturedRow row = view.Capture.Rows[view.SelectedFrozenIndex];
                        if (!row.IsNodeHeader) {
                            DrawDetailsFrozen(gui, ref view.Capture, row);
                        }
                    }
                    else if (!view.Capture.IsFrozen && view.SelectedPtr != IntPtr.Zero) {
                        DrawDetailsLive(gui, ref view.Capture, (InteractableData*)view.SelectedPtr);
                    }
                }
            }
        }
    }

    private static void DrawDetailsLive(Gui gui, ref CaptureBuffer capture, InteractableData* e) {
        // The local rect prefers the layout node's rect when there is one, the same rule
        // TryComputeScreenRect uses.
        PgRect local = e->LayoutNodePtr != null ? e->LayoutNodePtr->Rect : e->Rect;
        bool ignore = (e->PropagationSettings & PropagationSettings.IgnorePropagation) != 0;
        bool passThru = (e->PropagationSettings & PropagationSettings.PassThroughPropagation) != 0;

        DrawDetailSection(gui, "Propagation");
        DrawDetailRow(gui, "IgnorePropagation", ignore.ToString());
        DrawDetailRow(gui, "PassThrough", passThru.ToString());

        DrawDetailSection(gui, "State");
        // These are the interactable's own state fields, whereas the table's Mouse chip comes from
        // the simulation.
        DrawDetailRow(gui, "MouseOver", e->State.MouseOver.ToString());
        DrawDetailRow(gui, "MouseHold", e->State.MouseHold.ToString());
        DrawDetailRow(gui, "IsDragging", e->State.IsDragging.ToString());

        DrawDetailSection(gui, "Focus");
        DrawDetailRow(gui, "HasFocus", ((e->PresentFlags & Interactions.HasFocus) != 0).ToString());
        DrawDetailRow(gui, "FocusReason", e->FocusReason.ToString());

        DrawDetailSection(gui, "Present Flags");
        DrawDetailRow(gui, "PresentFlags", FormatFlags(e->PresentFlags));

        DrawDetailSection(gui, "Geometry");
        DrawDetailRow(gui, "Rect (local)", $"({(int)local.X}, {(int)local.Y}, {(int)local.Width}, {(int)local.Height})");
        DrawDetailRow(gui, "HasLayoutNode", (e->LayoutNodePtr != null).ToString());

        DrawDetailSection(gui, "Mode");
        DrawDetailRow(gui, "GuiMode", e->Mode.ToString());
        DrawDetailRow(gui, "AllowedEvents", FormatFlags(e->AllowedEvents));

        // The blocker section appears when this interactable got no simulated mouse-over and a
        // different live blocker exists; it does not check that this interactable is under the
        // cursor.
        if (!GetSimulatedMouseOver(ref capture, (IntPtr)e) && capture.LiveBlockerPtr != IntPtr.Zero &&
            capture.LiveBlockerPtr != (IntPtr)e) {
            InteractableData* blocker = (InteractableData*)capture.LiveBlockerPtr;
            PgRect blockerLocal = blocker->LayoutNodePtr != null ? blocker->LayoutNodePtr->Rect : blocker->Rect;
            DrawDetailSection(gui, "Blocked By (live)");
            DrawDetailRow(gui, "Rect (local)",
                $"({(int)blockerLocal.X}, {(int)blockerLocal.Y}, {(int)blockerLocal.Width}, {(int)blockerLocal.Height})");
            DrawDetailRow(gui, "MouseOver", blocker->State.MouseOver.ToString());
            DrawDetailRow(gui, "PresentFlags", FormatFlags(blocker->PresentFlags));
            DrawDetailRow(gui, "PassThrough",
                ((blocker->PropagationSettings & PropagationSettings.PassThroughPropagation) != 0).ToString());
        }
    }

    /// <summary>
    /// Reads only the copied row, so the values shown are those at capture time, not the
    /// interactable's current ones.
    /// </summary>
    private static void DrawDetailsFrozen(Gui gui, ref CaptureBuffer capture, in CapturedRow row) {
        bool ignore = (row.PropSettings & PropagationSettings.IgnorePropagation) != 0;
        bool passThru = (row.PropSettings & PropagationSettings.PassThroughPropagation) != 0;

        DrawDetailSection(gui, "Propagation");
        DrawDetailRow(gui, "IgnorePropagation", ignore.ToString());
        DrawDetailRow(gui, "PassThrough", passThru.ToString());

        DrawDetailSection(gui, "State at Capture");
        DrawDetailRow(gui, "MouseOver", row.MouseOver.ToString());
        DrawDetailRow(gui, "IsDragging", row.IsDragging.ToString());

        DrawDetailSection(gui, "Focus");
        DrawDetailRow(gui, "HasFocus", row.HasFocus.ToString());
        DrawDetailRow(gui, "FocusReason", row.FocusReason.ToString());

        DrawDetailSection(gui, "Received Events");
        DrawDetailRow(gui, "PresentFlags", FormatFlags(row.PresentFlags));

        DrawDetailSection(gui, "Geometry");
        DrawDetailRow(gui, "ScreenRect",
            $"({(int)row.ScreenRect.X}, {(int)row.ScreenRect.Y}, {(int)row.ScreenRect.Width}, {(int)row.ScreenRect.Height})");
        DrawDetailRow(gui, "LocalRect",
            $"({(int)row.Rect.X}, {(int)row.Rect.Y}, {(int)row.Rect.Width}, {(int)row.Rect.Height})");

        DrawDetailSection(gui, "Mode");
        DrawDetailRow(gui, "GuiMode", row.Mode.ToString());
        DrawDetailRow(gui, "AllowedEvents", FormatFlags(row.AllowedEvents));

        // The blocker is looked up in Rows by its row index, while the section title shows its
        // processing number.
        if (row.Status == RowStatus.Blocked && capture.BlockerRowIndex >= 0) {
            CapturedRow blocker = capture.Rows[capture.BlockerRowIndex];
            DrawDetailSection(gui, $"Blocked By  (processing #{blocker.ProcessingIndex})");
            DrawDetailRow(gui, "ScreenRect",
                $"({(int)blocker.ScreenRect.X}, {(int)blocker.ScreenRect.Y}, {(int)blocker.ScreenRect.Width}, {(int)blocker.ScreenRect.Height})");
            DrawDetailRow(gui, "MouseOver", blocker.MouseOver.ToString());
            DrawDetailRow(gui, "Received", FormatFlags(blocker.PresentFlags));
            DrawDetailRow(gui, "PassThrough",
                ((blocker.PropSettings & PropagationSettings.PassThroughPropagation) != 0).ToString());
            DrawDetailRow(gui, "IgnorePropagation",
                ((blocker.PropSettings & PropagationSettings.IgnorePropagation) != 0).ToString());
        }
    }

    private static void DrawDetailSection(Gui gui, string title) {
        DebuggerViewUi.DrawDetailSectionHeader(gui, title);
    }

    private static void DrawDetailRow(Gui gui, string key, string value) {
        DebuggerViewUi.DrawKeyValueRow(gui, key, value, gui.GetDebuggerColors().textPrimary, true, 140f);
    }

    // ── Overlay ───────────────────────────────────────────────────────────────

    private static void DrawOverlay(ref InteractableDebugger view, Gui debuggerGui, Gui userGui,
        ZIndexNode* root, Vector2 cursor) {
        // Clip and Z index are set inside the base-state scope, so they apply only to the overlay
        // drawing; the clip confines it to the user GUI's rect.
        using (debuggerGui.EnterStateScope(debuggerGui.State.BaseState)) {
            debuggerGui.SetClipRect(userGui.Rect, true);
            debuggerGui.SetZIndex(1000);

            if (view.Capture.IsFrozen) {
                DrawFrozenOverlay(ref view, debuggerGui);
            }
            else {
                DrawLiveOverlay(ref view, debuggerGui, userGui, root, cursor);
            }
        }
    }

    private static void DrawLiveOverlay(ref InteractableDebugger view, Gui debuggerGui, Gui userGui,
        ZIndexNode* root, Vector2 cursor) {
        IntPtr blockerPtr = view.Capture.LiveBlockerPtr;

        // The overlay walks with the DFS iterator in forward order rather than processing order;
        // order only affects which outline is drawn over which, since status still comes from the
        // simulation.
        ZIndexNode.DfsIterator it = root->GetDfsIterator().GetEnumerator();
        while (it.MoveNext()) {
            ZIndexNode* zNode = (ZIndexNode*)it.Current;
            if (!zNode->Interactables.IsAllocated) {
                continue;
            }

            for (int i = 0; i < zNode->Interactables.Count; i++) {
                InteractableData* e = zNode->Interactables[i].DataPtr;
                if (e == null || !TryComputeScreenRect(e, userGui, out PgRect screenRect)) {
                    continue;
                }

                // Rects with no width or height are skipped, because they have no area to outline.
                if (screenRect.Width <= 0f || screenRect.Height <= 0f) {
                    continue;
                }

                bool rawUnder = screenRect.Contains(cursor);
                if (!IsLiveRowRelevant(ref view.Capture, e, screenRect, cursor)) {
                    continue;
                }

                bool isSelected = view.SelectedPtr == (IntPtr)e;
                bool isBlocker = blockerPtr == (IntPtr)e;
                RowStatus status = ComputeStatus(ref view.Capture, e, rawUnder);

                DrawOverlayRect(debuggerGui, screenRect, status, isBlocker, isSelected);
            }
        }
    }

    private static void DrawFrozenOverlay(ref InteractableDebugger view, Gui debuggerGui) {
        for (int i = 0; i < view.Capture.Rows.Count; i++) {
            CapturedRow row = view.Capture.Rows[i];
            if (row.IsNodeHeader) {
                continue;
            }

            PgRect sr = row.ScreenRect;
            // Zero-area rows are skipped, matching the live overlay.
            if (sr.Width <= 0f || sr.Height <= 0f) {
                continue;
            }

            DrawOverlayRect(debuggerGui, sr, row.Status, row.IsBlocker, view.SelectedFrozenIndex == i);
        }
    }

    /// <summary>
    /// A blocker outline is 2 wide and overrides the status, while other statuses use 1. Each fill
    /// is derived from its border color with a small factor, and the ghost color for Normal rows
    /// uses a larger one.
    /// </summary>
    private static void DrawOverlayRect(Gui gui, PgRect rect, RowStatus status, bool isBlocker, bool isSelected) {
        PgColor strokeColor;
        PgColor borderColor;
        float borderWidth;

        if (isBlocker) {
            strokeColor = new PgColor(OverlayBlocker(), 0.12f);
            borderColor = OverlayBlocker();
            borderWidth = 2f;
        }
        else {
            borderWidth = 1f;
            switch (status) {
                case RowStatus.Active:
                    strokeColor = new PgColor(OverlayActive(), 0.08f);
                    borderColor = OverlayActive();
                    break;
                case RowStatus.PassThru:
                    strokeColor = new PgColor(OverlayPass(), 0.08f);
                    borderColor = OverlayPass();
                    break;
                case RowStatus.Ignored:
                    strokeColor = new PgColor(OverlayIgnored(), 0.08f);
                    borderColor = OverlayIgnored();
                    break;
                case RowStatus.Blocked:
                    strokeColor = new PgColor(OverlayBlocked(), 0.08f);
                    borderColor = OverlayBlocked();
                    break;
                default:
                    strokeColor = new PgColor(OverlayGhost(), 0.4f);
                    borderColor = OverlayGhost();
                    break;
            }
        }

        gui.DrawSdRect(rect, 2f).SolidColor(strokeColor).Stroke(borderColor, borderWidth);

        // Selection adds a second outline on top instead of replacing the status outline, so both
        // stay visible.
        if (isSelected) {
            gui.DrawSdRect(rect, 2f).Stroke(OverlaySelected(), 2f, 0f);
        }
    }

    // ── Capture functions ─────────────────────────────────────────────────────
    private static Interactions ScanPresentFlags(ZIndexNode* root) {
        // The OR of all present flags is used only to test armed triggers, so an event anywhere in
        // the tree counts.
        Interactions combined = Interactions.None;
        ZIndexNode.DfsIterator it = root->GetDfsIterator().GetEnumerator();
        while (it.MoveNext()) {
            ZIndexNode* zNode = (ZIndexNode*)it.Current;
            if (!zNode->Interactables.IsAllocated) {
                continue;
            }

            for (int i = 0; i < zNode->Interactables.Count; i++) {
                InteractableData* e = zNode->Interactables[i].DataPtr;
                if (e != null) {
                    combined |= e->PresentFlags;
                }
            }
        }

        return combined;
    }

    private static void CaptureFrame(ref CaptureBuffer capture, ZIndexNode* root, Vector2 cursor, Interactions trigger,
        Gui userGui,
        bool manual = false) {
        // Freezes first and then increments FrameCount, so the first capture is numbered 1;
        // Rows.Reset discards the previous snapshot.
        capture.IsFrozen = true;
        capture.FrameCount++;
        capture.TriggerEvents = trigger;
        capture.CursorPos = cursor;
        capture.Rows.Reset();

        // The blocker comes from the mouse-over table computed earlier in this Draw, so a capture
        // must follow SimulateMouseOver.
        IntPtr blockerPtr = FindBlockerPtr(ref capture, root, cursor, userGui);
        int index = 0;
        int outBlockerIdx = -1;
        int outBlockerProcIdx = -1;

        // The root gets no header row. Manual captures use the live relevance filter, while armed
        // captures keep rows that are under the cursor or received a watched event.
        CaptureNodeRecursive(ref capture, root, cursor, 0, ref index, blockerPtr,
            true, userGui, trigger, ref capture.Rows,
            ref outBlockerIdx, ref outBlockerProcIdx, manual);
        capture.BlockerRowIndex = outBlockerIdx;
        capture.BlockerProcessingIndex = outBlockerProcIdx;
    }

    private static void CaptureNodeRecursive(ref CaptureBuffer capture, ZIndexNode* zNode, Vector2 cursor, int depth,
        ref int index,
        IntPtr blockerPtr, bool isRoot, Gui userGui, Interactions triggerMask, ref ArenaList<CapturedRow> rows,
        ref int outBlockerRowIndex, ref int outBlockerProcessingIndex, bool liveFilter) {
        // depth counts nesting below the root and is stored on headers and rows. index is shared
        // across the recursion, so processing numbers are unique within one capture.
        int headerIdx = -1;
        if (!isRoot) {
            headerIdx = (int)rows.Count;
            // The header is added before recursing so it precedes its subtree, and it is removed
            // at the end if nothing followed it.
            rows.Add(new CapturedRow {
                IsNodeHeader = true,
                ZNodeDepth = depth,
                ZValue = zNode->ZIndex
            });
        }

        for (ZIndexNode* child = zNode->LastChild; child != null; child = child->Previous) {
            CaptureNodeRecursive(ref capture, child, cursor, depth + 1, ref index, blockerPtr,
                false, userGui, triggerMask, ref rows, ref outBlockerRowIndex,
                ref outBlockerProcessingIndex, liveFilter);
        }

        if (!zNode->Interactables.IsAllocated) {
            // A node without interactables still keeps its header when a child added rows after
            // it.
            if (headerIdx >= 0 && rows.Count == headerIdx + 1) {
                rows.RemoveAt(headerIdx);
            }

            return;
        }

        for (int i = (int)zNode->Interactables.Count - 1; i >= 0; i--) {
            InteractableData* e = zNode->Interactables[i].DataPtr;
            if (e == null || !TryComputeScreenRect(e, userGui, out PgRect screenRect)) {
                continue;
            }

            PgRect localRect = e->LayoutNodePtr != null ? e->LayoutNodePtr->Rect : e->Rect;

            bool rawUnder = screenRect.Contains(cursor);
            // receivedEvent tests the trigger mask; a manual capture passes None, so for it only
            // the live filter applies.
            bool receivedEvent = (e->PresentFlags & triggerMask) != 0;
            bool simulatedMouseOver = GetSimulatedMouseOver(ref capture, (IntPtr)e);
            if (liveFilter) {
                // Same test as IsLiveRowRelevant, so a manual snapshot keeps exactly the rows the
                // live table showed.
                bool relevant = simulatedMouseOver ||
                                rawUnder && (e->RequestFlags &
                                             (Interactions.Click | Interactions.ContextClick | Interactions.Hover |
                                              Interactions.PointerExit | Interactions.PointerEnter |
                                              Interactions.PointerDown | Interactions.PointerUp | Interactions.Hold |
                                              Interactions.Drag |
                                              Interactions.DragStart | Interactions.DragEnd)) != 0 ||
                                e->State.MouseHold != MouseButtons.None || e->State.IsDragging ||
                                (e->PresentFlags & Interactions.HasFocus) != 0;
                if (!relevant) {
                    continue;
                }
            }
            else if (!rawUnder && !receivedEvent) {
                continue;
            }

            RowStatus status = ComputeStatus(ref capture, e, rawUnder);
            // The blocker's row position and processing number are reported back so the details
            // pane and the cause column can refer to it.
            bool isBlocker = (IntPtr)e == blockerPtr;
            int rowIdx = (int)rows.Count;

            rows.Add(new CapturedRow {
                IsNodeHeader = false,
                ZNodeDepth = depth,
                ZValue = zNode->ZIndex,
                Rect = localRect,
                ScreenRect = screenRect,
                PresentFlags = e->PresentFlags,
                PropSettings = e->PropagationSettings,
                MouseOver = simulatedMouseOver,
                IsDragging = e->State.IsDragging,
                HasFocus = (e->PresentFlags & Interactions.HasFocus) != 0,
                FocusReason = e->FocusReason,
                Mode = e->Mode,
                AllowedEvents = e->AllowedEvents,
                ProcessingIndex = index,
                IsBlocker = isBlocker,
                Status = status,
                OriginalPtr = (IntPtr)e
            });
            if (isBlocker) {
                outBlockerRowIndex = rowIdx;
                outBlockerProcessingIndex = index;
            }

            index++;
        }

        // A header is removed only when it is the last row, so indices already stored, such as the
        // blocker row index, never shift.
        if (headerIdx >= 0 && rows.Count == headerIdx + 1) {
            rows.RemoveAt(headerIdx);
        }
    }

    // ── Simulated MouseOver pass ──────────────────────────────────────────────
    //
    // Iterates the entire Z-tree in reverse-processing order (highest-Z child
    // first, then current-node interactables in reverse index order) and marks
    // exactly which interactables would receive MouseOver = true on the next
    // frame. Only one entity per pass may consume mouse-over — and only if it
    // has not set PassThroughPropagation, which lets the hover continue to
    // lower entities.

    private static void SimulateMouseOver(
        ZIndexNode* root,
        Vector2 cursor,
        Gui userGui,
        ref ArenaDictionary<long, bool> result
    ) {
        // Cleared on each pass, so entries exist only for interactables visited this frame, and
        // lookups for any other pointer return false.
        result.Clear();
        // mouseOverUsed is shared across the whole recursion, so one claim anywhere blocks every
        // later interactable in processing order.
        bool mouseOverUsed = false;
        SimulateMouseOverNode(root, cursor, userGui, ref result, ref mouseOverUsed);
    }

    private static void SimulateMouseOverNode(
        ZIndexNode* zNode,
        Vector2 cursor,
        Gui userGui,
        ref ArenaDictionary<long, bool> result,
        ref bool mouseOverUsed
    ) {
        // Recurse into child nodes first — they have higher Z than this node's
        // own interactables and receive the hover before anything at this level.
        for (ZIndexNode* child = zNode->LastChild; child != null; child = child->Previous) {
            SimulateMouseOverNode(child, cursor, userGui, ref result, ref mouseOverUsed);
        }

        if (!zNode->Interactables.IsAllocated) {
            return;
        }

        for (int i = (int)zNode->Interactables.Count - 1; i >= 0; i--) {
            InteractableData* e = zNode->Interactables[i].DataPtr;
            if (e == null || !TryComputeScreenRect(e, userGui, out PgRect screenRect)) {
                continue;
            }

            // Only pointer-related request flags count, so an interactable that requests only text
            // input, scroll or focus never gets mouse-over here.
            bool requestsEvents = (e->RequestFlags &
                                   (Interactions.Click | Interactions.ContextClick | Interactions.Hover |
                                    Interactions.PointerExit | Interactions.PointerEnter | Interactions.PointerDown |
                                    Interactions.PointerUp | Interactions.Hold | Interactions.Drag |
                                    Interactions.DragStart | Interactions.DragEnd)) != 0;

            bool rawUnder = screenRect.Contains(cursor);
            bool ignoresPropagation = (e->PropagationSettings & PropagationSettings.IgnorePropagation) != 0;
            bool passesThrough = (e->PropagationSettings & PropagationSettings.PassThroughPropagation) != 0;

            // PassThrough does not consume the hover; IgnorePropagation bypasses
            // the "mouse over already used" gate, letting it fire regardless of what
            // an earlier entity has already claimed.

            bool simulatedMouseOver = requestsEvents && rawUnder && (ignoresPropagation || !mouseOverUsed);
            if (simulatedMouseOver && !passesThrough) {
                mouseOverUsed = true;
            }

            // Every visited interactable gets an entry keyed by its pointer, whether true or
            // false.
            long key = (IntPtr)e;
            result.Set(key, simulatedMouseOver, out _);
        }
    }

    private static bool GetSimulatedMouseOver(ref CaptureBuffer capture, IntPtr ptr) {
        // A missing key means the interactable was not simulated, which counts as false.
        if (capture.LiveMouseOverSim.TryGetValue(ptr, out bool* value)) {
            return *value;
        }

        return false;
    }

    // ── Status computation ────────────────────────────────────────────────────

    private static RowStatus ComputeStatus(ref CaptureBuffer capture, InteractableData* e, bool rawUnder) {
        // Rows off the cursor or without pointer requests are Normal, even when they are listed
        // because of focus, dragging or a held button.
        if (!rawUnder) {
            return RowStatus.Normal;
        }

        if ((e->RequestFlags &
             (Interactions.Click | Interactions.ContextClick | Interactions.Hover |
              Interactions.PointerExit | Interactions.PointerEnter | Interactions.PointerDown | Interactions.PointerUp |
              Interactions.Hold | Interactions.Drag | Interactions.DragStart | Interactions.DragEnd)) ==
            0) {
            return RowStatus.Normal;
        }

        bool simMouseOver = GetSimulatedMouseOver(ref capture, (IntPtr)e);
        bool ignoresPropagation = (e->PropagationSettings & PropagationSettings.IgnorePropagation) != 0;
        bool passesThrough = (e->PropagationSettings & PropagationSettings.PassThroughPropagation) != 0;

        if (simMouseOver) {
            // IgnorePropagation wins over PassThrough: if both are set, the entity still receives
            // MouseOver directly (simulator sees ignoresPropagation=true and bypasses the gate),
            // but does not consume the hover — so lower-Z entities can also claim MouseOver
            // in the same frame.
            if (ignoresPropagation) {
                return RowStatus.Ignored;
            }

            if (passesThrough) {
                return RowStatus.PassThru;
            }

            return RowStatus.Active;
        }

        // Under the cursor and requesting pointer events, but given no mouse-over, means an
        // earlier claim consumed it.
        return RowStatus.Blocked;
    }

    // ── Live blocker detection ────────────────────────────────────────────────

    private static IntPtr FindBlockerPtr(ref CaptureBuffer capture, ZIndexNode* root, Vector2 cursor, Gui userGui) {
        return FindBlockerInNode(ref capture, root, cursor, userGui);
    }

    private static IntPtr FindBlockerInNode(ref CaptureBuffer capture, ZIndexNode* zNode, Vector2 cursor, Gui userGui) {
        // Uses the same processing order as the simulation, and the first child subtree that finds
        // a blocker ends the search.
        for (ZIndexNode* child = zNode->LastChild; child != null; child = child->Previous) {
            IntPtr found = FindBlockerInNode(ref capture, child, cursor, userGui);
            if (found != IntPtr.Zero) {
                return found;
            }
        }

        if (!zNode->Interactables.IsAllocated) {
            return IntPtr.Zero;
        }

        for (int i = (int)zNode->Interactables.Count - 1; i >= 0; i--) {
            InteractableData* e = zNode->Interactables[i].DataPtr;
            if (e == null || !TryComputeScreenRect(e, userGui, out PgRect screenRect) ||
                !screenRect.Contains(cursor)) {
                continue;
            }

            // The first match is exactly the interactable that first set mouseOverUsed in the
            // simulation, since simulated mouse-over already implies the cursor is inside; it may
            // itself have IgnorePropagation.
            if (GetSimulatedMouseOver(ref capture, (IntPtr)e) &&
                (e->PropagationSettings & PropagationSettings.PassThroughPropagation) == 0) {
                return (IntPtr)e;
            }
        }

        return IntPtr.Zero;
    }

    private static void NormalizeSelection(ref InteractableDebugger view, ZIndexNode* root, Gui userGui,
        Vector2 cursor) {
        if (view.Capture.IsFrozen) {
            // An index can outlive its row after a new capture or a reset, so it is checked
            // against Rows and against header rows.
            if (view.SelectedFrozenIndex < 0 || view.SelectedFrozenIndex >= view.Capture.Rows.Count ||
                view.Capture.Rows[view.SelectedFrozenIndex].IsNodeHeader) {
                view.SelectedFrozenIndex = -1;
            }

            return;
        }

        // In live mode the frozen index is always cleared.
        view.SelectedFrozenIndex = -1;
        if (view.SelectedPtr == IntPtr.Zero) {
            return;
        }

        // A live selection survives only while its interactable is still in the tree, has a
        // non-zero screen rect and is relevant at the current cursor. Otherwise it is dropped, for
        // example when the cursor leaves an unfocused button.
        if (!ContainsRelevantLiveInteractable(ref view.Capture, root, userGui, cursor, view.SelectedPtr)) {
            view.SelectedPtr = IntPtr.Zero;
        }
    }

    private static bool ContainsRelevantLiveInteractable(ref CaptureBuffer capture, ZIndexNode* root, Gui userGui,
        Vector2 cursor,
        IntPtr selectedPtr) {
        ZIndexNode.DfsIterator it = root->GetDfsIterator().GetEnumerator();
        while (it.MoveNext()) {
            ZIndexNode* zNode = (ZIndexNode*)it.Current;
            if (!zNode->Interactables.IsAllocated) {
                continue;
            }

            for (int i = 0; i < zNode->Interactables.Count; i++) {
                InteractableData* e = zNode->Interactables[i].DataPtr;
                // Pointer identity is the match key, and the first match decides the result.
                if (e == null || (IntPtr)e != selectedPtr) {
                    continue;
                }

                if (!TryComputeScreenRect(e, userGui, out PgRect screenRect)) {
                    return false;
                }

                return screenRect.Width > 0f && screenRect.Height > 0f &&
                       IsLiveRowRelevant(ref capture, e, screenRect, cursor);
            }
        }

        return false;
    }

    private static bool IsLiveRowRelevant(ref CaptureBuffer capture, InteractableData* e, PgRect screenRect,
        Vector2 cursor) {
        bool rawUnder = screenRect.Contains(cursor);
        bool simulatedMouseOver = GetSimulatedMouseOver(ref capture, (IntPtr)e);
        bool requestsEvents = (e->RequestFlags &
                               (Interactions.Click | Interactions.ContextClick | Interactions.Hover |
                                Interactions.PointerExit | Interactions.PointerEnter | Interactions.PointerDown |
                                Interactions.PointerUp | Interactions.Hold | Interactions.Drag |
                                Interactions.DragStart | Interactions.DragEnd)) != 0;
        // Relevance does not need the cursor when the interactable holds a mouse button, is
        // dragging or has focus, so those rows show even far from the pointer.
        return simulatedMouseOver ||
               rawUnder && requestsEvents ||
               e->State.MouseHold != MouseButtons.None ||
               e->State.IsDragging ||
               (e->PresentFlags & Interactions.HasFocus) != 0;
    }

    private static bool TryComputeScreenRect(InteractableData* e, Gui userGui, out PgRect screenRect) {
        screenRect = default;
        if (e == null) {
            return false;
        }

        PgRect local = e->LayoutNodePtr != null ? e->LayoutNodePtr->Rect : e->Rect;
        // Fails when the interactable's state index cannot be resolved to a transform and clip;
        // every caller then skips the interactable.
        if (!DebuggerViewShared.TryResolveStateTransformAndClipForOverlay(userGui, e->StateIndex,
                out Matrix4x4 transform, out PgRect clip)) {
            return false;
        }

        // The local rect is transformed first and then clipped, so the result is in the same space
        // as the untransformed mouse position.
        screenRect = PgRect.Transform(local, transform).ClipTo(clip);
        return true;
    }

    private static void EnsureRowTable(ref InteractableDebugger view) {
        if (view.RowTable.Columns.Ptr != null) {
            return;
        }

        // Nothing is built without an allocator handle, and the table stays absent.
        if (view.Allocator.Handle == null) {
            return;
        }

        int nextIndex = 0;
        // nextIndex is a local counter passed by reference; Create gets its table from the create
        // context instead.
        view.RowTable = Table.Create(view.Allocator, ref nextIndex);
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.status" }, Title = "Status", Width = 90f, MinWidth = 70f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.index" }, Title = "#", Width = 54f, MinWidth = 42f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.z" }, Title = "Z", Width = 58f, MinWidth = 44f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.cause" }, Title = "Cause", Width = 150f, MinWidth = 90f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.events" }, Title = "Events", Width = 280f, MinWidth = 130f
        });
        view.RowTable.AddColumn(new Table.ColumnArgs {
            Id = new Table.ColumnId { Value = "interactable.rect" }, Title = "Rect", Width = 170f, MinWidth = CauseWidth
        });
        // In a zeroed view, SelectedFrozenIndex is 0 rather than the -1 sentinel, so outside a
        // frozen capture that value is reset.
        if (view.SelectedFrozenIndex == 0 && !view.Capture.IsFrozen) {
            view.SelectedFrozenIndex = -1;
        }
    }

    // ── Formatting helpers ────────────────────────────────────────────────────

    private static string FormatFlags(Interactions flags) {
        // None gets a fixed label; any other value uses the enum's ToString.
        return flags == Interactions.None ? "None" : flags.ToString();
    }
}
