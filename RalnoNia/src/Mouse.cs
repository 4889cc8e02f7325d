/*
 * Tracks the mouse from frame to frame. Input arrives in InputQueue between frames, and
 * ProcessQueuedInputAndAdvanceFrame folds it into position, deltas and held buttons. The OnButton
 * queries then compare this frame's held buttons with last frame's to detect presses and releases.
 */
using System.Numerics;

namespace RalnoNia;

public struct Mouse
{
    public MouseInputQueue InputQueue;
    public Vector2 PreviousMousePosition;
    public Vector2 Position;
    public Vector2 PositionDelta;
    public Vector2 ScrollDelta;
    public MouseButtons HeldButtons;
    public MouseButtons HeldButtonsLastFrame;

    /// <summary>
    /// Uses Bits.BitAt(button) to get the mask and tests that flag.
    /// </summary>
    public bool OnButtonHold(int button)
    {
        return HeldButtons.HasFlag((MouseButtons)Bits.BitAt(button));
    }

    public bool OnButtonHold(MouseButtons button)
    {
        return HeldButtons.HasFlag(button);
    }

    /// <summary>
    /// True only in the frame a button held last frame is no longer held.
    /// </summary>
    public bool OnButtonUp(int button)
    {
        var mask = (MouseButtons)Bits.BitAt(button);
        return HeldButtonsLastFrame.HasFlag(mask) & !HeldButtons.HasFlag(mask);
    }

    public bool OnButtonUp(MouseButtons button)
    {
        return HeldButtonsLastFrame.HasFlag(button) & !HeldButtons.HasFlag(button);
    }

    /// <summary>
    /// True only in the frame a button not held last frame becomes held.
    /// </summary>
    public bool OnButtonDown(int button)
    {
        var mask = (MouseButtons)Bits.BitAt(button);
        return !HeldButtonsLastFrame.HasFlag(mask) & HeldButtons.HasFlag(mask);
    }

    public bool OnButtonDown(MouseButtons button)
    {
        return !HeldButtonsLastFrame.HasFlag(button) & HeldButtons.HasFlag(button);
    }

    public void Init()
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Starts a new frame without reading the queue: movement and scroll deltas go to zero and held
    /// buttons carry over unchanged.
    /// </summary>
    public void AdvanceFrame()
    {
        // Make sure to calculate queued input before calling this function
        PreviousMousePosition = Position;
        PositionDelta = default;
        ScrollDelta = default;
        HeldButtonsLastFrame = HeldButtons;
    }

    /// <summary>
    /// Returns true if something changed.
    /// </summary>
    public bool ProcessQueuedInputAndAdvanceFrame()
    {
        PreviousMousePosition = Position;
        // QueuedPosition is an absolute position and is not cleared, so with no new input the
        // position stays where it is.
        Position = InputQueue.QueuedPosition;
        PositionDelta = Position - PreviousMousePosition;
        ScrollDelta = InputQueue.QueuedScroll;
        
        HeldButtonsLastFrame = HeldButtons;
        // Applies queued downs before queued ups, so a button both pressed and released within one
        // frame ends up not held. For example, with Left held, queued down Right and queued up
        // Left, the held set becomes Right.
        HeldButtons |= InputQueue.QueuedButtonsDown;
        HeldButtons &= ~InputQueue.QueuedButtonsUp;

        InputQueue.QueuedScroll = default;
        InputQueue.QueuedButtonsDown = 0;
        InputQueue.QueuedButtonsUp = 0;

        // Reports a change if buttons changed, the pointer moved, or any scroll arrived.
        return HeldButtons != HeldButtonsLastFrame
            || Position != PreviousMousePosition
            || ScrollDelta != Vector2.Zero;
    }

    public struct MouseInputQueue
    {
        public Vector2 QueuedPosition;
        public Vector2 QueuedScroll;
        public MouseButtons QueuedButtonsDown;
        public MouseButtons QueuedButtonsUp;
    }
}
