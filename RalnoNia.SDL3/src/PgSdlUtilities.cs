/*
 * Stateless helpers for the SDL3 layer. They compare color target descriptions, map SDL keycodes
 * to the engine's Key values, and build a matrix from a pixel rectangle to clip space. They also
 * read a window's display refresh rate, display scale and scaled UI rectangle. The window queries
 * fall back to 60 Hz or a scale of 1 when SDL reports nothing usable, and GetUiRect builds on
 * GetWindowDisplayScale.
 */
using System.Numerics;
using SDL3;
using RalnoNia.Debugging;
using RalnoNia.PlatformLayer;

namespace RalnoNia.SDL3;

public static class PgSdlUtilities
{
    /// <summary>
    /// Only the format and these blend-state fields are compared, each with ==; any other field of
    /// the descriptions does not affect the result.
    /// </summary>
    public static bool GPUColorTargetDescriptionsAreEqual(in SDL.GPUColorTargetDescription a, in SDL.GPUColorTargetDescription b)
        => a.BlendState.SrcColorBlendFactor == b.BlendState.SrcColorBlendFactor
        && a.BlendState.DstColorBlendFactor == b.BlendState.DstColorBlendFactor
        && a.BlendState.ColorBlendOp == b.BlendState.ColorBlendOp
        && a.BlendState.SrcAlphaBlendFactor == b.BlendState.SrcAlphaBlendFactor
        && a.BlendState.DstAlphaBlendFactor == b.BlendState.DstAlphaBlendFactor
        && a.BlendState.AlphaBlendOp == b.BlendState.AlphaBlendOp
        && a.BlendState.ColorWriteMask == b.BlendState.ColorWriteMask
        && a.BlendState.EnableBlend == b.BlendState.EnableBlend
        && a.BlendState.EnableColorWriteMask == b.BlendState.EnableColorWriteMask
        && a.Format == b.Format;

