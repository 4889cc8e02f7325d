/*
 * Tracks, changes and compares the GUI's drawing state: a GuiStateReference indexes a snapshot in
 * gui.State.Snapshots, resolves that snapshot's stored transform and clip area through
 * gui.State.Read, and reports which properties differ between two snapshots as a StateProp
 * bitmask. The extension setters write gui.State fields and OR the matching bit into
 * DirtySnapshotFlags. Blend colour and clip setters also push the new value into CurrentUiMesh,
 * and the transform setter re-applies it to the mesh and clip rect. RequestPassLog counts pass
 * requests per frame against the pass budget, and GuiTimeSystem hooks BeginPass so that one pass
 * per frame receives the frame's delta time.
 */
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia;

public partial struct GuiStateReference
{
    /// <summary>
    /// Index into gui.State.Snapshots; GetSnapshot asserts it is above zero and below the snapshot
    /// count, while GetStateDeltaMask treats -1 on the previous reference as having no prior state.
    /// </summary>
    public int StateIndex;
    
    public GuiStateReference(int state) => StateIndex = state;

    /// <summary>
    /// Returns a raw pointer into the snapshot storage, checked only by the two RuntimeAsserts, so
    /// it is valid only while that storage holds the snapshot.
    /// </summary>
    public unsafe GuiStateSnapShot* GetSnapshot(Gui gui)
    {
        PgDebug.RuntimeAssert(StateIndex > 0, "GuiStateReference has no state. Set StateIndex first.");
        PgDebug.RuntimeAssert(StateIndex < gui.State.Snapshots.Count, $"GuiStateReference has invalid state index {StateIndex} out of bounds of snapshots count {gui.State.Snapshots.Count}.");
        return gui.State.Snapshots.GetPtr(StateIndex);
    }
    
    /// <summary>
    /// Returned by ref from the resolved transform, so writes through it change the stored
    /// transform's Input in place.
    /// </summary>
    public ref TransformedInput GetInput(Gui gui) => ref GetTransform(gui).Input;

    /// <summary>
    /// The snapshot stores a Transform value that State.Read turns into a pointer; dereferencing it
    /// as a ref lets callers edit the stored GuiTransform directly.
    /// </summary>
    public unsafe ref GuiTransform GetTransform(Gui gui) => ref *gui.State.Read<GuiTransform>(GetSnapshot(gui)->Transform);

    public unsafe ref GuiClipArea GetClipArea(Gui gui) => ref *gui.State.Read<GuiClipArea>(GetSnapshot(gui)->ClipArea);

