/*
 * Value types and enums for layout: per-axis dimension data split into declared properties and
 * computed results, unit modes for gaps, margins, padding and offsets, and flag sets that record
 * which properties are defined and how far their resolution has gone. Each property carries
 * separate Resolving and Resolved bits, so its progress is tracked as two independent flags.
 */
namespace RalnoNia;

public enum AnglePath
{
	Shortest,
	Longest,
	Clockwise,
	CounterClockwise,
}

/// <summary>
/// Y is declared first, so Y is 0 and X is 1.
/// </summary>
public enum Axis
{
	Y,
	X,
}

public enum BlockSide : byte
{
	Bottom,
	Top,
	Left,
	Right,
}

public enum ClipContentMode
{
	None,
	ClipIfContentOverflow,
	Forced,
}

public struct ComputedDimData
{
	public float Size;
	public float Max;
	public float Min;
	public float MarginBegin;
	public float MarginEnd;
	public float PaddingBegin;
	public float PaddingEnd;
	public float Gap;
	public float LastContentSize;
	public float ContextSizeForLastContentSize;
	public bool AllowUseContextSizeForPercentageForLastContentSize;
}

public enum ContentSizeDelegateRequestKind
{
	ContentSize,
	LargestElementWidth,
	LargestElementHeight,
}

public struct ContentSizeParameters
{
	public ulong UserData;
	public float ContextSize;
	public ContentSizeDelegateRequestKind Request;
}

/// <summary>
/// Each value is a single bit, and AvailableForGlobalVariables combines Time and CursorPosition
/// into 16 | 32 = 48.
/// </summary>
public enum ContextVariableFlags : ulong
{
	None = 0,
	Width = 1 << 0,
	Height = 1 << 1,
	ContentWidth = 1 << 2,
	ContentHeight = 1 << 3,
	Time = 1 << 4,
	CursorPosition = 1 << 5,
	AvailableForGlobalVariables = Time | CursorPosition,
}

public struct DimData
{
	public PropertyDimData Properties;
	public ComputedDimData Computed;
}

/// <summary>
/// Each dimension property gets its bits in order from bit 1, as IsDefined, Resolving and Resolved,
/// and bits 24 to 27 are left unassigned. HasAnyExpand uses 1u because 1 &lt;&lt; 31 is a negative
/// int that cannot convert to this uint-backed enum.
/// </summary>
[Flags]
public enum DimensionPropertyFlags : uint
{
	IsYDimension = 1 << 0,
	MinIsDefined = 1 << 1,
	MinResolving = 1 << 2,
	MinResolved = 1 << 3,
	MaxIsDefined = 1 << 4,
	MaxResolving = 1 << 5,
	MaxResolved = 1 << 6,
	GapIsDefined = 1 << 7,
	GapResolving = 1 << 8,
	GapResolved = 1 << 9,
	MarginBeginIsDefined = 1 << 10,
	MarginBeginResolving = 1 << 11,
	MarginBeginResolved = 1 << 12,
	MarginEndIsDefined = 1 << 13,
	MarginEndResolving = 1 << 14,
	MarginEndResolved = 1 << 15,
	PaddingBeginIsDefined = 1 << 16,
	PaddingBeginResolving = 1 << 17,
	PaddingBeginResolved = 1 << 18,
	PaddingEndIsDefined = 1 << 19,
	PaddingEndResolving = 1 << 20,
	PaddingEndResolved = 1 << 21,
	SizeResolving = 1 << 22,
	SizeResolved = 1 << 23,
	ChildFlowDirExpandResolving = 1 << 28,
	ChildFlowDirExpandResolved = 1 << 29,
	HasAnyExpand = 1u << 31,

