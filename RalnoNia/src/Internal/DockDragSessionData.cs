/*
 * Holds the state of one dock drag: whether it is active, what is dragged, its source and target
 * hosts and nodes, placement and preview rectangle.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public struct DockDragSessionData
{
    public bool IsActive;
    public bool WillFloat;
    public DockDragSubjectKind SubjectKind;
    public SlotHandle Panel;
    public SlotHandle ReferencePanel;
    public bool HasTabInsertionAnchor;
    public SlotHandle Host;
    public SlotHandle SourceHost;
    public SlotHandle SourceNode;
    public SlotHandle TargetHost;
    public SlotHandle TargetNode;
    public DockPlacementKind Placement;
    public PgRect PreviewRect;
}
