// Stand-in facade, not SDL itself: SDL_Event (128 bytes) and the event views RalnoNia.SDL3 reads,
// in SDL's own layout, each view declared up to the last field read. Views that share their
// leading fields in SDL share one struct here.
extern alias SDL3CS;
using System.Runtime.InteropServices;
using SDL3CS::SDL;

namespace SDL3;

public static partial class SDL
{
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    public struct Event
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(0)] public WindowEvent Window;
        [FieldOffset(0)] public KeyboardEvent Key;
        [FieldOffset(0)] public TextInputEvent Text;
        [FieldOffset(0)] public MouseMotionEvent Motion;
        [FieldOffset(0)] public MouseButtonEvent Button;
        [FieldOffset(0)] public MouseWheelEvent Wheel;
        [FieldOffset(0)] public TouchFingerEvent TFinger;
        [FieldOffset(0)] public DropEvent Drop;
        [FieldOffset(0)] public PenEvent PProximity;
        [FieldOffset(0)] public PenEvent PTouch;
        [FieldOffset(0)] public PenEvent PMotion;
        [FieldOffset(0)] public PenEvent PButton;
        [FieldOffset(0)] public PenEvent PAxis;
        [FieldOffset(0)] public DeviceEvent JDevice;
        [FieldOffset(0)] public JoyButtonEvent JButton;
        [FieldOffset(0)] public JoyHatEvent JHat;
        [FieldOffset(0)] public AxisEvent JAxis;
        [FieldOffset(0)] public DeviceEvent GDevice;
        [FieldOffset(0)] public JoyButtonEvent GButton;
        [FieldOffset(0)] public AxisEvent GAxis;
        [FieldOffset(0)] public GamepadTouchpadEvent GTouchpad;
    }

    public struct WindowEvent { public uint Type, Reserved; public ulong Timestamp; public uint WindowID; public int Data1, Data2; }

    public struct KeyboardEvent
    {
        public uint Type, Reserved;
        public ulong Timestamp;
        public uint WindowID, Which;
        public int Scancode;
        public Keycode Key;
        public ushort Mod, Raw;
        public SDLBool Down, Repeat;
    }

    /// <summary>SDL_TextInputEvent; SDL_TextEditingEvent and SDL_TextEditingCandidatesEvent start alike.</summary>
    public struct TextInputEvent { public uint Type, Reserved; public ulong Timestamp; public uint WindowID; public nint Text; }

    public struct MouseMotionEvent { public uint Type, Reserved; public ulong Timestamp; public uint WindowID, Which, State; public float X, Y, XRel, YRel; }

    public struct MouseButtonEvent
    {
        public uint Type, Reserved;
        public ulong Timestamp;
        public uint WindowID, Which;
        public byte Button;
        public SDLBool Down;
        public byte Clicks, Padding;
        public float X, Y;
    }

    /// <summary>
    /// This stops at Y, but SDL's SDL_MouseWheelEvent goes on with the scroll direction and the
    /// pointer's position, so this struct is shorter than SDL's. Read through Event, which holds
    /// all 128 bytes, its fields still sit at SDL's offsets.
    /// </summary>
    public struct MouseWheelEvent { public uint Type, Reserved; public ulong Timestamp; public uint WindowID, Which; public float X, Y; }

    public struct TouchFingerEvent
    {
        public uint Type, Reserved;
        public ulong Timestamp;
        public ulong TouchID, FingerID;
        public float X, Y, DX, DY, Pressure;
        public uint WindowID;
    }

    public struct DropEvent { public uint Type, Reserved; public ulong Timestamp; public uint WindowID; public float X, Y; public nint Source, Data; }

    /// <summary>The leading fields of SDL's five pen events.</summary>
    public struct PenEvent { public uint Type, Reserved; public ulong Timestamp; public uint WindowID, Which; }

    /// <summary>SDL_JoyDeviceEvent and SDL_GamepadDeviceEvent.</summary>
    public struct DeviceEvent { public uint Type, Reserved; public ulong Timestamp; public uint Which; }

    /// <summary>SDL_JoyButtonEvent and SDL_GamepadButtonEvent.</summary>
    public struct JoyButtonEvent { public uint Type, Reserved; public ulong Timestamp; public uint Which; public byte Button; public SDLBool Down; }

    /// <summary>
    /// SDL's SDL_JoyHatEvent ends with two padding bytes after Value, which this stub leaves out.
    /// </summary>
    public struct JoyHatEvent { public uint Type, Reserved; public ulong Timestamp; public uint Which; public byte Hat, Value; }

    /// <summary>SDL_JoyAxisEvent and SDL_GamepadAxisEvent.</summary>
    public struct AxisEvent
    {
        public uint Type, Reserved;
        public ulong Timestamp;
        public uint Which;
        public byte Axis, Padding1, Padding2, Padding3;
        public short Value;
        public ushort Padding4;
    }

    public struct GamepadTouchpadEvent { public uint Type, Reserved; public ulong Timestamp; public uint Which; public int Touchpad, Finger; public float X, Y, Pressure; }

    public struct Rect { public int X, Y, W, H; }

    public struct DisplayMode
    {
        public uint DisplayID, Format;
        public int W, H;
        public float PixelDensity, RefreshRate;
        public int RefreshRateNumerator, RefreshRateDenominator;
        public nint Internal;
    }

    public struct Surface
    {
        public uint Flags, Format;
        public int Width, Height, Pitch;
        public nint Pixels;
        public int Refcount;
        public nint Reserved;
    }

    public unsafe struct GUID { public fixed byte Data[16]; }
}
