/*
 * Plain value structs that name dock panels, hosts and tree nodes and describe where a dragged
 * panel may land; each answers emptiness through IsNull, IsValid or HasAny checks on a zero tag id
 * or a null slot handle.
 */
using System.Numerics;

namespace RalnoNia;

public struct DockPanelId
{
    public TagId Id;

    public bool IsNull() => Id.Id == 0;
}

public struct DockHostId
{
    public RalnoNia.Memory.SlotHandle Handle;

    public bool IsNull() => Handle.IsNull;
}

public struct DockNodeHandle
{
    public RalnoNia.Memory.SlotHandle Handle;

    public bool IsNull() => Handle.IsNull;
}

public struct DockDropTarget
{
    public DockDropTargetKind Kind;
    public DockNodeHandle Node;
    public DockPlacementKind Placement;
    public DockPanelId ReferencePanel;
    public bool HasTabInsertionAnchor;

    /// <summary>
    /// A target counts only with a kind other than None and a non-null node; Placement,
    /// ReferencePanel and the anchor flag play no part.
    /// </summary>
    public bool IsValid() => Kind != DockDropTargetKind.None && !Node.IsNull();
}

public struct DockNodeDropTargets
{
    public DockDropTarget Tab;
    public DockDropTarget Left;
    public DockDropTarget Right;
    public DockDropTarget Top;
    public DockDropTarget Bottom;

    /// <summary>
    /// True if at least one of the five targets is valid, so a node offering only a Left split
    /// still counts.
    /// </summary>
    public bool HasAny() => Tab.IsValid() || Left.IsValid() || Right.IsValid() || Top.IsValid() || Bottom.IsValid();
}

public struct DockTabDropTargets
{
    public DockDropTarget InsertBefore;
    public DockDropTarget InsertAfter;

    public bool HasAny() => InsertBefore.IsValid() || InsertAfter.IsValid();
}

public struct DockVisiblePanelEntry
{
    public TagId PanelId;
    public PgRect Rect;
    public PgRect ClipRect;
    public Matrix4x4 Transform;
    public int ZIndex;

    /// <summary>
    /// Validity rests on the panel id alone; rect, clip, transform and z-index are not consulted.
    /// </summary>
    public bool IsValid() => PanelId.Id != 0;
}
