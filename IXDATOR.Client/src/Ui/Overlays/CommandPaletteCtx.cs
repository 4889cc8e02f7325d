using IXDATOR.Ui;

namespace IXDATOR.Client.Ui.Overlays;

// One row of the command palette: what it shows and what picking it runs.
internal struct SearchResult
{
    public string Text;
    public string Icon;
    public Shortcut Shortcut;
    public Action Execute;
}

// One level of the palette's nested searches: its definition, the typed filter (starting as
// the definition's initial input), the filtered rows with the hash they came from, and the selection.
internal class CommandPaletteCtx(SearchDefinition searchDefinition)
{
    public readonly SearchDefinition SearchDefinition = searchDefinition;
    public string filterString = searchDefinition.InitialInput;
    public SearchResult[]? filteredSearchResults;
    public int resultHash;
    public bool isLoading;
    public int selectedEntry;
    public bool wasExecuted;
}
