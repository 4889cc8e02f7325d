/*
 * What the host hands the debugger each frame: the window's rect, the scratch arena, the guis it
 * may inspect and the samplers it may show; and what a debugger frame keeps between the host's
 * calls (the plan, the guis already processed).
 */
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public struct PgDebuggerGuiTarget
{
    public Gui Gui;
    public TagId Name;
}

public struct PgDebuggerTargetView
{
    public Gui Gui;
    public GuiId GuiId;
    public TagId Name;
    public int Index;
    public bool HasGui;
}

public struct PgDebuggerFrameArgs
{
    public PgRect Rect;
    public ScratchArena Scratch;
    public View<PgDebuggerGuiTarget> TargetGuis;
    public View<PgSampler> Samplers;
    public PgSampler WindowPresentationSampler;
    public bool IsWindowIdle;
    public float WindowIdleFramesPerSecond;
}

public struct ProcessDebuggerFrameArgs
{
    public Gui DebuggerGui;
    public FrameDataBuffer DebuggerFrameBuffer;
    public View<Resource> Resources;
}

public struct PgDebuggerDrawFrameArgs
{
    public Gui DebuggerGui;
    public ScratchArena Scratch;
    public FrameDataBuffer DebuggerFrameBuffer;
    public View<Resource> ResourcesToDebug;
    public View<PgDebuggerGuiTarget> TargetGuis;
    public View<PgSampler> Samplers;
    public PgSampler WindowPresentationSampler;
    public bool IsWindowIdle;
    public float WindowIdleFramesPerSecond;
}

public ref partial struct PgDebuggerFrame
{
    public PgDebugger Debugger;
    public PgDebuggerFramePlan FramePlan;
    public View<PgDebuggerGuiTarget> TargetGuis;
    public View<PgSampler> Samplers;
    public PgSampler WindowPresentationSampler;
    public bool IsWindowIdle;
    public float WindowIdleFramesPerSecond;
    public View<Gui> ProcessedGuis;
    public int ProcessedGuiCount;
    public ScratchArena Scratch;
    public bool IsProcessed;
}

public struct DebuggerCreateContext
{
    public AllocationContext Allocator;
    public DebuggerResources Resources;
    public int NextTableScopeId;

    public Table CreateTable() => Table.Create(Allocator, ref NextTableScopeId);
}
