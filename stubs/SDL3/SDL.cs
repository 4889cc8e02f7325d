// Stand-in facade, not SDL itself: the class SDL3.SDL with only the functions RalnoNia.SDL3 calls,
// handing each on to the ppy.SDL3-CS package and the libSDL3 it ships. Handles are nint.
extern alias SDL3CS;
using System.Runtime.InteropServices;
using SDL3CS::SDL;
using static SDL3CS::SDL.SDL3;

namespace SDL3;

public static unsafe partial class SDL
{
    // Core, hints, errors
    public static bool Init(InitFlags flags) => SDL_Init((SDL_InitFlags)flags);
    public static int GetVersion() => SDL_GetVersion();
    public static string GetError() => SDL_GetError();
    public static bool SetHint(string name, string value) => SDL_SetHint(name, value);
    public static bool ResetHint(string name) => SDL_ResetHint(name);
    public static SystemTheme GetSystemTheme() => (SystemTheme)SDL_GetSystemTheme();

    // Properties
    public static uint CreateProperties() => (uint)SDL_CreateProperties();
    public static void DestroyProperties(uint props) => SDL_DestroyProperties((SDL_PropertiesID)props);
    public static bool HasProperty(uint props, string name) => SDL_HasProperty((SDL_PropertiesID)props, name);
    public static string GetStringProperty(uint props, string name, string defaultValue)
        => SDL_GetStringProperty((SDL_PropertiesID)props, name, defaultValue);
    public static bool SetStringProperty(uint props, string name, string value)
        => SDL_SetStringProperty((SDL_PropertiesID)props, name, value);
    public static nint GetPointerProperty(uint props, string name, nint defaultValue)
        => SDL_GetPointerProperty((SDL_PropertiesID)props, name, defaultValue);

    // Events
    public static bool PollEvent(out Event e)
    {
        fixed (Event* p = &e)
            return SDL_PollEvent((SDL_Event*)p);
    }

    public static bool PushEvent(ref Event e)
    {
        fixed (Event* p = &e)
            return SDL_PushEvent((SDL_Event*)p);
    }

    public static void PumpEvents() => SDL_PumpEvents();
    public static bool HasEvent(uint type) => SDL_HasEvent(type);
    public static uint RegisterEvents(int count) => SDL_RegisterEvents(count);

    // Displays
    public static uint[]? GetDisplays(out int count)
    {
        int n;
        var ids = SDL_GetDisplays(&n);
        count = n;
        if (ids == null)
            return null;
        var result = new uint[n];
        for (var i = 0; i < n; i++)
            result[i] = (uint)ids[i];
        // SDL_GetDisplays leaves its array for the caller to free; this stub copies the IDs into a
        // managed array first and frees SDL's array here, so callers only ever hold the managed
        // copy.
        SDL_free(ids);
        return result;
    }

    public static string? GetDisplayName(uint displayId) => SDL_GetDisplayName((SDL_DisplayID)displayId);
    public static uint GetDisplayForWindow(nint window) => (uint)SDL_GetDisplayForWindow((SDL_Window*)window);

    public static bool GetDisplayBounds(uint displayId, out Rect rect)
    {
        fixed (Rect* p = &rect)
            return SDL_GetDisplayBounds((SDL_DisplayID)displayId, (SDL_Rect*)p);
    }

    public static bool GetDisplayUsableBounds(uint displayId, out Rect rect)
    {
        fixed (Rect* p = &rect)
            return SDL_GetDisplayUsableBounds((SDL_DisplayID)displayId, (SDL_Rect*)p);
    }

    public static DisplayMode? GetDesktopDisplayMode(uint displayId)
    {
        var mode = SDL_GetDesktopDisplayMode((SDL_DisplayID)displayId);
        // SDL_GetDesktopDisplayMode returns a pointer to a mode that SDL keeps; the stub copies
        // that mode out by value and gives null where SDL returns null.
        return mode == null ? null : *(DisplayMode*)mode;
    }

    // Windows
    public static nint CreateWindow(string title, int width, int height, WindowFlags flags)
        => (nint)SDL_CreateWindow(title, width, height, (SDL_WindowFlags)flags);
    public static void DestroyWindow(nint window) => SDL_DestroyWindow((SDL_Window*)window);
    public static uint GetWindowID(nint window) => (uint)SDL_GetWindowID((SDL_Window*)window);
    public static WindowFlags GetWindowFlags(nint window) => (WindowFlags)SDL_GetWindowFlags((SDL_Window*)window);
    public static uint GetWindowProperties(nint window) => (uint)SDL_GetWindowProperties((SDL_Window*)window);
    public static float GetWindowDisplayScale(nint window) => SDL_GetWindowDisplayScale((SDL_Window*)window);

