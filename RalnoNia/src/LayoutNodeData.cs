/*
 * The data of one layout node and the records the solver keeps about it. X and Y lead the node,
 * one right after the other, so the solver can step from an axis to its node and to the other
 * axis (LayoutSolver.GetNodeFromDim, GetOtherDim). A node lives in its data scope's region and
 * keeps its place from pass to pass, so Rect and ContentRect hold the last solved layout while
 * the gui code of the next pass reads them.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct LayoutNodeData
{
	public DimData X;
	public DimData Y;
	public LayoutNodeProps Props;
	public Hierarchy ComputedHierarchy;
	public WrapResult* ComputedWrapResult;
	/// <summary>The node's box, margins left out, as the last solve placed it.</summary>
	public PgRect Rect;
	/// <summary>The box around the node's children (or its measured content), as the last solve placed it.</summary>
	public PgRect ContentRect;
	public LayoutSystem* System;
	public Interactable InteractableElement;
	public TagId Name;
	public int StateAtCreation;
	public int StateToRestoreTo;
	public int ChildOrderCounter;
	public int IssueId;
	public NodeVersionBit NodeVersionBit;
}

public unsafe struct LayoutNodeProps
{
	public NodePropertyFlags Flags;
	public WrapData WrapData;
	/// <summary>The node whose children this node is one of.</summary>
	public LayoutNodeData* HierarchyParent;
	/// <summary>Set when the node is placed relative to another node instead of flowing with its siblings.</summary>
	public LayoutNodeData* PosParent;
	public int ChildOrder;
	public delegate*<ContentSizeParameters, Vector2> ContentSizeDelegate;
	public ulong ContentSizeDelegateUserData;
}

/// <summary>
/// The links the solver builds each pass from the nodes' parents and child orders. Layout children
/// are the children that flow in their parent (those with no PosParent).
/// </summary>
public unsafe struct Hierarchy
{
	public LayoutNodeData* FirstChild;
	public LayoutNodeData* LastChild;
	public LayoutNodeData* NextSibling;
	public LayoutNodeData* PrevSibling;
	public LayoutNodeData* FirstLayoutChild;
	public LayoutNodeData* LastLayoutChild;
	public LayoutNodeData* NextLayoutSibling;
	public LayoutNodeData* PrevLayoutSibling;
	public int ChildCount;
	public int LayoutChildCount;
}

/// <summary>The lines a wrapping node breaks its layout children into.</summary>
public unsafe struct WrapResult
{
	public WrapLine* FirstLine;
	public WrapLine* LastLine;
	public int LineCount;
	/// <summary>The largest flow size of a line, margins and gaps included.</summary>
	public float MaxLineSize;
	/// <summary>The lines' perpendicular sizes summed, gaps between lines left out.</summary>
	public float TotalPerpendicularSize;
}

public unsafe struct WrapLine
{
	public LayoutNodeData* FirstNode;
	public LayoutNodeData* LastNode;
	public WrapLine* NextLine;
	public int NodeCount;
	/// <summary>The flow size of the line's nodes with margins and gaps, expanders at their base size.</summary>
	public float SizeWithoutExpand;
	public float FinalPerpendicularSize;
	public bool HasExpander;
	public bool HasPerpendicularExpander;
}

public unsafe struct CachedWrapResult
{
	public LayoutNodeData* Node;
	public float ContextSize;
	public WrapResult* Result;
}

/// <summary>A wrap line that grows across the flow to share the space left by the other lines.</summary>
public unsafe struct ExpanderLine
{
	public WrapLine* Line;
	public float BasePxSize;
	public float ContributingExpandWeight;
	public float CurrentlyConsumingSize;
}

/// <summary>A part of a size that follows another node's size (Size.PercentOf).</summary>
public unsafe struct PercentOfEntry
{
	public LayoutNodeData* TargetNode;
	public float Percentage;
}
