/*
 * The Text tab: every text layout that the inspected gui's data scopes hold, depth first from the
 * root scope, with its scope depth, whether this pass used it, and its version, state and counts.
 */
using RalnoNia.Internal;
using RalnoNia.Text;
using static RalnoNia.PlatformLayer.Optional.Debugger.DebuggerViewUi;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe struct TextDebugger
{
    const float RowHeight = 22.0f;

    /// <summary>
    /// The table lists one row per collected layout. Its three columns, in the order added in
    /// Create, match cases 0, 1 and the default case in DrawCell.
    /// </summary>
    public Table Table;
    /// <summary>
    /// When false, only layouts used in the current pass are listed. Retained layouts, those after
    /// a scope's current text index, are left out.
    /// </summary>
    public bool ShowRetained;

    /// <summary>
    /// A layout pointer copied from a scope's list, the scope's depth below the root (root = 0),
    /// and whether it falls within the scope's used range this pass.
    /// </summary>
    struct TextRow
    {
        public CrossPassTextLayout* Layout;
        public int Depth;
        public bool Active;
    }

    /// <summary>
    /// Built on the stack in Draw, and its address is passed as the table's UserData. It is
    /// therefore only valid during that Table.Draw call.
    /// </summary>
    struct TextTableContext
    {
        public StorageList<TextRow> Rows;
    }

    public static TextDebugger Create(ref DebuggerCreateContext context)
    {
        var debugger = new TextDebugger { Table = context.CreateTable(), ShowRetained = true };
        debugger.Table.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"depth" }, Title = (TagId)"Depth", Width = 60f, MinWidth = 44f });
        debugger.Table.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"active" }, Title = (TagId)"Active", Width = 70f, MinWidth = 54f });
        debugger.Table.AddColumn(new Table.ColumnArgs { Id = new Table.ColumnId { Value = (TagId)"layout" }, Title = (TagId)"Layout", Width = 360f, MinWidth = 140f });
        return debugger;
    }

    public void Dispose() => Table.Dispose();

    public static void DrawToolbar(ref TextDebugger debugger, Gui gui, Gui inspected)
    {
        debugger.ShowRetained = DebuggerWidgets.Toggle(gui, "Retained", debugger.ShowRetained).Value;
    }

    public static void Draw(ref TextDebugger debugger, Gui gui, Gui inspected)
    {
        if (!inspected.IsAllocated || inspected.InternalData.DataScopeSystem.RootScope == null)
        {
            DrawEmptyState(gui, "No selected GUI is available.");
            return;
        }

        // A storage list obtained from the gui and reset each pass, so rows from earlier passes do
        // not pile up.
        var rows = gui.Storage.GetStorageList<TextRow>(256);
        rows.Reset();
        // Walks the scope tree depth first from the root at depth 0, appending rows in visiting
        // order. That order is the order the table shows.
        CollectRows(inspected.InternalData.DataScopeSystem.RootScope, 0, debugger.ShowRetained, rows);
        if (rows.Count == 0)
        {
            DrawEmptyState(gui, "The selected GUI holds no text layouts.");
            return;
        }

        var context = new TextTableContext { Rows = rows };
        using (gui.Node(Size.Expand(), Size.Expand()).Enter())
        {
            debugger.Table.Draw(gui, new Table.DrawArgs
            {
                UserData = (nint)(&context),
                RowCount = (int)rows.Count,
                RowHeight = RowHeight,
                AlternatingRows = true,
                DrawCell = &DrawCell,
            });
        }
    }

    /// <summary>
    /// Appends this scope's layouts, then recurses into each child from the scope's child lookup
    /// tree with depth + 1. A scope without a child tree ends that branch.
    /// </summary>
    static void CollectRows(DataScope* scope, int depth, bool showRetained, StorageList<TextRow> rows)
    {
        if (scope->TextDatas.IsAllocated)
        {
            for (int i = 0; i < scope->TextDatas.Count; i++)
            {
                // Entries before CurrentTextDatasIndex count as used this pass. Example: 5 entries
                // and index 3 mark entries 0-2 active and 3-4 retained.
                var active = i < scope->CurrentTextDatasIndex;
                if (active || showRetained)
                    rows.Add(new TextRow { Layout = *(CrossPassTextLayout**)scope->TextDatas.GetPtr(i), Depth = depth, Active = active });
            }
        }

        if (scope->RB_ChildLookupTree == null)
            return;
        var enumerator = scope->RB_ChildLookupTree->GetEnumerator();
        while (enumerator.MoveNext())
            CollectRows((DataScope*)enumerator.Current, depth + 1, showRetained, rows);
    }

    static void DrawCell(Gui gui, nint userData, int rowIndex, int columnIndex, bool rowHovered, bool rowSelected, Interactable rowInteractable)
    {
        var context = (TextTableContext*)userData;
        var row = context->Rows[rowIndex];
        gui.SetTextSize(10f);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.SetTextColor(row.Active ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textMuted);
        // Any column index above 1 shows the layout description.
        var text = columnIndex switch
        {
            0 => row.Depth.ToString(),
            1 => row.Active ? "yes" : "retained",
            _ => Describe(row.Layout),
        };
        DebuggerText.DrawSelectableCellText(gui, text, rowInteractable);
    }

    /// <summary>
    /// A null, unallocated or disposed layout gives a placeholder. Otherwise the text reads like
    /// "v3 | dirty | 2 outputs | 5 runs".
    /// </summary>
    static string Describe(CrossPassTextLayout* layout)
    {
        if (layout == null || !layout->IsAllocated || layout->IsDisposed)
            return "(unavailable text layout)";
        return $"v{layout->Version} | {(layout->IsDirty ? "dirty" : "clean")} | {layout->Outputs.Count} outputs | {layout->Runs.Count} runs";
    }
}