    public static bool GetWindowSizeInPixels(nint window, out int width, out int height)
    {
        int w, h;
        var ok = SDL_GetWindowSizeInPixels((SDL_Window*)window, &w, &h);
        width = w;
        height = h;
        return ok;
    }

    public static bool ShowWindow(nint window) => SDL_ShowWindow((SDL_Window*)window);
    public static bool HideWindow(nint window) => SDL_HideWindow((SDL_Window*)window);
    public static bool RaiseWindow(nint window) => SDL_RaiseWindow((SDL_Window*)window);
    public static bool MaximizeWindow(nint window) => SDL_MaximizeWindow((SDL_Window*)window);
    public static bool MinimizeWindow(nint window) => SDL_MinimizeWindow((SDL_Window*)window);
    public static bool RestoreWindow(nint window) => SDL_RestoreWindow((SDL_Window*)window);
    public static bool SetWindowSize(nint window, int width, int height) => SDL_SetWindowSize((SDL_Window*)window, width, height);
    public static bool SetWindowPosition(nint window, int x, int y) => SDL_SetWindowPosition((SDL_Window*)window, x, y);
    public static nint GetWindowSurface(nint window) => (nint)SDL_GetWindowSurface((SDL_Window*)window);
    public static bool UpdateWindowSurface(nint window) => SDL_UpdateWindowSurface((SDL_Window*)window);
    public static bool DestroyWindowSurface(nint window) => SDL_DestroyWindowSurface((SDL_Window*)window);

    // Text input, cursors, joysticks
    public static bool StartTextInput(nint window) => SDL_StartTextInput((SDL_Window*)window);
    public static bool StopTextInput(nint window) => SDL_StopTextInput((SDL_Window*)window);

    public static bool SetTextInputArea(nint window, ref Rect rect, int cursor)
    {
        fixed (Rect* p = &rect)
            return SDL_SetTextInputArea((SDL_Window*)window, (SDL_Rect*)p, cursor);
    }

    public static nint CreateSystemCursor(SystemCursor id) => (nint)SDL_CreateSystemCursor((SDL_SystemCursor)id);
    public static bool SetCursor(nint cursor) => SDL_SetCursor((SDL_Cursor*)cursor);
    public static void CloseJoystick(nint joystick) => SDL_CloseJoystick((SDL_Joystick*)joystick);
    public static void CloseGamepad(nint gamepad) => SDL_CloseGamepad((SDL_Gamepad*)gamepad);
    public static nint OpenJoystick(uint instanceId) => (nint)SDL_OpenJoystick((SDL_JoystickID)instanceId);
    public static nint OpenGamepad(uint instanceId) => (nint)SDL_OpenGamepad((SDL_JoystickID)instanceId);
    public static nint GetGamepadJoystick(nint gamepad) => (nint)SDL_GetGamepadJoystick((SDL_Gamepad*)gamepad);
    public static string? GetJoystickName(nint joystick) => SDL_GetJoystickName((SDL_Joystick*)joystick);
    public static string? GetGamepadMapping(nint gamepad) => SDL_GetGamepadMapping((SDL_Gamepad*)gamepad);
    public static int GetNumJoystickAxes(nint joystick) => SDL_GetNumJoystickAxes((SDL_Joystick*)joystick);
    public static int GetNumJoystickButtons(nint joystick) => SDL_GetNumJoystickButtons((SDL_Joystick*)joystick);
    public static int GetNumJoystickHats(nint joystick) => SDL_GetNumJoystickHats((SDL_Joystick*)joystick);
    public static int GetNumJoystickBalls(nint joystick) => SDL_GetNumJoystickBalls((SDL_Joystick*)joystick);
    public static int GetNumGamepadTouchpads(nint gamepad) => SDL_GetNumGamepadTouchpads((SDL_Gamepad*)gamepad);

    public static GUID GetJoystickGUIDForID(uint instanceId)
    {
        var guid = SDL_GetJoystickGUIDForID((SDL_JoystickID)instanceId);
        // SDL hands the GUID back by value; the stub reads those same bytes as this facade's GUID
        // type rather than converting them field by field.
        return *(GUID*)&guid;
    }
}
