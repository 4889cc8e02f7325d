// Stand-in facade, not SDL itself: the SDL enums RalnoNia.SDL3 names, with SDL's values and
// underlying types, holding only the members its code uses.
namespace SDL3;

public static partial class SDL
{
    [Flags] public enum InitFlags : uint { Video = 0x20 }

    [Flags]
    public enum WindowFlags : ulong
    {
        Occluded = 0x4, Hidden = 0x8, Resizable = 0x20, Minimized = 0x40,
        HighPixelDensity = 0x2000, Vulkan = 0x10000000, Metal = 0x20000000,
    }

    public enum EventType : uint
    {
        Quit = 0x100,
        WindowExposed = 0x204, WindowCloseRequested = 0x210,
        WindowFirst = 0x202, WindowLast = 0x21B,
        KeyDown = 0x300, KeyUp = 0x301, TextEditing = 0x302, TextInput = 0x303, TextEditingCandidates = 0x307,
        MouseMotion = 0x400, MouseButtonDown = 0x401, MouseButtonUp = 0x402, MouseWheel = 0x403,
        JoystickAxisMotion = 0x600, JoystickHatMotion = 0x602, JoystickButtonDown = 0x603, JoystickButtonUp = 0x604,
        JoystickAdded = 0x605, JoystickRemoved = 0x606,
        GamepadAxisMotion = 0x650, GamepadButtonDown = 0x651, GamepadButtonUp = 0x652, GamepadAdded = 0x653, GamepadRemoved = 0x654,
        GamepadTouchpadDown = 0x656, GamepadTouchpadMotion = 0x657, GamepadTouchpadUp = 0x658,
        FingerDown = 0x700, FingerUp = 0x701, FingerMotion = 0x702, FingerCanceled = 0x703,
        DropFile = 0x1000, DropText = 0x1001, DropBegin = 0x1002, DropComplete = 0x1003, DropPosition = 0x1004,
        PenProximityIn = 0x1300, PenProximityOut = 0x1301, PenDown = 0x1302, PenUp = 0x1303,
        PenButtonDown = 0x1304, PenButtonUp = 0x1305, PenMotion = 0x1306, PenAxis = 0x1307,
    }

    /// <summary>
    /// SDL declares SDL_Keycode as a Uint32 with SDLK_ constants, not as an enum, so keys not named
    /// here still arrive; in this stub they read as unnamed Keycode values.
    /// </summary>
    public enum Keycode : uint
    {
        Unknown = 0, Backspace = 0x08, Tab = 0x09, Return = 0x0D, Escape = 0x1B, Space = 0x20,
        Apostrophe = 0x27, Plus = 0x2B, Comma = 0x2C, Minus = 0x2D, Period = 0x2E, Slash = 0x2F,
        Alpha0 = 0x30, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 0x3B, Equals = 0x3D, LeftBracket = 0x5B, Backslash = 0x5C, RightBracket = 0x5D, Grave = 0x60,
        A = 0x61, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 0x7F,
        LMeta = 0x20000004, RMeta = 0x20000005,
        CapsLock = 0x40000039, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        PrintScreen = 0x40000046, ScrollLock, Pause, Insert, Home, PageUp,
        End = 0x4000004D, PageDown, Right, Left, Down, Up, NumLockClear,
        KPDivide, KPMultiply, KPMinus, KPPlus, KPEnter, KP1, KP2, KP3, KP4, KP5, KP6, KP7, KP8, KP9, KP0,
        Application = 0x40000065, KPEquals = 0x40000067,
        LCtrl = 0x400000E0, LShift, LAlt, RCtrl = 0x400000E4, RShift, RAlt,
        Sleep = 0x40000102, MediaFastForward = 0x40000109, MediaRewind = 0x4000010A, MediaPlayPause = 0x4000010F,
    }

    public enum SystemCursor
    {
        Default = 0, Text = 1, NWSEResize = 5, NESWResize = 6, EWResize = 7, NSResize = 8,
        Move = 9, NotAllowed = 10, Pointer = 11,
    }

    public enum SystemTheme { Light = 1 }

    [Flags] public enum GPUShaderFormat : uint { Spirv = 0x2, Dxil = 0x8, Msl = 0x10 }
    public enum GPUShaderStage { Vertex = 0, Fragment = 1 }
    public enum GPUTextureFormat { R8Unorm = 2, R8G8B8A8Unorm = 4, B8G8R8A8Unorm = 12, R32Float = 30, R32G32B32A32Float = 32 }
    public enum GPUTextureType { Texture2D = 0 }
    [Flags] public enum GPUTextureUsageFlags : uint { Sampler = 0x1, ColorTarget = 0x2 }
    public enum GPUSampleCount { Index1 = 0, Index2 = 1, Index4 = 2, Index8 = 3 }
    public enum GPUFilter { Nearest = 0, Linear = 1 }
    public enum GPUSamplerMipmapMode { Nearest = 0, Linear = 1 }
    public enum GPUSamplerAddressMode { Repeat = 0 }
    public enum GPUTransferBufferUsage { Upload = 0, Download = 1 }
    [Flags] public enum GPUBufferUsageFlags : uint { GraphicsStorageRead = 0x8 }
    public enum GPUPrimitiveType { TriangleList = 0 }
    public enum GPUFillMode { Fill = 0 }
    public enum GPUFrontFace { Clockwise = 1 }
    public enum GPUCullMode { None = 0 }
    [Flags] public enum GPUColorComponentFlags : byte { R = 0x1, G = 0x2, B = 0x4, A = 0x8 }
    public enum GPUBlendFactor { One = 2, SrcAlpha = 7, OneMinusSrcAlpha = 8 }
    public enum GPUBlendOp { Add = 1 }
    public enum GPUPresentMode { Immediate = 1 }
    public enum GPUSwapchainComposition { SDR = 0 }
    public enum GPULoadOp { Load = 0, Clear = 1 }
    public enum GPUStoreOp { Store = 0 }
}
