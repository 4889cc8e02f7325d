/*
 * One joystick input as queued and as held in the current state: which device, what kind of
 * input, a key (Comparable) that tells inputs of the same device and kind apart (the button,
 * axis or hat index; for touchpads the index with the finger in the high 32 bits), and the
 * payload that matches InputType. The payloads share their bytes.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

public partial struct Joysticks
{
    [StructLayout(LayoutKind.Explicit)]
    public struct DeviceInput
    {
        [FieldOffset(0)] public JoystickInputType InputType;
        [FieldOffset(8)] public JoystickId Id;
        [FieldOffset(24)] public ulong Comparable;
        [FieldOffset(32)] public ButtonInput Button;
        [FieldOffset(32)] public AxisInput Axis;
        [FieldOffset(32)] public HatInput Hat;
        [FieldOffset(32)] public TouchpadInput Touchpad;

        public struct ButtonInput
        {
            public uint Button;
            public bool IsDown;
        }

        public struct AxisInput
        {
            public uint Axis;
            public float Value;
        }

        public struct HatInput
        {
            public uint Hat;
            public JoystickHat Value;
        }

        public struct TouchpadInput
        {
            public uint Touchpad;
            public byte Finger;
            public JoystickTouchpadInputType InputType;
            public Vector2 Position;
            public float Pressure;
        }
    }
}
