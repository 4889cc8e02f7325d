/*
 * The data behind interactables, focus navigation scopes and notification groups, and the pass
 * that serves interactions. An interactable is taken from its data scope's region in the order
 * gui code asks for it, so the same call in the next pass finds the same data and its state (hover,
 * hold, drag, focus) carries over. At the start of each pass ProcessInteractables walks the
 * interactables the last pass added to the z-index tree, top-most first, and turns the input of the
 * frame into their present flags, which gui code reads during the pass.
 */
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public struct InteractableState
{
    public bool MouseOver;
    public MouseButtons MouseHold;
    public bool IsDragging;
    public bool WasVisible;
}

public unsafe struct InteractableData
{
    public InteractableSystem* InteractableSystem;
    public TagId Id;
    public GuiMode Mode;
    public Interactions AllowedEvents;
    public Interactions RequestFlags;
    public Interactions PresentFlags;
    public Interactions ChildPresentFlags;
    public PropagationSettings PropagationSettings;
    public InteractableArgs Args;
    public InteractableState State;
    public FocusReason FocusReason;
    public FocusNavigationScope FocusNavigationScope;
    public InteractableData* NextFocusableElement;
    public InteractableData* PreviousFocusableElement;
    public InteractableData* Parent;
    public LayoutNodeData* LayoutNodePtr;
    public LayoutNodeData* ParentLayoutNodePtr;
    public PgRect Rect;
    public SdShapeData* Shape;
    public int StateIndex;
    public int NotificationGroupIndexPlusOne;
    public KeyInput* RequestKeyInputs;
    public KeyInput* ServeKeyInputs;
    public ZIndexNode* LastAddedToZIndexNodePointer;
    public long IndexOfLastZIndexNodeAddition;
}

public struct InteractableMessage
{
    public Interactions Triggers;
    public Interactable Element;
}

public struct InteractableNotifications
{
    public InteractableNotificationGroup Request;
    public ArenaList<InteractableMessage> Messages;
}

/// <summary>
/// A key that is down, held or released this frame, with the interactions that interactables
/// handling it have not yet eaten.
/// </summary>
public struct ActiveKeyInput
{
    public Key Key;
    public KeyInteractionType OriginalFlags;
    public KeyInteractionType CurrentFlags;
}

public unsafe struct FocusNavigationScopeData
{
    public InteractableSystem* System;
    public FocusNavigationScopeId Id;
    public ulong ActiveId;
    public ulong LastFrameIdUse;
    public Interactable Interactable;
    public Interactable FirstInteractable;
    public Interactable LastInteractable;
    public Interactable CurrentFocusedElement;
}

public unsafe partial struct InteractableSystem
{
    const int KEY_INTERACTIONS_CAPACITY = 64;
    static readonly Key[] AllKeys = Enum.GetValues<Key>();

    public Gui Gui;
    public RegionAllocator RegionAllocator;
    public ArenaList<InteractableNotificationGroup> RequestNotifications;
    public ArenaList<InteractableNotifications> ServeNotifications;
    public int CurrentNotificationGroupIndexPlusOne;
    public ArenaList<FocusNavigationScope> FocusNavigationScopes;
    public FocusNavigationScope RootFocusNavigationScope;
    public FocusNavigationScope ActiveFocusNavigationScope;
    public LinearChunkAllocator RequestKeyInteractionAllocator;
    public LinearChunkAllocator ServeKeyInteractionAllocator;
    public float DefaultMaxMultiClickInterval;

    int prevState;
    uint currentTransformIndex;
    uint currentClipRectIndex;
    bool loseFocusOnNextPointerUp;
    ArenaList<ActiveKeyInput> activeKeys;

    public partial struct InteractionContext
    {
        public Gui Gui;
        public GuiTransform CurrentTransform;
        public GuiClipArea CurrentClipRect;
        public PgRect Rect;
        public bool IsVisible;
        public bool VisibilityWasToggled;
        public bool MouseOverHasBeenUsed;
        public bool ScrollHasBeenUsed;
        public Interactions AllConsumedInteractionFlags;
        public ArenaList<ActiveKeyInput> AllActiveInputKeys;
        public InteractableData* CurrentFocusedElement;
        public InteractableData* RequestFocusedElement;
        public bool CurrentFocusedElementNeedsFocusRemoved;
        public bool CurrentFocusedElementWantsTextInput;
        public bool SomethingNewWasFocusedThisFrame;
    }

