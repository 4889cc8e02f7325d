/*
 * Polls for or waits on SDL events through source-generated native imports, pinning the caller's
 * out Event and passing its address. Each call returns SDL's one-byte boolean as a bool.
 */
using System.Runtime.InteropServices;
using SDL3;

namespace RalnoNia.SDL3;

/// Event-pump wrappers over SDL3 event polling, marshalled directly.
public static partial class PgSdlEvents
{
    [LibraryImport("SDL3")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static unsafe partial bool SDL_PollEvent(SDL.Event* e);

    [LibraryImport("SDL3")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static unsafe partial bool SDL_WaitEventTimeout(SDL.Event* e, int timeoutMs);

    public static unsafe bool Poll(out SDL.Event e)
    {
        fixed (SDL.Event* p = &e)
        {
            return SDL_PollEvent(p);
        }
    }

    /// <summary>
    /// Blocks for up to timeoutMs milliseconds; false means no event arrived in that time.
    /// </summary>
    public static unsafe bool WaitTimeout(out SDL.Event e, int timeoutMs)
    {
        fixed (SDL.Event* p = &e)
        {
            return SDL_WaitEventTimeout(p, timeoutMs);
        }
    }
}
