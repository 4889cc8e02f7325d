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

    public struct KeyboardInputQueue
    {
        public PhysicalKeyboardKeys QueuedKeysDown;
        public PhysicalKeyboardKeys QueuedKeysUp;
        public bool HasQueuedStuff;
    }
}
