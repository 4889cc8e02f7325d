/*
 * Plain data types for docking: the state of an ongoing panel or host drag, argument records for
 * target updates, drops, merges and panel placements, a flattened layout snapshot, and queued
 * transactions. Every enum here is byte-backed and starts with None, so a zero-initialized struct
 * reads as having no kind, placement or axis.
 */
namespace RalnoNia;

/// <summary>
/// Holds the whole drag state in one value. IsActive is false in the default value, and the source
/// host and node are kept alongside the target host and node, so both ends are known at once.
/// </summary>
public struct DockDragSession
{
	public bool IsActive;
	public bool WillFloat;
	public DockDragSubjectKind SubjectKind;
	public DockPanelId Panel;
	public DockPanelId ReferencePanel;
	public bool HasTabInsertionAnchor;
	public DockHostId Host;
	public DockHostId SourceHost;
	public DockNodeHandle SourceNode;
	public DockHostId TargetHost;
	public DockNodeHandle TargetNode;
	public DockPlacementKind Placement;
	public PgRect PreviewRect;
}

public enum DockDragSubjectKind : byte
{
	None,
	Panel,
	Host,
}

public struct DockDragTargetUpdateArgs
{
	public DockNodeHandle Node;
	public DockPlacementKind Placement;
	public PgRect PreviewRect;
	public DockPanelId ReferencePanel;
	public bool HasTabInsertionAnchor;
}

public struct DockDropRequestArgs
{
	public DockNodeHandle Node;
	public DockPlacementKind Placement;
	public DockPanelId ReferencePanel;
	public bool HasTabInsertionAnchor;
}

public enum DockDropTargetKind : byte
{
	None,
	TabIntoNode,
	SplitLeft,
	SplitRight,
	SplitTop,
	SplitBottom,
	InsertBeforeTab,
	InsertAfterTab,
}

public enum DockHostKind : byte
{
	None,
	Main,
	Floating,
	DetachedWindow,
}

public struct DockHostMergeArgs
{
	public DockHostId Host;
	public DockNodeHandle Node;
	public DockPlacementKind Placement;
	public DockPanelId ReferencePanel;
	public bool HasTabInsertionAnchor;
}

public struct DockLayoutHostSnapshot
{
	public TagId Id;
	public DockHostKind Kind;
	public PgRect Rect;
	public int RootNodeIndex;
}

/// <summary>
/// Children and tabs are referenced by int index and by a start index plus count rather than by
/// object reference, so snapshots can be kept as flat arrays of these records.
/// </summary>
public struct DockLayoutNodeSnapshot
{
	public DockNodeKind Kind;
	public DockSplitAxis SplitAxis;
	public float SplitRatio01;
	public int FirstChildIndex;
	public int SecondChildIndex;
	public int FirstTabIndex;
	public int TabCount;
	public TagId ActivePanelId;
}

public struct DockLayoutTabSnapshot
{
	public TagId PanelId;
}

public enum DockNodeKind : byte
{
	None,
	Tabs,
	Split,
}

public struct DockPanelPlacementArgs
{
	public DockPanelId Panel;
	public DockHostId Host;
	public DockNodeHandle Node;
	public DockPlacementKind Placement;
	public DockPanelId ReferencePanel;
	public bool HasTabInsertionAnchor;
	public bool UseNode;
}

public enum DockPlacementKind : byte
{
	None,
	Tab,
	Left,
	Right,
	Top,
	Bottom,
	Float,
}

public enum DockSplitAxis : byte
{
	None,
	X,
	Y,
}

/// <summary>
/// One flat record serves every DockTransactionType, carrying the union of the fields those types
/// may use.
/// </summary>
public struct DockTransaction
{
	public DockTransactionType Type;
	public DockPanelId Panel;
	public DockPanelId ReferencePanel;
	public bool HasTabInsertionAnchor;
	public DockHostId Host;
	public DockNodeHandle Node;
	public DockPlacementKind Placement;
	public DockSplitAxis SplitAxis;
	public float SplitRatio01;
	public PgRect Rect;
}

public enum DockTransactionType : byte
{
	None,
	PlacePanel,
	SetActivePanel,
	SetSplitRatio,
	RemovePanel,
	FloatPanel,
	MergeHost,
}

public struct DockWorkspaceStats
{
	public int HostCount;
	public int NodeCount;
	public int PanelCount;
	public long PendingTransactionCount;
}
