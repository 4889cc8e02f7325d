/*
 * Picks a debugger theme: an explicitly set theme wins; otherwise the OS theme decides, where
 * Light gives the light theme and any other value gives dark.
 */
using SDL3;
using RalnoNia.PlatformLayer.Optional.Debugger;

namespace RalnoNia.SDL3;

public static class PgSdlDebuggerTheme
{
    public static DebuggerTheme Resolve(DebuggerTheme theme)
        => theme.IsSet() ? theme : ResolveSystemTheme();

    public static DebuggerTheme ResolveSystemTheme()
        => SDL.GetSystemTheme() == SDL.SystemTheme.Light
            ? DebuggerTheme.Light()
            : DebuggerTheme.Dark();
}
