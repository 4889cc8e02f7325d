namespace IXDATOR.Client.Ui.Chrome;

// A closed tab and the index it had, kept so that it can be reopened there.
internal struct ClosedTabInfo
{
    public TabContent ClosedTab;
    public int Idx;
}

// The animation of a tab closing at Idx (-1 for none): its title fades as T runs from 0 to 1,
// T below 0 being the frame it starts.
internal struct ClosingTabInfo
{
    public int Idx;
    public float T;
    public string Title;
}