    /// <summary>
    /// Each property is reported only if its bit is in masksToCheck and the two snapshots hold
    /// different values; e.g. masksToCheck = ZIndex | Transform with only ZIndex differing returns
    /// ZIndex alone.
    /// </summary>
    public unsafe GuiState.StateProp GetStateDeltaMask(Gui gui, GuiStateReference previous, GuiState.StateProp masksToCheck = GuiState.StateProp.All)
    {
        // With no previous state every property counts as changed, so a first comparison dirties
        // everything.
        if (previous.StateIndex == -1) return GuiState.StateProp.All;
        // Same snapshot index means nothing changed, and neither snapshot is read.
        if (previous.StateIndex == StateIndex) return 0;
        var s0 = previous.GetSnapshot(gui);
        var s1 = GetSnapshot(gui);
        var dirtyMask = GuiState.StateProp.None;
        if ((masksToCheck & GuiState.StateProp.ZIndex) != 0 && s0->ZIndex != s1->ZIndex) dirtyMask |= GuiState.StateProp.ZIndex;
        // Compares the values stored in the snapshots, not the GuiClipArea structs that
        // GetClipArea resolves; Transform at the next check works the same way.
        if ((masksToCheck & GuiState.StateProp.ClipArea) != 0 && s0->ClipArea != s1->ClipArea) dirtyMask |= GuiState.StateProp.ClipArea;
        if ((masksToCheck & GuiState.StateProp.BlendColor) != 0 && s0->BlendColor != s1->BlendColor) dirtyMask |= GuiState.StateProp.BlendColor;
        if ((masksToCheck & GuiState.StateProp.Transform) != 0 && s0->Transform != s1->Transform) dirtyMask |= GuiState.StateProp.Transform;
        if ((masksToCheck & GuiState.StateProp.TextFontSize) != 0 && s0->TextFontSize != s1->TextFontSize) dirtyMask |= GuiState.StateProp.TextFontSize;
        if ((masksToCheck & GuiState.StateProp.TextFontHintingConfig) != 0 && s0->TextFontHintingConfig != s1->TextFontHintingConfig) dirtyMask |= GuiState.StateProp.TextFontHintingConfig;

        if ((masksToCheck & GuiState.StateProp.TextColor) != 0 && s0->TextColor != s1->TextColor) dirtyMask |= GuiState.StateProp.TextColor;
        if ((masksToCheck & GuiState.StateProp.ParagraphAdvanceAlign) != 0 && s0->ParagraphAdvanceAlign != s1->ParagraphAdvanceAlign) dirtyMask |= GuiState.StateProp.ParagraphAdvanceAlign;
        if ((masksToCheck & GuiState.StateProp.ParagraphCrossAlign) != 0 && s0->ParagraphCrossAlign != s1->ParagraphCrossAlign) dirtyMask |= GuiState.StateProp.ParagraphCrossAlign;
        if ((masksToCheck & GuiState.StateProp.TextAdvanceOffset) != 0 && s0->TextAdvanceOffset != s1->TextAdvanceOffset) dirtyMask |= GuiState.StateProp.TextAdvanceOffset;
        if ((masksToCheck & GuiState.StateProp.TextCrossOffset) != 0 && s0->TextCrossOffset != s1->TextCrossOffset) dirtyMask |= GuiState.StateProp.TextCrossOffset;
        if ((masksToCheck & GuiState.StateProp.GlyphAdvanceOffset) != 0 && s0->GlyphAdvanceOffset != s1->GlyphAdvanceOffset) dirtyMask |= GuiState.StateProp.GlyphAdvanceOffset;
        if ((masksToCheck & GuiState.StateProp.WhitespaceAdvanceOffset) != 0 && s0->WhitespaceAdvanceOffset != s1->WhitespaceAdvanceOffset) dirtyMask |= GuiState.StateProp.WhitespaceAdvanceOffset;
        if ((masksToCheck & GuiState.StateProp.BaselineCrossOffset) != 0 && s0->BaselineCrossOffset != s1->BaselineCrossOffset) dirtyMask |= GuiState.StateProp.BaselineCrossOffset;
        if ((masksToCheck & GuiState.StateProp.ParagraphFirstLineAdvanceOffset) != 0 && s0->ParagraphFirstLineAdvanceOffset != s1->ParagraphFirstLineAdvanceOffset) dirtyMask |= GuiState.StateProp.ParagraphFirstLineAdvanceOffset;
        if ((masksToCheck & GuiState.StateProp.ParagraphBodyLineAdvanceOffset) != 0 && s0->ParagraphBodyLineAdvanceOffset != s1->ParagraphBodyLineAdvanceOffset) dirtyMask |= GuiState.StateProp.ParagraphBodyLineAdvanceOffset;
        if ((masksToCheck & GuiState.StateProp.TabAdvanceSize) != 0 && s0->TabAdvanceSize != s1->TabAdvanceSize) dirtyMask |= GuiState.StateProp.TabAdvanceSize;
        if ((masksToCheck & GuiState.StateProp.ParagraphCrossGap) != 0 && s0->ParagraphCrossGap != s1->ParagraphCrossGap) dirtyMask |= GuiState.StateProp.ParagraphCrossGap;
        if ((masksToCheck & GuiState.StateProp.ParagraphJustifyMode) != 0 && s0->ParagraphJustifyMode != s1->ParagraphJustifyMode) dirtyMask |= GuiState.StateProp.ParagraphJustifyMode;
        if ((masksToCheck & GuiState.StateProp.LineCrossSize) != 0 && s0->LineCrossSize != s1->LineCrossSize) dirtyMask |= GuiState.StateProp.LineCrossSize;
        if ((masksToCheck & GuiState.StateProp.LineLeadingTrimMode) != 0 && s0->LineLeadingTrimMode != s1->LineLeadingTrimMode) dirtyMask |= GuiState.StateProp.LineLeadingTrimMode;
        if ((masksToCheck & GuiState.StateProp.LineTruncation) != 0 && s0->LineTruncation != s1->LineTruncation) dirtyMask |= GuiState.StateProp.LineTruncation;
        if ((masksToCheck & GuiState.StateProp.LineOverflowMode) != 0 && s0->LineOverflowMode != s1->LineOverflowMode) dirtyMask |= GuiState.StateProp.LineOverflowMode;
        if ((masksToCheck & GuiState.StateProp.TextFont) != 0 && s0->TextFont != s1->TextFont) dirtyMask |= GuiState.StateProp.TextFont;
        if ((masksToCheck & GuiState.StateProp.TextLineBreakMode) != 0 && s0->TextLineBreakMode != s1->TextLineBreakMode) dirtyMask |= GuiState.StateProp.TextLineBreakMode;
        if ((masksToCheck & GuiState.StateProp.TextLineFeedMode) != 0 && s0->TextLineFeedMode != s1->TextLineFeedMode) dirtyMask |= GuiState.StateProp.TextLineFeedMode;
        if ((masksToCheck & GuiState.StateProp.TextCaseMode) != 0 && s0->TextCaseMode != s1->TextCaseMode) dirtyMask |= GuiState.StateProp.TextCaseMode;
        if ((masksToCheck & GuiState.StateProp.TextFrame) != 0 && s0->TextFrame != s1->TextFrame) dirtyMask |= GuiState.StateProp.TextFrame;

        if ((masksToCheck & GuiState.StateProp.InteractableNotificationGroup) != 0 && s0->InteractableNotificationGroup != s1->InteractableNotificationGroup) dirtyMask |= GuiState.StateProp.InteractableNotificationGroup;
        if ((masksToCheck & GuiState.StateProp.FocusNavigationScope) != 0 && s0->FocusNavigationScope != s1->FocusNavigationScope) dirtyMask |= GuiState.StateProp.FocusNavigationScope;
        if ((masksToCheck & GuiState.StateProp.GuiMode) != 0 && s0->GuiMode != s1->GuiMode) dirtyMask |= GuiState.StateProp.GuiMode;
        if ((masksToCheck & GuiState.StateProp.ScrollView) != 0 && s0->ScrollView != s1->ScrollView) dirtyMask |= GuiState.StateProp.ScrollView;
        if ((masksToCheck & GuiState.StateProp.Popup) != 0 && s0->Popup != s1->Popup) dirtyMask |= GuiState.StateProp.Popup;
        if ((masksToCheck & GuiState.StateProp.SelectorTag) != 0 && s0->SelectorTag != s1->SelectorTag) dirtyMask |= GuiState.StateProp.SelectorTag;
        if ((masksToCheck & GuiState.StateProp.ScopeNodePointer) != 0 && s0->ScopeNodePointer != s1->ScopeNodePointer) dirtyMask |= GuiState.StateProp.ScopeNodePointer;
        
        return dirtyMask;
    }
}

