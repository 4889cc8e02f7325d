/*
 * The Interactables tab's state and rows. The live report lists the interactables under the cursor
 * or with events this frame, in processing order; a capture freezes one frame's z-index tree with
 * every interactable's state, so it can be read after the moment has passed. A row's status says
 * what the interactable did with the pointer: took it, passed it on, ignored it, or was blocked.
 */
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public unsafe partial struct InteractableDebugger
{
    const float RowHeight = 22f;
    const float HeaderHeight = 22f;
    const float BadgeWidth = 70f;
    const float CauseWidth = 90f;
    const float TreeMinWidth = 360f;
    const float DetailsMinWidth = 240f;
    const float DetailsMaxWidth = 640f;
    const float DefaultDetailW = 320f;

    public AllocationContext Allocator;
    public Gui InspectedGui;
    public CaptureBuffer Capture;
    public Table RowTable;
    public Interactions WatchingMask;
    public IntPtr SelectedPtr;
    public int SelectedFrozenIndex;
    public float DetailWidth;

    public partial struct CaptureBuffer
    {
        public bool IsFrozen;
        public int FrameCount;
        public Interactions TriggerEvents;
        public Vector2 CursorPos;
        public ArenaList<CapturedRow> Rows;
        public int BlockerRowIndex;
        public int BlockerProcessingIndex;
        public IntPtr LiveBlockerPtr;
        /// <summary>Per interactable (by address), whether it gets mouse-over on the next frame.</summary>
        public ArenaDictionary<long, bool> LiveMouseOverSim;
    }
}

public enum RowStatus
{
    Normal,
    Active,
    PassThru,
    Ignored,
    Blocked,
}

public enum InteractableTableRowKind
{
    Live,
    FrozenHeader,
    FrozenData,
}

/// <summary>One row of a capture: a z-index node's header, or one of its interactables as it was.</summary>
public struct CapturedRow
{
    public bool IsNodeHeader;
    public int ZNodeDepth;
    public int ZValue;
    public PgRect Rect;
    public PgRect ScreenRect;
    public Interactions PresentFlags;
    public PropagationSettings PropSettings;
    public bool MouseOver;
    public bool IsDragging;
    public bool HasFocus;
    public FocusReason FocusReason;
    public GuiMode Mode;
    public Interactions AllowedEvents;
    public int ProcessingIndex;
    public bool IsBlocker;
    public RowStatus Status;
    public IntPtr OriginalPtr;
}

public unsafe struct InteractableTableRow
{
    public InteractableTableRowKind Kind;
    public InteractableData* LivePtr;
    public int FrozenIndex;
    public CapturedRow FrozenRow;
    public PgRect ScreenRect;
    public int ZValue;
    public RowStatus Status;
    public bool IsBlocker;
    public int ProcessingIndex;
    public int BlockerIndex;
    public bool MouseOver;
    public bool HasFocus;
    public Interactions PresentFlags;
    public int HeaderDepth;
    public bool IsDim;
}

public unsafe struct InteractableTableDrawContext
{
    public InteractableDebugger* Debugger;
    public View<InteractableTableRow> Rows;
}
