/*
 * The debugger's palette. A theme is a plain set of colours, dark or light; the debugger keeps one
 * DebuggerThemeState whose Active theme is what the config tab switches, and whose Current colours
 * ease toward Active each frame. Drawing code reads the colours of the gui being drawn through
 * gui.GetDebuggerColors(), which the shell points at its theme state every frame.
 */
using System.Runtime.InteropServices;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// Every field is a PgColor and nothing else. DebuggerThemeState.Update reinterprets a whole theme
/// as a span of PgColor, so adding a field of any other type would break that blend.
/// </summary>
public struct DebuggerTheme
{
    public PgColor background;
    public PgColor shellSurface;
    public PgColor shellBorder;
    public PgColor surface;
    public PgColor surfaceElevated;
    public PgColor surfaceSunken;
    public PgColor surfaceHover;
    public PgColor border;
    public PgColor borderStrong;
    public PgColor divider;
    public PgColor dividerSubtle;
    public PgColor textPrimary;
    public PgColor textSecondary;
    public PgColor textMuted;
    public PgColor textDisabled;
    public PgColor accent;
    public PgColor accentSubtle;
    public PgColor success;
    public PgColor warning;
    public PgColor error;
    public PgColor rowEven;
    public PgColor rowOdd;
    public PgColor rowHover;
    public PgColor rowSelected;
    public PgColor iconButtonBg;
    public PgColor iconButtonBgHover;
    public PgColor iconButtonBgSelected;
    public PgColor iconButtonIcon;
    public PgColor iconButtonIconHover;
    public PgColor shadow;

    /// <summary>A default theme has no colours; hosts then pick one themselves.</summary>
    public readonly bool IsSet() => background.A > 0;

    /// <summary>
    /// These colours are derived from the base fields. Called on a DebuggerThemeState's Current,
    /// they follow it while it eases.
    /// </summary>
    public readonly PgColor Recording() => error;
    /// <summary>
    /// An even blend of accent and success, at t = 0.5.
    /// </summary>
    public readonly PgColor Scroll() => PgColor.Lerp(accent, success, 0.5f);
    public readonly PgColor BreakpointDiamond() => warning;
    public readonly PgColor BreakpointLine() => warning.WithAlpha(0.6f);
    public readonly PgColor PlaybackRange() => accent.WithAlpha(0.12f);
    public readonly PgColor EndOverlay() => shadow.WithAlpha(0.35f);
    public readonly PgColor SelectionStroke() => accent.WithAlpha(0.8f);
    public readonly PgColor Shadow() => shadow;
    /// <summary>
    /// DropShadow returns exactly ShadowLight, which is the shadow colour with its alpha halved.
    /// </summary>
    public readonly PgColor DropShadow() => ShadowLight();
    public readonly PgColor ShadowLight() => shadow.WithAlpha(shadow.A * 0.5f);
    public readonly PgColor CodeBackground() => surfaceSunken;

    /// <summary>
    /// Sets every field. A field left out would keep its default value, and a default background
    /// would make IsSet report false.
    /// </summary>
    public static DebuggerTheme Dark() => new()
    {
        background = new PgColor(0x1B1F24FF),
        shellSurface = new PgColor(0x20252BFF),
        shellBorder = new PgColor(0x343B44FF),
        surface = new PgColor(0x252B32FF),
        surfaceElevated = new PgColor(0x2D343CFF),
        surfaceSunken = new PgColor(0x181C21FF),
        surfaceHover = new PgColor(0x323A43FF),
        border = new PgColor(0x303A46FF),
        borderStrong = new PgColor(0x46515EFF),
        divider = new PgColor(0x2C333BFF),
        dividerSubtle = new PgColor(0x262C33FF),
        textPrimary = new PgColor(0xE8EDF2FF),
        textSecondary = new PgColor(0xB8C2CCFF),
        textMuted = new PgColor(0x8592A0FF),
        textDisabled = new PgColor(0x5A6470FF),
        accent = new PgColor(0x4EA1FFFF),
        accentSubtle = new PgColor(0x4EA1FF33),
        success = new PgColor(0x4CAF50FF),
        warning = new PgColor(0xFF9800FF),
        error = new PgColor(0xF44336FF),
        rowEven = new PgColor(0x22272DFF),
        rowOdd = new PgColor(0x262C33FF),
        rowHover = new PgColor(0x2F3740FF),
        rowSelected = new PgColor(0x2A4566FF),
        iconButtonBg = new PgColor(0x2A3038FF),
        iconButtonBgHover = new PgColor(0x353D47FF),
        iconButtonBgSelected = new PgColor(0x203A57FF),
        iconButtonIcon = new PgColor(0x8592A0FF),
        iconButtonIconHover = new PgColor(0xE8EDF2FF),
        shadow = new PgColor(0x00000099),
    };