    /// <summary>
    /// Keycodes not listed map to Key.Unknown. Both Plus and Equals map to Key.Plus, so the
    /// unshifted equals key reports Plus.
    /// </summary>
    public static Key ConvertSDLKeycodeToKey(SDL.Keycode sdlKeycode) => sdlKeycode switch
    {
        SDL.Keycode.Unknown => Key.Unknown,
        SDL.Keycode.Return => Key.Enter,
        SDL.Keycode.Escape => Key.Escape,
        SDL.Keycode.Backspace => Key.Backspace,
        SDL.Keycode.Tab => Key.Tab,
        SDL.Keycode.Space => Key.Space,
        SDL.Keycode.F1 => Key.F1,
        SDL.Keycode.F2 => Key.F2,
        SDL.Keycode.F3 => Key.F3,
        SDL.Keycode.F4 => Key.F4,
        SDL.Keycode.F5 => Key.F5,
        SDL.Keycode.F6 => Key.F6,
        SDL.Keycode.F7 => Key.F7,
        SDL.Keycode.F8 => Key.F8,
        SDL.Keycode.F9 => Key.F9,
        SDL.Keycode.F10 => Key.F10,
        SDL.Keycode.F11 => Key.F11,
        SDL.Keycode.F12 => Key.F12,
        SDL.Keycode.PrintScreen => Key.PrintScreen,
        SDL.Keycode.ScrollLock => Key.ScrollLock,
        SDL.Keycode.Pause => Key.Pause,
        SDL.Keycode.Insert => Key.Insert,
        SDL.Keycode.Delete => Key.Delete,
        SDL.Keycode.Home => Key.Home,
        SDL.Keycode.End => Key.End,
        SDL.Keycode.PageUp => Key.PageUp,
        SDL.Keycode.PageDown => Key.PageDown,
        SDL.Keycode.Right => Key.ArrowRight,
        SDL.Keycode.Left => Key.ArrowLeft,
        SDL.Keycode.Down => Key.ArrowDown,
        SDL.Keycode.Up => Key.ArrowUp,
        SDL.Keycode.NumLockClear => Key.NumLock,
        SDL.Keycode.KPDivide => Key.KeypadDivide,
        SDL.Keycode.KPMultiply => Key.KeypadMultiply,
        SDL.Keycode.KPMinus => Key.KeypadSubtract,
        SDL.Keycode.KPPlus => Key.KeypadAdd,
        SDL.Keycode.KPEnter => Key.KeypadEnter,
        SDL.Keycode.KP1 => Key.Keypad1,
        SDL.Keycode.KP2 => Key.Keypad2,
        SDL.Keycode.KP3 => Key.Keypad3,
        SDL.Keycode.KP4 => Key.Keypad4,
        SDL.Keycode.KP5 => Key.Keypad5,
        SDL.Keycode.KP6 => Key.Keypad6,
        SDL.Keycode.KP7 => Key.Keypad7,
        SDL.Keycode.KP8 => Key.Keypad8,
        SDL.Keycode.KP9 => Key.Keypad9,
        SDL.Keycode.KP0 => Key.Keypad0,
        SDL.Keycode.Alpha1 => Key.Number1,
        SDL.Keycode.Alpha2 => Key.Number2,
        SDL.Keycode.Alpha3 => Key.Number3,
        SDL.Keycode.Alpha4 => Key.Number4,
        SDL.Keycode.Alpha5 => Key.Number5,
        SDL.Keycode.Alpha6 => Key.Number6,
        SDL.Keycode.Alpha7 => Key.Number7,
        SDL.Keycode.Alpha8 => Key.Number8,
        SDL.Keycode.Alpha9 => Key.Number9,
        SDL.Keycode.Alpha0 => Key.Number0,
        SDL.Keycode.A => Key.A,
        SDL.Keycode.B => Key.B,
        SDL.Keycode.C => Key.C,
        SDL.Keycode.D => Key.D,
        SDL.Keycode.E => Key.E,
        SDL.Keycode.F => Key.F,
        SDL.Keycode.G => Key.G,
        SDL.Keycode.H => Key.H,
        SDL.Keycode.I => Key.I,
        SDL.Keycode.J => Key.J,
        SDL.Keycode.K => Key.K,
        SDL.Keycode.L => Key.L,
        SDL.Keycode.M => Key.M,
        SDL.Keycode.N => Key.N,
        SDL.Keycode.O => Key.O,
        SDL.Keycode.P => Key.P,
        SDL.Keycode.Q => Key.Q,
        SDL.Keycode.R => Key.R,
        SDL.Keycode.S => Key.S,
        SDL.Keycode.T => Key.T,
        SDL.Keycode.U => Key.U,
        SDL.Keycode.V => Key.V,
        SDL.Keycode.W => Key.W,
        SDL.Keycode.X => Key.X,
        SDL.Keycode.Y => Key.Y,
        SDL.Keycode.Z => Key.Z,
        SDL.Keycode.CapsLock => Key.CapsLock,
        SDL.Keycode.Application => Key.Menu,
        SDL.Keycode.LCtrl => Key.LeftControl,
        SDL.Keycode.LShift => Key.LeftShift,
        SDL.Keycode.LAlt => Key.LeftAlt,
        SDL.Keycode.LMeta => Key.LeftMeta,
        SDL.Keycode.RCtrl => Key.RightControl,
        SDL.Keycode.RShift => Key.RightShift,
        SDL.Keycode.RAlt => Key.RightAlt,
        SDL.Keycode.RMeta => Key.RightMeta,
        SDL.Keycode.Sleep => Key.Sleep,
        SDL.Keycode.KPEquals => Key.KeypadEquals,
        SDL.Keycode.MediaPlayPause => Key.MediaPlayPause,
        SDL.Keycode.MediaRewind => Key.MediaRewind,
        SDL.Keycode.MediaFastForward => Key.MediaFastForward,
        SDL.Keycode.Grave => Key.Backquote,
        SDL.Keycode.Minus => Key.Minus,
        SDL.Keycode.Plus or SDL.Keycode.Equals => Key.Plus,
        SDL.Keycode.LeftBracket => Key.LeftBracket,
        SDL.Keycode.RightBracket => Key.RightBracket,
        SDL.Keycode.Semicolon => Key.Semicolon,
        SDL.Keycode.Apostrophe => Key.Quote,
        SDL.Keycode.Comma => Key.Comma,
        SDL.Keycode.Period => Key.Period,
        SDL.Keycode.Slash => Key.Slash,
        SDL.Keycode.Backslash => Key.Backslash,
        _ => Key.Unknown
    };