public static partial class GuiStateExtensions
{
    /// <summary>
    /// Equal colours return early, so repeated calls neither set the dirty bit nor touch the mesh;
    /// otherwise the mesh gets the new colour for geometry added after this call.
    /// </summary>
    public static void SetBlendColor(this Gui gui, in PgColor value)
    {
        if (gui.State.BlendColor == value) return;
        gui.State.BlendColor = value;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.BlendColor;
        gui.CurrentUiMesh.SetBlendColor(value);
    }

    /// <summary>
    /// Copies the current hinting config, clamps the value into [0, 1] (1.5 becomes 1.0, -0.2
    /// becomes 0.0) and hands the whole config to SetFontHinting.
    /// </summary>
    public static void SetSnapTextBaseline(this Gui gui, float value)
    {
        var v = gui.State.TextFontHintingConfig;
        v.SnapBaselineT = PgMath.Clamp(value, 0.0f, 1.0f);
        gui.SetFontHinting(v);
    }

    public static void SetSnapTextXHeight(this Gui gui, float value)
    {
        var v = gui.State.TextFontHintingConfig;
        v.SnapXHeightT = PgMath.Clamp(value, 0.0f, 1.0f);
        gui.SetFontHinting(v);
    }

    /// <summary>
    /// X goes to the paragraph advance alignment and Y to the cross alignment.
    /// </summary>
    public static void SetTextAlign(this Gui gui, in Vector2 value)
    {
        gui.SetParagraphAdvanceAlign(value.X);
        gui.SetParagraphCrossAlign(value.Y);
    }
    
