/*
 * Declares the plain data of input handling. Argument structs carry per-interaction values such as
 * click counts, drag deltas and pan axes. Flag enums name events, interactions, mouse buttons and
 * scroll sources, joystick structs record single device events, and a fixed-size bit set holds
 * keyboard keys. None of the types has behavior beyond the key set's bit operations and the
 * composite masks declared inside the flag enums.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

public struct ClickArgs
{
	public Vector2 Position;
	public int Count;
	public float LastClickTime;
	public float OverrideMaxMultiClickInterval;
	public MouseButtons MouseButton;
}

public struct DragArgs
{
	public Vector2 DragStartPosition;
	public Vector2 DragDelta;
	public Vector2 AccumulatedDragDelta;
	public Vector2 CurrentDragPosition;
	public float TotalDragDistance;
	public float DragStartTime;
	public MouseButtons MouseButton;
}

public unsafe struct DragPayloadState
{
	/// <summary>
	/// The payload bytes live inline in a fixed buffer, so every DragPayloadState carries the full
	/// 2048 bytes and a copy of the struct copies all of them.
	/// </summary>
	public const int MAX_INLINE_BYTE_DATA_SIZE = 2048;

	public TagId Id;
	public nint DataTypeId;
	public PayloadState PayloadState;
	public ulong PassesSincePayloadWasSet;
	public fixed byte InlineData[MAX_INLINE_BYTE_DATA_SIZE];
}

[Flags]
public enum FocusReason
{
	Navigation = 1 << 0,
	Interact = 1 << 1,
	/// <summary>
	/// Any is the union of both bits, so a mask test against it matches a reason of either kind.
	/// </summary>
	Any = Navigation | Interact,
}

[Flags]
public enum GuiEvent
{
	None = 0,
	/// <summary>
	/// The flags start at bit 1, leaving bit 0 unused.
	/// </summary>
	Evaluate = 1 << 1,
	Draw = 1 << 2,
	MouseOver = 1 << 3,
	MouseDown = 1 << 4,
	MouseUp = 1 << 5,
	MouseHold = 1 << 6,
	MouseEnter = 1 << 7,
	MouseExit = 1 << 8,
	Click = 1 << 9,
	DoubleClick = 1 << 10,
	/// <summary>
	/// COUNT is one past the highest shift used (DoubleClick is 1 &lt;&lt; 10), so it counts bit
	/// positions 0 through 10 rather than naming a flag; read as bits, 11 = 8 + 2 + 1 overlaps
	/// MouseOver, Evaluate and the unused bit 0.
	/// </summary>
	COUNT = 11,
}

public struct HoverArgs
{
	public Vector2 Position;
}

public struct InteractableArgs
{
	public PanArgs PanArgs;
	public ClickArgs ClickArgs;
	public PinchArgs PinchArgs;
	public HoverArgs HoverArgs;
	public HoldArgs HoldArgs;
	public DragArgs DragArgs;
	public Vector2 ScrollArgs;
	public bool DebugHighlightMe;
	public StringView TextInput;
}

[Flags]
public enum Interactions
{
	None = 0,
	Click = 1 << 0,
	ContextClick = 1 << 1,
	Pinch = 1 << 2,
	Pan = 1 << 3,
	BecomeVisible = 1 << 4,
	BecomeInvisible = 1 << 5,
	Hover = 1 << 6,
	PointerExit = 1 << 7,
	PointerEnter = 1 << 8,
	PointerDown = 1 << 9,
	PointerUp = 1 << 10,
	Hold = 1 << 11,
	Scroll = 1 << 12,
	TextInput = 1 << 13,
	HasFocus = 1 << 14,
	GainedFocus = 1 << 15,
	LostFocus = 1 << 16,
	RequestTakeFocus = 1 << 17,
	RequestRemoveFocus = 1 << 18,
	EnableFocusNavigation = 1 << 19,
	Drag = 1 << 20,
	DragStart = 1 << 21,
	DragEnd = 1 << 22,
	CaptureKeyboardNavigation = 1 << 23,
	/// <summary>A key went down this frame while the element had focus.</summary>
	KeyDown = 1 << 24,

	/// <summary>
	/// The pointer mask leaves out the visibility, text input, key, focus and keyboard-capture
	/// bits; AllInputEvents adds only TextInput on top of it.
	/// </summary>
	AllPointerInteractionEvents = Click | ContextClick | Pinch | Pan | Hover | PointerExit | PointerEnter | PointerDown | PointerUp | Hold | Scroll | Drag | DragStart | DragEnd,
	AllInputEvents = AllPointerInteractionEvents | TextInput,
	AllFocusFlags = HasFocus | GainedFocus | LostFocus | EnableFocusNavigation,
	/// <summary>
	/// ANDing with this complement clears every bit except HasFocus and CaptureKeyboardNavigation;
	/// for Click | HasFocus the result is HasFocus.
	/// </summary>
	PresentClearFlags = ~(HasFocus | CaptureKeyboardNavigation),
}

public struct JoystickAxisEvent
{
	public JoystickId JoystickId;
	public uint Axis;
	public float Value;
}

public struct JoystickButtonEvent
{
	public JoystickId JoystickId;
	public uint Button;
	public bool IsDown;
}

public struct JoystickClearedEvent
{
	public JoystickId JoystickId;
}

public enum JoystickFilter
{
	Controller = 1,
	Joystick = 2,
	/// <summary>
	/// Any is 3, the sum of Controller and Joystick, though the enum is not marked as flags.
	/// </summary>
	Any = 3,
}

[Flags]
public enum JoystickHat : byte
{
	None = 0,
	Up = 1 << 0,
	Right = 1 << 1,
	Down = 1 << 2,
	Left = 1 << 3,
}

public struct JoystickHatEvent
{
	public JoystickId JoystickId;
	public uint Hat;
	public JoystickHat Value;
}

public enum JoystickInputType : byte
{
	Button,
	Hat,
	Axis,
	Touchpad,
	Cleared,
}

public struct JoystickTouchpadEvent
{
	public JoystickId JoystickId;
	public uint Touchpad;
	public byte Finger;
	public JoystickTouchpadInputType InputType;
	public Vector2 Position;
	public float Pressure;
}

public enum JoystickTouchpadInputType : byte
{
	Down,
	Up,
	Move,
}

public enum JoystickType
{
	Joystick,
	Controller,
}

[Flags]
public enum MouseButtons : uint
{
	None = 0,
	Left = 1 << 0,
	Middle = 1 << 1,
	Right = 1 << 2,
	Back = 1 << 3,
	Forward = 1 << 4,
	Button5 = 1 << 5,
	Button6 = 1 << 6,
	Button7 = 1 << 7,
	Button8 = 1 << 8,
	Button9 = 1 << 9,
	Button10 = 1 << 10,
	Button11 = 1 << 11,
	Button12 = 1 << 12,
	Button13 = 1 << 13,
	Button14 = 1 << 14,
	Button15 = 1 << 15,
	Button16 = 1 << 16,
	Button17 = 1 << 17,
	Button18 = 1 << 18,
	Button19 = 1 << 19,
	Button20 = 1 << 20,
	Button21 = 1 << 21,
	Button22 = 1 << 22,
	Button23 = 1 << 23,
	Button24 = 1 << 24,
	Button25 = 1 << 25,
	Button26 = 1 << 26,
	Button27 = 1 << 27,
	Button28 = 1 << 28,
	Button29 = 1 << 29,
	Button30 = 1 << 30,
	/// <summary>
	/// The unsigned literal is needed because 1 &lt;&lt; 31 as an int constant is negative and
	/// cannot convert to the uint underlying type.
	/// </summary>
	Button31 = 1u << 31,
}

public enum NavigationFocusCursorBehavior
{
	SelectAll,
	CursorAtEnd,
	CursorAtStart,
}

public struct PanArgs
{
	public Vector2 PanStartPosition;
	public float PanStartTime;
	public float XAxis;
	public float YAxis;
}

public enum PayloadState
{
	NotSet,
	InTransit,
	ReadyToPickup,
}

public enum PgCursor
{
	None,
	Pointer,
	Text,
	ResizeNS,
	ResizeWE,
	ResizeNESW,
	ResizeNWSE,
	Move,
	Hand,
	NotAllowed,
}

/// <summary>
/// Size 24 is the three 64-bit words of Data, which gives 192 key bits.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public unsafe struct PhysicalKeyboardKeys
{
	public const int DataLength = 3;

	[FieldOffset(0)]
	public fixed ulong Data[DataLength];

	public bool Contains(Key key)
	{
		var bit = (int)key;
		// The key value picks a word by bit >> 6 and a bit within it by bit & 63, so key 70 reads
		// word 1, bit 6; the uint cast pushes negative values past the bound, so keys below 0 or
		// from 192 up read as absent.
		return (uint)bit < DataLength * 64 && (Data[bit >> 6] & (1UL << (bit & 63))) != 0;
	}

	public void Add(Key key)
	{
		var bit = (int)key;
		// Out-of-range keys are ignored rather than stored.
		if ((uint)bit < DataLength * 64) Data[bit >> 6] |= 1UL << (bit & 63);
	}

	public readonly PhysicalKeyboardKeys Union(PhysicalKeyboardKeys other)
	{
		// Assigning this copies the inline words, so only the result changes and the receiver
		// stays as it was.
		var result = this;
		for (var i = 0; i < DataLength; i++) result.Data[i] |= other.Data[i];
		return result;
	}

	public readonly PhysicalKeyboardKeys Except(PhysicalKeyboardKeys other)
	{
		var result = this;
		// Clears in the copy every key set in other, keeping only the keys this set has alone.
		for (var i = 0; i < DataLength; i++) result.Data[i] &= ~other.Data[i];
		return result;
	}
}

public struct PinchArgs
{
	public float PinchStartTime;
}

[Flags]
public enum PropagationSettings
{
	PassThroughPropagation = 1 << 0,
	IgnorePropagation = 1 << 1,
}

[Flags]
public enum ScrollSource : ushort
{
	None = 0,
	WheelScroll = 1 << 0,
	PointerDrag = 1 << 1,
	VerticalScrollbarTrack = 1 << 2,
	VerticalScrollbarHandleDrag = 1 << 3,
	HorizontalScrollbarTrack = 1 << 4,
	HorizontalScrollbarHandleDrag = 1 << 5,
	ChildScrollPropagation = 1 << 6,
	ScrollToPositionApi = 1 << 7,
	ScrollToRectApi = 1 << 8,
	ScrollLeastAmountToMakeRectVisibleApi = 1 << 9,
	ScrollToEndAndStickApi = 1 << 10,
	SpaceKey = 1 << 11,

	/// <summary>
	/// The values below are unions of the single-bit sources above; UserInput, for example, covers
	/// wheel, pointer drag, every scrollbar source and the space key.
	/// </summary>
	ScrollbarTrack = VerticalScrollbarTrack | HorizontalScrollbarTrack,
	ScrollbarHandleDrag = VerticalScrollbarHandleDrag | HorizontalScrollbarHandleDrag,
	ScrollbarAny = ScrollbarTrack | ScrollbarHandleDrag,
	DirectPointerInput = WheelScroll | PointerDrag,
	UserInput = DirectPointerInput | ScrollbarAny | SpaceKey,
	Api = ScrollToPositionApi | ScrollToRectApi | ScrollLeastAmountToMakeRectVisibleApi | ScrollToEndAndStickApi,
	Propagated = ChildScrollPropagation,
}
