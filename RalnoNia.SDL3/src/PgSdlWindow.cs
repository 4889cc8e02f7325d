/*
 * The OwnsHandle flag decides whether Dispose destroys the native window. It is true when the
 * window is created from options and false for the WrapExisting helpers. Every constructor asserts
 * that SDL video is initialized first. Creation flags depend on the platform's CPU-first mode. The
 * size, scale and refresh queries go to SDL or PgSdlUtilities on each call rather than caching.
 */
using SDL3;
using RalnoNia.Debugging;

namespace RalnoNia.SDL3;

/// <summary>
/// Wraps an SDL3 window, either created here or an existing handle, for use with the SDL GPU platform layer.
/// </summary>
public class PgSdlWindow : IDisposable
{
    public nint Handle;
    public bool OwnsHandle;
    public PgSdlWindowOptions Options;

    public PgSdlWindow(string title, int width = 1280, int height = 800)
        : this(new PgSdlWindowOptions(title, width, height))
    {
    }

    public PgSdlWindow(PgSdlWindowOptions options)
    {
        SDL3Platform.AssertVideoInitialized();
        Options = options;
        Handle = CreateWindowHandle(Options);
        OwnsHandle = true;
    }

    /// <summary>
    /// The caller chooses ownership; Options are stored as given and are not applied to the
    /// existing handle.
    /// </summary>
    public PgSdlWindow(nint handle, PgSdlWindowOptions options, bool ownsHandle)
    {
        SDL3Platform.AssertVideoInitialized();
        Handle = handle;
        OwnsHandle = ownsHandle;
        Options = options;
    }

    public static PgSdlWindow WrapExisting(nint handle)
    {
        // Default options here do not describe the wrapped window's real title or size.
        return new PgSdlWindow(handle, new PgSdlWindowOptions(), false);
    }

    public static PgSdlWindow WrapExisting(nint handle, PgSdlWindowOptions options)
    {
        return new PgSdlWindow(handle, options, false);
    }

    public static nint CreateWindowHandle(PgSdlWindowOptions options)
    {
        SDL3Platform.AssertVideoInitialized();
        // High pixel density is always requested, so the pixel-size queries below can differ from
        // the requested logical width and height.
        var flags = SDL.WindowFlags.HighPixelDensity;
        if (options.Resizable)
        {
            flags |= SDL.WindowFlags.Resizable;
        }

        // CPU-first mode draws to the window surface from the CPU path: the window must have no GPU
        // swapchain driver attached (Vulkan/Metal claims the surface and the blitter draws nothing).
        if (SDL3Platform.Options.Flags.HasFlag(Sdl3PlatformFlags.CpuFirstFrames))
        {
            flags |= SDL.WindowFlags.Hidden;
        }
        else
        {
            flags |= SDL3Platform.GpuDriverWindowFlag;
        }

        // Applied on top of the mode flags, so a window can start hidden in GPU mode too.
        if (options.HiddenAtStart)
        {
            flags |= SDL.WindowFlags.Hidden;
        }

        // A null title falls back to a fixed application name.
        IntPtr h = SDL.CreateWindow(options.Title ?? "RalnoNia Application", options.Width, options.Height, flags);

        if (h == IntPtr.Zero)
            Debugging.PgDebug.Panic("Failed to create SDL window: " + SDL.GetError());

        return h;
    }

    public (int, int) GetSizePixels()
    {
        SDL.GetWindowSizeInPixels(Handle, out int w, out int h);
        return (w, h);
    }

    public uint GetWindowId()
    {
        return SDL.GetWindowID(Handle);
    }

    /// <summary>
    /// Each accessor queries SDL again, so resizes show up without any event handling here.
    /// </summary>
    public int GetWidth() => GetSizePixels().Item1;

    public int GetHeight() => GetSizePixels().Item2;

    public float GetDisplayScale() => PgSdlUtilities.GetWindowDisplayScale(Handle);

    public PgRect GetUiRect(float uiScaleMultiplier = 1f) => PgSdlUtilities.GetUiRect(Handle, uiScaleMultiplier);

    public float GetRefreshRate() => PgSdlUtilities.GetDisplayRefreshRateForWindow(Handle);

    public bool IsHidden()
    {
        var flags = SDL.GetWindowFlags(Handle);
        // Minimized and occluded windows count as hidden too, not only ones with the Hidden flag.
        return (flags & (SDL.WindowFlags.Hidden | SDL.WindowFlags.Minimized | SDL.WindowFlags.Occluded)) != 0;
    }

    public void Show()
    {
        SDL.ShowWindow(Handle);
    }

    public void Hide()
    {
        SDL.HideWindow(Handle);
    }

    public void Maximize()
    {
        SDL.MaximizeWindow(Handle);
    }

    public void Minimize()
    {
        SDL.MinimizeWindow(Handle);
    }

    public void Restore()
    {
        SDL.RestoreWindow(Handle);
    }

    public void SetSize(int width, int height)
    {
        SDL.SetWindowSize(Handle, width, height);
    }

    public void SetPosition(int x, int y)
    {
        SDL.SetWindowPosition(Handle, x, y);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero && OwnsHandle)
        {
            SDL.DestroyWindow(Handle);
        }
        // The handle is zeroed even when it is not owned, so a repeated Dispose does nothing and
        // the wrapper stops pointing at the window.
        Handle = 0;
    }
}