    public static void SetTextAlign(this Gui gui, float x, float y)
    {
        gui.SetParagraphAdvanceAlign(x);
        gui.SetParagraphCrossAlign(y);
    }

    public static void SetTextOffset(this Gui gui, in Vector2 value)
    {
        gui.SetTextAdvanceOffset(value.X);
        gui.SetTextCrossOffset(value.Y);
    }

    /// <summary>
    /// The default arm covers Word, WordWrap and any unlisted value, so they all break on words and
    /// feed lines; returns gui so calls can be chained.
    /// </summary>
    public static Gui SetWordWrap(this Gui gui, in WordWrap value)
    {
        (LineBreakMode breakMode, LineFeedMode feedMode) = value switch
        {
            WordWrap.NoWrapAndNoBreak => (LineBreakMode.Never, LineFeedMode.Inline),
            WordWrap.NoWrap => (LineBreakMode.Never, LineFeedMode.Break),
            WordWrap.Letter => (LineBreakMode.GraphemeOnly, LineFeedMode.Break),
            WordWrap.Word or WordWrap.WordWrap or _ => (LineBreakMode.WordOnly, LineFeedMode.Break)
        };
        gui.SetTextLineBreakMode(breakMode);
        gui.SetTextLineFeedMode(feedMode);
        return gui;
    }
    
    /// <summary>
    /// Goes through SetBlendColor, so an unchanged result keeps the early return and the dirty bit
    /// stays untouched.
    /// </summary>
    public static void SetOpacity(this Gui gui, float a) => gui.SetBlendColor(new PgColor(gui.State.BlendColor, a));
    public static void SetState(this Gui gui, in int state) => gui.State.SetState(state);
    /// <summary>
    /// The string is turned into a TagId with TagId.FromString before entering the scope.
    /// </summary>
    public static void SetDataScope(this Gui gui, in string id) => gui.SetDataScope(TagId.FromString(id));

    /// <summary>
    /// Enters the scope under State.ParentScopeToUseForSetScope with the system's default cleanup;
    /// there is no equality check, so ScopeNodePointer is marked dirty on every call.
    /// </summary>
    public static unsafe void SetDataScope(this Gui gui, in TagId id)
    {
        ref var ds = ref gui.InternalData.DataScopeSystem;
        ds.EnterScope(gui.State.ParentScopeToUseForSetScope, id, ds.DefaultScopeCleanup);
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.ScopeNodePointer;
    }

    public static void SetDataScope(this Gui gui, in string id, float cleanupAfterSecondsUnused) => gui.SetDataScope(TagId.FromString(id), cleanupAfterSecondsUnused);
    /// <summary>
    /// Wraps the seconds value in a ScopeCleanup flagged TimeBounded.
    /// </summary>
    public static void SetDataScope(this Gui gui, in TagId id, float cleanupAfterSecondsUnused)
        => gui.SetDataScope(id, new ScopeCleanup { Flags = ScopeCleanupFlags.TimeBounded, CleanupAfterSecondsUnused = cleanupAfterSecondsUnused });
    public static void SetDataScope(this Gui gui, in string id, ScopeCleanup cleanup) => gui.SetDataScope(TagId.FromString(id), cleanup);
    public static unsafe void SetDataScope(this Gui gui, in TagId id, ScopeCleanup cleanup)
    {
        ref var ds = ref gui.InternalData.DataScopeSystem;
        ds.EnterScope(gui.State.ParentScopeToUseForSetScope, id, cleanup);
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.ScopeNodePointer;
    }
    
