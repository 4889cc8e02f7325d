/*
 * Double-buffers touch points: the platform queues touches into a back list, and each frame
 * ProcessQueuedInputAndAdvanceFrame swaps it with the front list that is read. Touches stay in the
 * front list until that swap, so a frame with nothing queued swaps in an empty list.
 */
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct TouchSurface {
    public ArenaList<Touch> Touches;
    public TouchSurfaceInputQueue InputQueue;

    public void Init(Gui gui) {
        var ctx = gui.InternalData.AllocationContext;
        Touches = ArenaList<Touch>.Create(ctx, 10);
        InputQueue.QueuedTouches = ArenaList<Touch>.Create(ctx, 10);
    }

    public void Dispose() {
        Touches.Dispose();
        InputQueue.QueuedTouches.Dispose();
    }

    /// <summary>
    /// Called at the start of each new frame.
    /// No-op: front-buffer touches are valid until <see cref="ProcessQueuedInputAndAdvanceFrame"/> is called.
    /// </summary>
    public void AdvanceFrame() { }

    /// <summary>
    /// Promote queued touches to the front buffer, resetting the back buffer,
    /// and return whether any changes occurred.
    /// </summary>
    public bool ProcessQueuedInputAndAdvanceFrame() {
        var hasChanges = InputQueue.QueuedTouches.Count > 0;

        // Swap front and back buffers directly.
        var temp = Touches;
        // Swapping the lists avoids copying; the old front list becomes the back buffer and is
        // emptied.
        Touches = InputQueue.QueuedTouches;
        InputQueue.QueuedTouches = temp;

        // Reset back buffer for next frame.
        InputQueue.QueuedTouches.Count = 0;

        return hasChanges;
    }

    public partial struct TouchSurfaceInputQueue {
        public ArenaList<Touch> QueuedTouches;

        /// <summary>
        /// Queue a touch event (linear scan per-frame deduplication by touch ID).
        /// </summary>
        public unsafe void QueueTouch(in Touch touch) {
            // Deduplicate by finger id: overwrite an existing entry for the same finger.
            for (int i = 0; i < QueuedTouches.Count; i++) {
                // A second touch with the same Id replaces the first in place, so each finger
                // appears at most once per frame.
                if (QueuedTouches[i].Id == touch.Id) {
                    QueuedTouches[i] = touch;
                    return;
                }
            }
            QueuedTouches.Add(touch);
        }
    }
}
