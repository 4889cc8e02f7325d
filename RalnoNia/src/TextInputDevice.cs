/*
 * Collects text typed between frames into one byte buffer and exposes it as InputString for a
 * single frame. Text queued by CopyAndQueueStringView accumulates until
 * ProcessQueuedInputAndAdvanceFrame promotes it, and the next queued text then restarts the
 * buffer.
 */
using RalnoNia.Memory;

namespace RalnoNia;

/// <summary>
/// Tracks the UTF-8 text typed by the user this frame.
/// </summary>
public partial struct TextInputDevice {
    public void Init(Gui gui) {
        var ctx = gui.InternalData.AllocationContext;
        InputBytes = ArenaList<byte>.Create(ctx, 64);
    }

    public void Dispose() {
        InputBytes.Dispose();
    }

    /// <summary>
    /// Called at the start of each new frame.
    /// Discards the text that was promoted to the front buffer.
    /// </summary>
    public void AdvanceFrame() {
        InputString = default;
    }

    /// <summary>
    /// Promote queued text input to the front buffer.
    /// Returns true if text was queued.
    /// The byte buffer is NOT copied — <see cref="InputString"/> aliases the queue's backing
    /// array directly.
    /// Front-buffer data is valid until the queue accumulates new input or is cleared.
    /// </summary>
    public bool ProcessQueuedInputAndAdvanceFrame() {
        // With nothing queued, the previous frame's text is cleared so that it is not seen twice.
        if (!HasPendingInput) {
            AdvanceFrame();
            return false;
        }

        HasPendingInput = false;
        InputString = new StringView(InputBytes.AsView(), PendingInputEncoding);
        return true;
    }

    /// <summary>
    /// Called by the platform backend to copy text into the current input queue.
    /// </summary>
    public void CopyAndQueueStringView(StringView text) {
        // The first text after a promotion empties the buffer, and later text in the same frame is
        // appended; the last encoding given applies to the whole buffer.
        if (!HasPendingInput) {
            InputBytes.Count = 0;
        }
        HasPendingInput = true;
        PendingInputEncoding = text.Encoding;
        InputBytes.AddRange(text.Bytes);
    }
}

public partial struct TextInputDevice {
    public ArenaList<byte> InputBytes;
    public StringView InputString;
    public bool HasPendingInput;
    public TextEncoding PendingInputEncoding;
}
