/*
 * Builds and draws a debugger panel that inspects the data-scope tree of another Gui and shows
 * each scope's memory regions, storage entries and text layouts. Each Draw call first resets
 * per-GUI state when the inspected Gui changes and checks the stored selection against the live
 * tree. It then walks the whole tree once for totals and per-scope observations, and flattens the
 * visible part into rows for a table. The table sits on the left of a splitter with a details pane
 * on the right, and region overlays can be drawn over the inspected Gui afterwards. Selection,
 * hover, observations and expansion state are all keyed by raw scope addresses. Table callbacks
 * reach the debugger and the rows through a pointer to a stack-local context, which is valid only
 * while the table draws.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.Text;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct DataScopeDebugger : IDisposable
{
    /// <summary>
    /// Takes the allocator from the context and uses it for two arena dictionaries keyed by scope
    /// address, both created with 128 as their size argument. It also builds the three tables.
    /// Defaults: the split starts at half the width, inactive scopes are listed, and both overlays
    /// are off.
    /// </summary>
    public static DataScopeDebugger Create(ref DebuggerCreateContext context)
    {
        var allocator = context.Allocator;
        return new DataScopeDebugger
        {
            Allocator = allocator,
            Observations = ArenaDictionary<long, ScopeObservation>.Create(allocator, 128),
            ExpandedScopes = ArenaDictionary<long, bool>.Create(allocator, 128),
            ScopeTable = CreateScopeTable(ref context),
            TempEntryTable = CreateTempEntryTable(ref context),
            TextLayoutTable = CreateTextLayoutTable(ref context),
            SplitRatio = 0.5f,
            ShowInactiveScopes = true,
            ShowLayoutOverlay = false,
            ShowInteractableOverlay = false,
            IncludeDescendantsInOverlay = false,
        };
    }

    /// <summary>
    /// The dictionaries are disposed only when allocated, so a default-constructed debugger can be
    /// disposed. The tables are disposed every time. Resetting `this` to default afterwards clears
    /// IsAllocated, so a repeated call skips the dictionaries.
    /// </summary>
    public void Dispose()
    {
        if (Observations.IsAllocated)
        {
            Observations.Dispose();
        }

        if (ExpandedScopes.IsAllocated)
        {
            ExpandedScopes.Dispose();
        }

        ScopeTable.Dispose();
        TempEntryTable.Dispose();
        TextLayoutTable.Dispose();
        this = default;
    }

    /// <summary>
    /// Builds the ten-column tree table. The order of the AddColumn calls sets the column indices
    /// the table hands to its cell callback, so reordering them changes which index carries which
    /// value.
    /// </summary>
    private static Table CreateScopeTable(ref DebuggerCreateContext context)
    {
        var table = context.CreateTable();
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"scope" },
            Title = (TagId)"Scope",
            Width = 320f,
            MinWidth = 180f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"state" },
            Title = (TagId)"State",
            Width = 118f,
            MinWidth = 84f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"layout" },
            Title = (TagId)"Layout",
            Width = 72f,
            MinWidth = 54f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"interactable" },
            Title = (TagId)"Interact",
            Width = 78f,
            MinWidth = 60f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"temp" },
            Title = (TagId)"Temp",
            Width = 72f,
            MinWidth = 54f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"text" },
            Title = (TagId)"Text",
            Width = 68f,
            MinWidth = 52f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"memory" },
            Title = (TagId)"Memory",
            Width = 104f,
            MinWidth = 80f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"children" },
            Title = (TagId)"Children",
            Width = 78f,
            MinWidth = 60f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"cleanup" },
            Title = (TagId)"Cleanup",
            Width = 110f,
            MinWidth = 84f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"age" },
            Title = (TagId)"Last Entered",
            Width = 104f,
            MinWidth = 80f,
        });
        return table;
    }

    /// <summary>
    /// Three columns, in the order DrawTextLayoutTableCell expects: 0 is the index, 1 is the active
    /// flag, 2 is the layout description.
    /// </summary>
    private static Table CreateTextLayoutTable(ref DebuggerCreateContext context)
    {
        var table = context.CreateTable();
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"index" },
            Title = (TagId)"#",
            Width = 48f,
            MinWidth = 36f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"active" },
            Title = (TagId)"Active",
            Width = 70f,
            MinWidth = 54f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"layout" },
            Title = (TagId)"Layout",
            Width = 320f,
            MinWidth = 140f,
        });
        return table;
    }

    /// <summary>
    /// Three columns, in the order DrawTempEntryTableCell expects: 0 is the region and offset, 1 is
    /// the header kind, 2 is the size.
    /// </summary>
    private static Table CreateTempEntryTable(ref DebuggerCreateContext context)
    {
        var table = context.CreateTable();
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"location" },
            Title = (TagId)"Location",
            Width = 86f,
            MinWidth = 64f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"kind" },
            Title = (TagId)"Kind",
            Width = 140f,
            MinWidth = 90f,
        });
        table.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"size" },
            Title = (TagId)"Size",
            Width = 78f,
            MinWidth = 58f,
        });
        return table;
    }

    /// <summary>
    /// Each toggle returns its possibly flipped value, which is written straight back. Draw,
    /// BuildRows and the overlay code read these four fields on the next frame.
    /// </summary>
    public static void DrawToolbar(ref DataScopeDebugger debugger, Gui gui)
    {
        debugger.ShowInactiveScopes = PgDebuggerState.DrawToolbarToggle(gui, "Inactive", debugger.ShowInactiveScopes);
        debugger.ShowLayoutOverlay = PgDebuggerState.DrawToolbarToggle(gui, "Layout overlay", debugger.ShowLayoutOverlay);
        debugger.ShowInteractableOverlay = PgDebuggerState.DrawToolbarToggle(gui, "Interactable overlay", debugger.ShowInteractableOverlay);
        debugger.IncludeDescendantsInOverlay = PgDebuggerState.DrawToolbarToggle(gui, "Descendants", debugger.IncludeDescendantsInOverlay);
    }

    /// <summary>
    /// Runs the whole panel for one frame. The order matters: normalize the inspected Gui, validate
    /// the selection, gather stats, build rows, draw the table and details, then draw the overlay.
    /// An empty state is drawn instead when there is no Gui or no root scope.
    /// </summary>
    public static unsafe void Draw(ref DataScopeDebugger debugger, Gui gui, Gui inspected)
    {
        // Must run before any selection check, because switching the inspected Gui clears the
        // selection, hover and both dictionaries.
        NormalizeInspectedGui(ref debugger, inspected);

        if (!inspected.IsAllocated)
        {
            debugger.SelectedScopePtr = 0;
            debugger.HoveredScopePtr = 0;
            DrawEmptyState(gui, "No selected GUI is available.");
            return;
        }

        // Both empty-state paths clear selection and hover, so no address from a previous tree
        // reaches the overlay or details code.
        var root = inspected.InternalData.DataScopeSystem.RootScope;
        if (root == null)
        {
            debugger.SelectedScopePtr = 0;
            debugger.HoveredScopePtr = 0;
            DrawEmptyState(gui, "The selected GUI has no data-scope root.");
            return;
        }

        // The stored selection is only an address and may point to a scope that no longer exists.
        // ScopeExists compares addresses while walking the live tree and never dereferences the
        // target, so a stale address is detected here before any use.
        if (!ScopeExists(root, (DataScope*)debugger.SelectedScopePtr))
        {
            debugger.SelectedScopePtr = 0;
        }

        // After an invalid selection, or on the first frame, the root becomes the selection.
        // Because of this, SelectedScopePtr is nonzero from here on.
        if (debugger.SelectedScopePtr == 0)
        {
            debugger.SelectedScopePtr = (nint)root;
        }

        // This walk covers every scope, whatever the expansion state or inactive filter. The
        // header totals therefore describe the full tree, not just the listed rows.
        var stats = CollectStatsAndUpdateObservations(gui, ref debugger, inspected, root);
        // Hover is cleared before the table draws. Only a value set again during this frame's
        // drawing can outrank the selection when the overlay scope is chosen below.
        debugger.HoveredScopePtr = 0;
        // The row list comes from the panel Gui's storage with 256 as its size argument. Reset
        // drops the previous frame's rows, which also discards their lazily cached metrics.
        var rows = gui.Storage.GetStorageList<ScopeTreeRow>(256);
        rows.Reset();
        var selectionPresent = false;
        // Flattens the tree from the root, which has depth 0, no following sibling and an empty
        // continuation mask. selectionPresent stays false when the selected scope lies under a
        // collapsed or filtered-out ancestor.
        BuildRows(ref debugger, root, 0, false, 0, rows, ref selectionPresent);

        using (var _outer = gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter())
        {
            DrawHeader(gui, stats);
            DrawSummary(gui, stats);

            // A selection that produced no row falls back to the root, so the details pane never
            // describes a scope that cannot be seen in the table.
            if (!selectionPresent)
            {
                debugger.SelectedScopePtr = (nint)root;
            }

            // The debugger is reached through a ref and may live on the heap, so it is pinned
            // before its address is stored in the context. The context itself is a stack local
            // whose address is passed as UserData, so the callbacks may use it only during this
            // block.
            fixed (DataScopeDebugger* debuggerPtr = &debugger)
            {
                var context = new DrawContext
                {
                    Debugger = debuggerPtr,
                    Rows = rows.GetContentPtr(),
                    RowCount = rows.Count,
                    Gui = gui,
                    Inspected = inspected,
                };

                using var _split = gui.Node(Size.Expand(), Size.Expand()).FlowX().Enter();
                var contentRect = gui.CurrentNode.Rect;
                // The width is the stored ratio times the available width, clamped between
                // TreeMinWidth and the width left after DetailsMinWidth and an 8-pixel allowance.
                // For example, 1000 px at ratio 0.5 gives 500 if that lies inside the bounds. When
                // the panel is too narrow for both minimums, the upper bound collapses to
                // TreeMinWidth, so the tree keeps its minimum and the details pane shrinks.
                var treeWidth = PgMath.Clamp(contentRect.Width * debugger.SplitRatio, TreeMinWidth, PgMath.Max(TreeMinWidth, contentRect.Width - DetailsMinWidth - 8f));
                // All three nodes are created before any is entered, so in the horizontal flow the
                // splitter sits between the tree and the details.
                var treeNode = gui.Node(Size.Pixels(treeWidth), Size.Expand());
                var splitter = DebuggerVerticalSplitter.Node(gui);
                var detailsNode = gui.Node(Size.Expand(), Size.Expand());
                {
                    using var _tree = treeNode.Enter();
                    // The callbacks are static function pointers that receive the DrawContext
                    // address as UserData. The table reads row data through them rather than
                    // holding its own copy.
                    debugger.ScopeTable.Draw(gui, new Table.DrawArgs
                    {
                        UserData = (nint)(&context),
                        RowCount = rows.Count,
                        RowHeight = RowHeight,
                        AlternatingRows = true,
                        IsRowSelected = &IsRowSelected,
                        OnRowPressed = &OnRowPressed,
                        DrawCell = &DrawTableCell,
                        OnKeyDown = &OnKeyDown,
                    });
                }

                // Receives the measured content rect and the tree width used this frame. A drag
                // changes the ratio stored for the next frame.
                DrawSplitter(gui, splitter, ref debugger, contentRect, treeWidth);

                using (detailsNode.Enter())
                {
                    using var details = DebuggerScrollView.EnterVertical(gui, gui.GetDebuggerColors().surface);
                    // The details scroll view shows the selected scope, which is guaranteed
                    // nonzero and present in the tree by the checks above.
                    DrawDetails(gui, inspected, ref debugger, (DataScope*)debugger.SelectedScopePtr);
                }
            }
        }

        // A hovered row wins over the selection, so hovering previews another scope's overlay
        // without changing the selection. The overlay is drawn after the panel.
        var overlayScope = debugger.HoveredScopePtr != 0 ? (DataScope*)debugger.HoveredScopePtr : (DataScope*)debugger.SelectedScopePtr;
        if (overlayScope != null)
        {
            DrawScopeOverlay(gui, inspected, ref debugger, overlayScope);
        }
    }

    /// <summary>
    /// Depth-first, pre-order flattening. A scope's row is added before its children, and its index
    /// is kept so HasChildren can be set afterwards. Children are emitted one step late: each
    /// visible child waits until the next visible child is found, so it knows it has a following
    /// sibling. The last one is emitted after the loop with false. For example, children A
    /// (visible), B (hidden), C (visible): A is held, B is skipped, finding C emits A with true,
    /// then C is emitted with false.
    /// </summary>
    private static unsafe void BuildRows(ref DataScopeDebugger debugger, DataScope* scope, int depth, bool hasNextSibling, ulong ancestorContinuationMask, StorageList<ScopeTreeRow> rows, ref bool selectionPresent)
    {
        if (scope == null)
        {
            return;
        }

        // An excluded scope is dropped together with its whole subtree, because the recursion
        // never reaches its children.
        if (!ShouldIncludeScopeInRows(ref debugger, scope))
        {
            return;
        }

        // With no stored expansion state, the root and its direct children (depth 0 and 1) start
        // expanded, and deeper scopes start collapsed.
        var expanded = GetExpanded(ref debugger, scope, depth < 2);
        var rowIndex = rows.Count;
        if ((nint)scope == debugger.SelectedScopePtr)
        {
            selectionPresent = true;
        }

        rows.Add(new ScopeTreeRow
        {
            Scope = scope,
            Depth = depth,
            HasChildren = false,
            HasNextSibling = hasNextSibling,
            AncestorContinuationMask = ancestorContinuationMask,
            IsExpanded = expanded,
        });

        DataScope* firstVisibleChild = null;
        var enumerator = scope->RB_ChildLookupTree->GetEnumerator();
        while (enumerator.MoveNext())
        {
            var child = (DataScope*)enumerator.Current;
            if (!ShouldIncludeScopeInRows(ref debugger, child))
            {
                continue;
            }

            // HasChildren is set on the first visible child found. For a collapsed scope the
            // method returns right there, so the row still shows an expander but no child rows are
            // added.
            rows[rowIndex].HasChildren = true;
            if (!expanded)
            {
                return;
            }

            if (firstVisibleChild != null)
            {
                // The mask is derived from the parent's mask and depth, plus a flag saying whether
                // the child has a visible sibling after it. DrawTreeGuides later reads one bit per
                // ancestor level from it.
                var childAncestorContinuationMask = DebuggerViewShared.GetChildAncestorContinuationMask(ancestorContinuationMask, depth, true);
                BuildRows(ref debugger, firstVisibleChild, depth + 1, true, childAncestorContinuationMask, rows, ref selectionPresent);
            }

            firstVisibleChild = child;
        }

        if (firstVisibleChild != null)
        {
            var childAncestorContinuationMask = DebuggerViewShared.GetChildAncestorContinuationMask(ancestorContinuationMask, depth, false);
            BuildRows(ref debugger, firstVisibleChild, depth + 1, false, childAncestorContinuationMask, rows, ref selectionPresent);
        }
    }

    /// <summary>
    /// A scope gets a row when inactive scopes are shown, or when it is active, is the current
    /// selection, or is the root (no HierarchyParent). With the Inactive toggle off, an inactive
    /// non-selected child is hidden along with all its descendants.
    /// </summary>
    private static unsafe bool ShouldIncludeScopeInRows(ref DataScopeDebugger debugger, DataScope* scope)
    {
        if (scope == null)
        {
            return false;
        }

        var active = IsActive(scope);
        var isRoot = scope->HierarchyParent == null;
        var selected = (nint)scope == debugger.SelectedScopePtr;
        return ShouldIncludeScopeInRows(debugger.ShowInactiveScopes, active, selected, isRoot);
    }

    /// <summary>
    /// A plain OR of the four conditions. It matches ShouldIncludeScopeInOverlay term for term, so
    /// the tree and the overlay filter scopes the same way.
    /// </summary>
    private static bool ShouldIncludeScopeInRows(bool showInactiveScopes, bool scopeActive, bool selected, bool isRoot)
    {
        return showInactiveScopes || scopeActive || selected || isRoot;
    }

    /// <summary>
    /// Recovers the DrawContext from UserData and compares the row's scope address with the current
    /// selection.
    /// </summary>
    private static unsafe bool IsRowSelected(nint userData, int rowIndex)
    {
        var context = (DrawContext*)userData;
        var row = context->Rows[rowIndex];
        return context->Debugger->SelectedScopePtr == (nint)row.Scope;
    }

    /// <summary>
    /// The first of six lazy per-row metrics. A bit in CachedMetrics records that the value was
    /// computed, so repeated reads within a frame cost nothing. Rows are rebuilt every Draw with
    /// the bits cleared, so each value lives for one frame at most.
    /// </summary>
    private static unsafe int GetRowLayoutNodeCount(ref ScopeTreeRow row)
    {
        if ((row.CachedMetrics & ScopeTreeRowMetrics.LayoutNodeCount) == 0)
        {
            // The count is the displayed used bytes of the layout region chain divided by the node
            // size.
            row.LayoutNodeCount = CountItems(row.Scope->LayoutNodeRegion, sizeof(LayoutNodeData));
            row.CachedMetrics |= ScopeTreeRowMetrics.LayoutNodeCount;
        }

        return row.LayoutNodeCount;
    }

    private static unsafe int GetRowInteractableCount(ref ScopeTreeRow row)
    {
        if ((row.CachedMetrics & ScopeTreeRowMetrics.InteractableCount) == 0)
        {
            // The same per-region division, applied to the interactable chain with the
            // interactable record size.
            row.InteractableCount = CountItems(row.Scope->InteractableNodeRegion, sizeof(InteractableData));
            row.CachedMetrics |= ScopeTreeRowMetrics.InteractableCount;
        }

        return row.InteractableCount;
    }

    private static unsafe int GetRowTempEntryCount(ref ScopeTreeRow row)
    {
        if ((row.CachedMetrics & ScopeTreeRowMetrics.TempEntryCount) == 0)
        {
            // This walks every storage header in the chain, so it is the most expensive of the
            // cached metrics.
            row.TempEntryCount = CountTempEntries(row.Scope->StorageAllocatorRegion);
            row.CachedMetrics |= ScopeTreeRowMetrics.TempEntryCount;
        }

        return row.TempEntryCount;
    }

    private static unsafe int GetRowTextLayoutCount(ref ScopeTreeRow row)
    {
        if ((row.CachedMetrics & ScopeTreeRowMetrics.TextLayoutCount) == 0)
        {
            // A scope whose text list was never allocated reports 0.
            row.TextLayoutCount = row.Scope->TextDatas.IsAllocated ? (int)row.Scope->TextDatas.Count : 0;
            row.CachedMetrics |= ScopeTreeRowMetrics.TextLayoutCount;
        }

        return row.TextLayoutCount;
    }

    private static unsafe long GetRowMemoryBytes(ref ScopeTreeRow row)
    {
        if ((row.CachedMetrics & ScopeTreeRowMetrics.MemoryBytes) == 0)
        {
            // This is the reserved size of all three region chains, not the used bytes.
            row.MemoryBytes = ComputeScopeMemory(row.Scope);
            row.CachedMetrics |= ScopeTreeRowMetrics.MemoryBytes;
        }

        return row.MemoryBytes;
    }

    private static unsafe int GetRowChildCount(ref ScopeTreeRow row)
    {
        if ((row.CachedMetrics & ScopeTreeRowMetrics.ChildCount) == 0)
        {
            // This counts every child in the lookup tree, including children the inactive filter
            // hides from the table.
            row.ChildCount = row.Scope->RB_ChildLookupTree->Count;
            row.CachedMetrics |= ScopeTreeRowMetrics.ChildCount;
        }

        return row.ChildCount;
    }

    /// <summary>
    /// Draws one 1-pixel vertical line per ancestor level whose continuation bit is set. Each line
    /// spans the full row height at left + level * indent + 7. For example, depth 3 with mask 0b101
    /// gives lines for levels 0 and 2, at left+7 and left+2*indent+7.
    /// </summary>
    private static void DrawTreeGuides(Gui gui, ref ScopeTreeRow row, float indent)
    {
        var rect = gui.CurrentNode.Rect;
        var guideColor = gui.GetDebuggerColors().textMuted.WithAlpha(0.2f);
        for (int i = 0; i < row.Depth; i++)
        {
            if ((row.AncestorContinuationMask & (1UL << i)) == 0)
            {
                continue;
            }

            var x = rect.Left + i * indent + 7f;
            gui.DrawRect(new PgRect(x, rect.Top, 1.0f, rect.Height), guideColor);
        }
    }

    /// <summary>
    /// Checks in order: root, faulty storage, cleanup mark, then active or inactive. The first
    /// match wins, so a root scope is reported as Root even when its storage is faulty.
    /// </summary>
    private static unsafe string GetScopeState(DataScope* scope)
    {
        if (scope->HierarchyParent == null)
        {
            return "Root";
        }

        if (scope->StorageIsFaulty)
        {
            return "Storage faulty";
        }

        if (scope->Flags.HasFlag(ScopeFlags.MarkedForCleanup))
        {
            return "Cleanup";
        }

        return IsActive(scope) ? "Active" : "Inactive";
    }

    /// <summary>
    /// Stores a ratio, not a pixel width, so the split scales when the panel is resized. The width
    /// check comes first, which avoids dividing by zero, and nothing changes unless the splitter
    /// reports a new width.
    /// </summary>
    private static void DrawSplitter(Gui gui, LayoutNode splitter, ref DataScopeDebugger debugger, PgRect contentRect, float treeWidth)
    {
        if (contentRect.Width <= 0 || !DebuggerVerticalSplitter.Draw(gui, splitter, "DataScopeDebuggerSplitter", contentRect, treeWidth, TreeMinWidth, DetailsMinWidth, out var updatedWidth))
        {
            return;
        }

        debugger.SplitRatio = updatedWidth / contentRect.Width;
    }

    /// <summary>
    /// Time comes from the inspected Gui's clock, so observation timestamps use that Gui's elapsed
    /// seconds.
    /// </summary>
    private static unsafe ScopeStats CollectStatsAndUpdateObservations(Gui gui, ref DataScopeDebugger debugger, Gui inspected, DataScope* root)
    {
        ScopeStats stats = default;
        var now = inspected.Time.Elapsed;
        // Observed once a frame: what they count is drawn, and a count changed by every pass would ask for another.
        var observationsAllocated = debugger.Observations.IsAllocated && gui.State.IsFirstPassThisFrame();

        CollectStatsAndUpdateObservationsRecursive(ref debugger, root, ref stats, now, observationsAllocated);
        return stats;
    }

    /// <summary>
    /// Visits every scope reachable from the root with no filtering. Each scope adds to exactly one
    /// of the active or inactive counts, and its reserved memory adds to the total. Observations
    /// are updated only when the caller allows it for this pass.
    /// </summary>
    private static unsafe void CollectStatsAndUpdateObservationsRecursive(ref DataScopeDebugger debugger, DataScope* scope, ref ScopeStats stats, double now, bool updateObservations)
    {
        if (scope == null)
        {
            return;
        }

        var active = IsActive(scope);
        var memory = ComputeScopeMemory(scope);
        var children = scope->RB_ChildLookupTree->Count;

        stats.TotalScopes++;
        if (active)
        {
            stats.ActiveScopes++;
        }
        else
        {
            stats.InactiveScopes++;
        }

        if (scope->Flags.HasFlag(ScopeFlags.MarkedForCleanup))
        {
            stats.MarkedForCleanupScopes++;
        }

        stats.TotalMemoryBytes += memory;
        if (updateObservations)
        {
            UpdateObservation(ref debugger, scope, now, active, memory, children);
        }

        var enumerator = scope->RB_ChildLookupTree->GetEnumerator();
        while (enumerator.MoveNext())
        {
            var child = (DataScope*)enumerator.Current;
            CollectStatsAndUpdateObservationsRecursive(ref debugger, child, ref stats, now, updateObservations);
        }
    }

    /// <summary>
    /// Keyed by scope address. An existing record is updated in place through the pointer the
    /// dictionary returns. A transition time is stamped only when the activity differs from the
    /// last recorded value, and maximums only grow. For example, active at t=1 and then inactive at
    /// t=2.5 leaves LastBecameActiveTime at 1 and sets LastBecameInactiveTime to 2.5.
    /// </summary>
    private static unsafe void UpdateObservation(ref DataScopeDebugger debugger, DataScope* scope, double now, bool active, long memoryBytes, int childCount)
    {
        var key = (nint)scope;
        if (debugger.Observations.TryGetValue(key, out var observation))
        {
            if (observation->WasActive != active)
            {
                if (active)
                {
                    observation->LastBecameActiveTime = now;
                }
                else
                {
                    observation->LastBecameInactiveTime = now;
                }
            }

            observation->LastSeenTime = now;
            observation->SeenCount++;
            observation->WasActive = active;
            observation->LastMarkedForCleanup = scope->Flags.HasFlag(ScopeFlags.MarkedForCleanup);
            observation->MaxObservedMemoryBytes = PgMath.Max(observation->MaxObservedMemoryBytes, memoryBytes);
            observation->MaxObservedChildren = PgMath.Max(observation->MaxObservedChildren, childCount);
            return;
        }

        // A new record stamps the transition time only for its current state and leaves the other
        // at 0. DrawScopeStatusRows treats that 0 as "never recorded".
        ScopeObservation next = new()
        {
            FirstSeenTime = now,
            LastSeenTime = now,
            SeenCount = 1,
            WasActive = active,
            LastMarkedForCleanup = scope->Flags.HasFlag(ScopeFlags.MarkedForCleanup),
            MaxObservedMemoryBytes = memoryBytes,
            MaxObservedChildren = childCount,
            LastBecameActiveTime = active ? now : 0,
            LastBecameInactiveTime = active ? 0 : now,
        };

        debugger.Observations.Set(key, next, out _);
    }

    /// <summary>
    /// Three chips: total scopes, active scopes, and the reserved memory summed over the whole
    /// tree.
    /// </summary>
    private static void DrawHeader(Gui gui, ScopeStats stats)
    {
        DebuggerViewUi.DrawInspectorHeader(gui, new DebuggerViewUi.InspectorHeaderArgs
        {
            Title = "Data scopes",
            ChipCount = 3,
            Chip0 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Total",
                Value = stats.TotalScopes.ToString(),
                ValueColor = gui.GetDebuggerColors().textPrimary,
            },
            Chip1 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Active",
                Value = stats.ActiveScopes.ToString(),
                ValueColor = gui.GetDebuggerColors().success,
            },
            Chip2 = new DebuggerViewUi.InspectorHeaderChipArgs
            {
                Label = "Memory",
                Value = FormatBytes(stats.TotalMemoryBytes),
                ValueColor = gui.GetDebuggerColors().accent,
            },
        });
    }

    /// <summary>
    /// The row is skipped entirely when both counts are zero, and each chip appears only when its
    /// count is positive.
    /// </summary>
    private static void DrawSummary(Gui gui, ScopeStats stats)
    {
        if (stats.InactiveScopes <= 0 && stats.MarkedForCleanupScopes <= 0)
        {
            return;
        }

        using var _row = gui.Node(Size.Expand(), Size.Fit)
            .FlowX()
            .Wrap()
            .Padding(10f, 7f)
            .Gap(6f)
            .Enter();

        if (stats.InactiveScopes > 0)
        {
            DrawSummaryChip(gui, "Inactive", stats.InactiveScopes.ToString(), gui.GetDebuggerColors().warning);
        }

        if (stats.MarkedForCleanupScopes > 0)
        {
            DrawSummaryChip(gui, "Cleanup", stats.MarkedForCleanupScopes.ToString(), gui.GetDebuggerColors().error);
        }
    }

    /// <summary>
    /// "Active this pass" depends on the current-pass entered flag. A scope that is active only
    /// through the previous-pass flag shows as retained from the previous pass.
    /// </summary>
    private static unsafe void DrawScopeStatusRows(Gui gui, Gui inspected, DataScope* scope, ScopeObservation* observation)
    {
        var active = IsActive(scope);
        var createdThisPass = scope->Flags.HasFlag(ScopeFlags.WasEnteredSinceLastBeginPass);
        var reusedLayoutCapacity = scope->Flags.HasFlag(ScopeFlags.WasEnteredSinceLastBeginPass_Previous);
        var markedForCleanup = scope->Flags.HasFlag(ScopeFlags.MarkedForCleanup);

        if (scope->HierarchyParent == null)
        {
            DrawKeyValue(gui, "Scope state", "Root", gui.GetDebuggerColors().accent);
        }
        else if (active)
        {
            DrawKeyValue(
                gui,
                "Scope state",
                createdThisPass ? "Active this pass" : "Retained from previous pass",
                gui.GetDebuggerColors().success);
        }
        else
        {
            DrawKeyValue(
                gui,
                "Scope state",
                "Inactive retained",
                gui.GetDebuggerColors().warning);
        }

        // The warning appears when the previous-pass flag is clear but the scope still holds a
        // layout region.
        if (!reusedLayoutCapacity && scope->LayoutNodeRegion != null)
        {
            DrawKeyValue(gui, "Layout reuse", "Stale region retained", gui.GetDebuggerColors().warning);
        }

        DrawKeyValue(gui, "Cleanup mark", BoolLabel(markedForCleanup), markedForCleanup ? gui.GetDebuggerColors().error : gui.GetDebuggerColors().textSecondary);
        DrawKeyValue(
            gui,
            "Storage",
            scope->StorageIsFaulty ? "Faulty" : "OK",
            scope->StorageIsFaulty ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().success);

        // The remaining time counts down from the last enter time and is clamped at zero. For
        // example, a 5 s limit, last entered at 10 s and now at 12.5 s shows "2.5s / 5s". At zero
        // the value is drawn in the warning color.
        if (scope->Cleanup.Flags.HasFlag(ScopeCleanupFlags.TimeBounded))
        {
            var elapsed = inspected.Time.Elapsed - scope->LastEnteredTime;
            var remaining = PgMath.Max(0, scope->Cleanup.CleanupAfterSecondsUnused - elapsed);
            DrawKeyValue(
                gui,
                "Cleanup remaining",
                $"{remaining:0.###}s / {scope->Cleanup.CleanupAfterSecondsUnused:0.###}s",
                remaining <= 0 ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textSecondary);
        }

        // Shown only for inactive scopes with a recorded transition. The value is an absolute time
        // on the inspected Gui's clock, not an age.
        if (observation != null && observation->LastBecameInactiveTime > 0 && !active)
        {
            DrawKeyValue(
                gui,
                "Became inactive",
                $"{observation->LastBecameInactiveTime:0.###}s",
                gui.GetDebuggerColors().textMuted);
        }
    }

    /// <summary>
    /// Lists each region chain with its item count, used bytes and reserved bytes. The text layout
    /// line treats entries below CurrentTextDatasIndex as active, the same split the text layout
    /// table uses.
    /// </summary>
    private static unsafe void DrawOwnership(Gui gui, DataScope* scope)
    {
        DrawSectionHeader(gui, "Scoped ownership");

        DrawOwnershipRow(gui, "Layout nodes",
            CountItems(scope->LayoutNodeRegion, sizeof(LayoutNodeData)),
            scope->LayoutNodeRegion);
        DrawOwnershipRow(gui, "Interactables",
            CountItems(scope->InteractableNodeRegion, sizeof(InteractableData)),
            scope->InteractableNodeRegion);
        DrawOwnershipRow(gui, "Storage",
            CountTempEntries(scope->StorageAllocatorRegion),
            scope->StorageAllocatorRegion);

        var textLayoutCount = scope->TextDatas.IsAllocated ? (int)scope->TextDatas.Count : 0;
        DrawKeyValue(gui, "Text layouts", $"{scope->CurrentTextDatasIndex} active / {textLayoutCount} retained");
        DrawKeyValue(gui, "Interactable groups", scope->InteractableNotificationGroupCounter.ToString());
        DrawKeyValue(gui, "Focus nav ids", scope->FocusNavigationIdCounter.ToString());
    }

    /// <summary>
    /// Used is the sum of each region's clamped displayed position. Reserved is the sum of each
    /// region's full MemorySize. Used can therefore never exceed reserved.
    /// </summary>
    private static unsafe void DrawOwnershipRow(Gui gui, string label, int count, RegionAllocator.Region* region)
    {
        var used = ComputeRegionUsed(region);
        var reserved = ComputeRegionMemory(region);
        DrawKeyValue(gui, label, $"{count} | {FormatBytes(used)} used / {FormatBytes(reserved)} reserved");
    }

    /// <summary>
    /// The visitor stops adding rows at TempEntryLimit, but the summary still counts every readable
    /// entry. The difference is reported as hidden entries.
    /// </summary>
    private static unsafe void DrawTempData(Gui gui, ref DataScopeDebugger debugger, DataScope* scope)
    {
        DrawSectionHeader(gui, "Storage entries");
        var region = scope->StorageAllocatorRegion;
        if (region == null)
        {
            DrawMutedLine(gui, "No storage region has been allocated for this scope.");
            return;
        }

        var rows = gui.Storage.GetStorageList<TempEntryTableRow>(TempEntryLimit);
        rows.Reset();
        var summary = InspectTempEntries(region, (header, sizeWithFooter, regionIndex, offset) =>
        {
            if (rows.Count >= TempEntryLimit)
            {
                return;
            }

            rows.Add(new TempEntryTableRow
            {
                Header = header,
                SizeWithFooter = sizeWithFooter,
                RegionIndex = regionIndex,
                Offset = offset,
            });
        });
        var tableRowCount = rows.Count;

        // The table is drawn only when at least one readable entry exists. Otherwise a single
        // muted line replaces it.
        if (summary.ReadableEntryCount == 0)
        {
            DrawMutedLine(gui, "No readable temp entries were found in the retained region data.");
        }
        else
        {
            var context = new TempEntryTableContext
            {
                Rows = rows.GetContentPtr(),
                RowCount = rows.Count,
            };
            // The table node gets a fixed height computed from the row count, 34 plus RowHeight
            // per row. For example, three rows take 34 + 3 * RowHeight.
            using var _table = gui.Node(Size.Expand(), 34 + rows.Count * RowHeight).Enter();
            debugger.TempEntryTable.Draw(gui, new Table.DrawArgs
            {
                UserData = (nint)(&context),
                RowCount = rows.Count,
                RowHeight = RowHeight,
                AlternatingRows = true,
                DrawCell = &DrawTempEntryTableCell,
            });
        }

        var hiddenCount = summary.ReadableEntryCount - tableRowCount;
        if (hiddenCount > 0)
        {
            DrawMutedLine(gui, $"{hiddenCount} more temp entr{(hiddenCount == 1 ? "y" : "ies")} hidden.");
        }

        // Only one stop location is reported. The summary keeps the first unreadable spot across
        // the chain, and the corrupt case returns before the truncated message.
        if (summary.CorruptEntryCount > 0)
        {
            DrawMutedLine(gui, $"Stopped at r{summary.FirstUnreadableRegionIndex}:{summary.FirstUnreadableOffset}; temp entry encoded size is smaller than a header.");
            return;
        }

        if (summary.TruncatedEntryCount > 0)
        {
            DrawMutedLine(gui, $"Stopped at r{summary.FirstUnreadableRegionIndex}:{summary.FirstUnreadableOffset}; temp entry size {FormatBytes(summary.FirstUnreadableSizeWithFooter)} exceeds retained bytes.");
        }
    }

    /// <summary>
    /// UserData points at the TempEntryTableContext built in DrawTempData. Out-of-range rows and a
    /// null context draw nothing. Column 0 shows the sub-region index and byte offset where the
    /// entry's header starts.
    /// </summary>
    private static unsafe void DrawTempEntryTableCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered, bool rowSelected, Interactable rowInteractable)
    {
        var context = (TempEntryTableContext*)userData;
        if (context == null || rowIndex < 0 || rowIndex >= context->RowCount)
        {
            return;
        }

        var row = context->Rows + rowIndex;
        gui.SetTextSize(10f);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetClipRect(gui.CurrentNode.Rect);
        switch (columnIndex)
        {
            case 0:
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, $"r{row->RegionIndex}:{row->Offset}", rowInteractable);
                break;
            case 1:
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                DebuggerText.DrawSelectableCellText(gui, row->Header->GetHeaderType().ToString(), rowInteractable);
                break;
            case 2:
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                DebuggerText.DrawSelectableCellText(gui, FormatBytes(row->SizeWithFooter), rowInteractable);
                break;
        }
    }

    /// <summary>
    /// At most 12 layouts are listed, and the rest are reported as a hidden count. An unallocated
    /// or empty list shows a muted line instead of the table.
    /// </summary>
    private static unsafe void DrawTextLayouts(Gui gui, ref DataScopeDebugger debugger, DataScope* scope)
    {
        DrawSectionHeader(gui, "Text layouts");
        if (!scope->TextDatas.IsAllocated || scope->TextDatas.Count == 0)
        {
            DrawMutedLine(gui, "No text layouts are retained by this scope.");
            return;
        }

        var rowCount = PgMath.Min((int)scope->TextDatas.Count, 12);
        var context = new TextLayoutTableContext
        {
            Scope = scope,
            RowCount = rowCount,
        };

        using var _table = gui.Node(Size.Expand(), 34 + rowCount * RowHeight).Enter();
        debugger.TextLayoutTable.Draw(gui, new Table.DrawArgs
        {
            UserData = (nint)(&context),
            RowCount = rowCount,
            RowHeight = RowHeight,
            AlternatingRows = true,
            DrawCell = &DrawTextLayoutTableCell,
        });

        if (scope->TextDatas.Count > rowCount)
        {
            DrawMutedLine(gui, $"{scope->TextDatas.Count - rowCount} more text layouts hidden.");
        }
    }

    /// <summary>
    /// Each TextDatas slot holds a pointer to a layout. Rows below CurrentTextDatasIndex are
    /// labelled active, and later rows are labelled retained and drawn muted. The guard checks both
    /// the context and the list's allocation before indexing.
    /// </summary>
    private static unsafe void DrawTextLayoutTableCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered, bool rowSelected, Interactable rowInteractable)
    {
        var context = (TextLayoutTableContext*)userData;
        if (context == null || context->Scope == null || rowIndex < 0 || rowIndex >= context->RowCount || !context->Scope->TextDatas.IsAllocated)
        {
            return;
        }

        var layout = *(CrossPassTextLayout**)context->Scope->TextDatas.GetPtr(rowIndex);
        var active = rowIndex < context->Scope->CurrentTextDatasIndex;
        gui.SetTextSize(10f);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetClipRect(gui.CurrentNode.Rect);
        switch (columnIndex)
        {
            case 0:
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, $"#{rowIndex}", rowInteractable);
                break;
            case 1:
                gui.SetTextColor(active ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, active ? "yes" : "retained", rowInteractable);
                break;
            case 2:
                gui.SetTextColor(active ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, layout == null ? "(null)" : DescribeTextLayout(layout), rowInteractable);
                break;
        }
    }

    /// <summary>
    /// Availability is checked before any field is read, so a disposed or unallocated layout is
    /// described by a placeholder string.
    /// </summary>
    private static unsafe string DescribeTextLayout(CrossPassTextLayout* layout)
    {
        if (layout == null)
        {
            return "(null)";
        }

        if (!IsTextLayoutAvailable(layout))
        {
            return "(unavailable text layout)";
        }

        var dirty = layout->IsDirty ? "dirty" : "clean";
        return $"v{layout->Version} | {dirty} | {layout->Outputs.Count} outputs | {layout->Runs.Count} runs";
    }

    private static unsafe bool IsTextLayoutAvailable(CrossPassTextLayout* layout)
    {
        return layout != null && layout->IsAllocated && !layout->IsDisposed;
    }

    /// <summary>
    /// Returns early when both overlays are off. It enters the panel's base state so earlier
    /// transforms do not leak in, clips to the inspected Gui's rect, and raises the z-index so the
    /// overlay draws above the inspected content.
    /// </summary>
    private static unsafe void DrawScopeOverlay(Gui gui, Gui inspected, ref DataScopeDebugger debugger, DataScope* scope)
    {
        if (!debugger.ShowLayoutOverlay && !debugger.ShowInteractableOverlay)
        {
            return;
        }

        using var _overlayState = gui.EnterStateScope(gui.State.BaseState);
        gui.SetClipRect(inspected.Rect, true);
        gui.SetZIndex(1000);
        DrawScopeOverlayRecursive(gui, inspected, debugger, scope, true);
    }

    /// <summary>
    /// Only the starting scope is drawn with selected = true. Descendants pass false and get
    /// fainter colors. A descendant that fails the filter stops the recursion for its own subtree.
    /// The debugger is passed by value because only its toggles are read.
    /// </summary>
    private static unsafe void DrawScopeOverlayRecursive(Gui gui, Gui inspected, DataScopeDebugger debugger, DataScope* scope, bool selected)
    {
        if (scope == null)
        {
            return;
        }

        var active = IsActive(scope);
        var isRoot = scope->HierarchyParent == null;
        if (!ShouldIncludeScopeInOverlay(debugger.ShowInactiveScopes, active, selected, isRoot))
        {
            return;
        }

        if (debugger.ShowLayoutOverlay)
        {
            DrawRegionLayoutNodes(gui, inspected, scope->LayoutNodeRegion, selected);
        }

        if (debugger.ShowInteractableOverlay)
        {
            DrawRegionInteractables(gui, inspected, scope->InteractableNodeRegion, selected);
        }

        if (!debugger.IncludeDescendantsInOverlay)
        {
            return;
        }

        var enumerator = scope->RB_ChildLookupTree->GetEnumerator();
        while (enumerator.MoveNext())
        {
            var child = (DataScope*)enumerator.Current;
            DrawScopeOverlayRecursive(gui, inspected, debugger, child, false);
        }
    }

    /// <summary>
    /// A public pass-through that lets tests reach the shared overlay transform resolution.
    /// </summary>
    public static bool TryResolveStateTransformForOverlayForTests(Gui inspected, int state, out Matrix4x4 transform)
    {
        return DebuggerViewShared.TryResolveStateTransformForOverlay(inspected, state, out transform);
    }

    /// <summary>
    /// Same rule as the row filter: inactive scopes appear only when shown, selected, or the root.
    /// </summary>
    private static bool ShouldIncludeScopeInOverlay(bool showInactiveScopes, bool scopeActive, bool selected, bool isRoot)
    {
        return showInactiveScopes || scopeActive || selected || isRoot;
    }

    /// <summary>
    /// Draws up to 2000 nodes per region in the chain and skips nodes with zero or negative width
    /// or height. The transform changes only when a node's creation state differs from the previous
    /// node's, and the -1 start value forces it for the first node. A selected scope gets 0.10 fill
    /// and 0.75 stroke alpha with a 1.5 border, versus 0.05, 0.35 and 1.0 otherwise.
    /// </summary>
    private static unsafe void DrawRegionLayoutNodes(Gui gui, Gui inspected, RegionAllocator.Region* region, bool selected)
    {
        var lastState = -1;
        var colors = gui.GetDebuggerColors();
        var fill = colors.accent.WithAlpha(selected ? 0.10f : 0.05f);
        var stroke = colors.accent.WithAlpha(selected ? 0.75f : 0.35f);

        IterateRegionChain(region, (r) =>
        {
            var count = (int)PgMath.Min(GetRegionUsedForDisplay(r) / sizeof(LayoutNodeData), 2000L);
            var nodes = (LayoutNodeData*)r->MemoryPtr;
            for (int i = 0; i < count; i++)
            {
                var layoutNode = nodes + i;
                if (layoutNode->Rect.Width <= 0 || layoutNode->Rect.Height <= 0)
                {
                    continue;
                }

                if (layoutNode->StateAtCreation != lastState)
                {
                    ApplyStateTransform(gui, inspected, layoutNode->StateAtCreation);
                    lastState = layoutNode->StateAtCreation;
                }

                gui.DrawRect(layoutNode->Rect, fill);
                gui.DrawBorders(layoutNode->Rect, stroke, selected ? 1.5f : 1.0f);
            }
        });
    }

    /// <summary>
    /// The same drawing as DrawRegionLayoutNodes, applied to interactable records, each using its
    /// StateIndex to pick the transform.
    /// </summary>
    private static unsafe void DrawRegionInteractables(Gui gui, Gui inspected, RegionAllocator.Region* region, bool selected)
    {
        var lastState = -1;
        var colors = gui.GetDebuggerColors();
        var fill = colors.accent.WithAlpha(selected ? 0.10f : 0.05f);
        var stroke = colors.accent.WithAlpha(selected ? 0.75f : 0.35f);

        IterateRegionChain(region, (r) =>
        {
            var count = (int)PgMath.Min(GetRegionUsedForDisplay(r) / sizeof(InteractableData), 2000L);
            var nodes = (InteractableData*)r->MemoryPtr;
            for (int i = 0; i < count; i++)
            {
                var interactableNode = nodes + i;
                if (interactableNode->Rect.Width <= 0 || interactableNode->Rect.Height <= 0)
                {
                    continue;
                }

                if (interactableNode->StateIndex != lastState)
                {
                    ApplyStateTransform(gui, inspected, interactableNode->StateIndex);
                    lastState = interactableNode->StateIndex;
                }

                gui.DrawRect(interactableNode->Rect, fill);
                gui.DrawBorders(interactableNode->Rect, stroke, selected ? 1.5f : 1.0f);
            }
        });
    }

    /// <summary>
    /// A state that cannot be resolved falls back to identity, so a previous state's transform
    /// never carries over to the next rect.
    /// </summary>
    private static void ApplyStateTransform(Gui gui, Gui inspected, int state)
    {
        if (DebuggerViewShared.TryResolveStateTransformForOverlay(inspected, state, out Matrix4x4 transform))
        {
            gui.SetTransform(transform);
            return;
        }

        gui.SetTransform(Matrix4x4.Identity);
    }

    /// <summary>
    /// A depth-first search that compares addresses only and never reads through the target. Its
    /// cost grows with tree size, because a miss visits every scope.
    /// </summary>
    private static unsafe bool ScopeExists(DataScope* root, DataScope* target)
    {
        if (root == null || target == null)
        {
            return false;
        }

        if ((nint)root == (nint)target)
        {
            return true;
        }

        var enumerator = root->RB_ChildLookupTree->GetEnumerator();
        while (enumerator.MoveNext())
        {
            if (ScopeExists((DataScope*)enumerator.Current, target))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A stored entry wins over the default. With an unallocated dictionary, the default decides.
    /// </summary>
    private static unsafe bool GetExpanded(ref DataScopeDebugger debugger, DataScope* scope, bool defaultValue)
    {
        var key = (nint)scope;
        if (debugger.ExpandedScopes.IsAllocated && debugger.ExpandedScopes.TryGetValue(key, out var expanded))
        {
            return *expanded;
        }

        return defaultValue;
    }

    /// <summary>
    /// A scope counts as active if either the current-pass or the previous-pass entered flag is
    /// set.
    /// </summary>
    private static unsafe bool IsActive(DataScope* scope)
    {
        return scope->Flags.HasFlag(ScopeFlags.WasEnteredSinceLastBeginPass) || scope->Flags.HasFlag(ScopeFlags.WasEnteredSinceLastBeginPass_Previous);
    }

    /// <summary>
    /// Sums the reserved bytes of the layout, interactable and storage chains. Used bytes are not
    /// involved.
    /// </summary>
    private static unsafe long ComputeScopeMemory(DataScope* scope)
    {
        return
            ComputeRegionMemory(scope->LayoutNodeRegion)
            + ComputeRegionMemory(scope->InteractableNodeRegion)
            + ComputeRegionMemory(scope->StorageAllocatorRegion);
    }

    private static unsafe long ComputeRegionMemory(RegionAllocator.Region* region)
    {
        long total = 0;
        IterateRegionChain(region, r => { total += r->MemorySize; });
        return total;
    }

    private static unsafe long ComputeRegionUsed(RegionAllocator.Region* region)
    {
        long total = 0;
        IterateRegionChain(region, r => { total += GetRegionUsedForDisplay(r); });
        return total;
    }

    /// <summary>
    /// Divides per region, so leftover bytes in each region are dropped. For example, 100 used
    /// bytes with 24-byte items gives 4. The total is capped at int.MaxValue, and a non-positive
    /// item size returns 0 before any division.
    /// </summary>
    private static unsafe int CountItems(RegionAllocator.Region* region, int itemSize)
    {
        if (itemSize <= 0)
        {
            return 0;
        }

        long total = 0;
        IterateRegionChain(region, r => { total += GetRegionUsedForDisplay(r) / itemSize; });
        return (int)PgMath.Min(total, int.MaxValue);
    }

    /// <summary>
    /// Walks the chain with no visitor, only to get the readable count.
    /// </summary>
    private static unsafe int CountTempEntries(RegionAllocator.Region* region)
    {
        return InspectTempEntries(region, null).ReadableEntryCount;
    }

    /// <summary>
    /// Takes the larger of the current and last-pass positions, then clamps it to between 0 and
    /// MemorySize. For example, Position 0 and PositionLastPass 480 in a 4096-byte region give 480.
    /// A position of 5000 would give 4096.
    /// </summary>
    private static unsafe long GetRegionUsedForDisplay(RegionAllocator.Region* region)
    {
        return PgMath.Clamp(PgMath.Max(region->Position, region->PositionLastPass), 0, region->MemorySize);
    }

    /// <summary>
    /// The first region is always visited, and a null start visits nothing. The walk follows
    /// NextRegion only while the next region's status marks it as an expansion of the previous one.
    /// A next region with any other status ends the chain.
    /// </summary>
    private static unsafe void IterateRegionChain(RegionAllocator.Region* region, RegionVisitor action)
    {
        var current = region;
        while (current != null)
        {
            action(current);
            if (current->NextRegion == null || current->NextRegion->Status != RegionAllocator.RegionStatus.TempRegion_ExpandedPreviousRegion)
            {
                break;
            }

            current = current->NextRegion;
        }
    }

    /// <summary>
    /// Scans each region of the chain from offset 0, reading back-to-back entries that start with a
    /// header and advancing by each entry's size with footer. A region stops at the first entry
    /// whose size is below the header size (corrupt) or whose size with footer runs past the used
    /// bytes (truncated). Leftover bytes too few for a header count as truncated, with the leftover
    /// length as their size. A stop in one region does not prevent the next region from being
    /// scanned.
    /// </summary>
    private static unsafe TempEntrySummary InspectTempEntries(RegionAllocator.Region* region, TempEntryVisitor? visitor)
    {
        var readable = 0;
        var corrupt = 0;
        var truncated = 0;
        var firstUnreadableRegion = -1;
        long firstUnreadableOffset = -1;
        uint firstUnreadableSize = 0;

        IterateRegionChain(region, r =>
        {
            var used = GetRegionUsedForDisplay(r);
            long offset = 0;
            var stopped = false;

            while (offset + sizeof(ValueEntryHeader) <= used)
            {
                var header = (ValueEntryHeader*)((byte*)r->MemoryPtr + offset);
                var sizeWithFooter = header->GetSizeWithFooter();
                if (header->GetSize() < sizeof(ValueEntryHeader))
                {
                    corrupt++;
                    stopped = true;
                    RecordFirstUnreadable(ref firstUnreadableRegion, ref firstUnreadableOffset, ref firstUnreadableSize, r->SubRegionIndex, offset, sizeWithFooter);
                    break;
                }

                if (sizeWithFooter > used - offset)
                {
                    truncated++;
                    stopped = true;
                    RecordFirstUnreadable(ref firstUnreadableRegion, ref firstUnreadableOffset, ref firstUnreadableSize, r->SubRegionIndex, offset, sizeWithFooter);
                    break;
                }

                // The visitor is optional. Counting callers pass null, so only readable entries
                // are reported to it and the counts stay the same either way.
                visitor?.Invoke(header, sizeWithFooter, r->SubRegionIndex, offset);
                readable++;
                offset += sizeWithFooter;
            }

            if (!stopped && offset < used)
            {
                truncated++;
                RecordFirstUnreadable(ref firstUnreadableRegion, ref firstUnreadableOffset, ref firstUnreadableSize, r->SubRegionIndex, offset, (uint)(used - offset));
            }
        });

        return new TempEntrySummary(readable, corrupt, truncated, firstUnreadableRegion, firstUnreadableOffset, firstUnreadableSize);
    }

    /// <summary>
    /// Only the first unreadable spot is kept. A region index of -1 means none has been recorded
    /// yet.
    /// </summary>
    private static void RecordFirstUnreadable(ref int firstRegionIndex, ref long firstOffset, ref uint firstSizeWithFooter, int regionIndex, long offset, uint sizeWithFooter)
    {
        if (firstRegionIndex >= 0)
        {
            return;
        }

        firstRegionIndex = regionIndex;
        firstOffset = offset;
        firstSizeWithFooter = sizeWithFooter;
    }

    /// <summary>
    /// Walks parent links from the scope upward, collecting at most 32 ids, then prints them
    /// root-first joined by " &gt; ". For example, scope C under B under the root gives "Root &gt;
    /// B &gt; C". For chains deeper than 32, only the 32 nearest levels are collected, and the
    /// farthest of them takes the Root label.
    /// </summary>
    private static unsafe string BuildScopeBreadcrumb(DataScope* scope)
    {
        Span<TagId> ids = stackalloc TagId[32];
        var count = 0;
        for (var current = scope; current != null && count < ids.Length; current = current->HierarchyParent)
        {
            ids[count++] = current->Id;
        }

        var builder = new StringBuilder();
        for (int i = count - 1; i >= 0; i--)
        {
            if (builder.Length > 0)
            {
                builder.Append(" > ");
            }

            builder.Append(i == count - 1 ? "Root" : ids[i].ToString());
        }

        return DebuggerViewShared.EscapeForSingleLine(builder.ToString(), MaxScopeBreadcrumbDisplayChars);
    }

    /// <summary>
    /// A null or empty id becomes ScopeUnnamedText. Any other id is escaped to a single line and
    /// limited to maxChars.
    /// </summary>
    private static string FormatScopeId(string id, int maxChars)
    {
        return string.IsNullOrEmpty(id) ? ScopeUnnamedText : DebuggerViewShared.EscapeForSingleLine(id, maxChars);
    }

    /// <summary>
    /// The time-bounded flag is checked first and shows its limit. With no flags, the text says the
    /// scope is cleaned with its parent, and any other combination prints the enum's own name.
    /// </summary>
    private static unsafe string DescribeCleanup(DataScope* scope)
    {
        if (scope->Cleanup.Flags.HasFlag(ScopeCleanupFlags.TimeBounded))
        {
            return $"time bounded, {scope->Cleanup.CleanupAfterSecondsUnused:0.##}s";
        }

        return scope->Cleanup.Flags switch
        {
            0 => "none, cleaned with parent",
            _ => scope->Cleanup.Flags.ToString(),
        };
    }

    private static string BoolLabel(bool value)
    {
        return value ? "yes" : "no";
    }

    /// <summary>
    /// Uses binary units. For example, 512 gives "512 B", 1536 gives "1.5 KB", and 3145728 gives "3
    /// MB". Interpolation uses the current culture, so the decimal separator can vary.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double kb = bytes / 1024.0;
        if (kb < 1024)
        {
            return $"{kb:0.#} KB";
        }

        double mb = kb / 1024.0;
        return $"{mb:0.##} MB";
    }

    /// <summary>
    /// The color precedence is cleanup mark, then faulty storage, then active, then muted. This
    /// order differs from GetScopeState, which checks faulty storage before the cleanup mark and
    /// reports root separately.
    /// </summary>
    private static unsafe void DrawStatusDot(Gui gui, DataScope* scope)
    {
        var colors = gui.GetDebuggerColors();
        var color = scope->Flags.HasFlag(ScopeFlags.MarkedForCleanup)
            ? colors.error
            : scope->StorageIsFaulty
                ? colors.warning
                : IsActive(scope)
                    ? colors.success
                    : colors.textMuted;

        using var _statusCell = gui.Node(8f, Size.Expand()).ContentAlign(0.5f, 0.5f).Enter();
        gui.DrawSdCircle(gui.CurrentNode.Rect.Center, 3f)
           .SolidColor(color);
    }

    private static void DrawSummaryChip(Gui gui, string label, string value, PgColor valueColor)
    {
        DebuggerViewUi.DrawChip(gui, new DebuggerViewUi.ChipArgs
        {
            Label = label,
            Value = value,
            ValueColor = valueColor,
        });
    }

    /// <summary>
    /// A rounded pill one IndentWidth tall with small 9-point text that never wraps.
    /// </summary>
    private static void DrawInlineBadge(Gui gui, string text, PgColor color)
    {
        using var _container = gui.Node(Size.Fit, IndentWidth).PaddingX(5f).ContentAlign(0.5f, 0.5f).Enter();
        gui.DrawSdRect(gui.CurrentNode.Rect, 3f)
           .SolidColor(gui.GetDebuggerColors().iconButtonBg);
        gui.SetTextSize(9f);
        gui.SetTextColor(color);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.DrawText(text);
    }

    private static void DrawSectionHeader(Gui gui, string label)
    {
        DebuggerViewUi.DrawDetailSectionHeader(gui, label);
    }

    private static void DrawKeyValue(Gui gui, string key, string value, bool wrap = false)
    {
        DebuggerViewUi.DrawKeyValueRow(gui, key, value, wrap);
    }

    /// <summary>
    /// The colored overload also passes 132f as the last argument to the shared row helper. The
    /// uncolored overload does not.
    /// </summary>
    private static void DrawKeyValue(Gui gui, string key, string value, PgColor valueColor, bool wrap = false)
    {
        DebuggerViewUi.DrawKeyValueRow(gui, key, value, valueColor, wrap, 132f);
    }

    /// <summary>
    /// A different inspected Gui has different scopes, so the address-keyed selection, hover,
    /// observations and expansion state are all cleared. Without this they would be looked up
    /// against the new Gui's scopes.
    /// </summary>
    private static void NormalizeInspectedGui(ref DataScopeDebugger debugger, Gui inspected)
    {
        if (debugger.InspectedGui == inspected)
        {
            return;
        }

        debugger.InspectedGui = inspected;
        debugger.SelectedScopePtr = 0;
        debugger.HoveredScopePtr = 0;

        if (debugger.Observations.IsAllocated)
        {
            debugger.Observations.Clear();
        }

        if (debugger.ExpandedScopes.IsAllocated)
        {
            debugger.ExpandedScopes.Clear();
        }
    }

    private static void DrawMutedLine(Gui gui, string text)
    {
        DebuggerViewUi.DrawMutedLine(gui, text);
    }

    private static void DrawEmptyState(Gui gui, string text)
    {
        DebuggerViewUi.DrawEmptyState(gui, text);
    }

    private readonly partial struct TempEntrySummary
    {
        /// <summary>
        /// When no entry is unreadable, the region index and offset stay at -1 and the size at 0,
        /// because RecordFirstUnreadable never ran.
        /// </summary>
        public TempEntrySummary(int readableEntryCount, int corruptEntryCount, int truncatedEntryCount, int firstUnreadableRegionIndex, long firstUnreadableOffset, uint firstUnreadableSizeWithFooter)
        {
            ReadableEntryCount = readableEntryCount;
            CorruptEntryCount = corruptEntryCount;
            TruncatedEntryCount = truncatedEntryCount;
            FirstUnreadableRegionIndex = firstUnreadableRegionIndex;
            FirstUnreadableOffset = firstUnreadableOffset;
            FirstUnreadableSizeWithFooter = firstUnreadableSizeWithFooter;
        }
    }
}
