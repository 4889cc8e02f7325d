using RalnoNia.PlatformLayer.Optional.Debugger;

namespace RalnoNia.SDL3;

/// <summary>
/// Fills the debugger's fonts the host was not given: the icon font from the first of
/// <see cref="IconFontNames"/> that loads (the debugger's icons are Font Awesome codes), and
/// otherwise, like the bold font, the platform's default font.
/// </summary>
public static class PgSdlDebuggerResources
{
    public static string[] IconFontNames =
        ["fa-solid-900", "fontawesome-webfont"];

    public static DebuggerResources Resolve(DebuggerResources resources)
    {
        if (resources.IconFont.IsAlive && resources.BoldFont.IsAlive)
            return resources;

        var defaultFont = PlatformApis.Font_GetDefaultFont(default);
        return new DebuggerResources
        {
            IconFont = resources.IconFont.IsAlive ? resources.IconFont : LoadFirst(IconFontNames, defaultFont),
            BoldFont = resources.BoldFont.IsAlive ? resources.BoldFont : defaultFont,
        };
    }

    private static PgFont LoadFirst(string[] names, PgFont fallback)
    {
        foreach (var name in names)
        {
            try
            {
                var handle = PlatformApis.Font_LoadFontFromResourceIdentifier(default, name);
                if (handle != default)
                    return new PgFont { Handle = handle };
            }
            catch (FileNotFoundException)
            {
                //ignored
            }
        }
        return fallback;
    }
}
