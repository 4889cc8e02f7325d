/*
 * Describes one node of a host's dock tree, linked upward through Parent and downward through two
 * child handles, with a split axis and ratio and the first, last and active panels of its panel
 * list.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

 public struct DockNodeData
 {
    public SlotHandle   Handle;
    public SlotHandle   Host;
    public SlotHandle   Parent;
    public DockNodeKind Kind;
    public DockSplitAxis SplitAxis;
    public float SplitRatio01;
    public SlotHandle FirstChild;
    public SlotHandle SecondChild;
    public SlotHandle FirstPanel;
    public SlotHandle LastPanel;
    public SlotHandle ActivePanel;
    public int PanelCount;
}
