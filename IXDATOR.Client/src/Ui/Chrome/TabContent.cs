using IXDATOR.Client.Ui.Panels;

namespace IXDATOR.Client.Ui.Chrome;

/// <summary>One tab of a tab panel: the panel it shows, under an id that stays while its panel is replaced, or the tab is closed and reopened.</summary>
internal sealed class TabContent(IPanel panel)
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public IPanel Panel { get; set; } = panel;
}
