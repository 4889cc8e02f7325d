/*
 * Describes one panel, linked to its neighbours through PrevPanel and NextPanel and to its host
 * and parent node.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public struct DockPanelData
{
    public SlotHandle Handle;
    public TagId      Id;
    public SlotHandle Host;
    public SlotHandle ParentNode;
    public SlotHandle PrevPanel;
    public SlotHandle NextPanel;
}
