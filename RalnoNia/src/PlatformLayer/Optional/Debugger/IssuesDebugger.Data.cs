/*
 * The Issues tab's state and rows: the table lists each issue context that has visible issues as a
 * header row, followed by its issues, newest first. The summary counts all issues, those of the
 * shown severities, and those that also match the search.
 */
using RalnoNia.Debugging;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct IssuesDebugger
{
    const float IssueRowHeight = 24.0f;

    public Table IssueTable;
    public bool ShowErrors;
    public bool ShowWarnings;
    public bool ShowOverlay;
    DebuggerString searchText;
    public string? SearchText { readonly get => searchText.Value; set => searchText.Value = value; }
    public nint SelectedIssueContextPtr;
    public int SelectedIssueId;

    /// <summary>Pressing an issue row selects that issue; header rows select nothing.</summary>
    private static void OnIssueRowPressed(nint userData, int rowIndex)
    {
        IssueTableDrawContext* context = (IssueTableDrawContext*)userData;
        if (!TryGetIssueTableRow(context, rowIndex, out IssueTableRow row) || row.Kind != IssueTableRowKind.Issue)
            return;
        context->Debugger->SelectedIssueContextPtr = (nint)row.Context->Ptr;
        context->Debugger->SelectedIssueId = row.Issue->IssueId;
    }
}

public enum IssueTableRowKind
{
    ContextHeader,
    Issue,
}

public unsafe struct IssueTableRow
{
    public IssueTableRowKind Kind;
    public IssueContext* Context;
    public Issue* Issue;
    public int VisibleIssueCount;
}

public unsafe struct IssueTableDrawContext
{
    public IssuesDebugger* Debugger;
    public View<IssueTableRow> Rows;
}

public struct IssueSummary
{
    public int ContextCount;
    public int TotalIssueCount;
    public int ErrorCount;
    public int WarningCount;
    public int SeverityVisibleIssueCount;
    public int VisibleErrorCount;
    public int VisibleWarningCount;
    public int VisibleIssueCount;
}