    /// <summary>
    /// Serves the input of the frame to the interactables of the last pass, top-most first.
    /// </summary>
    public void ProcessInteractables(Gui gui)
    {
        if (!activeKeys.IsAllocated)
            activeKeys = ArenaList<ActiveKeyInput>.Create(gui.InternalData.AllocationContext, 0);
        activeKeys.SetCount(0);
        ref var keyboard = ref gui.InternalData.InputSystem.Devices.Keyboard;
        foreach (var key in AllKeys)
        {
            var flags = KeyInteractionType.None;
            var down = keyboard.OnKeyDown(key);
            if (down) flags |= KeyInteractionType.Down;
            if (keyboard.OnKeyDownWithRepeat(key) && !down) flags |= KeyInteractionType.DownRepeated;
            if (keyboard.OnKeyHold(key)) flags |= KeyInteractionType.Hold;
            if (keyboard.OnKeyUp(key)) flags |= KeyInteractionType.Up;
            if (flags != KeyInteractionType.None)
                activeKeys.Add(new ActiveKeyInput { Key = key, OriginalFlags = flags, CurrentFlags = flags });
        }

        var context = new InteractionContext
        {
            Gui = gui,
            CurrentTransform = GuiTransform.Default(gui),
            CurrentClipRect = GuiClipArea.FromRect(gui.Rect, GuiTransform.Default(gui), default, true),
            AllActiveInputKeys = activeKeys,
        };
        prevState = -1;
        currentTransformIndex = uint.MaxValue;
        currentClipRectIndex = uint.MaxValue;

        // The focus chains are built again from the interactables of this walk.
        for (var i = 0; i < FocusNavigationScopes.Count; i++)
        {
            var scope = FocusNavigationScopes[i].DataPtr;
            scope->FirstInteractable = default;
            scope->LastInteractable = default;
            scope->CurrentFocusedElement = default;
        }

        var root = gui.InternalData.ZIndexNodeSystem.Root;
        ProcessChildInteractablesRecursively(root, ref context);
        HandleGlobalFocusClear(ref context);
        HandleFocus_EndOfPass(ref context);
        HandleTextInput(ref context);
        // The children's flags go up once the focus and text input flags of this pass are set too.
        BubbleUpChildEventFlagsRecursively(root, ref context);
    }

    public FocusNavigationScope GetFocusNavigationScope(FocusNavigationScopeId id)
    {
        for (var i = 0; i < FocusNavigationScopes.Count; i++)
        {
            var existing = FocusNavigationScopes[i];
            if (!existing.DataPtr->Id.Equals(id)) continue;
            existing.DataPtr->LastFrameIdUse = Gui.State.CompletedFrameCount;
            return existing;
        }

        var data = (FocusNavigationScopeData*)Gui.InternalData.AllocationContext.AllocZeroed(sizeof(FocusNavigationScopeData));
        data->System = (InteractableSystem*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref Gui.InternalData.InteractableSystem);
        data->Id = id;
        data->LastFrameIdUse = Gui.State.CompletedFrameCount;
        var scope = new FocusNavigationScope { DataPtr = data };
        FocusNavigationScopes.Add(scope);
        return scope;
    }

    static void SetDefaultData(Gui gui, byte* ptr, long bytes)
    {
        var system = (InteractableSystem*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref gui.InternalData.InteractableSystem);
        var count = bytes / sizeof(InteractableData);
        for (var e = (InteractableData*)ptr; count-- > 0; e++)
        {
            *e = default;
            e->InteractableSystem = system;
        }
    }

    static void VerifyIntegrity(Gui gui, byte* ptr, long bytes)
    {
        var system = (InteractableSystem*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref gui.InternalData.InteractableSystem);
        var count = bytes / sizeof(InteractableData);
        for (var e = (InteractableData*)ptr; count-- > 0; e++)
            PgDebug.RuntimeAssert(e->InteractableSystem == system || e->InteractableSystem == null,
                "An interactable points at another gui's interactable system.");
    }
}