	IsDefinedFlags = MinIsDefined | MaxIsDefined | GapIsDefined | MarginBeginIsDefined | MarginEndIsDefined | PaddingBeginIsDefined | PaddingEndIsDefined,
	PropertyResolvingFlags = MinResolving | MaxResolving | GapResolving | MarginBeginResolving | MarginEndResolving | PaddingBeginResolving | PaddingEndResolving | SizeResolving,
	PropertyResolvedFlags = MinResolved | MaxResolved | GapResolved | MarginBeginResolved | MarginEndResolved | PaddingBeginResolved | PaddingEndResolved | SizeResolved,
	AllResolvingFlags = PropertyResolvingFlags | ChildFlowDirExpandResolving,
	AllResolvedFlags = PropertyResolvedFlags | ChildFlowDirExpandResolved,
	/// <summary>
	/// AlgorithmFlags leaves out the IsDefined bits, so masking with ~AlgorithmFlags clears
	/// resolution progress and keeps the record of which properties were declared.
	/// </summary>
	AlgorithmFlags = IsYDimension | AllResolvingFlags | AllResolvedFlags | HasAnyExpand,
	ExpandableResolvingAndResolvedFlags = MinResolving | MinResolved | MaxResolving | MaxResolved | SizeResolving | SizeResolved,
	/// <summary>
	/// Covers the Resolved bits of gap, margins, padding and size, but not those of Min or Max.
	/// </summary>
	FlagsToForceResolve = GapResolved | MarginBeginResolved | MarginEndResolved | PaddingBeginResolved | PaddingEndResolved | SizeResolved,
}

public struct GapBlendProportions
{
	public float FixedPixels;
	public float Percentage;
}

public enum GapMode
{
	Pixels,
	Percentage,
	Blend,
}

public struct MarginBlendProportions
{
	public float FixedPixels;
	public float Percentage;
}

/// <summary>
/// GapMode, PaddingMode and OffsetMode number their members 0, 1, 2, while MarginMode uses 0, 2 and
/// 4.
/// </summary>
public enum MarginMode
{
	Pixels = 0,
	Percentage = 2,
	Blend = 4,
}

[Flags]
public enum NodePropertyFlags : uint
{
	FlowX = 1 << 0,
	FlowReverse = 1 << 1,
	WrapResolving = 1 << 2,
	WrapResolved = 1 << 3,
	PositionResolving = 1 << 4,
	PositionResolved = 1 << 5,
	ContentSizeDelegateRequiresContextHeightInsteadOfWidth = 1 << 6,
	/// <summary>
	/// Holds the shift count 6 of the flag above, not a mask. Read as a bit pattern, it equals
	/// FlowReverse | WrapResolving.
	/// </summary>
	ContentSizeDelegateRequiresContextHeightInsteadOfWidth_BitIndex = 6,
	SetTextLayoutMaxSizeDefaultX = 1 << 7,
	SetTextLayoutMaxSizeDefaultY = 1 << 8,
	ComputeShallowContentRect = 1 << 11,

	FlowAnyMask = FlowX | FlowReverse,

	ResolvingFlags = WrapResolving | PositionResolving,
	ResolvedFlags = WrapResolved | PositionResolved,
	AlgorithmFlags = ResolvingFlags | ResolvedFlags,
}

[Flags]
public enum NodeVersionBit : uint
{
	Undefined = 0,
	VersionBit0 = 1 << 0,
	VersionBit1 = 1 << 1,
	/// <summary>
	/// Two version bits give four values, 0 to 3, with 0 named Undefined.
	/// </summary>
	VersionMask = VersionBit0 | VersionBit1,
}

public struct OffsetBlendProportions
{
	public float FixedPixels;
	public float Percentage;
}

public enum OffsetMode
{
	Pixels,
	Percentage,
	Blend,
}

public struct PaddingBlendProportions
{
	public float FixedPixels;
	public float Percentage;
}

public enum PaddingMode
{
	Pixels,
	Percentage,
	Blend,
}

public enum PositionType
{
	PartOfLayout,
	RelativeToRoot,
	RelativeToParent,
	RelativeTo,
}

public struct PropertyDimData
{
	public DimensionPropertyFlags Flags;
	public Size Size;
	public Size Max;
	public Size Min;
	public Margin MarginBegin;
	public Margin MarginEnd;
	public Padding PaddingBegin;
	public Padding PaddingEnd;
	public Gap Gap;
	public RelativePos RelativePos;
	public Offset ContentOffset;
	public Offset SelfOffset;
	public Spacing Spacing;
	public float ContentAlign;
}

[Flags]
public enum ScopeCleanupFlags
{
	None = 0,
	/// <summary>
	/// TimeBounded is bit 1, value 2, and bit 0 is unassigned.
	/// </summary>
	TimeBounded = 1 << 1,
}

public enum ScrollBarVisibility : byte
{
	Auto,
	Always,
	Never,
}
