/*
 * The per-pass drawing state of a Gui: the current clip area, blend colour, transform, text
 * properties and the other values that nodes and meshes pick up when they are created. A value is
 * changed by writing its field and marking its StateProp dirty; GetState then stores the dirty
 * values in SnapshotDataBuffer and returns the index of a GuiStateSnapShot whose fields are the
 * byte offsets of every value, so that SetState can bring a whole earlier state back. Snapshot 0
 * stands for "no state"; Reset starts each pass with snapshot 1, the defaults.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia;

public unsafe partial struct GuiState
{
	/// <summary>
	/// Each flag stands for one value of the state. A setter that changes a value sets its flag,
	/// and GetState then writes only the flagged values into the snapshot data buffer.
	/// </summary>
	[Flags]
	public enum StateProp : ulong
	{
		None = 0,
		ZIndex = 1UL << 0,
		ClipArea = 1UL << 1,
		BlendColor = 1UL << 2,
		Transform = 1UL << 3,
		TextFontSize = 1UL << 4,
		TextFontHintingConfig = 1UL << 5,
		TextColor = 1UL << 6,
		ParagraphAdvanceAlign = 1UL << 7,
		ParagraphCrossAlign = 1UL << 8,
		TextAdvanceOffset = 1UL << 9,
		TextCrossOffset = 1UL << 10,
		GlyphAdvanceOffset = 1UL << 11,
		WhitespaceAdvanceOffset = 1UL << 12,
		BaselineCrossOffset = 1UL << 13,
		ParagraphFirstLineAdvanceOffset = 1UL << 14,
		ParagraphBodyLineAdvanceOffset = 1UL << 15,
		TabAdvanceSize = 1UL << 16,
		ParagraphCrossGap = 1UL << 17,
		ParagraphJustifyMode = 1UL << 18,
		LineCrossSize = 1UL << 19,
		LineLeadingTrimMode = 1UL << 20,
		LineTruncation = 1UL << 21,
		LineOverflowMode = 1UL << 22,
		TextFont = 1UL << 23,
		TextLineBreakMode = 1UL << 24,
		TextLineFeedMode = 1UL << 25,
		TextDropShadow = 1UL << 26,
		TextInnerShadow = 1UL << 27,
		TextStroke = 1UL << 28,
		InteractableNotificationGroup = 1UL << 29,
		FocusNavigationScope = 1UL << 30,
		ScopeNodePointer = 1UL << 31,
		GuiMode = 1UL << 32,
		ScrollView = 1UL << 33,
		Popup = 1UL << 34,
		SelectorTag = 1UL << 35,
		TextCaseMode = 1UL << 36,
		TextFrame = 1UL << 37,
		/// <summary>
		/// All sets bits 0 through 37, which covers every flag above, from ZIndex to TextFrame.
		/// Reset uses it so that the first snapshot of each pass stores every value. A flag added
		/// past bit 37 needs All widened, and also a matching field and handling in GetState,
		/// SetState and GuiStateSnapShot.
		/// </summary>
		All = (1UL << 38) - 1,
	}

	/// <summary>
	/// The handle this state belongs to. It is used to reach the config, the frame rect, the
	/// internal systems and the current mesh.
	/// </summary>
	public Gui Gui;

	// Pass and frame bookkeeping.
	public bool ServeFrame;
	/// <summary>
	/// Counts the passes ended in the current frame. BeginFrame sets it to 0, and EndPass adds one
	/// and checks it against MaxPassesPerFrame to force the frame to be served.
	/// </summary>
	public int CompletedPassesThisFrame;
	/// <summary>
	/// Running totals over the life of the gui. EndPass and EndFrame add to them, and nothing here
	/// resets them.
	/// </summary>
	public ulong CompletedPassCount;
	public ulong CompletedFrameCount;
	/// <summary>
	/// True for the whole of the first pass, because the count only rises when EndPass runs at the
	/// end of a pass.
	/// </summary>
	public bool IsFirstPassThisFrame() => CompletedPassesThisFrame == 0;
	/// <summary>
	/// Starts at float.MaxValue, both here and in every BeginFrame.
	/// </summary>
	public float RequestedFrameIn;
	public RequestPassLog RequestPassLog;
	public PgCursor Cursor;
	public bool TextInputActive;

	// The current values.
	public GuiClipArea ClipArea;
	public PgColor BlendColor;
	public GuiTransform Transform;
	public TextLayoutProperties TextProperties;
	public ref FontHintingConfig TextFontHintingConfig => ref TextProperties.FontHintingConfig;
	public PgColor TextColor;
	public int InteractableNotificationGroup;
	public FocusNavigationScope CurrentFocusNavigationScope;
	public GuiMode GuiMode;
	public ScrollView CurrentScrollView;
	public Popup CurrentPopup;
	/// <summary>
	/// The z-index is not stored in this struct but read from the current z-index node, so a node
	/// must be current when it is read. Snapshots keep a pointer to that node, not the number.
	/// </summary>
	public int ZIndex => Gui.InternalData.ZIndexNodeSystem.Current->ZIndex;
	public DataScope* ParentScopeToUseForSetScope => Gui.InternalData.DataScopeSystem.CurrentScope;

	// Snapshots of the values.
	public StateProp DirtySnapshotFlags;
	/// <summary>
	/// Index 0 is a placeholder added by Reset, and real snapshots start at 1. Each snapshot holds
	/// byte offsets into SnapshotDataBuffer, not the values themselves.
	/// </summary>
	public ArenaList<GuiStateSnapShot> Snapshots;
	/// <summary>
	/// Grows by one value for each dirty prop every time GetState stores a snapshot. Reset clears
	/// it each pass, so offsets and snapshot indexes only mean something within the pass that made
	/// them.
	/// </summary>
	public ArenaByteBuffer SnapshotDataBuffer;
	/// <summary>
	/// The snapshot that the current values last matched. While DirtySnapshotFlags is clear,
	/// GetState returns this index without storing anything.
	/// </summary>
	public int CurrentSnapshotIndex;
	/// <summary>
	/// Index of the snapshot holding the pass defaults, which Reset sets to 1.
	/// </summary>
	public int BaseState;

	// Push and pop stacks.
	public ArenaList<float> TextSizeStack;
	public ArenaList<PgColor> TextColorStack;
	public ArenaList<int> ZIndexStack;
	public ArenaList<GuiClipArea> ClipAreaStack;

	/// <summary>
	/// Must run after InternalData.AllocationContext is set, because every list and buffer is
	/// created in that context. Gui.Create sets it first.
	/// </summary>
	public void Init(Gui gui)
	{
		Gui = gui;
		var ctx = gui.InternalData.AllocationContext;
		Snapshots = ArenaList<GuiStateSnapShot>.Create(ctx, 64);
		SnapshotDataBuffer = ArenaByteBuffer.Create(ctx, 4096);
		TextSizeStack = ArenaList<float>.Create(ctx, 0);
		TextColorStack = ArenaList<PgColor>.Create(ctx, 0);
		ZIndexStack = ArenaList<int>.Create(ctx, 0);
		ClipAreaStack = ArenaList<GuiClipArea>.Create(ctx, 0);
		RequestedFrameIn = float.MaxValue;
		// The input is read through the transform before the first pass resets the state.
		Transform = GuiTransform.Default(gui);
	}

	/// <summary>
	/// Runs from the Gui's DisposeGui handler. It frees the snapshot storage and the four push/pop
	/// stacks.
	/// </summary>
	public void Dispose()
	{
		Snapshots.Dispose();
		SnapshotDataBuffer.Dispose();
		TextSizeStack.Dispose();
		TextColorStack.Dispose();
		ZIndexStack.Dispose();
		ClipAreaStack.Dispose();
	}

	/// <summary>
	/// Starts a pass from the defaults: every value is set back, the snapshots of the previous
	/// pass are dropped, and snapshot 1 holds the defaults (it is also the BaseState).
	/// </summary>
	public void Reset()
	{
		// The transform is set first because the clip area below is mapped through it.
		Transform = GuiTransform.Default(Gui);
		// overrideClip is true, so the clip covers the whole frame rect instead of being narrowed
		// by the clip left over from the previous pass.
		ClipArea = GuiClipArea.FromRect(Gui.Rect, Transform, default, true);
		BlendColor = PgColor.White;
		// Clears every text property before the defaults are written, so values set in an earlier
		// pass do not carry over.
		TextProperties = default;
		// A gui whose config names no font draws with the platform's default font.
		TextProperties.Font = Gui.Config.DefaultFont.Handle == default && Platform.Spec.Font_GetDefaultFont != null
			? Platform.Spec.Font_GetDefaultFont(Platform.DefaultResourceContextHandle)
			: Gui.Config.DefaultFont;
		TextProperties.FontSize = DefaultTextSize;
		TextProperties.FontHintingConfig = Gui.Config.DefaultFontHinting;
		TextProperties.ParagraphAdvanceAlign = 0f;
		TextProperties.ParagraphCrossAlign = 0.5f;
		TextProperties.LineBreakMode = LineBreakMode.WordOnly;
		TextProperties.LineFeedMode = LineFeedMode.Break;
		TextColor = PgColor.White;
		InteractableNotificationGroup = 0;
		CurrentFocusNavigationScope = Gui.InternalData.InteractableSystem.RootFocusNavigationScope;
		GuiMode = GuiMode.Enabled;
		CurrentScrollView = default;
		CurrentPopup = default;
		Gui.InternalData.SelectorSystem.CurrentTag = null;
		Cursor = PgCursor.Pointer;
		RequestPassLog = default;
		// Pushes still unpopped at the end of the previous pass are dropped here.
		TextSizeStack.Reset();
		TextColorStack.Reset();
		ZIndexStack.Reset();
		ClipAreaStack.Reset();

		Snapshots.Reset();
		SnapshotDataBuffer.Reset();
		// Placeholder at index 0, with CurrentSnapshotIndex 0 and every flag dirty. GetState
		// copies it, writes every value and stores the result at index 1, which becomes BaseState.
		Snapshots.Add(default);
		CurrentSnapshotIndex = 0;
		DirtySnapshotFlags = StateProp.All;
		BaseState = GetState();
	}

	public const float DefaultTextSize = 14f;

	/// <summary>
	/// Returns a pointer into the buffer at the given offset. The offset must come from Write for a
	/// value of the same type T.
	/// </summary>
	public T* Read<T>(uint offset) where T : unmanaged => SnapshotDataBuffer.ReadStruct<T>(offset);

	public GuiTransform ReadTransform(uint offset) => *Read<GuiTransform>(offset);

	/// <summary>
	/// Position is read before the push, so the returned offset is where the value starts. Example:
	/// at position 96, writing a float returns 96 and leaves the position past the float.
	/// </summary>
	uint Write<T>(in T value) where T : unmanaged
	{
		var offset = (uint)SnapshotDataBuffer.Position;
		SnapshotDataBuffer.PushStruct(value);
		return offset;
	}

	/// <summary>
	/// Returns the index of a snapshot holding the current values, storing a new one only when a
	/// value changed since the last call.
	/// </summary>
	public int GetState()
	{
		// The CurrentSnapshotIndex > 0 check keeps the placeholder at index 0 from ever being
		// returned, even when no flags are set.
		if (DirtySnapshotFlags == StateProp.None && CurrentSnapshotIndex > 0)
			return CurrentSnapshotIndex;

		// The new snapshot starts as a copy of the current one, so values that are not dirty keep
		// the offsets already written. Example: after only SetTextColor, just TextColor is
		// written, and snapshot 2 shares every other offset with snapshot 1.
		var s = Snapshots[CurrentSnapshotIndex];
		var d = DirtySnapshotFlags;
		ref var t = ref TextProperties;
		if ((d & StateProp.ZIndex) != 0) s.ZIndex = Write(new Ptr<ZIndexNode> { Pointer = Gui.InternalData.ZIndexNodeSystem.Current });
		if ((d & StateProp.ClipArea) != 0) s.ClipArea = Write(ClipArea);
		if ((d & StateProp.BlendColor) != 0) s.BlendColor = Write(BlendColor);
		if ((d & StateProp.Transform) != 0) s.Transform = Write(Transform);
		if ((d & StateProp.TextFontSize) != 0) s.TextFontSize = Write(t.FontSize);
		if ((d & StateProp.TextFontHintingConfig) != 0) s.TextFontHintingConfig = Write(t.FontHintingConfig);
		if ((d & StateProp.TextColor) != 0) s.TextColor = Write(TextColor);
		if ((d & StateProp.ParagraphAdvanceAlign) != 0) s.ParagraphAdvanceAlign = Write(t.ParagraphAdvanceAlign);
		if ((d & StateProp.ParagraphCrossAlign) != 0) s.ParagraphCrossAlign = Write(t.ParagraphCrossAlign);
		if ((d & StateProp.TextAdvanceOffset) != 0) s.TextAdvanceOffset = Write(t.TextAdvanceOffset);
		if ((d & StateProp.TextCrossOffset) != 0) s.TextCrossOffset = Write(t.TextCrossOffset);
		if ((d & StateProp.GlyphAdvanceOffset) != 0) s.GlyphAdvanceOffset = Write(t.GlyphAdvanceOffset);
		if ((d & StateProp.WhitespaceAdvanceOffset) != 0) s.WhitespaceAdvanceOffset = Write(t.WhitespaceAdvanceOffset);
		if ((d & StateProp.BaselineCrossOffset) != 0) s.BaselineCrossOffset = Write(t.BaselineCrossOffset);
		if ((d & StateProp.ParagraphFirstLineAdvanceOffset) != 0) s.ParagraphFirstLineAdvanceOffset = Write(t.ParagraphFirstLineAdvanceOffset);
		if ((d & StateProp.ParagraphBodyLineAdvanceOffset) != 0) s.ParagraphBodyLineAdvanceOffset = Write(t.ParagraphBodyLineAdvanceOffset);
		if ((d & StateProp.TabAdvanceSize) != 0) s.TabAdvanceSize = Write(t.TabAdvanceSize);
		if ((d & StateProp.ParagraphCrossGap) != 0) s.ParagraphCrossGap = Write(t.ParagraphCrossGap);
		if ((d & StateProp.ParagraphJustifyMode) != 0) s.ParagraphJustifyMode = Write(t.ParagraphJustifyMode);
		if ((d & StateProp.LineCrossSize) != 0) s.LineCrossSize = Write(t.LineCrossSize);
		if ((d & StateProp.LineLeadingTrimMode) != 0) s.LineLeadingTrimMode = Write(t.LineLeadingTrimMode);
		if ((d & StateProp.LineTruncation) != 0) s.LineTruncation = Write(t.LineTruncation);
		if ((d & StateProp.LineOverflowMode) != 0) s.LineOverflowMode = Write(t.LineOverflowMode);
		if ((d & StateProp.TextFont) != 0) s.TextFont = Write(t.Font);
		if ((d & StateProp.TextLineBreakMode) != 0) s.TextLineBreakMode = Write(t.LineBreakMode);
		if ((d & StateProp.TextLineFeedMode) != 0) s.TextLineFeedMode = Write(t.LineFeedMode);
		if ((d & StateProp.TextCaseMode) != 0) s.TextCaseMode = Write(t.TextCaseMode);
		if ((d & StateProp.TextFrame) != 0) s.TextFrame = Write(t.TextFrame);
		if ((d & StateProp.InteractableNotificationGroup) != 0) s.InteractableNotificationGroup = Write(InteractableNotificationGroup);
		if ((d & StateProp.FocusNavigationScope) != 0) s.FocusNavigationScope = Write(CurrentFocusNavigationScope);
		// The data scope and selector tag are stored as addresses, so restoring a snapshot brings
		// back the same objects rather than copies of them.
		if ((d & StateProp.ScopeNodePointer) != 0) s.ScopeNodePointer = Write((nint)Gui.InternalData.DataScopeSystem.CurrentScope);
		if ((d & StateProp.GuiMode) != 0) s.GuiMode = Write(GuiMode);
		if ((d & StateProp.ScrollView) != 0) s.ScrollView = Write(CurrentScrollView);
		if ((d & StateProp.Popup) != 0) s.Popup = Write(CurrentPopup);
		if ((d & StateProp.SelectorTag) != 0) s.SelectorTag = Write((nint)Gui.InternalData.SelectorSystem.CurrentTag);

		Snapshots.Add(s);
		CurrentSnapshotIndex = (int)Snapshots.Count - 1;
		// Clearing the flags here lets a repeated GetState return this index until a setter marks
		// something dirty again.
		DirtySnapshotFlags = StateProp.None;
		return CurrentSnapshotIndex;
	}

	/// <summary>
	/// Brings back the values of an earlier snapshot, with their effects on the current mesh,
	/// z-index and data scope.
	/// </summary>
	public void SetState(int stateIndex)
	{
		// Index 0 and indexes outside the list are ignored, which leaves the current state
		// unchanged.
		if (stateIndex <= 0 || stateIndex >= Snapshots.Count)
			return;
		if (stateIndex == CurrentSnapshotIndex && DirtySnapshotFlags == StateProp.None)
			return;

		// Stores any pending changes first, so from holds offsets that match the current values
		// and those changes stay reachable through the returned index.
		GetState();
		var from = Snapshots[CurrentSnapshotIndex];
		var s = Snapshots[stateIndex];
		ref var t = ref TextProperties;

		// The z-index node and the data scope live in other systems, so they are only switched
		// when the offsets differ. Offsets that differ can still hold equal values, in which case
		// the switch happens anyway.
		if (s.ZIndex != from.ZIndex) Gui.InternalData.ZIndexNodeSystem.SetZIndex(Read<Ptr<ZIndexNode>>(s.ZIndex)->Pointer);
		if (s.ScopeNodePointer != from.ScopeNodePointer) Gui.InternalData.DataScopeSystem.CurrentScope = (DataScope*)*Read<nint>(s.ScopeNodePointer);
		// All the remaining values are copied back without comparison.
		ClipArea = *Read<GuiClipArea>(s.ClipArea);
		BlendColor = *Read<PgColor>(s.BlendColor);
		Transform = *Read<GuiTransform>(s.Transform);
		// The transformed input depends on the transform, so it is recomputed after the transform
		// is replaced.
		Transform.ComputeTransformedInput(Gui);
		t.FontSize = *Read<float>(s.TextFontSize);
		t.FontHintingConfig = *Read<FontHintingConfig>(s.TextFontHintingConfig);
		TextColor = *Read<PgColor>(s.TextColor);
		t.ParagraphAdvanceAlign = *Read<float>(s.ParagraphAdvanceAlign);
		t.ParagraphCrossAlign = *Read<float>(s.ParagraphCrossAlign);
		t.TextAdvanceOffset = *Read<float>(s.TextAdvanceOffset);
		t.TextCrossOffset = *Read<float>(s.TextCrossOffset);
		t.GlyphAdvanceOffset = *Read<TextLength>(s.GlyphAdvanceOffset);
		t.WhitespaceAdvanceOffset = *Read<TextLength>(s.WhitespaceAdvanceOffset);
		t.BaselineCrossOffset = *Read<TextLength>(s.BaselineCrossOffset);
		t.ParagraphFirstLineAdvanceOffset = *Read<TextLength>(s.ParagraphFirstLineAdvanceOffset);
		t.ParagraphBodyLineAdvanceOffset = *Read<TextLength>(s.ParagraphBodyLineAdvanceOffset);
		t.TabAdvanceSize = *Read<TextLength>(s.TabAdvanceSize);
		t.ParagraphCrossGap = *Read<TextLength>(s.ParagraphCrossGap);
		t.ParagraphJustifyMode = *Read<ParagraphJustifyMode>(s.ParagraphJustifyMode);
		t.LineCrossSize = *Read<LineCrossSize>(s.LineCrossSize);
		t.LineLeadingTrimMode = *Read<LineLeadingTrimMode>(s.LineLeadingTrimMode);
		t.LineTruncation = *Read<LineTruncation>(s.LineTruncation);
		t.LineOverflowMode = *Read<LineOverflowMode>(s.LineOverflowMode);
		t.Font = *Read<PgFont>(s.TextFont);
		t.LineBreakMode = *Read<LineBreakMode>(s.TextLineBreakMode);
		t.LineFeedMode = *Read<LineFeedMode>(s.TextLineFeedMode);
		t.TextCaseMode = *Read<TextCaseMode>(s.TextCaseMode);
		t.TextFrame = *Read<TextFrame>(s.TextFrame);
		InteractableNotificationGroup = *Read<int>(s.InteractableNotificationGroup);
		CurrentFocusNavigationScope = *Read<FocusNavigationScope>(s.FocusNavigationScope);
		GuiMode = *Read<GuiMode>(s.GuiMode);
		CurrentScrollView = *Read<ScrollView>(s.ScrollView);
		CurrentPopup = *Read<Popup>(s.Popup);
		Gui.InternalData.SelectorSystem.CurrentTag = (SelectorTagEntry*)*Read<nint>(s.SelectorTag);

		// CurrentUiMesh is read after the z-index switch above, so the clip area, blend colour and
		// transform go to the mesh of the node that is now current.
		var mesh = Gui.CurrentUiMesh;
		mesh.SetClipArea(ClipArea);
		mesh.SetBlendColor(BlendColor);
		mesh.SetTransform(Transform.Transform);

		// With clean flags and the restored index, the next GetState returns stateIndex unless
		// something changes. A later change stores a new snapshot built from stateIndex's offsets.
		CurrentSnapshotIndex = stateIndex;
		DirtySnapshotFlags = StateProp.None;
	}

	/// <summary>
	/// Hands the current transform to the current mesh and maps the clip area into it.
	/// </summary>
	public void ApplyTransformToMeshAndClipRect()
	{
		// Sends the values to the mesh only. It marks nothing dirty and stores no snapshot.
		var mesh = Gui.CurrentUiMesh;
		mesh.SetTransform(Transform.Transform);
		mesh.SetClipArea(ClipArea);
	}

	/// <summary>
	/// Each push saves the current value on a stack and sets the new one through its setter, so it
	/// must be matched by the same kind of pop in the same pass.
	/// </summary>
	public void PushTextSize(float size)
	{
		TextSizeStack.Add(TextProperties.FontSize);
		Gui.SetTextSize(size);
	}

	public void PopTextSize()
	{
		var last = (int)TextSizeStack.Count - 1;
		// Restores through the setter, so the flag is only set when the saved value differs from
		// the current one.
		Gui.SetTextSize(TextSizeStack[last]);
		TextSizeStack.RemoveAt(last);
	}

	public void PushTextColor(PgColor color)
	{
		TextColorStack.Add(TextColor);
		Gui.SetTextColor(color);
	}

	public void PopTextColor()
	{
		var last = (int)TextColorStack.Count - 1;
		Gui.SetTextColor(TextColorStack[last]);
		TextColorStack.RemoveAt(last);
	}

	public void PushZIndex(int zIndex)
	{
		// Saves the z-index read from the node that is current now.
		ZIndexStack.Add(ZIndex);
		Gui.SetZIndex(zIndex);
	}

	public void PopZIndex()
	{
		var last = (int)ZIndexStack.Count - 1;
		Gui.SetZIndex(ZIndexStack[last]);
		ZIndexStack.RemoveAt(last);
	}

	public void PushClipRect(PgRect rect, bool overrideClip)
	{
		// The whole clip area is saved, including its shape, not only the rect.
		ClipAreaStack.Add(ClipArea);
		Gui.SetClipRect(rect, overrideClip);
	}

	public void PopClipArea()
	{
		var last = (int)ClipAreaStack.Count - 1;
		var clipArea = ClipAreaStack[last];
		ClipAreaStack.RemoveAt(last);
		// Unlike the other pops, this one writes the field directly. When the saved area equals
		// the current one, nothing is marked or sent to the mesh. Otherwise the flag is set and
		// the mesh's clip area is updated.
		if (ClipArea == clipArea) return;
		ClipArea = clipArea;
		DirtySnapshotFlags |= StateProp.ClipArea;
		Gui.CurrentUiMesh.SetClipArea(ClipArea);
	}
}

public partial struct GuiTransform
{
	/// <summary>
	/// GuiClipArea.FromRect maps clip rects to screen space with this matrix and back to local
	/// space with TransformInverse.
	/// </summary>
	public Matrix4x4 Transform;
	public Matrix4x4 TransformInverse;
	/// <summary>
	/// Gui.Input returns this field of the current transform, and SetState recomputes it after
	/// restoring a transform.
	/// </summary>
	public TransformedInput Input;
	public float PerspectiveDistance;
	public Vector2 PerspectiveOrigin;
}

public partial struct TransformedInput
{
	public Gui Gui;
	public Vector2 MousePosition;
	public Vector2 MouseDelta;
}

/// <summary>
/// Setters of the text state: each writes the value, marks it dirty for the next snapshot and
/// returns early when nothing changes.
/// </summary>
public static partial class GuiStateExtensions
{
	static void SetText<T>(Gui gui, ref T field, in T value, GuiState.StateProp prop) where T : unmanaged
	{
		// Compares with EqualityComparer<T>.Default, so setting an unchanged value neither writes
		// nor marks dirty, and no new snapshot follows.
		if (EqualityComparer<T>.Default.Equals(field, value)) return;
		field = value;
		gui.State.DirtySnapshotFlags |= prop;
	}

	/// <summary>
	/// SetTextColor and SetTextSize return the gui so calls can be chained. The other setters
	/// return nothing.
	/// </summary>
	public static Gui SetTextColor(this Gui gui, in PgColor value) { SetText(gui, ref gui.State.TextColor, value, GuiState.StateProp.TextColor); return gui; }
	public static Gui SetTextSize(this Gui gui, in float value) { SetText(gui, ref gui.State.TextProperties.FontSize, value, GuiState.StateProp.TextFontSize); return gui; }
	public static void SetTextFont(this Gui gui, PgFont value) => SetText(gui, ref gui.State.TextProperties.Font, value, GuiState.StateProp.TextFont);
	public static void SetFontHinting(this Gui gui, FontHintingConfig value) => SetText(gui, ref gui.State.TextProperties.FontHintingConfig, value, GuiState.StateProp.TextFontHintingConfig);
	public static void SetParagraphAdvanceAlign(this Gui gui, float value) => SetText(gui, ref gui.State.TextProperties.ParagraphAdvanceAlign, value, GuiState.StateProp.ParagraphAdvanceAlign);
	public static void SetParagraphCrossAlign(this Gui gui, float value) => SetText(gui, ref gui.State.TextProperties.ParagraphCrossAlign, value, GuiState.StateProp.ParagraphCrossAlign);
	public static void SetTextAdvanceOffset(this Gui gui, float value) => SetText(gui, ref gui.State.TextProperties.TextAdvanceOffset, value, GuiState.StateProp.TextAdvanceOffset);
	public static void SetTextCrossOffset(this Gui gui, float value) => SetText(gui, ref gui.State.TextProperties.TextCrossOffset, value, GuiState.StateProp.TextCrossOffset);
	public static void SetLineTruncation(this Gui gui, LineTruncation value) => SetText(gui, ref gui.State.TextProperties.LineTruncation, value, GuiState.StateProp.LineTruncation);
	public static void SetTextLineBreakMode(this Gui gui, LineBreakMode value) => SetText(gui, ref gui.State.TextProperties.LineBreakMode, value, GuiState.StateProp.TextLineBreakMode);
	public static void SetTextLineFeedMode(this Gui gui, LineFeedMode value) => SetText(gui, ref gui.State.TextProperties.LineFeedMode, value, GuiState.StateProp.TextLineFeedMode);
}