    /// <summary>
    /// Uses System.Numerics' row-vector layout, with translation in M41 and M42. Example: a 0,0 to
    /// 800,600 rectangle gives scaleX 0.0025 and scaleY 1/300, so x = 800 maps to 800 × 0.0025 − 1
    /// = 1 and y = 600 maps to −600/300 + 1 = −1. A zero width or height makes the float division
    /// produce infinity.
    /// </summary>
    public static System.Numerics.Matrix4x4 PixelSpaceToViewPort(float screenLeft, float screenTop, float screenRight, float screenBottom)
    {
        float screenWidth = screenRight - screenLeft;
        float screenHeight = screenBottom - screenTop;

        const float viewWidth = 2.0f;
        const float viewHeight = 2.0f;

        float scaleX = viewWidth / screenWidth;
        float scaleY = viewHeight / screenHeight;

        // Translation: map screenLeft->-1, screenTop->1
        float translateX = -1.0f - screenLeft * scaleX;
        // With M22 negated, y = screenTop maps to −top × scaleY + 1 + top × scaleY = 1, so pixel Y
        // grows downward while clip Y grows upward.
        float translateY = 1.0f + screenTop * scaleY;

        var matrix = System.Numerics.Matrix4x4.Identity;
        matrix.M11 = scaleX;
        matrix.M22 = -scaleY;
        matrix.M41 = translateX;
        matrix.M42 = translateY;
        return matrix;
    }

    public static float GetDisplayRefreshRateForWindow(nint windowHandle)
    {
        // SDL display IDs are non-zero, so 0 signals failure and SDL.GetError holds the reason.
        uint displayIndex = SDL.GetDisplayForWindow(windowHandle);
        if (displayIndex == 0)
        {
            Issues.LogWarning("Could not get display index for window: " + SDL.GetError());
            return 60;
        }

        var displayModeOpt = SDL.GetDesktopDisplayMode(displayIndex);
        if (displayModeOpt == null)
        {
            Issues.LogWarning($"Could not get refresh rate of display {displayIndex}");
            return 60;
        }

        // A refresh rate of zero or less means SDL does not know it, and 60 is used instead.
        return displayModeOpt.Value.RefreshRate <= 0 ? 60 : displayModeOpt.Value.RefreshRate;
    }

    public static float GetWindowDisplayScale(nint windowHandle)
    {
        float scale = 1.0f;

        // A null handle or a non-positive scale from SDL falls through to a scale of 1.
        if (windowHandle != IntPtr.Zero)
        {
            float displayScale = SDL.GetWindowDisplayScale(windowHandle);

            if (displayScale > 0.0f)
            {
                return displayScale;
            }
        }

        return scale;
    }

    public static RalnoNia.PgRect GetUiRect(nint windowHandle, float uiScaleMultiplier = 1.0f)
    {
        // The pixel size is divided by display scale times multiplier. Example: 2560×1600 pixels
        // at scale 2 gives 1280×800, and a multiplier of 1.25 turns that into 1024×640.
        SDL.GetWindowSizeInPixels(windowHandle, out int width, out int height);
        float scale = GetWindowDisplayScale(windowHandle) * uiScaleMultiplier;
        return new PgRect(0, 0, width / scale, height / scale);
    }
}
