/*
 * The data of popups and scroll views, kept in the gui's storage so that it lives across frames,
 * and the fields of their handles, scopes and placement.
 */
using System.Numerics;

namespace RalnoNia;

public unsafe struct PopupData
{
    public TagId ScopeId;
    public bool IsOpenValue;
    public ulong OpenedFrame;
    public ulong LastEnteredFrame;
    public ulong LastActivatedFrame;
    public Vector2 OpenPointerPosition;
    public bool HasOpener;
    public Interactable Opener;
    public Interactable Self;
    public Vector2 DragOffset;
}

public unsafe partial struct Popup
{
    public static int NextScopeId;
    /// <summary>The colour a popup with <see cref="PopupBehavior.Backdrop"/> lays over what lies behind it.</summary>
    public static PgColor BackdropColor = new(0, 0, 0, 0.4f);
    public Gui Gui;
}

public partial struct PopupScope
{
    public Gui Gui;
    public LayoutNode Node;
    public Interactable Interactable;
    public DataAndStateScope DataAndStateScope;
    public EnteredLayoutNodeScope NodeScope;
}

public enum AnchorKind : byte
{
    Node,
    Rect,
    Pointer,
    Screen,
}

public partial struct PopupPlacement
{
    public AnchorKind Kind;
    public LayoutNode AnchorNode;
    public PgRect AnchorRect;
    public Vector2 AnchorPct;
    public Vector2 PivotPct;
    public Vector2 PixelOffset;
    public byte FlipMask;
    public bool HasConstraint;
    public PgRect ConstraintRect;
}

public unsafe struct ScrollViewData
{
    public ScrollViewData* Parent;
    public ScrollViewArgs Args;
    public LayoutNode ContainerNode;
    public ScrollViewStateFlags Flags;
    public ScrollSource LastScrollSource;
    public Vector2 TargetScrollPosition;
    public Vector2 CurrentScrollPosition;
}