    public static DebuggerTheme Light() => new()
    {
        background = new PgColor(0xF4F6F8FF),
        shellSurface = new PgColor(0xEEF1F4FF),
        shellBorder = new PgColor(0xCBD3DCFF),
        surface = new PgColor(0xFFFFFFFF),
        surfaceElevated = new PgColor(0xFFFFFFFF),
        surfaceSunken = new PgColor(0xE6EAEFFF),
        surfaceHover = new PgColor(0xE9EEF4FF),
        border = new PgColor(0xD5DCE3FF),
        borderStrong = new PgColor(0xB4BFCBFF),
        divider = new PgColor(0xDDE3E9FF),
        dividerSubtle = new PgColor(0xE8ECF0FF),
        textPrimary = new PgColor(0x1D232AFF),
        textSecondary = new PgColor(0x46515EFF),
        textMuted = new PgColor(0x6B7785FF),
        textDisabled = new PgColor(0xA3ADB8FF),
        accent = new PgColor(0x1F6FD1FF),
        accentSubtle = new PgColor(0x1F6FD126),
        success = new PgColor(0x2E8B3AFF),
        warning = new PgColor(0xD97800FF),
        error = new PgColor(0xD32F2FFF),
        rowEven = new PgColor(0xFFFFFFFF),
        rowOdd = new PgColor(0xF6F8FAFF),
        rowHover = new PgColor(0xEAF4FFFF),
        rowSelected = new PgColor(0xD6E8FFFF),
        iconButtonBg = new PgColor(0xE6EAEFFF),
        iconButtonBgHover = new PgColor(0xDCE2E9FF),
        iconButtonBgSelected = new PgColor(0xD6E8FFFF),
        iconButtonIcon = new PgColor(0x6B7785FF),
        iconButtonIconHover = new PgColor(0x1D232AFF),
        shadow = new PgColor(0x00000040),
    };
}

/// <summary>
/// Update blends Current toward Active field by field, so switching Active fades the palette in
/// over a few frames instead of jumping.
/// </summary>
public struct DebuggerThemeState
{
    /// <summary>The theme chosen; Current eases toward it.</summary>
    public DebuggerTheme Active;
    public DebuggerTheme Current;

    /// <summary>
    /// Setting Current as well as Active means the first frame starts at the theme, not fading in
    /// from default colours.
    /// </summary>
    public void Init(DebuggerTheme theme)
    {
        Active = theme;
        Current = theme;
    }

    /// <summary>Moves every colour of Current a step toward Active, by the gui's frame time.</summary>
    public void Update(Gui gui)
    {
        // An exponential step independent of frame rate. At 60 fps the delta is about 0.0167 s,
        // which gives exp(-0.2) ≈ 0.819 and t ≈ 0.18. After 0.25 s the remaining gap is about
        // exp(-3) ≈ 5%. A delta of zero gives t = 0, so nothing changes.
        float t = 1.0f - MathF.Exp(-12.0f * (float)gui.Time.DeltaTime);
        // Each span covers a single theme viewed as its PgColor fields, so index i in current and
        // active is the same named colour.
        Span<PgColor> current = MemoryMarshal.Cast<DebuggerTheme, PgColor>(new Span<DebuggerTheme>(ref Current));
        Span<PgColor> active = MemoryMarshal.Cast<DebuggerTheme, PgColor>(new Span<DebuggerTheme>(ref Active));
        for (int i = 0; i < current.Length; i++)
            current[i] = PgColor.Lerp(current[i], active[i], t);
    }
}

public static unsafe class DebuggerThemeGuiExtensions
{
    /// <summary>
    /// Maps a gui id to the raw address of a theme state. The state must stay at that address until
    /// it is replaced or removed with null, because GetDebuggerColors dereferences the address on
    /// every call.
    /// </summary>
    static readonly Dictionary<ulong, nint> ThemeStates = new();
    /// <summary>
    /// Used for any gui that is unallocated or has no registered state; it is handed out by ref
    /// readonly.
    /// </summary>
    static DebuggerTheme Fallback = DebuggerTheme.Dark();

    /// <summary>Points the gui's debugger colours at a theme state; null drops it.</summary>
    public static void SetDebuggerThemeState(this Gui gui, DebuggerThemeState* themeState)
    {
        if (themeState is null)
            ThemeStates.Remove(gui.GetId().Value);
        else
            ThemeStates[gui.GetId().Value] = (nint)themeState;
    }

    /// <summary>The colours of the gui's theme state, else the dark theme's.</summary>
    public static ref readonly DebuggerTheme GetDebuggerColors(this Gui gui)
    {
        // Returns a reference into the registered state's Current, so colours read from it reflect
        // the latest Update.
        if (gui.IsAllocated && ThemeStates.TryGetValue(gui.GetId().Value, out nint state))
            return ref ((DebuggerThemeState*)state)->Current;
        return ref Fallback;
    }
}
