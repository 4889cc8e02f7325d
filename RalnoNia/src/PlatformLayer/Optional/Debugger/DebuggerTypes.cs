/*
 * Plain data types for the optional debugger: argument structs for its popups, menus, icons and
 * timing rows, enums for tabs, buffer views, overlays and change kinds, and per-frame plans and
 * overrides for a selected GUI. Members marked required must be set in every object initializer,
 * while the others default to zero, false or null.
 */
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public struct ContextMenuEnterArgs
{
    public required Size Width;
    public required Size Height;
    public float MaxHeight;
}

public struct ContextMenuItemArgs
{
    public required string Label;
    public PgFont IconFont;
    public bool Disabled;
    public DebuggerIcon? Icon;
}

public struct DebuggerControls
{
    public bool BypassFrameRateLimit;
    public DebuggerPauseRequest PauseRequest;
    public DebuggerStepRequest StepRequest;
}

/// <summary>
/// Each member has an explicit number, so reordering the names does not change the values that are
/// stored or passed.
/// </summary>
public enum DebuggerIcon
{
    Gear = 0xF013,
    List = 0xF03A,
    Font = 0xF031,
    Keyboard = 0xF11C,
    Mouse = 0xF8CC,
    HandPointer = 0xF25A,
    ArrowsUpDown = 0xF338,
    Shapes = 0xF61F,
    Palette = 0xF53F,
    ChartArea = 0xF1FE,
    Cursor = 0xF245,
    Database = 0xF1C0,
}

public struct DebuggerIconDrawArgs
{
    public required PgFont IconFont;
    public required Vector2 Position;
    public required DebuggerIcon Icon;
    public float Size;
}

public enum DebuggerPauseRequest
{
    None,
    PauseSelected,
}

public struct DebuggerPopupEnterArgs
{
    public required string Id;
    public required Size Width;
    public required Size Height;
    public float Padding;
    public float MaxHeight;
}

public struct DebuggerResources
{
    public required PgFont IconFont;
    public required PgFont BoldFont;
}

public enum DebuggerStepRequest
{
    None,
    Selected,
    AllPaused,
}

public struct DebuggerTimingRowArgs
{
    public required string Label;
    public required string Value;
    public required string Percent;
    public required PgColor Color;
    public required bool Enabled;
    public bool Highlighted;
    public string Note;
}

public enum FrameBufferView
{
    DrawCommands,
    Vertices,
    Indices,
    Shapes,
    Effects,
    Glyphs,
    RenderEffects,
    Textures,
    Transforms,
    ClipAreas,
    BlendColors,
    Snapshots,
    RenderTargets,
}

/// <summary>
/// Backed by a byte, so each value takes one byte wherever it is stored in a struct or an array.
/// </summary>
public enum FrameChangeKind : byte
{
    Unknown,
    Unchanged,
    Added,
    Removed,
    ResourcesChanged,
    EffectsChanged,
    PrimitivesChanged,
}

/// <summary>
/// AllKinds combines the five kind bits 8 to 12, for a value of 0x1F00, and includes none of the
/// lower display bits such as Outlines or Pick.
/// </summary>
[Flags]
public enum FrameOverlayFlags
{
    None = 0,
    Outlines = 1 << 0,
    Dirty = 1 << 1,
    Clips = 1 << 3,
    Labels = 1 << 4,
    Pick = 1 << 5,
    Geometry = 1 << 8,
    Shapes = 1 << 9,
    Text = 1 << 10,
    Effects = 1 << 11,
    RenderTargets = 1 << 12,
    AllKinds = Geometry | Shapes | Text | Effects | RenderTargets,
}

/// <summary>
/// Stores a bar's current Begin, End and Depth alongside matching Target values and an Opacity,
/// with HasTarget as a separate flag next to the three Target fields.
/// </summary>
public struct GuiProfilerFlameChartBar
{
    public PgSamplerSampleBar Sample;
    public float Begin;
    public float End;
    public float Depth;
    public float TargetBegin;
    public float TargetEnd;
    public float TargetDepth;
    public float Opacity;
    public bool HasTarget;
}

public enum PgDebuggerBuiltInTab
{
    None,
    Profiler,
    Layout,
    FrameOutput,
    Input,
    Interactables,
    Text,
    Pass,
    DataScopes,
    Issues,
    Memory,
    Resources,
    State,
    Config,
}

/// <summary>
/// Pairs the selected GUI's target rect and delta time with their own HasSelectedTarget override
/// flags, and carries the paused GUIs as a View of ids.
/// </summary>
public struct PgDebuggerFramePlan
{
    public PgRect SelectedTargetRect;
    public GuiId SelectedGuiId;
    public View<GuiId> PausedGuiIds;
    public bool StepSelectedGui;
    public bool StepAllPausedGuis;
    public double SelectedTargetDeltaTime;
    public bool HasSelectedTargetRectOverride;
    public bool HasSelectedTargetDeltaTimeOverride;
}

/// <summary>
/// Bit flags, so both requests can be set at once; None is zero.
/// </summary>
[Flags]
public enum PgDebuggerFrameRequests
{
    None = 0,
    RequestImmediateFrame = 1 << 0,
    BypassFrameLimit = 1 << 1,
}

public struct PgDebuggerGuiFrameOverrides
{
    public PgRect Rect;
    public double DeltaTime;
    public bool HasRectOverride;
    public bool HasDeltaTimeOverride;
}

public enum ResourceType
{
    Invalid,
    Font,
    Texture,
}
