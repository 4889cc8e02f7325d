/*
 * A single fixed-layout record that carries every kind of input event. Type at offset 0 says which
 * kind it is, and all payload fields overlap at offset 8, so only the payload that matches Type is
 * meaningful. Writing one payload overwrites the bytes of the others. The static factories set
 * Type together with the matching payload, which is the intended way to build events. Consumers
 * should switch on Type before reading any payload field.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

[StructLayout(LayoutKind.Explicit)]
public struct InputEvent
{
    /// <summary>
    /// Marked required, so every object initializer must set it; all the factories below do.
    /// </summary>
    [FieldOffset(0)] public required InputEventType Type;
    /// <summary>
    /// This field and all the fields below share the same bytes. Key, Button, Scroll, Position and
    /// the joystick records are alternative readings of one memory region.
    /// </summary>
    [FieldOffset(8)] public Key Key;
    [FieldOffset(8)] public MouseButtons Button;
    [FieldOffset(8)] public Vector2 Scroll;
    /// <summary>
    /// Overlays Scroll exactly, so the meaning of the two floats depends only on Type.
    /// </summary>
    [FieldOffset(8)] public Vector2 Position;
    [FieldOffset(8)] public TextInputEvent TextInput;
    [FieldOffset(8)] public JoystickButtonEvent JoystickButton;
    [FieldOffset(8)] public JoystickAxisEvent JoystickAxis;
    [FieldOffset(8)] public JoystickHatEvent JoystickHat;
    [FieldOffset(8)] public JoystickTouchpadEvent JoystickTouchpad;
    [FieldOffset(8)] public JoystickClearedEvent JoystickCleared;

    public static InputEvent CreateKeyDown(Key key)
    {
        return new InputEvent { Type = InputEventType.KeyDown, Key = key };
    }

    public static InputEvent CreateKeyUp(Key key)
    {
        return new InputEvent { Type = InputEventType.KeyUp, Key = key };
    }

    public static InputEvent CreateMouseButtonDown(MouseButtons button)
    {
        return new InputEvent { Type = InputEventType.MouseButtonDown, Button = button };
    }

    public static InputEvent CreateMouseButtonUp(MouseButtons button)
    {
        return new InputEvent { Type = InputEventType.MouseButtonUp, Button = button };
    }

    public static InputEvent CreateMouseScroll(Vector2 scroll)
    {
        return new InputEvent { Type = InputEventType.MouseScroll, Scroll = scroll };
    }

    public static InputEvent CreateSetCursorPosition(Vector2 position)
    {
        return new InputEvent { Type = InputEventType.SetCursorPosition, Position = position };
    }

    public static InputEvent CreateTextInput(StringView stringView)
    {
        // Stores the StringView as it is.
        return new InputEvent { Type = InputEventType.TextInput, TextInput = new TextInputEvent { String = stringView } };
    }

    public static InputEvent CreateJoystickButtonDown(JoystickId id, byte button)
    {
        return new InputEvent
        {
            Type = InputEventType.JoystickButtonDown,
            JoystickButton = new JoystickButtonEvent
            {
                JoystickId = id,
                Button = button,
                IsDown = true,
            },
        };
    }

    public static InputEvent CreateJoystickButtonUp(JoystickId id, byte button)
    {
        return new InputEvent
        {
            Type = InputEventType.JoystickButtonUp,
            JoystickButton = new JoystickButtonEvent
            {
                JoystickId = id,
                Button = button,
                IsDown = false,
            },
        };
    }

    public static InputEvent CreateJoystickHatMotion(JoystickId id, byte hat, JoystickHat value)
    {
        return new InputEvent
        {
            Type = InputEventType.JoystickHat,
            JoystickHat = new JoystickHatEvent
            {
                JoystickId = id,
                Hat = hat,
                Value = value,
            },
        };
    }

    public static InputEvent CreateJoystickAxisMotion(JoystickId id, byte axis, float value)
    {
        return new InputEvent
        {
            Type = InputEventType.JoystickAxis,
            JoystickAxis = new JoystickAxisEvent
            {
                JoystickId = id,
                Axis = axis,
                Value = value,
            },
        };
    }

    public static InputEvent CreateJoystickTouchpad(
        JoystickId joystickId,
        byte touchpad,
        byte finger,
        JoystickTouchpadInputType inputType,
        float x,
        float y,
        float pressure)
    {
        return new InputEvent
        {
            Type = InputEventType.JoystickTouchpad,
            JoystickTouchpad = new JoystickTouchpadEvent
            {
                JoystickId = joystickId,
                Touchpad = touchpad,
                Finger = finger,
                InputType = inputType,
                Position = new Vector2(x, y),
                Pressure = pressure,
            },
        };
    }

    public static InputEvent CreateJoystickInputCleared(JoystickId id)
    {
        // Carries only the joystick id and no input values.
        return new InputEvent
        {
            Type = InputEventType.JoystickInputCleared,
            JoystickCleared = new JoystickClearedEvent
            {
                JoystickId = id,
            },
        };
    }


    /// <summary>
    /// None is the zero value, so a default InputEvent reports None.
    /// </summary>
    public enum InputEventType
    {
        None,
        KeyDown,
        KeyUp,
        TextInput,
        MouseButtonDown,
        MouseButtonUp,
        MouseScroll,
        SetCursorPosition,
        JoystickButtonDown,
        JoystickButtonUp,
        JoystickHat,
        JoystickAxis,
        JoystickTouchpad,
        JoystickInputCleared,
    }
}
