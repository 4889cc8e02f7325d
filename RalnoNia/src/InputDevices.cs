/*
 * Groups the keyboard, text, mouse, touch and joystick devices behind one set of lifecycle calls
 * and routes incoming platform events into each device's queue. Events are only queued here;
 * ProcessQueuedInputAndAdvanceFrame later promotes each queue to the state that is read during the
 * frame. Init must run before any events are scheduled, because the routing reaches the queues
 * through the Gui stored there.
 */
using RalnoNia.Debugging;

namespace RalnoNia;

public partial struct InputDevices {
    public void Init(Gui gui) {
        // Gui is stored first because ScheduleInputEventForNextFrame reaches every queue through
        // it.
        Gui = gui;
        Keyboard.Init();
        TextInput.Init(gui);
        Mouse.Init();
        Touch.Init(gui);
        Joysticks.Init(gui);
    }

    public void Dispose() {
        Keyboard.Dispose();
        TextInput.Dispose();
        Mouse.Dispose();
        Touch.Dispose();
        Joysticks.Dispose();
    }

    public void AdvanceFrame() {
        Keyboard.AdvanceFrame();
        TextInput.AdvanceFrame();
        Mouse.AdvanceFrame();
        Touch.AdvanceFrame();
        Joysticks.AdvanceFrame();
    }

    /// <summary>
    /// Drain all device queues into front-buffer state, advancing all devices by one frame.
    /// </summary>
    /// <param name="hasChanges">True if any device processed queued input this frame.</param>
    public void ProcessQueuedInputAndAdvanceFrame(out bool hasChanges) {
        hasChanges = false;

        // The non-short-circuiting |= makes every device process its queue, even after an earlier
        // device reported changes.
        hasChanges |= Keyboard.ProcessQueuedInputAndAdvanceFrame();

        hasChanges |= TextInput.ProcessQueuedInputAndAdvanceFrame();

        hasChanges |= Mouse.ProcessQueuedInputAndAdvanceFrame();

        hasChanges |= Touch.ProcessQueuedInputAndAdvanceFrame();

        hasChanges |= Joysticks.ProcessQueuedInputAndAdvanceFrame();
    }

    /// <summary>
    /// Each event changes only a queue; nothing reaches front-buffer state until the next
    /// ProcessQueuedInputAndAdvanceFrame.
    /// </summary>
    public void ScheduleInputEventForNextFrame(InputEvent e) {
        switch (e.Type) {
            case InputEvent.InputEventType.KeyDown:
                Gui.Input.Devices.Keyboard.InputQueue.QueueKeyDown(e.Key);
                break;
            case InputEvent.InputEventType.KeyUp:
                Gui.Input.Devices.Keyboard.InputQueue.QueueKeyUp(e.Key);
                break;
            case InputEvent.InputEventType.MouseButtonDown:
                // Button presses are OR'd into a mask, so several buttons, or a press and a
                // release kept in separate masks, can queue within one frame.
                Gui.Input.Devices.Mouse.InputQueue.QueuedButtonsDown |= e.Button;
                break;
            case InputEvent.InputEventType.MouseButtonUp:
                Gui.Input.Devices.Mouse.InputQueue.QueuedButtonsUp |= e.Button;
                break;
            case InputEvent.InputEventType.SetCursorPosition:
                // Only the last cursor position queued before processing is kept.
                Gui.Input.Devices.Mouse.InputQueue.QueuedPosition = e.Position;
                break;
            case InputEvent.InputEventType.MouseScroll:
                // Scroll deltas add up, so two events of (0, 1) queue (0, 2).
                Gui.Input.Devices.Mouse.InputQueue.QueuedScroll += e.Scroll;
                break;
            case InputEvent.InputEventType.TextInput:
                // The text is copied into the device's own byte buffer.
                Gui.Input.Devices.TextInput.CopyAndQueueStringView(e.TextInput.String);
                break;
            case InputEvent.InputEventType.JoystickAxis:
                Gui.Input.Devices.Joysticks.InputQueue.QueueAxis(
                    e.JoystickAxis.JoystickId, e.JoystickAxis.Axis, e.JoystickAxis.Value);
                break;
            case InputEvent.InputEventType.JoystickButtonDown:
            // Down and up share one call, and IsDown tells them apart.
            case InputEvent.InputEventType.JoystickButtonUp:
                Gui.Input.Devices.Joysticks.InputQueue.QueueButton(
                    e.JoystickButton.JoystickId, e.JoystickButton.Button, e.JoystickButton.IsDown);
                break;
            case InputEvent.InputEventType.JoystickHat:
                Gui.Input.Devices.Joysticks.InputQueue.QueueHat(
                    e.JoystickHat.JoystickId, e.JoystickHat.Hat, e.JoystickHat.Value);
                break;
            case InputEvent.InputEventType.JoystickTouchpad:
                Gui.Input.Devices.Joysticks.InputQueue.QueueTouchpad(
                    e.JoystickTouchpad.JoystickId, e.JoystickTouchpad.Touchpad,
                    e.JoystickTouchpad.Finger, e.JoystickTouchpad.InputType,
                    e.JoystickTouchpad.Position, e.JoystickTouchpad.Pressure);
                break;
            case InputEvent.InputEventType.JoystickInputCleared:
                Gui.Input.Devices.Joysticks.InputQueue.QueueClear(e.JoystickCleared.JoystickId);
                break;
            default:
                // Unhandled event types are reported through PgDebug.
                PgDebug.NotImplemented("ScheduleInputEventForNextFrame");
                break;
        }
    }
}

public partial struct InputDevices
{
    public Gui Gui;
    public Keyboard Keyboard;
    public TextInputDevice TextInput;
    public Mouse Mouse;
    public TouchSurface Touch;
    public Joysticks Joysticks;
}
