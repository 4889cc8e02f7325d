/*
 * Shows the issues gathered from every issue context as a filterable table, with a summary strip,
 * a search row, a details panel for the selected issue and an optional corner overlay. Each Draw
 * call claims the global issue-context lock, rebuilds a flat row list and the summary counts in
 * one pass, and holds the lock until the table and details panel are drawn, because those rows
 * point straight into context storage. Table callbacks reach the debugger and the rows through a
 * pointer to a stack-local draw context. The selection is kept as a context storage pointer plus
 * an issue id and is checked against the rebuilt rows every frame. Create must run before drawing,
 * and Dispose releases the table and the search text.
 */
using System;
using System.Globalization;
using System.Text;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct IssuesDebugger
{
    /// <summary>
    /// Turns on all three toggles and creates the table with four columns. The column order is
    /// relied on elsewhere: DrawIssueCell and DrawIssueContextHeaderCell switch on column indices 0
    /// to 3 in this order (severity, message, context, location), so adding or reordering a column
    /// here means changing both switches.
    /// </summary>
    public static IssuesDebugger Create(ref DebuggerCreateContext context)
    {
        IssuesDebugger debugger = new IssuesDebugger
        {
            ShowErrors = true,
            ShowWarnings = true,
            ShowOverlay = true,
        };

        debugger.IssueTable = context.CreateTable();
        debugger.IssueTable.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"issue.severity" },
            Title = (TagId)"Severity",
            Width = 76.0f,
            MinWidth = 58.0f,
        });
        debugger.IssueTable.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"issue.message" },
            Title = (TagId)"Message",
            Width = 360.0f,
            MinWidth = 160.0f,
        });
        debugger.IssueTable.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"issue.context" },
            Title = (TagId)"Context",
            Width = 180.0f,
            MinWidth = 100.0f,
        });
        debugger.IssueTable.AddColumn(new Table.ColumnArgs
        {
            Id = new Table.ColumnId { Value = (TagId)"issue.location" },
            Title = (TagId)"Location",
            Width = 260.0f,
            MinWidth = 120.0f,
        });

        return debugger;
    }

    /// <summary>
    /// Releases the table and the search text field, so Draw and DrawOverlay should not be called
    /// on this value afterwards.
    /// </summary>
    public void Dispose()
    {
        IssueTable.Dispose();
        searchText.Free();
    }

    /// <summary>
    /// Each toggle returns its new state, which is written straight back. The new state filters the
    /// rows on the next Draw and also drives DrawOverlay.
    /// </summary>
    public static void DrawToolbar(ref IssuesDebugger debugger, Gui gui)
    {
        debugger.ShowErrors = PgDebuggerState.DrawToolbarToggle(gui, "Errors", debugger.ShowErrors);
        debugger.ShowWarnings = PgDebuggerState.DrawToolbarToggle(gui, "Warnings", debugger.ShowWarnings);
        debugger.ShowOverlay = PgDebuggerState.DrawToolbarToggle(gui, "Overlay", debugger.ShowOverlay);
    }

    public static void Draw(ref IssuesDebugger debugger, Gui gui)
    {
        // A null search text is treated as empty, which MatchesSearch reads as "no filter".
        string searchText = debugger.SearchText ?? string.Empty;

        using var rootNode = gui.Node(Size.Expand(), Size.Expand())
            .FlowY()
            .Enter();

        // The list comes from the gui's storage and is reused from frame to frame, so Reset
        // empties last frame's rows before the rebuild.
        StorageList<IssueTableRow> tableRows = gui.Storage.GetStorageList<IssueTableRow>(256);
        tableRows.Reset();

        // The flag makes sure the finally block releases the lock only if Claim actually returned.
        bool lockAcquired = false;
        try
        {
            IssueContextInternals.AllIssueContextsLock.Claim();
            lockAcquired = true;
            // Needs the lock held. It both fills tableRows and returns the counts that the strip,
            // the search row and the empty-state text read.
            IssueSummary summary = BuildIssueTableRowsAndSummary(debugger.ShowErrors, debugger.ShowWarnings, searchText, tableRows);
            View<IssueTableRow> rows = tableRows.AsView();

            DrawSummaryStrip(gui, summary);
            DrawSearchRow(ref debugger, gui, summary);

            // With nothing visible the selection is dropped, so an old selection is not kept while
            // the list is empty.
            if (summary.VisibleIssueCount == 0)
            {
                ClearSelection(ref debugger);
                using var emptyNode = gui.Node(Size.Expand(), Size.Expand()).Enter();
                DebuggerViewUi.DrawEmptyState(gui, GetEmptyStateText(summary));
                return;
            }

            // Returns the selected issue only if it is still among this frame's rows. Otherwise it
            // clears the selection, so changing a filter that hides the selected issue deselects
            // it.
            Issue* selectedIssue = NormalizeSelectionAndFindIssue(ref debugger, rows);
            // Keeps the table from being drawn with an empty row list.
            if (rows.Count == 0)
            {
                using var emptyNode = gui.Node(Size.Expand(), Size.Expand()).Enter();
                DebuggerViewUi.DrawEmptyState(gui, GetEmptyStateText(summary));
                return;
            }

            // Pins the debugger so the table callbacks can write the selection through a raw
            // pointer. drawContext lives on this stack frame and its address is handed over as
            // UserData, so it is only meaningful while this block runs.
            fixed (IssuesDebugger* debuggerPtr = &debugger)
            {
                IssueTableDrawContext drawContext = new IssueTableDrawContext
                {
                    Debugger = debuggerPtr,
                    Rows = rows,
                };
                using var tableNode = gui.Node(Size.Expand(), Size.Expand()).FlowY().Enter();
                // The four callbacks are static functions that cast UserData back to
                // IssueTableDrawContext*. RowCount must match rows exactly, because every callback
                // indexes into rows by rowIndex.
                debugger.IssueTable.Draw(gui, new Table.DrawArgs
                {
                    UserData = (nint)(&drawContext),
                    RowCount = (int)rows.Count,
                    RowHeight = IssueRowHeight,
                    AlternatingRows = true,
                    IsRowSelected = &IsIssueRowSelected,
                    OnRowPressed = &OnIssueRowPressed,
                    DrawCell = &DrawIssueTableCell,
                    OnKeyDown = &OnIssueTableKeyDown,
                });

                // Drawn while the lock is still held, because selectedIssue points into context
                // storage.
                if (selectedIssue != null)
                    DrawSelectedIssueDetailsPanel(gui, selectedIssue);
            }
        }
        finally
        {
            if (lockAcquired)
                IssueContextInternals.AllIssueContextsLock.Release();
        }
    }

    /// <summary>
    /// Uses the severity toggles but passes an empty search, so the overlay counts every issue of a
    /// shown severity whatever the search box holds. ReadSummary claims the lock itself, so this
    /// can be called outside Draw.
    /// </summary>
    public void DrawOverlay(Gui gui)
    {
        if (!ShowOverlay)
            return;

        IssueSummary summary = ReadSummary(ShowErrors, ShowWarnings, string.Empty);
        if (summary.VisibleIssueCount == 0)
            return;

        using StateScope _ = gui.EnterStateScope();
        // A very high z-index keeps the overlay above the rest of the UI.
        gui.SetZIndex(999999);

        // The node is parented to the root and anchored at the root's (1, 0) corner, then shifted
        // left by 280 and down by 12. With a width of 260, that leaves a 20-unit gap to the right
        // edge.
        LayoutNode overlay = gui
            .Node((Size)260.0f, Size.Fit)
            .SetParentToRoot()
            .PositionRelativeToRoot(1.0f, 0.0f)
            .SelfOffset((Offset)(-280.0f), (Offset)12.0f)
            .FlowY()
            .Padding((Padding)10.0f)
            .Gap((Gap)5.0f);

        using var overlayScope = overlay.Enter();
        gui.DrawSdRect(overlay.Rect, 5)
            .SolidColor(gui.GetDebuggerColors().surfaceElevated)
            .Stroke(gui.GetDebuggerColors().borderStrong, 1);

        gui.SetTextSize(11);
        // Errors take priority in the headline. With 2 visible errors and 5 visible warnings it
        // reads "2 error(s)" in the error colour, and the warning count is shown only when there
        // are no visible errors.
        gui.SetTextColor(summary.VisibleErrorCount > 0 ? gui.GetDebuggerColors().error : gui.GetDebuggerColors().warning);
        gui.DrawText(summary.VisibleErrorCount > 0
            ? $"{summary.VisibleErrorCount} error(s)"
            : $"{summary.VisibleWarningCount} warning(s)");

        gui.SetTextSize(10);
        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
        gui.DrawText($"{summary.ContextCount} issue context(s), {summary.VisibleIssueCount} visible issue(s)");
    }

    /// <summary>
    /// Applies this debugger's current toggles.
    /// </summary>
    private bool ShouldShow(Debugging.IssueKind kind)
    {
        return ShouldShow(kind, ShowErrors, ShowWarnings);
    }

    /// <summary>
    /// Any kind other than Error or Warning maps to false, so such issues count toward the total
    /// but never become visible.
    /// </summary>
    private static bool ShouldShow(Debugging.IssueKind kind, bool showErrors, bool showWarnings)
    {
        return kind switch
        {
            Debugging.IssueKind.Error => showErrors,
            Debugging.IssueKind.Warning => showWarnings,
            _ => false,
        };
    }

    /// <summary>
    /// Repeats the counting logic of BuildIssueTableRowsAndSummary without building rows and takes
    /// the lock itself. Both methods must keep the same rules, or the overlay and the panel will
    /// disagree.
    /// </summary>
    private static IssueSummary ReadSummary(bool showErrors, bool showWarnings, string searchText)
    {
        IssueSummary summary = default;

        bool lockAcquired = false;
        try
        {
            IssueContextInternals.AllIssueContextsLock.Claim();
            lockAcquired = true;
            // If the context list is not allocated, every count stays zero; the finally block
            // still releases the lock.
            if (!IssueContextInternals.AllIssueContexts.IsAllocated)
                return summary;

            // Counts every context, including those with no visible issues.
            summary.ContextCount = (int)IssueContextInternals.AllIssueContexts.Count;

            var contextsIterator = IssueContextInternals.AllIssueContexts.GetEnumerator();
            while (contextsIterator.MoveNext())
            {
                IssueContext* contextPtr = (IssueContext*)contextsIterator.Current;
                var contextStorage = contextPtr->Ptr;

                for (int i = 0; i < contextStorage->Issues.Count; i++)
                {
                    Issue* issue = contextStorage->Issues.GetPtr(i);
                    summary.TotalIssueCount++;

                    if (issue->Kind == Debugging.IssueKind.Error)
                        summary.ErrorCount++;
                    else if (issue->Kind == Debugging.IssueKind.Warning)
                        summary.WarningCount++;

                    // The severity filter comes before the search filter, so
                    // SeverityVisibleIssueCount ignores the search text. DrawSearchRow uses it as
                    // the denominator of its counter.
                    if (!ShouldShow(issue->Kind, showErrors, showWarnings))
                        continue;

                    summary.SeverityVisibleIssueCount++;
                    if (issue->Kind == Debugging.IssueKind.Error)
                        summary.VisibleErrorCount++;
                    else if (issue->Kind == Debugging.IssueKind.Warning)
                        summary.VisibleWarningCount++;

                    if (!MatchesSearch(contextPtr, issue, searchText))
                        continue;

                    summary.VisibleIssueCount++;
                }
            }

            return summary;
        }
        finally
        {
            if (lockAcquired)
                IssueContextInternals.AllIssueContextsLock.Release();
        }
    }

    /// <summary>
    /// A selection is a context storage pointer plus an issue id, and zero in either field means
    /// nothing is selected. Only Issue rows are compared, so header rows can never match.
    /// </summary>
    private static Issue* NormalizeSelectionAndFindIssue(ref IssuesDebugger debugger, View<IssueTableRow> rows)
    {
        if (debugger.SelectedIssueContextPtr == 0 || debugger.SelectedIssueId == 0)
            return null;

        for (int i = 0; i < rows.Count; i++)
        {
            IssueTableRow row = rows[i];
            if (row.Kind != IssueTableRowKind.Issue)
                continue;

            if (debugger.SelectedIssueContextPtr == (nint)row.Context->Ptr && debugger.SelectedIssueId == row.Issue->IssueId)
                return row.Issue;
        }

        ClearSelection(ref debugger);
        return null;
    }

    /// <summary>
    /// Resets both halves of the selection key together, because each check treats zero in either
    /// half as no selection.
    /// </summary>
    private static void ClearSelection(ref IssuesDebugger debugger)
    {
        debugger.SelectedIssueContextPtr = 0;
        debugger.SelectedIssueId = 0;
    }

    /// <summary>
    /// Gathers the searchable text of one issue and its context, then hands it to the span
    /// overload.
    /// </summary>
    private static bool MatchesSearch(IssueContext* context, Issue* issue, string searchText)
    {
        return MatchesSearch(context->Ptr->Name.AsSpan(), issue->Kind, issue->MessageTitle.AsSpan(), issue->MessageDetails.AsSpan(), issue->FileName.AsSpan(), issue->SourceSnippet.AsSpan(), searchText);
    }

    private static bool MatchesSearch(ReadOnlySpan<char> contextName, Debugging.IssueKind kind, ReadOnlySpan<char> messageTitle, ReadOnlySpan<char> messageDetails, ReadOnlySpan<char> fileName, ReadOnlySpan<char> sourceSnippet, string searchText)
    {
        // Blank or whitespace-only search text matches everything. The text is trimmed, so leading
        // and trailing spaces are ignored.
        if (string.IsNullOrWhiteSpace(searchText))
            return true;

        ReadOnlySpan<char> search = searchText.AsSpan().Trim();
        if (search.Length == 0)
            return true;

        // Any kind that is not Error is searched as "Warning". Each field is checked as an
        // ordinal, case-insensitive substring, so "ERR" matches every Error issue through
        // kindText. The line position in the file is not searched, only the file name.
        ReadOnlySpan<char> kindText = kind == Debugging.IssueKind.Error ? "Error".AsSpan() : "Warning".AsSpan();
        return contextName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || kindText.Contains(search, StringComparison.OrdinalIgnoreCase)
            || messageTitle.Contains(search, StringComparison.OrdinalIgnoreCase)
            || messageDetails.Contains(search, StringComparison.OrdinalIgnoreCase)
            || fileName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || sourceSnippet.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Errors, Warnings and Total chips count every issue whatever the filters, while Visible
    /// counts issues that pass both the severity and the search filters.
    /// </summary>
    private static void DrawSummaryStrip(Gui gui, IssueSummary summary)
    {
        using var node = gui.Node(Size.Expand(), (Size)36.0f)
            .FlowX()
            .Gap((Gap)8.0f)
            .PaddingX((Padding)10.0f)
            .ContentAlignY()
            .Enter();

        DebuggerViewUi.DrawChip(gui, "Contexts", summary.ContextCount.ToString(), gui.GetDebuggerColors().textPrimary);
        DebuggerViewUi.DrawChip(gui, "Errors", summary.ErrorCount.ToString(), summary.ErrorCount > 0 ? gui.GetDebuggerColors().error : gui.GetDebuggerColors().textMuted);
        DebuggerViewUi.DrawChip(gui, "Warnings", summary.WarningCount.ToString(), summary.WarningCount > 0 ? gui.GetDebuggerColors().warning : gui.GetDebuggerColors().textMuted);
        DebuggerViewUi.DrawChip(gui, "Total", summary.TotalIssueCount.ToString(), gui.GetDebuggerColors().textPrimary);
        DebuggerViewUi.DrawChip(gui, "Visible", summary.VisibleIssueCount.ToString(), summary.VisibleIssueCount > 0 ? gui.GetDebuggerColors().success : gui.GetDebuggerColors().textMuted);
    }

    /// <summary>
    /// The search field returns the edited text, which is stored back. The rows for this frame were
    /// already built from the old text, so an edit or a Clear click shows up in the table on the
    /// next frame.
    /// </summary>
    private static void DrawSearchRow(ref IssuesDebugger debugger, Gui gui, IssueSummary summary)
    {
        using var node = gui.Node(Size.Expand(), (Size)34.0f)
            .FlowX()
            .Gap((Gap)8.0f)
            .PaddingX((Padding)10.0f)
            .ContentAlignY()
            .Enter();

        gui.SetTextSize(10);
        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
        gui.DrawText("Search");

        LayoutNode searchBoxNode = gui.Node(Size.Expand(), (Size)24.0f)
            .MinWidth((Size)120.0f);
        debugger.SearchText = DebuggerSearchField.Draw(
            gui,
            searchBoxNode,
            debugger.SearchText,
            "Search context, message, file, snippet...",
            "Issues search text modified");

        // The Clear button appears only while there is search text to clear.
        if (!string.IsNullOrEmpty(debugger.SearchText))
        {
            LayoutNode clearButton = gui.Node(Size.Fit, (Size)24.0f)
                .PaddingX((Padding)8.0f)
                .ContentAlign(0.5f, 0.5f);
            Interactable clearInteractable = clearButton.GetInteractable();

            using (clearButton.Enter())
            {
                gui.DrawSdRect(clearButton.Rect, 3)
                    .SolidColor(clearInteractable.OnHover() ? gui.GetDebuggerColors().rowHover : gui.GetDebuggerColors().surface)
                    .Stroke(gui.GetDebuggerColors().borderStrong, 1);
                gui.SetTextSize(10);
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                gui.DrawText("Clear");
            }

            if (clearInteractable.OnClick())
                debugger.SearchText = string.Empty;
        }

        gui.SetTextSize(10);
        // Shows matches over severity-visible issues, for example "3/10 visible". It turns to the
        // warning colour whenever the search hides some of them.
        gui.SetTextColor(summary.VisibleIssueCount == summary.SeverityVisibleIssueCount ? gui.GetDebuggerColors().textMuted : gui.GetDebuggerColors().warning);
        gui.DrawText($"{summary.VisibleIssueCount}/{summary.SeverityVisibleIssueCount} visible");
    }

    /// <summary>
    /// The caller must hold the lock. For each context a header row is added first, then its
    /// matching issues in reverse storage order. A header with no matching issue is removed again.
    /// For example, a context with 4 issues of which 1 matches adds a header showing 1 and one
    /// issue row.
    /// </summary>
    private static IssueSummary BuildIssueTableRowsAndSummary(bool showErrors, bool showWarnings, string searchText, StorageList<IssueTableRow> rows)
    {
        IssueSummary summary = default;

        if (!IssueContextInternals.AllIssueContexts.IsAllocated)
            return summary;

        summary.ContextCount = (int)IssueContextInternals.AllIssueContexts.Count;
        var contextsIterator = IssueContextInternals.AllIssueContexts.GetEnumerator();
        while (contextsIterator.MoveNext())
        {
            IssueContext* contextPtr = (IssueContext*)contextsIterator.Current;
            var contextStorage = contextPtr->Ptr;
            // Remembers where the header goes, so it can be removed or updated once the context's
            // issues are scanned.
            int headerIndex = rows.Count;
            int visibleIssuesForContext = 0;

            rows.Add(new IssueTableRow
            {
                Kind = IssueTableRowKind.ContextHeader,
                Context = contextPtr,
            });

            // Runs from the last index down to zero, so issues stored later appear higher in the
            // table.
            for (int i = (int)contextStorage->Issues.Count - 1; i >= 0; i--)
            {
                Issue* issue = contextStorage->Issues.GetPtr(i);
                summary.TotalIssueCount++;

                if (issue->Kind == Debugging.IssueKind.Error)
                    summary.ErrorCount++;
                else if (issue->Kind == Debugging.IssueKind.Warning)
                    summary.WarningCount++;

                if (!ShouldShow(issue->Kind, showErrors, showWarnings))
                    continue;

                summary.SeverityVisibleIssueCount++;
                if (issue->Kind == Debugging.IssueKind.Error)
                    summary.VisibleErrorCount++;
                else if (issue->Kind == Debugging.IssueKind.Warning)
                    summary.VisibleWarningCount++;

                if (!MatchesSearch(contextPtr, issue, searchText))
                    continue;

                summary.VisibleIssueCount++;
                visibleIssuesForContext++;

                rows.Add(new IssueTableRow
                {
                    Kind = IssueTableRowKind.Issue,
                    Context = contextPtr,
                    Issue = issue,
                });
            }

            if (visibleIssuesForContext == 0)
            {
                // Truncating to headerIndex removes only the header just added, because no issue
                // rows followed it.
                rows.SetCount(headerIndex);
                continue;
            }

            // The header's count is known only after the scan, so it is filled in here.
            rows[headerIndex].VisibleIssueCount = visibleIssuesForContext;
        }

        return summary;
    }

    /// <summary>
    /// Checks for a null context and for rowIndex outside [0, Count) before copying out the row, so
    /// callbacks with an unexpected index draw and select nothing.
    /// </summary>
    private static bool TryGetIssueTableRow(IssueTableDrawContext* context, int rowIndex, out IssueTableRow row)
    {
        row = default;
        if (context == null || rowIndex < 0 || rowIndex >= context->Rows.Count)
            return false;

        row = context->Rows[rowIndex];
        return true;
    }

    /// <summary>
    /// Header rows are never selected. Issue rows are selected when both the storage pointer and
    /// the issue id match.
    /// </summary>
    private static bool IsIssueRowSelected(nint userData, int rowIndex)
    {
        IssueTableDrawContext* context = (IssueTableDrawContext*)userData;
        if (!TryGetIssueTableRow(context, rowIndex, out IssueTableRow row) || row.Kind != IssueTableRowKind.Issue)
            return false;
        return context->Debugger->SelectedIssueContextPtr == (nint)row.Context->Ptr
            && context->Debugger->SelectedIssueId == row.Issue->IssueId;
    }

    /// <summary>
    /// Only plain or Alt arrow keys are handled. borderIndex is the last issue row for Up or the
    /// first for Down. Without a selection, or with Alt held, the selection jumps there. Otherwise
    /// it steps to the nearest issue row in that direction, skipping headers. For rows [H, I, I, H,
    /// I] with index 2 selected, Down checks the header at 3 and lands on 4.
    /// </summary>
    private static void OnIssueTableKeyDown(nint userData, Key key, bool altHeld)
    {
        if (key is not (Key.ArrowUp or Key.ArrowDown))
            return;

        IssueTableDrawContext* context = (IssueTableDrawContext*)userData;
        // Passing Count or -1 as the start makes the search begin at the last or the first row. A
        // result of -1 means the table has no issue rows at all.
        int borderIndex = FindNextIssueRow(context, key == Key.ArrowUp ? (int)context->Rows.Count : -1, key == Key.ArrowUp ? -1 : 1);
        if (borderIndex < 0)
            return;

        int currentIssueIndex = -1;
        for (int i = 0; i < context->Rows.Count; i++)
        {
            IssueTableRow row = context->Rows[i];
            if (row.Kind != IssueTableRowKind.Issue)
                continue;

            if (context->Debugger->SelectedIssueContextPtr == (nint)row.Context->Ptr
                && context->Debugger->SelectedIssueId == row.Issue->IssueId)
            {
                currentIssueIndex = i;
                break;
            }
        }

        int nextIndex;
        if (altHeld)
        {
            // Alt jumps to the same border row that borderIndex holds.
            nextIndex = FindNextIssueRow(context, key == Key.ArrowUp ? (int)context->Rows.Count : -1, key == Key.ArrowUp ? -1 : 1);
        }
        else if (currentIssueIndex < 0)
        {
            nextIndex = borderIndex;
        }
        else
        {
            // At the first or last issue row no further row exists, so the selection stays where
            // it is.
            nextIndex = FindNextIssueRow(context, currentIssueIndex, key == Key.ArrowUp ? -1 : 1);
            if (nextIndex < 0)
                nextIndex = currentIssueIndex;
        }

        // Writes the selection only when the target is a real Issue row.
        if (!TryGetIssueTableRow(context, nextIndex, out IssueTableRow nextRow) || nextRow.Kind != IssueTableRowKind.Issue)
            return;

        context->Debugger->SelectedIssueContextPtr = (nint)nextRow.Context->Ptr;
        context->Debugger->SelectedIssueId = nextRow.Issue->IssueId;
    }

    /// <summary>
    /// The search starts one step past startIndex, so startIndex itself is never returned. A
    /// direction of zero returns -1, since the loop would otherwise never move.
    /// </summary>
    private static int FindNextIssueRow(IssueTableDrawContext* context, int startIndex, int direction)
    {
        if (context == null || context->Rows.Count == 0 || direction == 0)
            return -1;

        for (int rowIndex = startIndex + direction;
             rowIndex >= 0 && rowIndex < context->Rows.Count;
             rowIndex += direction)
        {
            if (context->Rows[rowIndex].Kind == IssueTableRowKind.Issue)
                return rowIndex;
        }

        return -1;
    }

    /// <summary>
    /// Routes each cell to the header or the issue drawer by row kind. Out-of-range rows draw
    /// nothing.
    /// </summary>
    private static void DrawIssueTableCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered, bool rowSelected, Interactable rowInteractable)
    {
        IssueTableDrawContext* context = (IssueTableDrawContext*)userData;
        if (!TryGetIssueTableRow(context, rowIndex, out IssueTableRow row))
            return;

        if (row.Kind == IssueTableRowKind.ContextHeader)
        {
            DrawIssueContextHeaderCell(gui, row, columnIndex, rowInteractable);
            return;
        }

        DrawIssueCell(gui, row, columnIndex, rowInteractable);
    }

    /// <summary>
    /// Header rows reuse the four columns for a "Context" label, the context name, the visible
    /// count from BuildIssueTableRowsAndSummary, and an empty cell. The elevated background sets
    /// them apart from issue rows.
    /// </summary>
    private static void DrawIssueContextHeaderCell(Gui gui, IssueTableRow row, int columnIndex, Interactable rowInteractable)
    {
        Drawing.DrawRect(gui, gui.CurrentNode.Rect, gui.GetDebuggerColors().surfaceElevated);
        gui.SetTextSize(10);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);

        switch (columnIndex)
        {
            case 0:
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, "Context", rowInteractable);
                break;
            case 1:
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                DebuggerText.DrawSelectableCellText(gui, row.Context->Ptr->Name.AsSpan().ToString(), rowInteractable);
                break;
            case 2:
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, $"{row.VisibleIssueCount} visible issue(s)", rowInteractable);
                break;
            case 3:
                gui.SetTextColor(gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, string.Empty, rowInteractable);
                break;
        }
    }

    /// <summary>
    /// The column index picks the field to draw: severity, message title, context name, or the
    /// formatted location.
    /// </summary>
    private static void DrawIssueCell(Gui gui, IssueTableRow row, int columnIndex, Interactable rowInteractable)
    {
        Issue* issue = row.Issue;
        gui.SetTextSize(10);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);

        switch (columnIndex)
        {
            case 0:
                // Any kind that is not Error gets the warning colour.
                gui.SetTextColor(issue->Kind == Debugging.IssueKind.Error ? gui.GetDebuggerColors().error : gui.GetDebuggerColors().warning);
                DebuggerText.DrawSelectableCellText(gui, issue->Kind.ToString(), rowInteractable);
                break;
            case 1:
                gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
                DebuggerText.DrawSelectableCellText(gui, issue->MessageTitle.AsSpan().ToString(), rowInteractable);
                break;
            case 2:
                gui.SetTextColor(gui.GetDebuggerColors().textSecondary);
                DebuggerText.DrawSelectableCellText(gui, row.Context->Ptr->Name.AsSpan().ToString(), rowInteractable);
                break;
            case 3:
                // An issue without a file name gets an empty, muted location cell.
                gui.SetTextColor(issue->FileName.Count > 0 ? gui.GetDebuggerColors().accent : gui.GetDebuggerColors().textMuted);
                DebuggerText.DrawSelectableCellText(gui, issue->FileName.Count > 0 ? FormatIssueLocation(issue->FileName.AsSpan(), issue->FileLocation) : string.Empty, rowInteractable);
                break;
        }
    }

    /// <summary>
    /// The checks run from broadest to narrowest. Five warnings with the Warnings toggle off give a
    /// severity-visible count of 0 and the second message. If some issues pass the severity filter
    /// but none match the search, the last message is returned.
    /// </summary>
    private static string GetEmptyStateText(IssueSummary summary)
    {
        if (summary.TotalIssueCount == 0)
            return "No issues have been reported.";

        if (summary.SeverityVisibleIssueCount == 0)
            return "No issues match the active severity filters.";

        return "No issues match the search text.";
    }

    /// <summary>
    /// The issue id line is always shown. Location, details, snippet and stack trace are added only
    /// when their text is not empty.
    /// </summary>
    private static void DrawSelectedIssueDetails(Gui gui, Issue* issue, Interactable rowInteractable)
    {
        using var detailsNode = gui.Node(Size.Expand(), Size.Fit)
            .FlowY()
            .Gap((Gap)6.0f)
            .Padding((Padding)8.0f, (Padding)7.0f)
            .MarginTop((Margin)6.0f)
            .Enter();

        gui.DrawSdRect(gui.CurrentNode.Rect, 4)
            .SolidColor(gui.GetDebuggerColors().surfaceElevated)
            .Stroke(gui.GetDebuggerColors().borderStrong, 1);

        DrawIssueDetailLine(gui, "Issue ID", issue->IssueId.ToString(CultureInfo.InvariantCulture), gui.GetDebuggerColors().textSecondary, rowInteractable);
        if (issue->FileName.Count > 0)
            DrawIssueDetailLine(gui, "Location", FormatIssueLocation(issue->FileName.AsSpan(), issue->FileLocation), gui.GetDebuggerColors().accent, rowInteractable);
        if (issue->MessageDetails.Count > 0)
            DrawIssueDetailBlock(gui, "Details", issue->MessageDetails.AsSpan().ToString(), gui.GetDebuggerColors().textSecondary, rowInteractable);
        // The label uses the issue's stored line count, while the numbers inside
        // FormatSourceSnippet come from counting newlines.
        if (issue->SourceSnippet.Count > 0)
            DrawIssueDetailBlock(gui, FormatSourceSnippetLabel(issue->SourceSnippetLineCount), FormatSourceSnippet(issue->SourceSnippet.AsSpan()), gui.GetDebuggerColors().accent, rowInteractable);
        if (issue->CreationStackTrace.Count > 0)
            DrawIssueDetailBlock(gui, "Creation stack trace", issue->CreationStackTrace.AsSpan().ToString(), gui.GetDebuggerColors().textSecondary, rowInteractable);
    }

    /// <summary>
    /// The panel has a fixed height of 172 below the table. Its title row stays in place while the
    /// details scroll. One interactable, taken from the scroll view's node, is shared by all the
    /// selectable texts inside.
    /// </summary>
    private static void DrawSelectedIssueDetailsPanel(Gui gui, Issue* issue)
    {
        using var panelNode = gui.Node(Size.Expand(), (Size)172.0f)
            .FlowY()
            .Gap((Gap)6.0f)
            .Padding((Padding)10.0f)
            .Enter();

        Drawing.DrawRect(gui, gui.CurrentNode.Rect.AlignTop(1.0f), gui.GetDebuggerColors().borderStrong);
        Drawing.DrawRect(gui, gui.CurrentNode.Rect, gui.GetDebuggerColors().surface);

        using (var headerNode = gui.Node(Size.Expand(), (Size)20.0f)
            .FlowX()
            .Gap((Gap)8.0f)
            .ContentAlignY()
            .Enter())
        {
            gui.SetTextSize(11);
            gui.SetTextColor(issue->Kind == Debugging.IssueKind.Error ? gui.GetDebuggerColors().error : gui.GetDebuggerColors().warning);
            gui.DrawText(issue->Kind.ToString());
            gui.SetTextColor(gui.GetDebuggerColors().textPrimary);
            gui.DrawText(issue->MessageTitle.AsSpan().ToString());
        }

        using var detailsScrollView = DebuggerScrollView.EnterVertical(gui, gui.GetDebuggerColors().surface);
        Interactable detailsInteractable = InteractableElementUtils.GetInteractable(gui, gui.CurrentNode);
        DrawSelectedIssueDetails(gui, issue, detailsInteractable);
    }

    /// <summary>
    /// The label sits in a fixed 118-wide column, so values line up. Neither side wraps, and a null
    /// value is drawn as empty.
    /// </summary>
    private static void DrawIssueDetailLine(Gui gui, string label, string value, PgColor color, Interactable rowInteractable)
    {
        using var lineNode = gui.Node(Size.Expand(), Size.Fit)
            .FlowX()
            .Gap((Gap)8.0f)
            .Enter();

        using (gui.Node((Size)118.0f, Size.Fit).Enter())
        {
            gui.SetTextSize(10);
            gui.SetTextColor(gui.GetDebuggerColors().textMuted);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            gui.DrawText(label);
        }

        using (gui.Node(Size.Expand(), Size.Fit).Enter())
        {
            gui.SetTextSize(10);
            gui.SetTextColor(color);
            gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
            DebuggerText.DrawSelectableCellText(gui, value ?? string.Empty, rowInteractable);
        }
    }

    /// <summary>
    /// The label goes above a padded box with a code-style background. Unlike detail lines, the
    /// value wraps at word boundaries, because details, snippets and stack traces span several
    /// lines.
    /// </summary>
    private static void DrawIssueDetailBlock(Gui gui, string label, string value, PgColor color, Interactable rowInteractable)
    {
        using var blockNode = gui.Node(Size.Expand(), Size.Fit)
            .FlowY()
            .Gap((Gap)3.0f)
            .Enter();

        gui.SetTextSize(10);
        gui.SetTextColor(gui.GetDebuggerColors().textMuted);
        gui.DrawText(label);

        using var valueNode = gui.Node(Size.Expand(), Size.Fit)
            .Padding((Padding)7.0f)
            .Enter();

        gui.DrawSdRect(gui.CurrentNode.Rect, 3)
            .SolidColor(gui.GetDebuggerColors().CodeBackground())
            .Stroke(gui.GetDebuggerColors().dividerSubtle, 1);
        gui.SetTextSize(10);
        gui.SetTextColor(color);
        gui.SetWordWrap(WordWrap.Word);
        DebuggerText.DrawSelectableCellText(gui, value ?? string.Empty, rowInteractable);
    }

    /// <summary>
    /// Returns an empty string for an empty file name. Otherwise it appends the location's own
    /// string form after a space.
    /// </summary>
    private static string FormatIssueLocation(ReadOnlySpan<char> fileName, LocationInFile location)
    {
        if (fileName.Length == 0)
            return string.Empty;

        return $"{fileName} {location}";
    }

    /// <summary>
    /// The count is the number of newlines plus one, so "a\nb" and "a\n" both count 2, and an empty
    /// snippet counts 0.
    /// </summary>
    private static int CountSourceSnippetLines(ReadOnlySpan<char> sourceSnippet)
    {
        if (sourceSnippet.Length == 0)
            return 0;

        int lineCount = 1;
        for (int i = 0; i < sourceSnippet.Length; i++)
        {
            if (sourceSnippet[i] == '\n')
                lineCount++;
        }

        return lineCount;
    }

    /// <summary>
    /// Zero or fewer lines gives a plain label, and exactly one line uses the singular.
    /// </summary>
    private static string FormatSourceSnippetLabel(int lineCount)
    {
        if (lineCount <= 0)
            return "Source snippet";

        return lineCount == 1 ? "Source snippet (1 line)" : $"Source snippet ({lineCount.ToString(CultureInfo.InvariantCulture)} lines)";
    }

    /// <summary>
    /// Each line gets a right-aligned number, " | " and its text. The loop runs up to i == Length
    /// so the last line is emitted even without a trailing newline, and a '\r' before each '\n' is
    /// dropped. "x\r\ny" gives "1 | x" and "2 | y", and with 10 lines the first becomes " 1 | ".
    /// </summary>
    private static string FormatSourceSnippet(ReadOnlySpan<char> sourceSnippet)
    {
        if (sourceSnippet.Length == 0)
            return string.Empty;

        int lineCount = CountSourceSnippetLines(sourceSnippet);
        // The width of the largest line number, used to pad every number to the same width.
        int lineNumberWidth = lineCount.ToString(CultureInfo.InvariantCulture).Length;
        // The capacity is an estimate: the snippet plus, per line, its number and the three
        // characters of " | ". The newlines added by AppendLine are not counted.
        StringBuilder builder = new StringBuilder(sourceSnippet.Length + (lineCount * (lineNumberWidth + 3)));
        int lineStart = 0;
        int lineNumber = 1;

        for (int i = 0; i <= sourceSnippet.Length; i++)
        {
            if (i < sourceSnippet.Length && sourceSnippet[i] != '\n')
                continue;

            // A line break goes before every line except the first, so the result has no trailing
            // newline.
            if (lineNumber > 1)
                builder.AppendLine();

            builder.Append(lineNumber.ToString(CultureInfo.InvariantCulture).PadLeft(lineNumberWidth));
            builder.Append(" | ");

            int lineLength = i - lineStart;
            // Only a '\r' at the very end of a line is dropped, which turns CRLF endings into
            // plain lines. A '\r' elsewhere is kept.
            if (lineLength > 0 && sourceSnippet[lineStart + lineLength - 1] == '\r')
                lineLength--;

            builder.Append(sourceSnippet.Slice(lineStart, lineLength));
            // The next line starts just past the newline.
            lineStart = i + 1;
            lineNumber++;
        }

        return builder.ToString();
    }
}
