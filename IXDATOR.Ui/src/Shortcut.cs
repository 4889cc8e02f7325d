using RalnoNia;

namespace IXDATOR.Ui;

/// <summary>Modifier keys held with a shortcut's key, combinable.</summary>
[Flags]
public enum Modifiers
{
    None = 0,
    Control = 1 << 0,
    Shift = 1 << 1,
    Alt = 1 << 2,
}

/// <summary>
/// A key with the modifiers held with it. <see cref="ToString"/> gives the form <see cref="TryParse"/> reads back,
/// e.g. "Ctrl+Shift+K"; the default value is no shortcut.
/// </summary>
public readonly record struct Shortcut(Modifiers Modifiers, Key Key)
{
    public static Shortcut Create(Modifiers modifiers, Key key) => new(modifiers, key);

    public bool IsNone() => Key == Key.Unknown;

    public override string ToString()
    {
        if (IsNone())
            return "";
        var prefix = (Modifiers.HasFlag(Modifiers.Control) ? "Ctrl+" : "")
                     + (Modifiers.HasFlag(Modifiers.Shift) ? "Shift+" : "")
                     + (Modifiers.HasFlag(Modifiers.Alt) ? "Alt+" : "");
        return prefix + Key;
    }

    /// <summary>Reads the form <see cref="ToString"/> writes; false when a part names no modifier or key.</summary>
    public static bool TryParse(string text, out Shortcut shortcut)
    {
        shortcut = default;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = Modifiers.None;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl": modifiers |= Modifiers.Control; break;
                case "shift": modifiers |= Modifiers.Shift; break;
                case "alt": modifiers |= Modifiers.Alt; break;
                default: return false;
            }
        }
        if (!Enum.TryParse(parts[^1], true, out Key key) || key == Key.Unknown || int.TryParse(parts[^1], out _))
            return false;
        shortcut = new Shortcut(modifiers, key);
        return true;
    }
}