    /// <summary>
    /// Compares against the current z-index node, so setting the value it already holds adds no
    /// node and sets no dirty bit.
    /// </summary>
    public static unsafe void SetZIndex(this Gui gui, in int value)
    {
        if (value == gui.InternalData.ZIndexNodeSystem.Current->ZIndex) return;
        gui.InternalData.ZIndexNodeSystem.SetZIndex(value, true);
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.ZIndex;
    }

    /// <summary>
    /// FromRect receives the current transform and clip area, so the result depends on both as well
    /// as on overrideClip; an unchanged result returns before the dirty bit or mesh update.
    /// </summary>
    public static void SetClipRect(this Gui gui, PgRect clipRect, bool overrideClip = false)
    {
        var newClipArea = GuiClipArea.FromRect(clipRect, gui.State.Transform, gui.State.ClipArea, overrideClip);
        if (gui.State.ClipArea == newClipArea) return;
        gui.State.ClipArea = newClipArea;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.ClipArea;
        gui.CurrentUiMesh.SetClipArea(gui.State.ClipArea);
    }

    /// <summary>
    /// Same flow as SetClipRect, with the area built from a shape placed at position.
    /// </summary>
    public static void SetClipShape(this Gui gui, Vector2 position, SdShape shape, bool overrideClip = false)
    {
        var newClipArea = GuiClipArea.FromShape(position, shape, gui.State.Transform, gui.State.ClipArea, overrideClip);
        if (gui.State.ClipArea == newClipArea) return;
        gui.State.ClipArea = newClipArea;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.ClipArea;
        gui.CurrentUiMesh.SetClipArea(gui.State.ClipArea);
    }

    /// <summary>
    /// CreateTransform decides how mtx combines with the current transform; only a changed result
    /// is stored, marked dirty and applied to the mesh and clip rect.
    /// </summary>
    public static void SetTransform(this Gui gui, Matrix4x4 mtx, bool multiplyInCurrentTransform = true)
    {
        var newTransform = GuiTransform.CreateTransform(gui, mtx, multiplyInCurrentTransform);
        if (gui.State.Transform == newTransform) return;
        gui.State.Transform = newTransform;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.Transform;
        gui.State.ApplyTransformToMeshAndClipRect();
    }

    /// <summary>
    /// The pivot is first mapped through the current transform, e.g. a current translation of (100,
    /// 0) turns pivot (10, 10) into (110, 10), and the scale is built around that point.
    /// </summary>
    public static void SetScale(this Gui gui, float scale, Vector2 pivot, bool multiplyInCurrentTransform = true)
    {
        pivot = PgMath.TransformPoint(pivot, gui.State.Transform.Transform);
        gui.SetTransform(Matrix4x4.CreateScale(scale, scale, 1.0f, new Vector3(pivot, 0.0f)), multiplyInCurrentTransform);
    }

    public static void SetScale(this Gui gui, Vector2 scale, Vector2 pivot, bool multiplyInCurrentTransform = true)
    {
        pivot = PgMath.TransformPoint(pivot, gui.State.Transform.Transform);
        gui.SetTransform(Matrix4x4.CreateScale(scale.X, scale.Y, 1.0f, new Vector3(pivot, 0.0f)), multiplyInCurrentTransform);
    }

    public static void SetRotation(this Gui gui, float angle, Vector2 pivot, bool multiplyInCurrentTransform = true)
    {
        pivot = PgMath.TransformPoint(pivot, gui.State.Transform.Transform);
        gui.SetTransform(Matrix4x4.CreateRotationZ(angle, new Vector3(pivot, 0.0f)), multiplyInCurrentTransform);
    }

    /// <summary>
    /// Rotation about X tilts out of the plane, so the matrix passes through ApplyPerspective, and
    /// the Y variant below does the same.
    /// </summary>
    public static void SetRotationX(this Gui gui, float angle, Vector2 pivot, bool multiplyInCurrentTransform = true)
    {
        pivot = PgMath.TransformPoint(pivot, gui.State.Transform.Transform);
        gui.SetTransform(ApplyPerspective(gui, Matrix4x4.CreateRotationX(angle, new Vector3(pivot, 0.0f))), multiplyInCurrentTransform);
    }

