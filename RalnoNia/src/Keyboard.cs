/*
 * Tracks physical keyboard key state for each frame. Keys arriving between frames can be queued as
 * down and up sets. AdvanceFrame clears this frame's key-down record and saves the held keys, so
 * next frame can compare held against last frame.
 */
namespace RalnoNia;

public struct Keyboard
{
    public KeyboardInputQueue InputQueue;
    public PhysicalKeyboardKeys PhysicalKeyDownsReceived;
    public PhysicalKeyboardKeys PhysicalKeysHeld;
    public PhysicalKeyboardKeys PhysicalKeysHeldLastFrame;

    public void Init()
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Copies held keys to the last-frame field and clears the key-downs received this frame,
    /// starting a new frame.
    /// </summary>
    public void AdvanceFrame()
    {
        PhysicalKeyDownsReceived = default;
        PhysicalKeysHeldLastFrame = PhysicalKeysHeld;
    }

    public bool OnKeyHold(Key key) => PhysicalKeysHeld.Contains(key);
    public bool OnKeyDown(Key key) => PhysicalKeysHeld.Contains(key) && !PhysicalKeysHeldLastFrame.Contains(key);
    public bool OnKeyUp(Key key) => PhysicalKeysHeldLastFrame.Contains(key) && !PhysicalKeysHeld.Contains(key);

    /// <summary>
    /// Also true in frames where the platform repeats the key-down of a held key.
    /// </summary>
    public bool OnKeyDownWithRepeat(Key key) => PhysicalKeyDownsReceived.Contains(key);

    /// <summary>
    /// Promotes the queued key-downs and key-ups to this frame's state. Downs are applied before
    /// ups, so a key pressed and released within one frame ends up not held. Returns true if
    /// anything was queued.
    /// </summary>
    public bool ProcessQueuedInputAndAdvanceFrame()
    {
        AdvanceFrame();
        if (!InputQueue.HasQueuedStuff)
            return false;

        PhysicalKeyDownsReceived = InputQueue.QueuedKeysDown;
        PhysicalKeysHeld = PhysicalKeysHeld.Union(InputQueue.QueuedKeysDown).Except(InputQueue.QueuedKeysUp);
        InputQueue = default;
        return true;
    }

    public struct KeyboardInputQueue
    {
        public PhysicalKeyboardKeys QueuedKeysDown;
        public PhysicalKeyboardKeys QueuedKeysUp;
        public bool HasQueuedStuff;

        public void QueueKeyDown(Key key)
        {
            QueuedKeysDown.Add(key);
            HasQueuedStuff = true;
        }

        public void QueueKeyUp(Key key)
        {
            QueuedKeysUp.Add(key);
            HasQueuedStuff = true;
        }
    }
}
