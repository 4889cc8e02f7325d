/*
 * Enums for interaction conditions, enum member styling, GUI enablement, window state and popup
 * behavior, plus a snapshot record of GUI state and a window config that holds the window state.
 */
namespace RalnoNia;

public enum ConditionType
{
	OnHover,
	OnHold,
	HasFocus,
	HasFocusNavigation,
	HasFocusInteract,
	AnyChildFocus,
	OnSelector,
	OnModifier,
	OnGuiEnabled,
	OnGuiDisabled,
	OnGuiReadonly,
}

[Flags]
public enum EnumMemberStyleFlags : byte
{
	None = 0,
	BitValue = 1 << 0,
	CompositeValue = 1 << 1,
	ZeroValue = 1 << 2,
	Obsolete = 1 << 3,
}

public enum GuiMode
{
	Enabled,
	Disabled,
	Readonly,
}

public partial struct GuiStateSnapShot
{
	/// <summary>
	/// Every field of the snapshot is a uint, one for each state category, from z-index and
	/// clipping through text styling to focus, popups and selectors.
	/// </summary>
	public uint ZIndex;
	public uint ClipArea;
	public uint BlendColor;
	public uint Transform;
	public uint TextFontSize;
	public uint TextFontHintingConfig;
	public uint TextColor;
	public uint ParagraphAdvanceAlign;
	public uint ParagraphCrossAlign;
	public uint TextAdvanceOffset;
	public uint TextCrossOffset;
	public uint GlyphAdvanceOffset;
	public uint WhitespaceAdvanceOffset;
	public uint BaselineCrossOffset;
	public uint ParagraphFirstLineAdvanceOffset;
	public uint ParagraphBodyLineAdvanceOffset;
	public uint TabAdvanceSize;
	public uint ParagraphCrossGap;
	public uint ParagraphJustifyMode;
	public uint LineCrossSize;
	public uint LineLeadingTrimMode;
	public uint LineTruncation;
	public uint LineOverflowMode;
	public uint TextFont;
	public uint TextLineBreakMode;
	public uint TextLineFeedMode;
	public uint TextDropShadow;
	public uint TextInnerShadow;
	public uint TextStroke;
	public uint InteractableNotificationGroup;
	public uint FocusNavigationScope;
	public uint ScopeNodePointer;
	public uint GuiMode;
	public uint ScrollView;
	public uint Popup;
	public uint SelectorTag;
	public uint TextCaseMode;
	public uint TextFrame;
}

public struct GuiWindowConfig
{
	public PgWindowState WindowState;
}

public enum PgWindowState
{
	Normal,
	Minimized,
	Maximized,
}

[Flags]
public enum PopupBehavior : byte
{
	None = 0,
	CloseOnClickOutside = 1 << 0,
	CloseOnEscape = 1 << 1,
	Backdrop = 1 << 2,
	/// <summary>The popup follows the pointer while its own background is dragged.</summary>
	Draggable = 1 << 3,
	/// <summary>A dragged popup is pushed back inside its constraint at the edges instead of leaving it.</summary>
	Pushable = 1 << 4,
	/// <summary>
	/// Presets combine bits: Default is 1 | 2 = 3 and Modal is 2 | 4 = 6, so a modal popup closes
	/// on Escape and draws a backdrop but does not close on an outside click.
	/// </summary>
	Default = CloseOnClickOutside | CloseOnEscape,
	Modal = CloseOnEscape | Backdrop,
}