    public static void SetRotationY(this Gui gui, float angle, Vector2 pivot, bool multiplyInCurrentTransform = true)
    {
        pivot = PgMath.TransformPoint(pivot, gui.State.Transform.Transform);
        gui.SetTransform(ApplyPerspective(gui, Matrix4x4.CreateRotationY(angle, new Vector3(pivot, 0.0f))), multiplyInCurrentTransform);
    }

    /// <summary>
    /// A 2D translation skips ApplyPerspective; the Vector3 overload applies it because a Z offset
    /// changes the projected size.
    /// </summary>
    public static void SetTranslation(this Gui gui, Vector2 translation, bool multiplyInCurrentTransform = true)
        => gui.SetTransform(Matrix4x4.CreateTranslation(new Vector3(translation, 0.0f)), multiplyInCurrentTransform);

    public static void SetTranslation(this Gui gui, Vector3 translation, bool multiplyInCurrentTransform = true)
        => gui.SetTransform(ApplyPerspective(gui, Matrix4x4.CreateTranslation(translation)), multiplyInCurrentTransform);

    public static void SetTransform3D(this Gui gui, Matrix4x4 mtx, bool multiplyInCurrentTransform = true)
        => gui.SetTransform(ApplyPerspective(gui, mtx), multiplyInCurrentTransform);

    /// <summary>
    /// Writes the perspective fields directly with no equality check and without calling
    /// ApplyTransformToMeshAndClipRect; the values take effect in later ApplyPerspective calls. The
    /// vanishing point is mapped through the current transform matrix.
    /// </summary>
    public static void SetPerspective(this Gui gui, float distance, Vector2 vanishingPoint)
    {
        ref readonly var ui = ref gui.State.Transform;
        gui.State.Transform.PerspectiveDistance = distance;
        gui.State.Transform.PerspectiveOrigin = PgMath.TransformPoint(vanishingPoint, ui.Transform);
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.Transform;
    }

    /// <summary>
    /// A distance of zero or less returns mtx unchanged. Otherwise mtx is applied first, then
    /// points shift so the origin sits at zero, are projected, and shift back; e.g. origin (200,
    /// 100) shifts by (-200, -100) and back, so the vanishing point itself stays put.
    /// </summary>
    static Matrix4x4 ApplyPerspective(Gui gui, Matrix4x4 mtx)
    {
        ref readonly var ui = ref gui.State.Transform;
        if (ui.PerspectiveDistance <= 0.0f) return mtx;
        var origin = ui.PerspectiveOrigin;
        return mtx * Matrix4x4.CreateTranslation(-origin.X, -origin.Y, 0.0f) * PgMath.CreatePlanePerspective(ui.PerspectiveDistance) * Matrix4x4.CreateTranslation(origin.X, origin.Y, 0.0f);
    }

    /// <summary>
    /// Sets the mode and marks GuiMode dirty even when the value is unchanged; the three shortcuts
    /// below behave the same way.
    /// </summary>
    public static void SetGuiMode(this Gui gui, GuiMode mode)
    {
        gui.State.GuiMode = mode;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.GuiMode;
    }

    public static void SetGuiEnabled(this Gui gui)
    {
        gui.State.GuiMode = GuiMode.Enabled;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.GuiMode;
    }

    public static void SetGuiDisabled(this Gui gui)
    {
        gui.State.GuiMode = GuiMode.Disabled;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.GuiMode;
    }
    
    public static void SetGuiReadonly(this Gui gui)
    {
        gui.State.GuiMode = GuiMode.Readonly;
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.GuiMode;
    }

    /// <summary>
    /// Only stores the cursor; no dirty bit is set.
    /// </summary>
    public static void SetCursor(this Gui gui, PgCursor cursor)
    {
        gui.State.Cursor = cursor;
    }
}

/// <summary>
/// Sequential layout keeps the fields in declaration order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ClipArea
{
    public const int Size = 32;
    public PgRect ScreenClipRect;
    public SdShape ScreenClipShape;
    public Vector2 ScreenClipShapePosition;

    /// <summary>
    /// The shape is compared with its own StructuralEquals; the rect and position use ==.
    /// </summary>
    public bool StructuralEquals(ClipArea other) => ScreenClipRect == other.ScreenClipRect &&
                                                                 ScreenClipShapePosition == other.ScreenClipShapePosition &&
                                                                 ScreenClipShape.StructuralEquals(other.ScreenClipShape);

    /// <summary>
    /// Looks only at the rect, so a zero or negative width or height counts as fully clipped
    /// whatever the shape is.
    /// </summary>
    public bool IsCompletelyClipped() => ScreenClipRect.Width <= 0.0f || ScreenClipRect.Height <= 0.0f;
}

