/*
 * The State tab's data: which state properties are shown as columns, the selected snapshot, the
 * details panel's width, and the rows and context the table callbacks read. In changes-only mode a
 * visible row remembers which properties it has already compared and which of them changed.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct StateDebugger
{
    const float RowHeight = 22f;
    const float TableMinWidth = 320f;
    const float DetailsMinWidth = 240f;
    const float DetailsDefaultWidth = 340f;
    const float DetailsMaxWidth = 720f;

    public Table StateTable;
    public GuiState.StateProp Columns;
    public Gui InspectedGui;
    public int SelectedSnapshotIndex;
    public float DetailsPanelWidth;
    public bool ShowOnlyChanges;

    private readonly partial struct StateCellValue
    {
        public readonly string Text;
        public readonly bool Readable;
    }
}

public struct StateVisibleRow
{
    public int SnapshotRow;
    public bool ShouldDraw;
    public GuiState.StateProp ComputedChangeProps;
    public GuiState.StateProp ChangedProps;
}

public unsafe struct StateTableDrawContext
{
    public StateDebugger* Debugger;
    public Gui Inspected;
    public View<GuiState.StateProp> Props;
    public View<StateVisibleRow> VisibleRows;
}
