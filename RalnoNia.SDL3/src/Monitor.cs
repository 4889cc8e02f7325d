/*
 * Wraps an SDL display ID and reads that display's bounds, usable area, name and desktop refresh
 * rate on demand, throwing InvalidOperationException with SDL's error text whenever a query fails.
 * The static helpers ask SDL for the current display IDs and wrap each one, so a Monitor is only
 * as valid as the ID it holds.
 */
using System;
using SDL3;
using RalnoNia;

namespace RalnoNia.SDL3;

public struct Monitor
{
    /// <summary>
    /// SDL display ID; nothing is cached, so every getter queries SDL again.
    /// </summary>
    public uint Handle;

    public Monitor(uint handle)
    {
        Handle = handle;
    }

    public PgRect GetRect()
    {
        if (!SDL.GetDisplayBounds(Handle, out SDL.Rect rect))
        {
            throw new InvalidOperationException($"Failed to get display bounds for monitor {Handle}: {SDL.GetError()}");
        }
        return new PgRect(rect.X, rect.Y, rect.W, rect.H);
    }

    /// <summary>
    /// Unlike GetRect, this returns the usable bounds, which leave out areas the system reserves on
    /// that display.
    /// </summary>
    public PgRect GetWorkArea()
    {
        if (!SDL.GetDisplayUsableBounds(Handle, out SDL.Rect rect))
        {
            throw new InvalidOperationException($"Failed to get display usable bounds for monitor {Handle}: {SDL.GetError()}");
        }
        return new PgRect(rect.X, rect.Y, rect.W, rect.H);
    }

    public string GetName()
    {
        string? name = SDL.GetDisplayName(Handle);
        if (name == null)
        {
            throw new InvalidOperationException($"Failed to get display name for monitor {Handle}: {SDL.GetError()}");
        }
        return name;
    }

    public float GetRefreshRate()
    {
        SDL.DisplayMode? mode = SDL.GetDesktopDisplayMode(Handle);
        if (mode == null)
        {
            throw new InvalidOperationException($"Failed to get desktop display mode for monitor {Handle}: {SDL.GetError()}");
        }
        // This is the rate of the desktop mode, not of any fullscreen mode a window may set.
        return mode.Value.RefreshRate;
    }

    public static Monitor[] GetAllMonitors()
    {
        uint[]? ids = SDL.GetDisplays(out _);
        if (ids == null)
        {
            throw new InvalidOperationException("Failed to get displays: " + SDL.GetError());
        }
        var monitors = new Monitor[ids.Length];
        for (int i = 0; i < ids.Length; i++)
            monitors[i] = new Monitor(ids[i]);
        return monitors;
    }

    /// <summary>
    /// Takes the first ID in SDL's display list and throws when that list is null or empty.
    /// </summary>
    public static Monitor GetPrimaryMonitor()
    {
        uint[]? ids = SDL.GetDisplays(out _);
        if (ids == null || ids.Length == 0)
        {
            throw new InvalidOperationException("Failed to get primary display: " + SDL.GetError());
        }
        return new Monitor(ids[0]);
    }
}