/// <summary>Accumulates pass-request bookkeeping. <see cref="TotalCount"/> counts every request, even
/// the ones dropped over budget.</summary>
public struct RequestPassLog
{
    /// <summary>Every pass request this frame, including the ones dropped because the frame's pass budget was already used up.</summary>
    public uint TotalCount;

    /// <summary>Records a pass request and panics - when <see cref="GuiConfig.PanicOnMaxPasses"/> is set - if the request
    /// lands over the frame's pass budget.</summary>
    public void Add(Gui gui, string reason)
    {
        // Counted before the budget check, so requests dropped over budget still show up in
        // TotalCount.
        TotalCount++;
        // Panics when this request would land on or past the budget; e.g. MaxPassesPerFrame 4 with
        // 3 completed passes gives 4 >= 4 and panics, while 2 completed gives 3 >= 4 and passes.
        if (gui.Config.PanicOnMaxPasses && gui.State.CompletedPassesThisFrame + 1 >= (uint)gui.Config.MaxPassesPerFrame)
        {
            PgDebug.Panic(
                $"RequestPass with no pass budget left - the frame already used its {gui.Config.MaxPassesPerFrame} passes (Config.MaxPassesPerFrame), so this request would be dropped. " +
                "Something requests a new pass every pass, commonly layout results (Rect reads) feeding back into layout inputs. " +
                $"{TotalCount} pass requests this frame; this request: \"{reason}\". " +
                "Set Config.PanicOnMaxPasses = false to serve the frame anyway instead of panicking.");
        }
    }

    /// <summary>
    /// Resets the count so the next frame starts at zero.
    /// </summary>
    public void Clear() => TotalCount = 0;
}

/// <summary>Frame and pass timing: total time since launch, and a per-frame delta.</summary>
public struct GuiTimeSystem
{
    /// <summary>
    /// Cleared by BeginFrame and set once a pass has taken RawDeltaTime, so only one pass per frame
    /// gets a non-zero DeltaTime.
    /// </summary>
    bool hasServedDeltaTimeThisFrame;
    /// <summary>Current timestamp in seconds since launch.</summary>
    public float Elapsed;

    /// <summary>Time elapsed since the last frame, served on the first pass of a frame and zero on later passes.</summary>
    public float DeltaTime;

    /// <summary>Raw time elapsed since last frame.</summary>
    public float RawDeltaTime;

    /// <summary>
    /// Registers OnBeginPass through a function pointer; without this call DeltaTime is never
    /// updated.
    /// </summary>
    public unsafe void Init(Gui gui)
    {
        gui.InternalData.Events.BeginPass.Add(&OnBeginPass);
    }

    /// <summary>
    /// Only stores the raw delta and advances Elapsed; DeltaTime is assigned later by OnBeginPass.
    /// </summary>
    public void BeginFrame(double dt)
    {
        RawDeltaTime = (float)dt;
        Elapsed += RawDeltaTime;
        hasServedDeltaTimeThisFrame = false;
    }

    /// <summary>
    /// Once CompletedPassCount is above zero, the first pass after BeginFrame gets RawDeltaTime and
    /// every other pass gets zero; e.g. dt 0.016 over three passes gives 0.016, 0, 0. While
    /// CompletedPassCount is zero the pass gets zero as well.
    /// </summary>
    internal static void OnBeginPass(Gui gui)
    {
        if (gui.State.CompletedPassCount > 0 && !gui.Time.hasServedDeltaTimeThisFrame)
        {
            gui.Time.DeltaTime = gui.Time.RawDeltaTime;
            gui.Time.hasServedDeltaTimeThisFrame = true;
        }
        else
        {
            gui.Time.DeltaTime = 0.0f;
        }
    }
}
